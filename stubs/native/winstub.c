/*
 * Stand-in (Linux) for the Windows hosts the BelneNia engine calls through DllImport:
 * the Wintun driver (wintun.dll), kernel32.dll, iphlpapi.dll and psapi.dll. Built by the engine's
 * build (stubs/native/native.targets) as one shared library and copied beside each program four
 * times, under those four names. Only the functions the engine's Native/ wrappers and the core's
 * PcBoost declare.
 *
 * - Wintun adapter = a Linux TUN device (/dev/net/tun, IFF_TUN | IFF_NO_PI); LUID = ifindex;
 *   a session reads/writes whole IP packets on the TUN fd, its read-wait event is that fd.
 * - kernel32 events = eventfds; WaitForMultipleObjects = poll() on the handles' fds.
 * - iphlpapi: address and routes set by ioctl from the x64 MIB_UNICASTIPADDRESS_ROW /
 *   MIB_IPFORWARD_ROW2 bytes IpHelper.cs writes.
 * - psapi EmptyWorkingSet trims nothing here (Linux pages memory its own way) and answers success.
 * Errors come back as Win32 codes where the engine tests them (259, 38, 5010, 1168), else errno.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <linux/if_tun.h>
#include <net/if.h>
#include <net/route.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/eventfd.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

enum { ERROR_HANDLE_EOF = 38, ERROR_INVALID_PARAMETER = 87, ERROR_NO_MORE_ITEMS = 259,
       ERROR_NOT_FOUND = 1168, ERROR_OBJECT_ALREADY_EXISTS = 5010, WAIT_TIMEOUT = 0x102 };

/* Every HANDLE the engine waits on: an event (auto- or manual-reset) or a session's read-wait. */
enum { EVENT_AUTO = 1, EVENT_MANUAL = 2, READ_WAIT = 3 };
typedef struct { int kind; int fd; } handle;

typedef struct { int fd; int index; char name[IFNAMSIZ]; } adapter;
typedef struct { handle read_wait; adapter *adapter; volatile int ended; } session;

static int ctl_socket(void) { return socket(AF_INET, SOCK_DGRAM | SOCK_CLOEXEC, 0); }

/* ---------------- wintun.dll ---------------- */

EXPORT adapter *WintunCreateAdapter(const uint16_t *name, const uint16_t *type, const void *guid)
{
    (void)type; (void)guid;
    adapter *a = calloc(1, sizeof *a);
    /* UTF-16 → an interface name: ASCII only, space, '/' and ':' become '-', at most 15 chars. */
    for (int i = 0; name[i] && i < IFNAMSIZ - 1; i++)
        a->name[i] = (name[i] > ' ' && name[i] < 127 && name[i] != '/' && name[i] != ':') ? (char)name[i] : '-';

    struct ifreq ifr = { 0 };
    memcpy(ifr.ifr_name, a->name, IFNAMSIZ);
    ifr.ifr_flags = IFF_TUN | IFF_NO_PI;
    int err, s = -1;
    a->fd = open("/dev/net/tun", O_RDWR | O_CLOEXEC);
    if (a->fd < 0 || ioctl(a->fd, TUNSETIFF, &ifr) < 0) goto fail;
    if ((s = ctl_socket()) < 0 || ioctl(s, SIOCGIFINDEX, &ifr) < 0) goto fail;
    a->index = ifr.ifr_ifindex;
    if (ioctl(s, SIOCGIFFLAGS, &ifr) < 0) goto fail;
    ifr.ifr_flags |= IFF_UP;
    if (ioctl(s, SIOCSIFFLAGS, &ifr) < 0) goto fail;
    close(s);
    return a;
fail:
    err = errno;
    if (s >= 0) close(s);
    if (a->fd >= 0) close(a->fd);
    free(a);
    errno = err;
    return NULL;
}

/* Closing the fd removes the (non-persistent) TUN device with its address and routes. */
EXPORT void WintunCloseAdapter(adapter *a)
{
    if (!a) return;
    close(a->fd);
    free(a);
}

EXPORT void WintunGetAdapterLUID(adapter *a, uint64_t *luid) { *luid = (uint64_t)a->index; }

EXPORT session *WintunStartSession(adapter *a, uint32_t capacity)
{
    /* Wintun accepts a power of two between 128 KiB and 64 MiB; the TUN queue is the real buffer. */
    if (capacity < 0x20000 || capacity > 0x4000000 || (capacity & (capacity - 1))) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    int flags = fcntl(a->fd, F_GETFL);
    if (flags < 0 || fcntl(a->fd, F_SETFL, flags | O_NONBLOCK) < 0) return NULL;
    session *s = calloc(1, sizeof *s);
    s->read_wait.kind = READ_WAIT;
    s->read_wait.fd = a->fd;
    s->adapter = a;
    return s;
}

