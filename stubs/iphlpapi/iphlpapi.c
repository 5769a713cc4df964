/*
 * Stand-in for Windows' iphlpapi.dll on Linux: only GetExtendedTcpTable, only
 * TCP_TABLE_OWNER_PID_ALL, for AF_INET (2) and AF_INET6 (23), which is what
 * src/SessionRecording/Utils/PidLookupUtils.cs calls. Rows come from /proc/net/tcp
 * (or /proc/net/tcp6), each row's owning PID from the links in /proc/<pid>/fd that
 * read "socket:[inode]". Rows whose owner can't be seen (no socket inode, as in
 * TIME_WAIT, or another user's process) get PID 0, as Windows gives TIME_WAIT rows.
 * Built by iphlpapi.targets with `cc -shared -fPIC -O2` into iphlpapi.dll.so.
 */
#include <arpa/inet.h>
#include <dirent.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_ENOUGH_MEMORY 8
#define WIN_AF_INET 2
#define WIN_AF_INET6 23
#define TCP_TABLE_OWNER_PID_ALL 5
/* Rows added to the size a size query reports, so that a connection opened between the
 * caller's two calls still fits (PidLookupUtils does not retry after ERROR_INSUFFICIENT_BUFFER). */
#define SLACK_ROWS 16

typedef struct { /* MIB_TCPROW_OWNER_PID, 24 bytes */
    uint32_t dwState, dwLocalAddr, dwLocalPort, dwRemoteAddr, dwRemotePort, dwOwningPid;
} row4;
typedef struct { /* MIB_TCP6ROW_OWNER_PID, 56 bytes */
    uint8_t ucLocalAddr[16];
    uint32_t dwLocalScopeId, dwLocalPort;
    uint8_t ucRemoteAddr[16];
    uint32_t dwRemoteScopeId, dwRemotePort, dwState, dwOwningPid;
} row6;
_Static_assert(sizeof(row4) == 24, "MIB_TCPROW_OWNER_PID is 24 bytes");
_Static_assert(sizeof(row6) == 56, "MIB_TCP6ROW_OWNER_PID is 56 bytes");

typedef struct {
    uint8_t la[16], ra[16]; /* network byte order */
    unsigned lp, rp;        /* host order */
    unsigned st;            /* Linux TCP state */
    unsigned long inode;
    uint32_t pid;
} conn;

/* Linux TCP_* state (index) -> MIB_TCP_STATE. */
static const uint32_t state_map[] = {0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9, 4};

/* /proc prints each 32-bit word of an address as the hex of its in-memory value;
 * parsing it back and copying the word's bytes gives the network-order bytes. */
static void parse_addr(const char *hex, uint8_t *out, int words)
{
    for (int i = 0; i < words; i++) {
        char w[9];
        memcpy(w, hex + 8 * i, 8);
        w[8] = 0;
        uint32_t v = (uint32_t)strtoul(w, NULL, 16);
        memcpy(out + 4 * i, &v, 4);
    }
}

/* Reads the table; *out may be NULL to only count rows. Returns the row count or -1. */
static long read_table(int v6, conn **out)
{
    FILE *f = fopen(v6 ? "/proc/net/tcp6" : "/proc/net/tcp", "r");
    if (!f)
        return -1;
    char line[512], la[33], ra[33];
    long n = 0, cap = 0;
    conn *rows = NULL;
    if (!fgets(line, sizeof line, f)) { /* header */
        fclose(f);
        return -1;
    }
    while (fgets(line, sizeof line, f)) {
        conn c = {0};
        if (sscanf(line, " %*d: %32[0-9A-Fa-f]:%x %32[0-9A-Fa-f]:%x %x %*x:%*x %*x:%*x %*x %*u %*u %lu",
                   la, &c.lp, ra, &c.rp, &c.st, &c.inode) != 6)
            continue;
        if (out) {
            if (n == cap) {
                conn *r = realloc(rows, (cap = cap ? cap * 2 : 64) * sizeof *rows);
                if (!r) {
                    free(rows);
                    fclose(f);
                    return -1;
                }
                rows = r;
            }
            parse_addr(la, c.la, v6 ? 4 : 1);
            parse_addr(ra, c.ra, v6 ? 4 : 1);
            rows[n] = c;
        }
        n++;
    }
    fclose(f);
    if (out)
        *out = rows;
    return n;
}

static int by_inode(const void *a, const void *b)
{
    unsigned long x = ((const conn *)a)->inode, y = ((const conn *)b)->inode;
    return x < y ? -1 : x > y;
}

