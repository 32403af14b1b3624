/*
 * Stand-in for the native system-information library that 058 ExtensionUtils loads by P/Invoke
 * (SystemInformationNative.cs). It reads the figures from Linux: CPU usage from /proc/stat (the
 * busy share of all CPU time since the previous reading, in percent), disk space from statvfs,
 * memory from /proc/meminfo and /proc/self/status. All sizes are in bytes. Like the callers
 * expect, Initialize and the queries return nonzero on success and 0 on failure.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/statvfs.h>

/* Same field order as ExtensionUtils.DiskInfo and ExtensionUtils.MemoryInfo (sequential layout). */
typedef struct {
    uint64_t total_disk_space;
    uint64_t free_disk_space;
} disk_info;

typedef struct {
    uint64_t total_virtual_memory;
    uint64_t free_virtual_memory;
    uint64_t process_used_virtual_memory;
    uint64_t total_physical_memory;
    uint64_t free_physical_memory;
    uint64_t process_used_physical_memory;
    uint64_t total_disk_space;
    uint64_t free_disk_space;
} memory_info;

static pthread_mutex_t cpu_lock = PTHREAD_MUTEX_INITIALIZER;
static unsigned long long last_total, last_idle;
static double last_usage;

/* Total and idle (idle + iowait) jiffies of all CPUs, from the first line of /proc/stat. */
static int read_cpu_times(unsigned long long *total, unsigned long long *idle)
{
    unsigned long long v[8] = {0};
    FILE *f = fopen("/proc/stat", "r");
    if (!f)
        return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu",
                   &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7]);
    fclose(f);
    if (n < 4)
        return 0;
    *total = 0;
    for (int i = 0; i < 8; i++)
        *total += v[i];
    *idle = v[3] + v[4];
    return 1;
}

int Initialize(void)
{
    unsigned long long total, idle;
    if (!read_cpu_times(&total, &idle))
        return 0;
    pthread_mutex_lock(&cpu_lock);
    last_total = total;
    last_idle = idle;
    pthread_mutex_unlock(&cpu_lock);
    return 1;
}

/* Busy percentage since the previous call (or Initialize); the previous value when no time passed. */
double GetCurrentCpuUsage(void)
{
    unsigned long long total, idle;
    if (!read_cpu_times(&total, &idle))
        return 0;
    pthread_mutex_lock(&cpu_lock);
    if (total > last_total) {
        unsigned long long dt = total - last_total;
        unsigned long long di = idle >= last_idle ? idle - last_idle : 0;
        last_usage = di >= dt ? 0 : 100.0 * (double)(dt - di) / (double)dt;
        last_total = total;
        last_idle = idle;
    }
    double usage = last_usage;
    pthread_mutex_unlock(&cpu_lock);
    return usage;
}

static int disk_space(const char *path, uint64_t *total, uint64_t *free_space)
{
    struct statvfs s;
    if (!path || !*path || statvfs(path, &s) != 0)
        return 0;
    *total = (uint64_t)s.f_blocks * s.f_frsize;
    *free_space = (uint64_t)s.f_bavail * s.f_frsize;
    return 1;
}

/* The path comes as UTF-16 (LPWStr); statvfs wants UTF-8. */
int GetCurrentDiskUsage(const uint16_t *path, disk_info *info)
{
    if (!path || !info)
        return 0;
    size_t len = 0;
    while (path[len])
        len++;
    char *utf8 = malloc(len * 3 + 1);
    if (!utf8)
        return 0;
    char *o = utf8;
    for (size_t i = 0; i < len; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < len && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) {
            *o++ = (char)c;
        } else if (c < 0x800) {
            *o++ = (char)(0xC0 | (c >> 6));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *o++ = (char)(0xE0 | (c >> 12));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xF0 | (c >> 18));
            *o++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    int ok = disk_space(utf8, &info->total_disk_space, &info->free_disk_space);
    free(utf8);
    return ok;
}

/* A "Name:   value kB" line of /proc/meminfo or /proc/self/status, in bytes. */
static int read_kb(const char *file, const char *name, uint64_t *bytes)
{
    char line[256];
    size_t n = strlen(name);
    int found = 0;
    FILE *f = fopen(file, "r");
    if (!f)
        return 0;
    while (fgets(line, sizeof line, f)) {
        if (strncmp(line, name, n) == 0 && line[n] == ':') {
            *bytes = strtoull(line + n + 1, NULL, 10) * 1024;
            found = 1;
            break;
        }
    }
    fclose(f);
    return found;
}

/* Physical memory and RAM plus swap of the machine, this process's use, and the disk space of
 * the app data folder (BACKEND_APPDATA) or, without it, of the root file system. */
int GetMemoryInfo(memory_info *info)
{
    uint64_t total, avail, swap_total = 0, swap_free = 0;
    if (!info || !read_kb("/proc/meminfo", "MemTotal", &total))
        return 0;
    if (!read_kb("/proc/meminfo", "MemAvailable", &avail) && !read_kb("/proc/meminfo", "MemFree", &avail))
        return 0;
    read_kb("/proc/meminfo", "SwapTotal", &swap_total);
    read_kb("/proc/meminfo", "SwapFree", &swap_free);
    info->total_physical_memory = total;
    info->free_physical_memory = avail;
    info->total_virtual_memory = total + swap_total;
    info->free_virtual_memory = avail + swap_free;
    info->process_used_virtual_memory = 0;
    info->process_used_physical_memory = 0;
    read_kb("/proc/self/status", "VmSize", &info->process_used_virtual_memory);
    read_kb("/proc/self/status", "VmRSS", &info->process_used_physical_memory);
    const char *dir = getenv("BACKEND_APPDATA");
    if (!disk_space(dir, &info->total_disk_space, &info->free_disk_space)
        && !disk_space("/", &info->total_disk_space, &info->free_disk_space))
        return 0;
    return 1;
}