EXPORT void WintunEndSession(session *s)
{
    if (!s) return;
    s->ended = 1;
    free(s);
}

EXPORT handle *WintunGetReadWaitEvent(session *s) { return &s->read_wait; }

EXPORT uint8_t *WintunReceivePacket(session *s, uint32_t *size)
{
    if (s->ended) { errno = ERROR_HANDLE_EOF; return NULL; }
    uint8_t *buf = malloc(65535);
    ssize_t n = read(s->adapter->fd, buf, 65535);
    if (n <= 0)
    {
        int again = n < 0 && (errno == EAGAIN || errno == EWOULDBLOCK || errno == EINTR);
        free(buf);
        errno = again ? ERROR_NO_MORE_ITEMS : ERROR_HANDLE_EOF;
        return NULL;
    }
    *size = (uint32_t)n;
    return buf;
}

EXPORT void WintunReleaseReceivePacket(session *s, uint8_t *packet) { (void)s; free(packet); }

/* The packet size sits in a hidden header in front of the buffer handed out. */
EXPORT uint8_t *WintunAllocateSendPacket(session *s, uint32_t size)
{
    if (s->ended) { errno = ERROR_HANDLE_EOF; return NULL; }
    if (size > 0xFFFF) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    uint8_t *buf = malloc(8 + size);
    if (!buf) return NULL;
    memcpy(buf, &size, sizeof size);
    return buf + 8;
}

EXPORT void WintunSendPacket(session *s, uint8_t *packet)
{
    uint32_t size;
    memcpy(&size, packet - 8, sizeof size);
    /* A full TUN queue drops the packet, as a full Wintun ring would. */
    if (write(s->adapter->fd, packet, size) < 0) { }
    free(packet - 8);
}

/* ---------------- kernel32.dll ---------------- */

EXPORT handle *CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
    (void)attributes; (void)name;
    int fd = eventfd(initialState ? 1 : 0, EFD_NONBLOCK | EFD_CLOEXEC);
    if (fd < 0) return NULL;
    handle *h = malloc(sizeof *h);
    h->kind = manualReset ? EVENT_MANUAL : EVENT_AUTO;
    h->fd = fd;
    return h;
}

EXPORT int SetEvent(handle *h)
{
    uint64_t one = 1;
    return write(h->fd, &one, sizeof one) == sizeof one;
}

