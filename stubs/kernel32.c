/* Stand-in for the two kernel32 calls that PickPicture.getTimeStampQPC imports
   (QueryPerformanceCounter, QueryPerformanceFrequency): a monotonic clock in nanoseconds.
   Mono maps "KERNEL32" and "Kernel32.dll" to this libkernel32.so through App.config. */
#include <time.h>

int QueryPerformanceCounter(long long *count)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *count = now.tv_sec * 1000000000LL + now.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency(long long *frequency)
{
    *frequency = 1000000000LL;
    return 1;
}
