/*
 * Stand-in for the Windows shell's URL association, loaded with LD_PRELOAD. Process.Start(url)
 * under Mono 6.8 never reaches xdg-open: Mono first tries to run the URL as a program, relative
 * to the working directory, and gives up when that fails. This library lets that first try
 * succeed for anything that contains "://" (access, stat) and runs xdg-open with the URL instead (the browser
 * stand-in in stubs/bin). Other paths are left alone.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <string.h>
#include <unistd.h>
#include <sys/stat.h>

/* The URL inside a path that Mono built from the working directory and the URL, or NULL. */
static const char *url_in(const char *path)
{
    const char *scheme = path != NULL ? strstr(path, "://") : NULL;
    if (scheme == NULL)
    {
        return NULL;
    }
    while (scheme > path && scheme[-1] != '/')
    {
        scheme--;
    }
    return scheme;
}

int access(const char *path, int mode)
{
    static int (*real_access)(const char *, int);
    if (url_in(path) != NULL)
    {
        return 0;
    }
    if (real_access == NULL)
    {
        real_access = (int (*)(const char *, int))dlsym(RTLD_NEXT, "access");
    }
    return real_access(path, mode);
}

/* Mono also wants the program to be a regular file. */
int stat(const char *path, struct stat *buf)
{
    static int (*real_stat)(const char *, struct stat *);
    if (url_in(path) != NULL)
    {
        memset(buf, 0, sizeof *buf);
        buf->st_mode = S_IFREG | 0755;
        return 0;
    }
    if (real_stat == NULL)
    {
        real_stat = (int (*)(const char *, struct stat *))dlsym(RTLD_NEXT, "stat");
    }
    return real_stat(path, buf);
}

int execve(const char *path, char *const argv[], char *const envp[])
{
    static int (*real_execve)(const char *, char *const[], char *const[]);
    const char *url = url_in(path);
    if (url != NULL)
    {
        char *const open_argv[] = { "xdg-open", (char *)url, NULL };
        return execvpe("xdg-open", open_argv, envp);
    }
    if (real_execve == NULL)
    {
        real_execve = (int (*)(const char *, char *const[], char *const[]))dlsym(RTLD_NEXT, "execve");
    }
    return real_execve(path, argv, envp);
}
