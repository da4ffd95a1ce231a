/* Stand-in for the KERNEL32 functions that Module1 calls (KERNEL32.dll.so on Linux). */
#include <stdint.h>
#include <time.h>
#include <unistd.h>

static uintptr_t secret;

__attribute__((constructor)) static void init_secret(void)
{
    secret = ((uintptr_t)time(NULL) << 12) ^ (uintptr_t)getpid() ^ (uintptr_t)&secret;
}

void *EncodePointer(void *ptr)
{
    return (void *)((uintptr_t)ptr ^ secret);
}

void *DecodePointer(void *ptr)
{
    return (void *)((uintptr_t)ptr ^ secret);
}
