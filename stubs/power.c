/* Stand-in for Windows' SetThreadExecutionState (kernel32), which Mono lacks: it keeps the flags,
   returns the previous ones as Windows does, and writes each call to stderr. */
#include <stdio.h>

#define ES_CONTINUOUS 0x80000000u

static unsigned int state = ES_CONTINUOUS;

unsigned int SetThreadExecutionState(unsigned int flags)
{
    unsigned int previous = state;
    fprintf(stderr, "SetThreadExecutionState(0x%X)\n", flags);
    /* Without ES_CONTINUOUS the flags only reset the idle timers once; the kept state stays. */
    if (flags & ES_CONTINUOUS) state = flags;
    return previous;
}
