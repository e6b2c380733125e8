/* Stand-in for a serial line's modem signals (RTS, DTR, CTS...), preloaded with LD_PRELOAD.
 * Mono's SerialPort sets RTS and DTR when it opens a port; a pseudo-terminal, which stands in for the
 * scale's port here, refuses those ioctls with ENOTTY. Where the real ioctl fails so for TIOCMGET,
 * TIOCMSET, TIOCMBIS or TIOCMBIC, this answers as a port with modem lines would: success, and TIOCMGET
 * reads no lines set. Every other call goes through unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
    {
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    }

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
        {
            *(int *)arg = 0;
        }
        result = 0;
    }
    return result;
}
