/* Stand-in for iphlpapi.dll's GetExtendedTcpTable: the IPv4 listening sockets with their owning
 * process, read from /proc/net/tcp and the socket links under /proc/<pid>/fd. */

#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <arpa/inet.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_SUPPORTED 50
#define AF_INET_WIN 2
#define TCP_TABLE_OWNER_PID_LISTENER 3
#define MIB_TCP_STATE_LISTEN 2

typedef struct {
    unsigned int state, local_addr, local_port, remote_addr, remote_port, owning_pid;
} tcp_row;

/* The pid holding the socket with this inode, or 0 when no process can be seen to. */
static unsigned int owner_of(unsigned long inode)
{
    char want[64], path[600], link[64];
    snprintf(want, sizeof want, "socket:[%lu]", inode);
    DIR *procs = opendir("/proc");
    if (!procs) return 0;
    unsigned int found = 0;
    struct dirent *p;
    while (!found && (p = readdir(procs))) {
        if (p->d_name[0] < '0' || p->d_name[0] > '9') continue;
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        DIR *fds = opendir(path);
        if (!fds) continue;
        struct dirent *f;
        while ((f = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, f->d_name);
            ssize_t n = readlink(path, link, sizeof link - 1);
            if (n <= 0) continue;
            link[n] = 0;
            if (strcmp(link, want) == 0) { found = (unsigned int)atoi(p->d_name); break; }
        }
        closedir(fds);
    }
    closedir(procs);
    return found;
}

unsigned int GetExtendedTcpTable(void *table, int *size, int order, int af, int table_class, unsigned int reserved)
{
    (void)order; (void)reserved;
    if (af != AF_INET_WIN || table_class != TCP_TABLE_OWNER_PID_LISTENER) return ERROR_NOT_SUPPORTED;

    tcp_row *rows = NULL;
    int count = 0, cap = 0;
    FILE *tcp = fopen("/proc/net/tcp", "r");
    if (tcp) {
        char line[512];
        fgets(line, sizeof line, tcp); /* the column titles */
        while (fgets(line, sizeof line, tcp)) {
            unsigned int laddr, lport, raddr, rport, state;
            unsigned long inode;
            if (sscanf(line, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*u %lu",
                       &laddr, &lport, &raddr, &rport, &state, &inode) != 6 || state != 0x0A) continue;
            if (count == cap) {
                cap = cap ? cap * 2 : 16;
                rows = realloc(rows, cap * sizeof *rows);
            }
            /* The address is already in network order as read; Windows keeps the port in network
             * order in the low 16 bits. */
            rows[count++] = (tcp_row){ MIB_TCP_STATE_LISTEN, laddr, htons((unsigned short)lport), 0, 0, owner_of(inode) };
        }
        fclose(tcp);
    }

    int needed = (int)(sizeof(unsigned int) + count * sizeof(tcp_row));
    if (!table || *size < needed) {
        *size = needed;
        free(rows);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    *(unsigned int *)table = (unsigned int)count;
    if (count) memcpy((char *)table + sizeof(unsigned int), rows, count * sizeof(tcp_row));
    *size = needed;
    free(rows);
    return 0;
}
