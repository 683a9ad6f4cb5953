/* Stand-in for the Windows iphlpapi.dll function GetExtendedTcpTable, the TCP
 * table with owning process ids that the server-link probe reads. It reads
 * /proc/net/tcp or /proc/net/tcp6, finds each socket's owner by matching the
 * "socket:[inode]" links under /proc/<pid>/fd, and fills the Windows
 * MIB_TCPTABLE_OWNER_PID / MIB_TCP6TABLE_OWNER_PID layout. A connection a
 * process holds to itself is left out: under Mono every program keeps such a
 * loopback pair for its own wake-ups, which a Windows program does not. Built as
 * libiphlpapi.so so that Mono resolves [DllImport("iphlpapi.dll")] to it. */
#include <dirent.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum { NO_ERROR = 0, ERROR_INVALID_PARAMETER = 87, ERROR_INSUFFICIENT_BUFFER = 122 };
enum { AF_INET_WIN = 2, AF_INET6_WIN = 23, TCP_TABLE_OWNER_PID_CONNECTIONS = 4, TCP_TABLE_OWNER_PID_ALL = 5 };
enum { MIB_TCP_STATE_LISTEN = 2 };

typedef struct { uint32_t state, localAddr, localPort, remoteAddr, remotePort, owningPid; } MIB_TCPROW_OWNER_PID;
typedef struct {
    uint8_t localAddr[16]; uint32_t localScopeId, localPort;
    uint8_t remoteAddr[16]; uint32_t remoteScopeId, remotePort, state, owningPid;
} MIB_TCP6ROW_OWNER_PID;

typedef struct {
    uint8_t local[16], remote[16];
    uint32_t localPort, remotePort, state, pid;
    unsigned long inode;
} Row;

/* Linux TCP_* states (1..12, include/net/tcp_states.h) to MIB_TCP_STATE. */
static const uint32_t mibState[13] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9, 4 };

/* /proc prints each 32-bit word of the address as the host-order value of
 * the raw network-order bytes, so storing the parsed word restores them. */
static int parse_addr(const char *hex, uint8_t *out, int words)
{
    for (int i = 0; i < words; i++) {
        char word[9]; uint32_t v;
        memcpy(word, hex + 8 * i, 8); word[8] = 0;
        if (sscanf(word, "%x", &v) != 1) return 0;
        memcpy(out + 4 * i, &v, 4);
    }
    return 1;
}

static uint32_t port_to_network(unsigned port) { return ((port & 0xFF) << 8) | (port >> 8 & 0xFF); }

static int read_rows(const char *path, int words, Row **rows)
{
    FILE *f = fopen(path, "r");
    char line[512], local[33], remote[33];
    unsigned lport, rport, st;
    unsigned long inode;
    int n = 0, cap = 0;
    *rows = NULL;
    if (!f) return 0;
    if (!fgets(line, sizeof line, f)) { fclose(f); return 0; }
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, " %*d: %32[0-9A-Fa-f]:%x %32[0-9A-Fa-f]:%x %x %*s %*s %*s %*u %*u %lu",
                   local, &lport, remote, &rport, &st, &inode) != 6) continue;
        if (n == cap) {
            Row *grown = realloc(*rows, (cap = cap ? cap * 2 : 64) * sizeof(Row));
            if (!grown) break;
            *rows = grown;
        }
        Row *r = &(*rows)[n];
        memset(r, 0, sizeof *r);
        if (!parse_addr(local, r->local, words) || !parse_addr(remote, r->remote, words)) continue;
        r->localPort = port_to_network(lport);
        r->remotePort = port_to_network(rport);
        r->state = st < 13 ? mibState[st] : 0;
        r->inode = inode;
        n++;
    }
    fclose(f);
    return n;
}

/* One pass over every process's descriptors; sockets of processes we may not
 * look into keep pid 0. */
static void find_owners(Row *rows, int n)
{
    DIR *proc = opendir("/proc");
    struct dirent *p;
    if (!proc) return;
    while ((p = readdir(proc))) {
        char *end; long pid = strtol(p->d_name, &end, 10);
        if (*end || pid <= 0) continue;
        char dirPath[64]; snprintf(dirPath, sizeof dirPath, "/proc/%ld/fd", pid);
        DIR *fds = opendir(dirPath);
        struct dirent *fd;
        if (!fds) continue;
        while ((fd = readdir(fds))) {
            char target[64]; unsigned long inode;
            ssize_t len = readlinkat(dirfd(fds), fd->d_name, target, sizeof target - 1);
            if (len <= 0) continue;
            target[len] = 0;
            if (sscanf(target, "socket:[%lu]", &inode) != 1) continue;
            for (int i = 0; i < n; i++)
                if (rows[i].inode == inode && inode) rows[i].pid = (uint32_t)pid;
        }
        closedir(fds);
    }
    closedir(proc);
}

uint32_t GetExtendedTcpTable(void *table, uint32_t *size, int32_t order, uint32_t af,
                             int32_t tableClass, uint32_t reserved)
{
    (void)order; (void)reserved;
    int v6 = af == AF_INET6_WIN;
    if (!size || (af != AF_INET_WIN && !v6) ||
        (tableClass != TCP_TABLE_OWNER_PID_ALL && tableClass != TCP_TABLE_OWNER_PID_CONNECTIONS))
        return ERROR_INVALID_PARAMETER;

    Row *rows;
    int n = read_rows(v6 ? "/proc/net/tcp6" : "/proc/net/tcp", v6 ? 4 : 1, &rows), kept = 0;
    find_owners(rows, n);
    char *self = calloc(n ? n : 1, 1);
    for (int i = 0; i < n; i++)
        for (int j = 0; j < n && self && !self[i]; j++)
            self[i] = j != i && rows[i].pid && rows[j].pid == rows[i].pid
                && rows[j].localPort == rows[i].remotePort && rows[j].remotePort == rows[i].localPort
                && !memcmp(rows[j].local, rows[i].remote, 16) && !memcmp(rows[j].remote, rows[i].local, 16);
    for (int i = 0; i < n; i++)
        if (!(self && self[i]) && (tableClass == TCP_TABLE_OWNER_PID_ALL || rows[i].state != MIB_TCP_STATE_LISTEN))
            rows[kept++] = rows[i];
    free(self);

    size_t rowSize = v6 ? sizeof(MIB_TCP6ROW_OWNER_PID) : sizeof(MIB_TCPROW_OWNER_PID);
    uint32_t needed = (uint32_t)(sizeof(uint32_t) + rowSize * kept);
    if (!table || *size < needed) {
        free(rows);
        *size = needed;
        return ERROR_INSUFFICIENT_BUFFER;
    }

    uint8_t *out = table;
    uint32_t count = (uint32_t)kept;
    memcpy(out, &count, sizeof count);
    for (int i = 0; i < kept; i++) {
        Row *r = &rows[i];
        if (v6) {
            MIB_TCP6ROW_OWNER_PID w = { .localPort = r->localPort, .remotePort = r->remotePort,
                                        .state = r->state, .owningPid = r->pid };
            memcpy(w.localAddr, r->local, 16);
            memcpy(w.remoteAddr, r->remote, 16);
            memcpy(out + 4 + i * rowSize, &w, sizeof w);
        } else {
            MIB_TCPROW_OWNER_PID w = { r->state, 0, r->localPort, 0, r->remotePort, r->pid };
            memcpy(&w.localAddr, r->local, 4);
            memcpy(&w.remoteAddr, r->remote, 4);
            memcpy(out + 4 + i * rowSize, &w, sizeof w);
        }
    }
    *size = needed;
    free(rows);
    return NO_ERROR;
}
