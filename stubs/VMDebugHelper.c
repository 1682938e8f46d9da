/*
 * Stand-in for the native VM helper library (dll/VMDebugHelper.dll and dll/VMDebugHelper64.dll),
 * which works with the virtualization host; built from this one file into both names. The VMs
 * are read from the file named by VMDEBUGHELPER_VMS, one a line: its name (spaces allowed), its
 * state (non-zero: running) and its address, separated by spaces. A VM's paths are this machine's
 * with Windows separators turned into '/', and a process "in the VM" runs on this machine.
 * Strings are UTF-16 (uint16_t), as the extension's CharSet.Unicode calls pass them; each callback
 * is called on the caller's thread before the function returns.
 */
#define _GNU_SOURCE
#include <iconv.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*PreparedVmCallback)(const uint16_t *appPath, const uint16_t *appArgs, const uint16_t *appWorkDir,
    const uint16_t *appEnv, const uint16_t *ip, const uint16_t *monPath);
typedef void (*StartProcessCallback)(const uint16_t *appPath, const uint16_t *appArgs, const uint16_t *appWorkDir,
    const uint16_t *appEnv, int processId);

extern char **environ;

#define MAX_VMS 16

struct vm
{
    char name[256];
    int state;
    char address[64];
    char *monitorPath; /* the translated monitor path of the last StartDebug */
};

static struct vm vms[MAX_VMS];
static int vmCount;

/* Converts between UTF-16LE and UTF-8; the result is zero-terminated and freed by the caller. */
static void *convert(const char *to, const char *from, const void *in, size_t inBytes, size_t outBytes)
{
    char *out = calloc(outBytes + 2, 1), *inPtr = (char *)in, *outPtr = out;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &inPtr, &inBytes, &outPtr, &outBytes);
    iconv_close(cd);
    return out;
}

static char *toUtf8(const uint16_t *s)
{
    size_t n = 0;
    if (!s)
        return NULL;
    while (s[n])
        n++;
    return convert("UTF-8", "UTF-16LE", s, n * 2, n * 3);
}

static uint16_t *toUtf16(const char *s)
{
    return s ? convert("UTF-16LE", "UTF-8", s, strlen(s), strlen(s) * 2) : NULL;
}

/* The VM's view of a host path: Windows separators become '/'. */
static char *translate(const uint16_t *path)
{
    char *p = toUtf8(path);
    for (char *c = p; c && *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

static int badVm(int idx)
{
    return idx < 0 || idx >= vmCount || vms[idx].state == 0;
}

void InitHandlers(void)
{
    const char *listPath = getenv("VMDEBUGHELPER_VMS");
    FILE *f = listPath ? fopen(listPath, "r") : NULL;
    char line[512];

    vmCount = 0;
    while (f && vmCount < MAX_VMS && fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\r\n")] = 0;
        char *address = strrchr(line, ' ');
        if (!address)
            continue;
        *address++ = 0;
        char *state = strrchr(line, ' ');
        if (!state)
            continue;
        *state++ = 0;
        struct vm *vm = &vms[vmCount++];
        snprintf(vm->name, sizeof vm->name, "%s", line);
        snprintf(vm->address, sizeof vm->address, "%s", address);
        vm->state = atoi(state);
        vm->monitorPath = NULL;
    }
    if (f)
        fclose(f);
}

int GetVMCount(void)
{
    return vmCount;
}

void GetVMInfo(int idx, int *status, uint16_t *str, int len)
{
    *status = 0;
    if (idx < 0 || idx >= vmCount || len <= 0)
        return;
    uint16_t *name = toUtf16(vms[idx].name);
    int n = 0;
    for (; name[n] && n < len - 1; n++)
        str[n] = name[n];
    str[n] = 0;
    free(name);
    *status = vms[idx].state;
}

int StartDebug(int idx, const uint16_t *appPath, const uint16_t *appArgs, const uint16_t *appWorkDir, const uint16_t *appEnv,
    const uint16_t *monitorPath, const uint16_t *monitorArgs, PreparedVmCallback cb)
{
    if (badVm(idx))
        return 1;
    char *path = translate(appPath), *workDir = translate(appWorkDir);
    free(vms[idx].monitorPath);
    vms[idx].monitorPath = translate(monitorPath);
    uint16_t *vmPath = toUtf16(path), *vmWorkDir = toUtf16(workDir), *vmMonitor = toUtf16(vms[idx].monitorPath);
    uint16_t *ip = toUtf16(vms[idx].address);
    cb(vmPath, appArgs, vmWorkDir, appEnv, ip, vmMonitor);
    free(path), free(workDir), free(vmPath), free(vmWorkDir), free(vmMonitor), free(ip);
    return 0;
}

/* Splits a command line at spaces outside double quotes, dropping the quotes; \" stands for a quote. */
static char **splitArgs(char *path, char *args)
{
    char **argv = calloc(strlen(args ? args : "") + 2, sizeof *argv);
    int argc = 0, quoted = 0;
    argv[argc++] = path;
    for (char *in = args, *out = args; in && *in; )
    {
        while (*in == ' ')
            in++;
        if (!*in)
            break;
        argv[argc++] = out;
        for (; *in && (quoted || *in != ' '); in++)
            if (*in == '\\' && in[1] == '"')
                *out++ = *++in;
            else if (*in == '"')
                quoted = !quoted;
            else
                *out++ = *in;
        if (*in)
            in++;
        *out++ = 0;
    }
    return argv;
}

int StartProcess(int idx, const uint16_t *appPath, const uint16_t *appArgs, const uint16_t *appWorkDir, const uint16_t *appEnv,
    StartProcessCallback cb)
{
    if (badVm(idx))
        return 1;
    char *path = translate(appPath), *workDir = translate(appWorkDir), *args = toUtf8(appArgs), *env = toUtf8(appEnv);
    const char *token = "_VSDIAGNOSTICS_";
    char *found = path ? strstr(path, token) : NULL;
    if (found)
    {
        const char *monitor = vms[idx].monitorPath ? vms[idx].monitorPath : "";
        const char *slash = strrchr(monitor, '/');
        int folder = slash ? (int)(slash - monitor + 1) : 0;
        char *full;
        if (asprintf(&full, "%.*s%.*sVSDiagnostics.exe%s", (int)(found - path), path, folder, monitor, found + strlen(token)) < 0)
            full = NULL;
        free(path);
        path = full;
    }

    char **argv = splitArgs(path, args);
    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    if (workDir && *workDir)
        posix_spawn_file_actions_addchdir_np(&actions, workDir);

    /* The environment: this machine's, then the NAME=value lines of appEnv. */
    int n = 0;
    while (environ[n])
        n++;
    char **envp = calloc(n + strlen(env ? env : "") + 2, sizeof *envp);
    memcpy(envp, environ, n * sizeof *envp);
    for (char *line = strtok(env, "\r\n"); line; line = strtok(NULL, "\r\n"))
        if (strchr(line, '='))
            envp[n++] = line;

    pid_t pid = 0;
    if (!path || posix_spawn(&pid, path, &actions, NULL, argv, envp) != 0)
        pid = 0;
    posix_spawn_file_actions_destroy(&actions);

    uint16_t *vmPath = toUtf16(path), *vmWorkDir = toUtf16(workDir);
    cb(vmPath, appArgs, vmWorkDir, appEnv, (int)pid);
    free(vmPath), free(vmWorkDir), free(envp), free(argv);
    free(path), free(workDir), free(args), free(env);
    return 0;
}
