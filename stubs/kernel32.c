/* Stand-in for kernel32's GetTickCount, which Mono lacks: milliseconds of a monotonic clock. */
#include <stdint.h>
#include <time.h>

uint32_t GetTickCount(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint32_t)(now.tv_sec * 1000u + now.tv_nsec / 1000000);
}
