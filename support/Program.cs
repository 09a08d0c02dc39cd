namespace Syrivan.Windows;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (NativeUpdateEngine.HandleHelper("SUPPORT", args)) return;
        try
        {
            var postShow = NativeUpdateEngine.Startup("SUPPORT", args);
            if (postShow == null && !ElevationRestart.WaitForPreviousInstance(args))
            {
                throw new InvalidOperationException("Não foi possível confirmar o reinício do aplicativo anterior.");
            }
            using var mainForm = new MainForm("SUPPORT", true);
            postShow?.Invoke(mainForm);
            Application.Run(mainForm);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            MessageBox.Show(exception.Message, "Inicialização não concluída", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
