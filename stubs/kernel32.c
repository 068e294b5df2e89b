/* STAND-IN, not the real thing: the few kernel32 calls the program makes, as a native
 * libkernel32.so that Mono finds beside the exe for [DllImport("kernel32")] off Windows.
 * AttachConsole: a terminal is always attached here. SetConsoleCtrlHandler: SIGINT calls the
 * handler with 0 (Ctrl+C), SIGTERM and SIGHUP with 2 (close), each call on a fresh thread.
 * LoadLibrary(A/W), GetProcAddress, FreeLibrary: dlopen, dlsym, dlclose. */
#include <dlfcn.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int (*ctrl_handler)(int kind);
static ctrl_handler handler;
static int pipe_fd[2] = { -1, -1 };

int AttachConsole(int process) { (void)process; return 1; }

static void on_signal(int sig)
{
    char kind = sig == SIGINT ? 0 : 2;
    if (pipe_fd[1] >= 0) { ssize_t n = write(pipe_fd[1], &kind, 1); (void)n; }
}

static void *call_handler(void *arg)
{
    ctrl_handler h = handler;
    if (h) h((int)(intptr_t)arg);
    return NULL;
}

/* Signals only write a byte; this thread turns each into a call on a thread of its own. */
static void *watch(void *arg)
{
    char kind;
    (void)arg;
    while (read(pipe_fd[0], &kind, 1) == 1) {
        pthread_t t;
        if (pthread_create(&t, NULL, call_handler, (void *)(intptr_t)kind) == 0) pthread_detach(t);
    }
    return NULL;
}

int SetConsoleCtrlHandler(ctrl_handler h, int add)
{
    handler = add ? h : NULL;
    if (pipe_fd[0] < 0) {
        pthread_t t;
        struct sigaction sa;
        if (pipe(pipe_fd) != 0) return 0;
        memset(&sa, 0, sizeof sa);
        sa.sa_handler = on_signal;
        sigemptyset(&sa.sa_mask);
        sigaction(SIGINT, &sa, NULL);
        sigaction(SIGTERM, &sa, NULL);
        sigaction(SIGHUP, &sa, NULL);
        if (pthread_create(&t, NULL, watch, NULL) != 0) return 0;
        pthread_detach(t);
    }
    return 1;
}

void *LoadLibraryA(const char *path) { return dlopen(path, RTLD_NOW | RTLD_LOCAL); }
void *LoadLibrary(const char *path) { return LoadLibraryA(path); }

/* UTF-16 in: ASCII paths are all this program passes. */
void *LoadLibraryW(const uint16_t *path)
{
    char buf[4096];
    size_t i = 0;
    for (; path[i] && i < sizeof buf - 1; i++) buf[i] = path[i] < 128 ? (char)path[i] : '?';
    buf[i] = 0;
    return LoadLibraryA(buf);
}

void *GetProcAddress(void *module, const char *name) { return module ? dlsym(module, name) : NULL; }

int FreeLibrary(void *module) { return module && dlclose(module) == 0; }
