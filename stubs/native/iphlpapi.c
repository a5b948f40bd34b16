/*
 * Stand-in for the IP Helper API (iphlpapi.dll) calls that Router makes, with Windows'
 * struct layouts and error codes. Mono finds it as libiphlpapi.so through LD_LIBRARY_PATH
 * (stubs/run). Its route table is this machine's IPv4 routes from /proc/net/route, read and
 * never changed, plus the routes it was asked to add, kept in the file "routes" of the
 * stand-in state folder so that every process sees them. The machine's real routes are
 * never touched.
 */
#include <net/if.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint32_t DWORD;

typedef struct
{
    DWORD dwForwardDest;
    DWORD dwForwardMask;
    DWORD dwForwardPolicy;
    DWORD dwForwardNextHop;
    DWORD dwForwardIfIndex;
    DWORD dwForwardType;
    DWORD dwForwardProto;
    DWORD dwForwardAge;
    DWORD dwForwardNextHopAS;
    DWORD dwForwardMetric1;
    DWORD dwForwardMetric2;
    DWORD dwForwardMetric3;
    DWORD dwForwardMetric4;
    DWORD dwForwardMetric5;
} MIB_IPFORWARDROW;

typedef struct
{
    DWORD dwNumEntries;
    MIB_IPFORWARDROW table[1];
} MIB_IPFORWARDTABLE;

#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_FOUND 1168
#define ERROR_NETWORK_UNREACHABLE 1231
#define ERROR_OBJECT_ALREADY_EXISTS 5010

#define MAX_ROUTES 512

/* Path of the added-routes file; creates the state folder when asked to. */
static const char *routes_path(int create)
{
    static char path[4096];
    const char *tmp = getenv("TMPDIR");
    snprintf(path, sizeof path, "%s/garnorio-standins", tmp && *tmp ? tmp : "/tmp");
    if (create)
    {
        mkdir(path, 0755);
    }
    strcat(path, "/routes");
    return path;
}

/* Reads the added routes (dest mask next-hop index type metric, in hex) into rows. */
static int load_added(MIB_IPFORWARDROW *rows, int max)
{
    FILE *f = fopen(routes_path(0), "r");
    int n = 0;
    MIB_IPFORWARDROW r;
    if (!f)
    {
        return 0;
    }
    memset(&r, 0, sizeof r);
    while (n < max && fscanf(f, "%x %x %x %x %x %x", &r.dwForwardDest, &r.dwForwardMask, &r.dwForwardNextHop,
                             &r.dwForwardIfIndex, &r.dwForwardType, &r.dwForwardMetric1) == 6)
    {
        r.dwForwardProto = 3;
        rows[n++] = r;
    }
    fclose(f);
    return n;
}

/* The whole table: the machine's own routes, then the added ones. */
static int load_table(MIB_IPFORWARDROW *rows, int max)
{
    FILE *f = fopen("/proc/net/route", "r");
    char line[512], name[IF_NAMESIZE + 1];
    unsigned dest, gateway, flags, refs, use, metric, mask;
    int n = 0;
    if (f)
    {
        while (n < max && fgets(line, sizeof line, f))
        {
            if (sscanf(line, "%16s %x %x %x %u %u %u %x", name, &dest, &gateway, &flags, &refs, &use, &metric, &mask) != 8)
            {
                continue; /* the header line */
            }
            memset(&rows[n], 0, sizeof rows[n]);
            rows[n].dwForwardDest = dest;
            rows[n].dwForwardMask = mask;
            rows[n].dwForwardNextHop = gateway;
            rows[n].dwForwardIfIndex = if_nametoindex(name);
            rows[n].dwForwardType = gateway ? 4 : 3;
            rows[n].dwForwardProto = 2;
            rows[n].dwForwardMetric1 = metric;
            n++;
        }
        fclose(f);
    }
    return n + load_added(rows + n, max - n);
}

