/*
 * Stand-in for Windows' Restart Manager (rstrtmgr.dll), which Mono on Linux lacks: the four
 * calls that ProcessMonitor makes, finding the processes that hold a registered file open by
 * reading /proc/<pid>/fd. Built by BackupManager.csproj as librstrtmgr.so.
 */
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_OUTOFMEMORY 14
#define ERROR_BAD_ARGUMENTS 160
#define ERROR_MORE_DATA 234
#define ERROR_MAX_SESSIONS_REACHED 353
#define MAX_SESSIONS 64

typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct { int32_t dwProcessId; FILETIME ProcessStartTime; } RM_UNIQUE_PROCESS;
typedef struct {
    RM_UNIQUE_PROCESS Process;
    uint16_t strAppName[256];
    uint16_t strServiceShortName[64];
    int32_t ApplicationType;
    uint32_t AppStatus;
    uint32_t TSSessionId;
    int32_t bRestartable;
} RM_PROCESS_INFO;

typedef struct { int used; char **files; unsigned count; } session_t;
static session_t sessions[MAX_SESSIONS];

int32_t RmStartSession(int32_t *handle, int32_t flags, const void *key)
{
    (void)flags; (void)key;
    for (int i = 0; i < MAX_SESSIONS; i++) {
        /* Timer threads start sessions at the same time, so a slot is claimed atomically. */
        if (__sync_bool_compare_and_swap(&sessions[i].used, 0, 1)) {
            *handle = i;
            return ERROR_SUCCESS;
        }
    }
    return ERROR_MAX_SESSIONS_REACHED;
}

static session_t *find_session(int32_t handle)
{
    return handle >= 0 && handle < MAX_SESSIONS && sessions[handle].used ? &sessions[handle] : NULL;
}

/* UTF-16 (as the marshaller passes a Unicode string) to UTF-8. */
static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

int32_t RmRegisterResources(int32_t handle, uint32_t nFiles, const uint16_t **files, uint32_t nApplications,
                            const RM_UNIQUE_PROCESS *applications, uint32_t nServices, const uint16_t **services)
{
    (void)nApplications; (void)applications; (void)nServices; (void)services;
    session_t *session = find_session(handle);
    if (!session) return ERROR_INVALID_HANDLE;
    if (nFiles && !files) return ERROR_BAD_ARGUMENTS;
    char **grown = realloc(session->files, (session->count + nFiles) * sizeof(char *));
    if (!grown && session->count + nFiles) return ERROR_OUTOFMEMORY;
    session->files = grown;
    for (uint32_t i = 0; i < nFiles; i++) {
        char *path = utf16_to_utf8(files[i]), resolved[PATH_MAX];
        if (!path) return ERROR_OUTOFMEMORY;
        if (realpath(path, resolved)) {
            free(path);
            path = strdup(resolved);
        }
        session->files[session->count++] = path;
    }
    return ERROR_SUCCESS;
}

static int holds_registered_file(session_t *session, const char *pid)
{
    char fd_dir[64], link[PATH_MAX + 80], target[PATH_MAX];
    snprintf(fd_dir, sizeof fd_dir, "/proc/%s/fd", pid);
    DIR *dir = opendir(fd_dir);
    if (!dir) return 0;
    int found = 0;
    struct dirent *entry;
    while (!found && (entry = readdir(dir))) {
        if (entry->d_name[0] == '.') continue;
        snprintf(link, sizeof link, "%s/%s", fd_dir, entry->d_name);
        ssize_t len = readlink(link, target, sizeof target - 1);
        if (len <= 0) continue;
        target[len] = 0;
        for (unsigned i = 0; i < session->count && !found; i++)
            found = strcmp(target, session->files[i]) == 0;
    }
    closedir(dir);
    return found;
}

/* The process's start time as a FILETIME (100 ns units since 1601), from /proc/<pid>/stat. */
static FILETIME start_time(const char *pid, char name[256])
{
    FILETIME time = {0, 0};
    char path[64], line[1024];
    unsigned long long ticks = 0, boot = 0;
    snprintf(path, sizeof path, "/proc/%s/stat", pid);
    FILE *file = fopen(path, "r");
    if (!file) return time;
    size_t len = fread(line, 1, sizeof line - 1, file);
    fclose(file);
    line[len] = 0;
    char *open = strchr(line, '('), *close = strrchr(line, ')');
    if (!open || !close) return time;
    snprintf(name, 256, "%.*s", (int)(close - open - 1), open + 1);
    /* Field 22 is the start time in clock ticks since boot; close + 2 is field 3. */
    char *field = close + 2;
    for (int i = 3; i < 22 && field; i++) {
        field = strchr(field, ' ');
        if (field) field++;
    }
    if (field) ticks = strtoull(field, NULL, 10);
    file = fopen("/proc/stat", "r");
    if (file) {
        while (fgets(line, sizeof line, file))
            if (sscanf(line, "btime %llu", &boot) == 1) break;
        fclose(file);
    }
    unsigned long long hz = (unsigned long long)sysconf(_SC_CLK_TCK);
    unsigned long long value = (boot + 11644473600ULL) * 10000000ULL + ticks * (10000000ULL / hz);
    time.dwLowDateTime = (uint32_t)value;
    time.dwHighDateTime = (uint32_t)(value >> 32);
    return time;
}

int32_t RmGetList(int32_t handle, uint32_t *needed, uint32_t *count, RM_PROCESS_INFO *infos, uint32_t *rebootReasons)
{
    session_t *session = find_session(handle);
    if (!session) return ERROR_INVALID_HANDLE;
    if (!needed || !count) return ERROR_BAD_ARGUMENTS;
    *rebootReasons = 0;

    int32_t *pids = NULL;
    uint32_t found = 0;
    DIR *proc = opendir("/proc");
    if (!proc) return ERROR_BAD_ARGUMENTS;
    struct dirent *entry;
    while ((entry = readdir(proc))) {
        if (entry->d_name[0] < '0' || entry->d_name[0] > '9') continue;
        if (!holds_registered_file(session, entry->d_name)) continue;
        int32_t *grown = realloc(pids, (found + 1) * sizeof(int32_t));
        if (!grown) { free(pids); closedir(proc); return ERROR_OUTOFMEMORY; }
        pids = grown;
        pids[found++] = atoi(entry->d_name);
    }
    closedir(proc);

    *needed = found;
    if (*count < found || (found && !infos)) {
        free(pids);
        return ERROR_MORE_DATA;
    }
    for (uint32_t i = 0; i < found; i++) {
        char pid[16], name[256] = "";
        snprintf(pid, sizeof pid, "%d", pids[i]);
        memset(&infos[i], 0, sizeof infos[i]);
        infos[i].Process.dwProcessId = pids[i];
        infos[i].Process.ProcessStartTime = start_time(pid, name);
        for (int c = 0; c < 255 && name[c]; c++)
            infos[i].strAppName[c] = (unsigned char)name[c];
        infos[i].AppStatus = 1; /* RmStatusRunning */
    }
    *count = found;
    free(pids);
    return ERROR_SUCCESS;
}

int32_t RmEndSession(int32_t handle)
{
    session_t *session = find_session(handle);
    if (!session) return ERROR_INVALID_HANDLE;
    for (unsigned i = 0; i < session->count; i++)
        free(session->files[i]);
    free(session->files);
    session->files = NULL;
    session->count = 0;
    __sync_synchronize();
    session->used = 0;
    return ERROR_SUCCESS;
}
