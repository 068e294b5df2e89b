/* STAND-IN, not the real thing: an LD_PRELOAD shim for Mono's SerialPort on pseudo-terminals.
 * Mono opens a serial port and then sets DTR/RTS with the modem ioctls, which a pty refuses, so
 * the open fails. Here TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed on a pty (TIOCMGET
 * reports DSR, CTS and CD up); every other call goes to the real ioctl. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

typedef int (*ioctl_fn)(int, unsigned long, ...);

static int is_pty(int fd)
{
    char path[256];
    return ptsname_r(fd, path, sizeof path) == 0 || (ttyname_r(fd, path, sizeof path) == 0 && strncmp(path, "/dev/pts/", 9) == 0);
}

int ioctl(int fd, unsigned long request, ...)
{
    static ioctl_fn real;
    va_list ap;
    void *arg;
    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (ioctl_fn)dlsym(RTLD_NEXT, "ioctl");
    if (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC) {
        int r = real(fd, request, arg);
        if (r == 0 || !is_pty(fd)) return r;
        if (request == TIOCMGET && arg) *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD | TIOCM_DTR | TIOCM_RTS;
        return 0;
    }
    return real(fd, request, arg);
}
