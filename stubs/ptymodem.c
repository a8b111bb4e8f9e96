/*
 * Stand-in help for the radio's serial line: an LD_PRELOAD library, used only with the stand-in
 * radio (see README). Mono's SerialPort.Open sets DTR and RTS with TIOCMGET and TIOCMSET, which a
 * pseudo-terminal refuses with ENOTTY. For those two requests only, where the real call fails so,
 * this answers as if done (TIOCMGET reports no lines set). Everything else goes to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