/* Only events are closed here; the read-wait event belongs to its session. */
EXPORT int CloseHandle(handle *h)
{
    if (!h || (h->kind != EVENT_AUTO && h->kind != EVENT_MANUAL)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    close(h->fd);
    free(h);
    return 1;
}

/* Returns the index of the first signalled handle; an auto-reset event is reset on the way out. */
EXPORT uint32_t WaitForMultipleObjects(uint32_t count, handle **handles, int waitAll, uint32_t milliseconds)
{
    if (waitAll || count == 0 || count > 64) { errno = ERROR_INVALID_PARAMETER; return 0xFFFFFFFF; }
    struct pollfd fds[64];
    for (uint32_t i = 0; i < count; i++) fds[i] = (struct pollfd){ .fd = handles[i]->fd, .events = POLLIN };
    int timeout = milliseconds == 0xFFFFFFFF ? -1 : milliseconds > INT32_MAX ? INT32_MAX : (int)milliseconds;
    int r;
    while ((r = poll(fds, count, timeout)) < 0 && errno == EINTR) { }
    if (r < 0) return 0xFFFFFFFF;
    if (r == 0) return WAIT_TIMEOUT;
    for (uint32_t i = 0; i < count; i++)
    {
        if (!fds[i].revents) continue;
        if (handles[i]->kind == EVENT_AUTO)
        {
            uint64_t value;
            if (read(handles[i]->fd, &value, sizeof value) < 0) { }
        }
        return i;
    }
    return 0xFFFFFFFF;
}

/* ---------------- iphlpapi.dll ---------------- */

/* Row offsets (x64), the same IpHelper.cs writes. */
enum { UA_SIZE = 80, UA_ADDRESS = 4, UA_LUID = 32, UA_VALID = 52, UA_PREFERRED = 56, UA_PREFIX_LEN = 60,
       RT_SIZE = 104, RT_LUID = 0, RT_PREFIX = 16, RT_PREFIX_LEN = 40, RT_NEXT_HOP = 48,
       RT_VALID = 76, RT_PREFERRED = 80, RT_METRIC = 84 };

static void put32(uint8_t *row, int offset, uint32_t v) { memcpy(row + offset, &v, sizeof v); }
static uint32_t get32(const uint8_t *row, int offset) { uint32_t v; memcpy(&v, row + offset, sizeof v); return v; }

/* Interface name of a LUID (= ifindex); 0 when there is none. */
static int luid_name(const uint8_t *row, int offset, char name[IFNAMSIZ])
{
    uint64_t luid;
    memcpy(&luid, row + offset, sizeof luid);
    return luid <= UINT32_MAX && if_indextoname((unsigned)luid, name) != NULL;
}

static struct sockaddr_in sin_of(uint32_t network_order)
{
    return (struct sockaddr_in){ .sin_family = AF_INET, .sin_addr.s_addr = network_order };
}

static uint32_t mask_of(uint8_t prefix) { return htonl(prefix == 0 ? 0 : 0xFFFFFFFFu << (32 - prefix)); }

EXPORT void InitializeUnicastIpAddressEntry(uint8_t *row)
{
    memset(row, 0, UA_SIZE);
    put32(row, UA_VALID, 0xFFFFFFFF);
    put32(row, UA_PREFERRED, 0xFFFFFFFF);
}

EXPORT void InitializeIpForwardEntry(uint8_t *row)
{
    memset(row, 0, RT_SIZE);
    put32(row, RT_VALID, 0xFFFFFFFF);
    put32(row, RT_PREFERRED, 0xFFFFFFFF);
}

/* Address + netmask; the kernel then adds the on-link prefix route itself. */
EXPORT int CreateUnicastIpAddressEntry(const uint8_t *row)
{
    struct ifreq ifr = { 0 };
    if (!luid_name(row, UA_LUID, ifr.ifr_name)) return ERROR_NOT_FOUND;
    int s = ctl_socket(), err = 0;
    if (s < 0) return errno;
    struct sockaddr_in addr = sin_of(get32(row, UA_ADDRESS)), mask = sin_of(mask_of(row[UA_PREFIX_LEN]));
    memcpy(&ifr.ifr_addr, &addr, sizeof addr);
    if (ioctl(s, SIOCSIFADDR, &ifr) < 0) err = errno;
    memcpy(&ifr.ifr_netmask, &mask, sizeof mask);
    if (!err && ioctl(s, SIOCSIFNETMASK, &ifr) < 0) err = errno;
    close(s);
    return err == EEXIST ? ERROR_OBJECT_ALREADY_EXISTS : err;
}

static int route(unsigned long request, const uint8_t *row)
{
    char name[IFNAMSIZ];
    if (!luid_name(row, RT_LUID, name)) return ERROR_NOT_FOUND;
    struct rtentry rt = { 0 };
    struct sockaddr_in dst = sin_of(get32(row, RT_PREFIX)), mask = sin_of(mask_of(row[RT_PREFIX_LEN])),
                       hop = sin_of(get32(row, RT_NEXT_HOP));
    memcpy(&rt.rt_dst, &dst, sizeof dst);
    memcpy(&rt.rt_genmask, &mask, sizeof mask);
    memcpy(&rt.rt_gateway, &hop, sizeof hop);
    rt.rt_flags = RTF_UP | (row[RT_PREFIX_LEN] == 32 ? RTF_HOST : 0) | (hop.sin_addr.s_addr ? RTF_GATEWAY : 0);
    /* The kernel stores rt_metric - 1 (as route(8) does): metric 0 on delete matches any. */
    rt.rt_metric = (short)(get32(row, RT_METRIC) + 1);
    rt.rt_dev = name;
    int s = ctl_socket(), err = 0;
    if (s < 0) return errno;
    if (ioctl(s, request, &rt) < 0) err = errno;
    close(s);
    return err;
}

EXPORT int CreateIpForwardEntry2(const uint8_t *row)
{
    int err = route(SIOCADDRT, row);
    return err == EEXIST ? ERROR_OBJECT_ALREADY_EXISTS : err;
}

EXPORT int DeleteIpForwardEntry2(const uint8_t *row)
{
    int err = route(SIOCDELRT, row);
    return err == ESRCH ? ERROR_NOT_FOUND : err;
}

EXPORT int ConvertInterfaceLuidToIndex(const uint64_t *luid, uint32_t *index)
{
    char name[IFNAMSIZ];
    if (*luid > UINT32_MAX || !if_indextoname((unsigned)*luid, name)) return ERROR_NOT_FOUND;
    *index = (uint32_t)*luid;
    return 0;
}

EXPORT int EmptyWorkingSet(void *process) { (void)process; return 1; }