static int same_route(const MIB_IPFORWARDROW *a, const MIB_IPFORWARDROW *b)
{
    return a->dwForwardDest == b->dwForwardDest && a->dwForwardMask == b->dwForwardMask
        && a->dwForwardNextHop == b->dwForwardNextHop && a->dwForwardIfIndex == b->dwForwardIfIndex;
}

static void write_row(FILE *f, const MIB_IPFORWARDROW *r)
{
    fprintf(f, "%x %x %x %x %x %x\n", r->dwForwardDest, r->dwForwardMask, r->dwForwardNextHop,
            r->dwForwardIfIndex, r->dwForwardType, r->dwForwardMetric1);
}

DWORD GetBestInterface(DWORD dest, DWORD *best_index)
{
    MIB_IPFORWARDROW rows[MAX_ROUTES];
    int n = load_table(rows, MAX_ROUTES), best = -1;
    for (int i = 0; i < n; i++)
    {
        if ((dest & rows[i].dwForwardMask) != rows[i].dwForwardDest)
        {
            continue;
        }
        /* Masks are in network byte order: the longest prefix has the most bits set. */
        if (best < 0 || __builtin_popcount(rows[i].dwForwardMask) > __builtin_popcount(rows[best].dwForwardMask)
            || (rows[i].dwForwardMask == rows[best].dwForwardMask && rows[i].dwForwardMetric1 < rows[best].dwForwardMetric1))
        {
            best = i;
        }
    }
    if (best < 0)
    {
        return ERROR_NETWORK_UNREACHABLE;
    }
    *best_index = rows[best].dwForwardIfIndex;
    return NO_ERROR;
}

DWORD GetIpForwardTable(MIB_IPFORWARDTABLE *table, DWORD *size, int order)
{
    MIB_IPFORWARDROW rows[MAX_ROUTES];
    int n = load_table(rows, MAX_ROUTES);
    DWORD needed = sizeof(DWORD) + n * sizeof(MIB_IPFORWARDROW);
    (void)order;
    if (!size)
    {
        return ERROR_INVALID_PARAMETER;
    }
    if (!table || *size < needed)
    {
        *size = needed;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    table->dwNumEntries = n;
    memcpy(table->table, rows, n * sizeof(MIB_IPFORWARDROW));
    return NO_ERROR;
}

DWORD CreateIpForwardEntry(const MIB_IPFORWARDROW *route)
{
    MIB_IPFORWARDROW rows[MAX_ROUTES];
    int n = load_table(rows, MAX_ROUTES);
    char name[IF_NAMESIZE];
    FILE *f;
    if (!route || (route->dwForwardDest & ~route->dwForwardMask) || !if_indextoname(route->dwForwardIfIndex, name))
    {
        return ERROR_INVALID_PARAMETER;
    }
    for (int i = 0; i < n; i++)
    {
        if (same_route(&rows[i], route))
        {
            return ERROR_OBJECT_ALREADY_EXISTS;
        }
    }
    f = fopen(routes_path(1), "a");
    if (!f)
    {
        return ERROR_INVALID_PARAMETER;
    }
    write_row(f, route);
    fclose(f);
    return NO_ERROR;
}

/* Deletes an added route; the machine's own routes are never changed. */
DWORD DeleteIpForwardEntry(const MIB_IPFORWARDROW *route)
{
    MIB_IPFORWARDROW rows[MAX_ROUTES];
    int n = load_added(rows, MAX_ROUTES), found = 0;
    FILE *f;
    for (int i = 0; i < n && !found; i++)
    {
        found = same_route(&rows[i], route);
    }
    if (!found)
    {
        return ERROR_NOT_FOUND;
    }
    f = fopen(routes_path(1), "w");
    for (int i = 0; f && i < n; i++)
    {
        if (!same_route(&rows[i], route))
        {
            write_row(f, &rows[i]);
        }
    }
    if (f)
    {
        fclose(f);
    }
    return NO_ERROR;
}
