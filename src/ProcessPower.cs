/*
 * Keeps the system from sleeping while an instance exists, and withdraws that request when it is
 * disposed.
 */
using System;
using System.Runtime.InteropServices;

namespace Syrivan.Windows;
/// <summary>Requests ordinary process execution continuity.</summary>
internal sealed class ProcessPower : IDisposable { [DllImport("kernel32.dll",SetLastError=true)] private static extern uint SetThreadExecutionState(uint flags); private bool requested;
/// <summary>
/// The flags are ES_CONTINUOUS plus ES_SYSTEM_REQUIRED; a zero return means the call failed, so
/// there is nothing to undo.
/// </summary>
public ProcessPower() { requested=SetThreadExecutionState(0x80000001)!=0; }
/// <summary>
/// ES_CONTINUOUS alone clears the request; resetting the flag makes repeated Dispose calls do
/// nothing.
/// </summary>
public void Dispose() { if(requested) { SetThreadExecutionState(0x80000000); requested=false; } }
}
