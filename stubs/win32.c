/* Stand-in for Windows' user32.dll and kernel32.dll, built by stubs/host into user32.dll.so and
 * kernel32.dll.so. It holds only the nine functions that src/Common/Screenbg.cs declares.
 * Windows are the X windows of the display named by DISPLAY: a window's class is its WM_CLASS
 * class, its title its WM_NAME, and "Progman", the desktop window, is the root window. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <errno.h>
#include <fcntl.h>
#include <spawn.h>
#include <stdlib.h>
#include <string.h>

#define CREATE_NO_WINDOW 0x08000000

typedef struct { long hProcess, hThread; int dwProcessId, dwThreadId; } PROCESS_INFORMATION;
typedef int (*EnumWindowsProc)(Window hwnd, long lParam);

extern char **environ;
static Display *dpy;
static int x_error;

/* Xlib's default handler would end the program; the error is kept for the call that caused it. */
static int keep_error(Display *d, XErrorEvent *e) { x_error = e->error_code; return 0; }

static Display *display(void)
{
    if (!dpy && (dpy = XOpenDisplay(NULL)) != NULL) XSetErrorHandler(keep_error);
    return dpy;
}

/* Flushes the requests made so far and tells whether any of them failed. */
static int succeeded(void)
{
    XSync(dpy, False);
    if (!x_error) return 1;
    x_error = 0;
    errno = EINVAL;
    return 0;
}

static int matches(Window w, const char *cls, const char *title)
{
    int ok = 1;
    if (cls) {
        XClassHint hint = {0};
        ok = XGetClassHint(dpy, w, &hint) && strcmp(hint.res_class, cls) == 0;
        if (hint.res_name) XFree(hint.res_name);
        if (hint.res_class) XFree(hint.res_class);
    }
    if (ok && title) {
        char *name = NULL;
        ok = XFetchName(dpy, w, &name) && strcmp(name, title) == 0;
        if (name) XFree(name);
    }
    return ok;
}

Window FindWindowEx(Window parent, Window after, const char *cls, const char *title)
{
    Window root, up, *children = NULL, found = 0;
    unsigned int n = 0;
    if (!display()) return 0;
    if (!parent) parent = DefaultRootWindow(dpy);
    if (XQueryTree(dpy, parent, &root, &up, &children, &n)) {
        int started = !after;
        for (unsigned int i = 0; i < n && !found; i++) {
            if (started && matches(children[i], cls, title)) found = children[i];
            if (children[i] == after) started = 1;
        }
        if (children) XFree(children);
    }
    succeeded();
    return found;
}

Window FindWindow(const char *cls, const char *title)
{
    if (cls && strcmp(cls, "Progman") == 0) return display() ? DefaultRootWindow(dpy) : 0;
    return FindWindowEx(0, 0, cls, title);
}

int EnumWindows(EnumWindowsProc proc, long lParam)
{
    Window root, up, *children = NULL;
    unsigned int n = 0;
    if (!display() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &up, &children, &n)) return 0;
    for (unsigned int i = 0; i < n && proc(children[i], lParam); i++) {}
    if (children) XFree(children);
    return 1;
}

int ShowWindow(Window hwnd, int cmd)
{
    if (!display()) return 0;
    if (cmd == 0) XUnmapWindow(dpy, hwnd); else XMapWindow(dpy, hwnd);
    return succeeded();
}

int SetParent(Window child, Window parent)
{
    if (!display()) return 0;
    XReparentWindow(dpy, child, parent, 0, 0);
    return succeeded();
}

long SendMessageTimeout(Window hwnd, unsigned int msg, long wParam, long lParam,
                        unsigned int flags, unsigned int timeout, long *result)
{
    XEvent e = {0};
    *result = 0;
    if (!display()) return 0;
    e.xclient.type = ClientMessage;
    e.xclient.window = hwnd;
    e.xclient.message_type = XInternAtom(dpy, "WM_MESSAGE", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = msg;
    e.xclient.data.l[1] = wParam;
    e.xclient.data.l[2] = lParam;
    XSendEvent(dpy, hwnd, False, NoEventMask, &e);
    return succeeded();
}

/* The command line is split as Windows does: double quotes group, the first word is the program.
 * CREATE_NO_WINDOW gives the program no console: its own session and no terminal to write to. */
int CreateProcess(const char *app, const char *cmdline, void *pa, void *ta, int inherit, int flags,
                  void *env, const char *dir, void *si, PROCESS_INFORMATION *pi)
{
    size_t len = strlen(cmdline);
    char *buf = malloc(len + 1), *out = buf, **argv = malloc((len / 2 + 2) * sizeof *argv);
    const char *p = cmdline;
    int argc = 0, quoted = 0, err;
    pid_t pid;
    posix_spawnattr_t attr;
    posix_spawn_file_actions_t actions;

    memset(pi, 0, sizeof *pi);
    for (;;) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        argv[argc++] = out;
        for (; *p && (quoted || (*p != ' ' && *p != '\t')); p++)
            if (*p == '"') quoted = !quoted; else *out++ = *p;
        *out++ = '\0';
    }
    argv[argc] = NULL;

    posix_spawnattr_init(&attr);
    posix_spawn_file_actions_init(&actions);
    if (flags & CREATE_NO_WINDOW) {
        posix_spawnattr_setflags(&attr, POSIX_SPAWN_SETSID);
        for (int fd = 0; fd < 3; fd++)
            posix_spawn_file_actions_addopen(&actions, fd, "/dev/null", O_RDWR, 0);
    }
    err = argc ? posix_spawnp(&pid, app ? app : argv[0], &actions, &attr, argv, environ) : ENOENT;
    posix_spawn_file_actions_destroy(&actions);
    posix_spawnattr_destroy(&attr);
    free(argv);
    free(buf);
    if (err) { errno = err; return 0; }
    pi->hProcess = pi->hThread = pid;
    pi->dwProcessId = pi->dwThreadId = pid;
    return 1;
}

int CloseHandle(long handle) { return 1; }

/* A terminal emulator names its own X window in WINDOWID for the programs it runs; 0 when none. */
Window GetConsoleWindow(void)
{
    const char *id = getenv("WINDOWID");
    return id ? strtoul(id, NULL, 10) : 0;
}
