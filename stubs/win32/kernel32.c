/* Stand-in for the kernel32.dll functions that the project calls, under Mono on Linux (built as
 * libkernel32.so and reached through the dllmap in mono.config). */
#include <stdint.h>
#include <stdio.h>

void *GetModuleHandle(const void *name) { return (void *)0x400000; }
void *GetModuleHandleW(const void *name) { return (void *)0x400000; }

/* Answers the previous state, as Windows does; ES_CONTINUOUS at start. */
uint32_t SetThreadExecutionState(uint32_t flags)
{
    static uint32_t state = 0x80000000u;
    uint32_t previous = state;
    state = flags;
    fprintf(stderr, "kernel32: SetThreadExecutionState 0x%08X\n", flags);
    return previous;
}
