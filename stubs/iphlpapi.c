/*
 * Stand-in for Windows' iphlpapi.dll on Linux, for GamePorts (Capture/GamePorts.cs).
 * Only GetExtendedUdpTable with AF_INET (2) and UDP_TABLE_OWNER_PID (1) is provided.
 * It reads /proc/net/udp, finds each socket's owning pid through the socket:[inode]
 * links under /proc/[pid]/fd, and answers in MIB_UDPTABLE_OWNER_PID layout:
 * a uint32 count, then rows of { local address, local port (network byte order
 * in the low 16 bits), owning pid }, all uint32.
 * Built by the BuildIphlpapiStandIn target in Zenmelio.csproj as libiphlpapi.dll.so.
 */
#include <arpa/inet.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_NOT_ENOUGH_MEMORY 8u
#define ERROR_FILE_NOT_FOUND 2u

typedef struct { unsigned int addr, port, pid; unsigned long inode; } row_t;

/* Fills pid for every row whose inode is held open by some process (0 if none is found). */
static void find_owners(row_t *rows, int n)
{
    DIR *proc = opendir("/proc");
    struct dirent *p, *f;
    char path[64], link[64];
    unsigned long inode;

    if (!proc) return;
    while ((p = readdir(proc))) {
        int pid = atoi(p->d_name);
        if (pid <= 0) continue;
        snprintf(path, sizeof path, "/proc/%d/fd", pid);
        DIR *fds = opendir(path);
        if (!fds) continue; /* process gone, or not ours to look at */
        while ((f = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%d/fd/%.20s", pid, f->d_name);
            ssize_t len = readlink(path, link, sizeof link - 1);
            if (len <= 0) continue;
            link[len] = '\0';
            if (sscanf(link, "socket:[%lu]", &inode) != 1) continue;
            for (int i = 0; i < n; i++)
                if (rows[i].inode == inode) rows[i].pid = (unsigned int)pid;
        }
        closedir(fds);
    }
    closedir(proc);
}

unsigned int GetExtendedUdpTable(void *table, int *size, int order, int af, int tableClass,
                                 unsigned int reserved)
{
    (void)order; (void)reserved;
    if (!size || af != 2 || tableClass != 1) return ERROR_INVALID_PARAMETER;

    FILE *udp = fopen("/proc/net/udp", "r");
    if (!udp) return ERROR_FILE_NOT_FOUND;

    row_t *rows = NULL;
    int n = 0, cap = 0;
    char line[512];
    unsigned int addr, port;
    unsigned long inode;
    while (fgets(line, sizeof line, udp)) {
        /* sl local_address rem_address st tx:rx tr:when retrnsmt uid timeout inode; the header line fails to match */
        if (sscanf(line, " %*d: %x:%x %*x:%*x %*x %*x:%*x %*x:%*x %*x %*u %*u %lu",
                   &addr, &port, &inode) != 3) continue;
        if (n == cap) {
            row_t *grown = realloc(rows, (cap = cap ? cap * 2 : 64) * sizeof *rows);
            if (!grown) { free(rows); fclose(udp); return ERROR_NOT_ENOUGH_MEMORY; }
            rows = grown;
        }
        /* The kernel prints the address as its raw in-memory (network order) value, the port in host order. */
        rows[n++] = (row_t){ addr, htons((unsigned short)port), 0, inode };
    }
    fclose(udp);

    int needed = (int)(sizeof(unsigned int) + (size_t)n * 3 * sizeof(unsigned int));
    if (!table || *size < needed) { *size = needed; free(rows); return ERROR_INSUFFICIENT_BUFFER; }

    find_owners(rows, n);
    unsigned int *out = table;
    *out++ = (unsigned int)n;
    for (int i = 0; i < n; i++) { *out++ = rows[i].addr; *out++ = rows[i].port; *out++ = rows[i].pid; }
    *size = needed;
    free(rows);
    return 0;
}
