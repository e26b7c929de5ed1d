/* Stand-in for the Windows natives that the two parts call and that Mono lacks:
 * mpr.dll WNetAddConnection2W / WNetCancelConnection2 (the Windows network is a host
 * and is not rebuilt: both answer plain success) and KERNEL32.dll EncodePointer /
 * DecodePointer (a reversible encoding of a pointer with a per-process cookie). */
#include <stdint.h>
#include <unistd.h>

int WNetAddConnection2W(void *netResource, const void *password, const void *userName, int flags)
{
    return 0;
}

int WNetCancelConnection2(const void *name, int flags, int force)
{
    return 0;
}

static uintptr_t cookie(void)
{
    static uintptr_t value;
    if (value == 0)
        value = ((uintptr_t)getpid() * 0x9E3779B97F4A7C15ull) | 1;
    return value;
}

void *EncodePointer(void *ptr)
{
    return (void *)((uintptr_t)ptr ^ cookie());
}

void *DecodePointer(void *ptr)
{
    return (void *)((uintptr_t)ptr ^ cookie());
}
