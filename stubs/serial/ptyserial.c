/* Stand-in for serial hardware: an LD_PRELOAD library for pseudo-terminals. Mono's SerialPort.Open sets
   DTR and RTS, which a pseudo-terminal refuses ("Inappropriate ioctl for device"); here the modem-line
   ioctls (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC) succeed on such a terminal, with no line set. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long pedido, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, pedido);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int r = real_ioctl(fd, pedido, arg);
    if (r == -1 && errno == ENOTTY && (pedido == TIOCMGET || pedido == TIOCMSET || pedido == TIOCMBIS || pedido == TIOCMBIC)) {
        if (pedido == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return r;
}
