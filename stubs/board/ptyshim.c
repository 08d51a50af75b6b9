/*
 * Stand-in helper for the USB demo board stand-in (stubs/board), not part of the product.
 * LD_PRELOAD library: Mono's serial code sets and reads the modem lines (DTR/RTS, CTS/DSR/CD)
 * with ioctl, which a pseudo terminal refuses with ENOTTY, so SerialPort.Open fails on a pty.
 * On a pty slave these ioctls are answered here from a per-descriptor modem-line word instead.
 * Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

#define MAX_FDS 4096
/* Unix98 pty slaves (/dev/pts/N) have the majors 136..143. */
#define PTS_MAJOR_FIRST 136
#define PTS_MAJOR_LAST 143

static int (*real_ioctl)(int, unsigned long, ...);
static int modem_lines[MAX_FDS];

static int is_pty_slave(int fd)
{
    struct stat st;
    if (fstat(fd, &st) != 0 || !S_ISCHR(st.st_mode))
        return 0;
    return major(st.st_rdev) >= PTS_MAJOR_FIRST && major(st.st_rdev) <= PTS_MAJOR_LAST;
}

int ioctl(int fd, unsigned long request, ...)
{
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int ret = real_ioctl(fd, request, arg);
    if (ret != -1 || (errno != ENOTTY && errno != EINVAL) || fd < 0 || fd >= MAX_FDS)
        return ret;
    if (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC)
        return ret;
    int saved = errno;
    if (!is_pty_slave(fd))
    {
        errno = saved;
        return ret;
    }

    /* The far end is always there: CTS, DSR and CD read as asserted. */
    const int inputs = TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
    int *bits = (int *)arg;
    switch (request)
    {
    case TIOCMGET:
        *bits = modem_lines[fd] | inputs;
        break;
    case TIOCMSET:
        modem_lines[fd] = *bits & ~inputs;
        break;
    case TIOCMBIS:
        modem_lines[fd] |= *bits & ~inputs;
        break;
    case TIOCMBIC:
        modem_lines[fd] &= ~*bits;
        break;
    }
    return 0;
}
