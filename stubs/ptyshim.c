/* Stand-in for a serial cable's modem lines (LD_PRELOAD): a pseudo-terminal has none, so where
 * TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC fails on one, the line bits are kept here instead.
 * Every other call passes through unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result == 0 || errno != ENOTTY)
        return result;
    int *bits = arg;
    switch (request)
    {
    case TIOCMGET: *bits = lines; return 0;
    case TIOCMSET: lines = *bits; return 0;
    case TIOCMBIS: lines |= *bits; return 0;
    case TIOCMBIC: lines &= ~*bits; return 0;
    }
    return result;
}
