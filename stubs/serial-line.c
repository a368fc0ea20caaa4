/*
 * Stand-in for a USB-serial adapter's line control, preloaded (LD_PRELOAD) into a program that
 * opens a pseudo-terminal as its serial port. A pty has no modem lines and drops parity, so
 * SerialPort.Open fails on one; for descriptors on /dev/pts only, this keeps what the caller
 * sets: the termios (passed on without parity), the modem lines and the serial_struct (custom
 * baud rates). Everything else passes through.
 * Build: gcc -shared -fPIC -o libserial-line.so serial-line.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <linux/serial.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <termios.h>
#include <unistd.h>

#define MAX_FD 1024

struct line {
    dev_t dev; /* the pty this state belongs to; 0 when none */
    int has_termios;
    struct termios termios;
    int modem;
    struct serial_struct serial;
};

static struct line lines[MAX_FD];

/* The state of fd when it is open on a /dev/pts device, else NULL. */
static struct line *line_of(int fd)
{
    char link[64], path[64];
    struct stat st;
    ssize_t n;
    if (fd < 0 || fd >= MAX_FD)
        return NULL;
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    n = readlink(link, path, sizeof path - 1);
    if (n < 0)
        return NULL;
    path[n] = 0;
    if (strncmp(path, "/dev/pts/", 9) != 0 || fstat(fd, &st) != 0)
        return NULL;
    if (lines[fd].dev != st.st_rdev) {
        memset(&lines[fd], 0, sizeof lines[fd]);
        lines[fd].dev = st.st_rdev;
    }
    return &lines[fd];
}

int tcsetattr(int fd, int action, const struct termios *t)
{
    static int (*real)(int, int, const struct termios *);
    struct line *l = line_of(fd);
    struct termios passed = *t;
    if (!real)
        real = dlsym(RTLD_NEXT, "tcsetattr");
    if (l) {
        l->termios = *t;
        l->has_termios = 1;
        passed.c_cflag &= ~(PARENB | PARODD);
    }
    return real(fd, action, &passed);
}

int tcgetattr(int fd, struct termios *t)
{
    static int (*real)(int, struct termios *);
    struct line *l = line_of(fd);
    if (!real)
        real = dlsym(RTLD_NEXT, "tcgetattr");
    if (l && l->has_termios) {
        *t = l->termios;
        return 0;
    }
    return real(fd, t);
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    struct line *l;
    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = dlsym(RTLD_NEXT, "ioctl");
    switch (request) {
    case TIOCMGET: case TIOCMSET: case TIOCMBIS: case TIOCMBIC:
    case TIOCGSERIAL: case TIOCSSERIAL:
        l = line_of(fd);
        break;
    default:
        l = NULL;
    }
    if (!l)
        return real(fd, request, arg);
    switch (request) {
    case TIOCMGET: *(int *)arg = l->modem; break;
    case TIOCMSET: l->modem = *(int *)arg; break;
    case TIOCMBIS: l->modem |= *(int *)arg; break;
    case TIOCMBIC: l->modem &= ~*(int *)arg; break;
    case TIOCGSERIAL: *(struct serial_struct *)arg = l->serial; break;
    case TIOCSSERIAL: l->serial = *(struct serial_struct *)arg; break;
    }
    return 0;
}
