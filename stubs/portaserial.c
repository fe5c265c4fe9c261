/*
 * Stand-in for the serial driver's modem-line calls, preloaded into Mono (LD_PRELOAD) so that
 * SerialPort can open the pseudo-terminal of stubs/indicador.py in place of a serial port.
 *
 * Mono's SerialPort.Open sets DTR through TIOCMGET/TIOCMSET; a pseudo-terminal refuses them with
 * ENOTTY, which Mono does not expect. Only then are they answered with success, TIOCMGET with no
 * line set; on a real serial port every call goes through unchanged.
 *
 *     cc -shared -fPIC -o stubs/portaserial.so stubs/portaserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...) {
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if(!real_ioctl) {
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }

    int result = real_ioctl(fd, request, arg);

    if(result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
        if(request == TIOCMGET) {
            *(int *)arg = 0;
        }

        return 0;
    }

    return result;
}
