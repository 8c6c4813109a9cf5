/*
 * LD_PRELOAD shim for the tests and the example, not part of the product: Mono's SerialPort.Open
 * sets DTR and RTS with the TIOCMGET / TIOCMSET ioctls, which a pseudo-terminal refuses with
 * ENOTTY. Those modem-line ioctls (and TIOCMBIS / TIOCMBIC) succeed here as no-ops when they fail
 * that way, so a pty can stand for a serial wire; every other call passes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