/* Windows' sorted order: local address, local port, remote address, remote port. */
static int by_endpoints(const void *a, const void *b)
{
    const conn *x = a, *y = b;
    int d = memcmp(x->la, y->la, 16);
    if (!d) d = (int)x->lp - (int)y->lp;
    if (!d) d = memcmp(x->ra, y->ra, 16);
    if (!d) d = (int)x->rp - (int)y->rp;
    return d;
}

/* Sets each row's pid from the processes' socket fds; rows must be sorted by inode. */
static void find_owners(conn *rows, long n)
{
    DIR *proc = opendir("/proc");
    if (!proc)
        return;
    struct dirent *p;
    while ((p = readdir(proc))) {
        char *end;
        long pid = strtol(p->d_name, &end, 10);
        if (*end || pid <= 0)
            continue;
        char path[64], link[64];
        snprintf(path, sizeof path, "/proc/%ld/fd", pid);
        DIR *fds = opendir(path);
        if (!fds)
            continue;
        struct dirent *fd;
        while ((fd = readdir(fds))) {
            ssize_t len = readlinkat(dirfd(fds), fd->d_name, link, sizeof link - 1);
            if (len <= 0)
                continue;
            link[len] = 0;
            conn key;
            if (sscanf(link, "socket:[%lu]", &key.inode) != 1 || key.inode == 0)
                continue;
            conn *c = bsearch(&key, rows, n, sizeof *rows, by_inode);
            if (c && !c->pid)
                c->pid = (uint32_t)pid;
        }
        closedir(fds);
    }
    closedir(proc);
}

uint32_t GetExtendedTcpTable(void *pTcpTable, uint32_t *pdwSize, int32_t bOrder, uint32_t ulAf,
                             int32_t TableClass, uint32_t Reserved)
{
    (void)Reserved;
    if (!pdwSize || (ulAf != WIN_AF_INET && ulAf != WIN_AF_INET6))
        return ERROR_INVALID_PARAMETER;
    if (TableClass != TCP_TABLE_OWNER_PID_ALL)
        return ERROR_NOT_SUPPORTED;
    int v6 = ulAf == WIN_AF_INET6;
    size_t rowsize = v6 ? sizeof(row6) : sizeof(row4);

    if (!pTcpTable) { /* size query: count rows only */
        long n = read_table(v6, NULL);
        if (n < 0)
            return ERROR_NOT_SUPPORTED;
        *pdwSize = (uint32_t)(4 + (n + SLACK_ROWS) * rowsize);
        return ERROR_INSUFFICIENT_BUFFER;
    }

    conn *rows = NULL;
    long n = read_table(v6, &rows);
    if (n < 0)
        return ERROR_NOT_SUPPORTED;
    if (4 + n * rowsize > *pdwSize) {
        free(rows);
        *pdwSize = (uint32_t)(4 + (n + SLACK_ROWS) * rowsize);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    if (n) {
        qsort(rows, n, sizeof *rows, by_inode);
        find_owners(rows, n);
        if (bOrder)
            qsort(rows, n, sizeof *rows, by_endpoints);
    }

    uint8_t *buf = pTcpTable;
    uint32_t count = (uint32_t)n;
    memcpy(buf, &count, 4);
    for (long i = 0; i < n; i++) {
        const conn *c = &rows[i];
        uint32_t st = c->st < sizeof state_map / sizeof *state_map ? state_map[c->st] : 0;
        /* Ports: network byte order in the low 16 bits of the DWORD. */
        uint32_t lp = htons((uint16_t)c->lp), rp = htons((uint16_t)c->rp);
        if (v6) {
            row6 r = {0};
            memcpy(r.ucLocalAddr, c->la, 16);
            memcpy(r.ucRemoteAddr, c->ra, 16);
            r.dwLocalPort = lp;
            r.dwRemotePort = rp;
            r.dwState = st;
            r.dwOwningPid = c->pid;
            memcpy(buf + 4 + i * rowsize, &r, rowsize);
        } else {
            row4 r = {0};
            memcpy(&r.dwLocalAddr, c->la, 4);
            memcpy(&r.dwRemoteAddr, c->ra, 4);
            r.dwLocalPort = lp;
            r.dwRemotePort = rp;
            r.dwState = st;
            r.dwOwningPid = c->pid;
            memcpy(buf + 4 + i * rowsize, &r, rowsize);
        }
    }
    free(rows);
    return NO_ERROR;
}
