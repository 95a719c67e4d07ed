/*
 * Stand-in for the Windows DLLs that the client and the tunnel helper call through P/Invoke
 * (user32, wininet, msi, kernel32, iphlpapi), for Mono on Linux. Only the called functions are
 * here. Mono finds this library through the dllmaps that stubs/setup.sh writes into
 * $HOME/.mono/config.
 *
 * The TAP-Windows adapter is a Linux tap interface. CreateFile attaches to it and hands Mono a
 * descriptor that Mono opened itself (Mono's FileStream refuses any other) with one end of a
 * packet socket pair put in its place; a thread between that pair and the tap does what the
 * TAP-Windows driver does in TUN mode: it answers ARP and moves bare IPv4 packets.
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <unistd.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <arpa/inet.h>
#include <netinet/in.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <linux/if_tun.h>
#include <linux/netlink.h>
#include <linux/rtnetlink.h>
#include <mono/jit/jit.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/object.h>

/* ---- user32: there is no Windows window system to command ---- */

int IsIconic(void *hwnd) { return 0; }
int ShowWindow(void *hwnd, int cmdShow) { return 0; }
int SetForegroundWindow(void *hwnd) { return 0; }
int HideCaret(void *hwnd) { return 1; }

/* ---- wininet ---- */

#define INTERNET_CONNECTION_LAN 0x02

/* Connected while a non-loopback interface is up. */
int InternetGetConnectedState(int *description, int reserved)
{
    struct ifaddrs *list, *ifa;
    int connected = 0;
    if (getifaddrs(&list) == 0)
    {
        for (ifa = list; ifa != NULL; ifa = ifa->ifa_next)
        {
            if ((ifa->ifa_flags & IFF_UP) && !(ifa->ifa_flags & IFF_LOOPBACK))
            {
                connected = 1;
            }
        }
        freeifaddrs(list);
    }
    if (description != NULL)
    {
        *description = connected ? INTERNET_CONNECTION_LAN : 0;
    }
    return connected;
}

/* ---- msi: the installed products are named by ALWAYSHOME_MSI_PRODUCTS (';'-separated) ---- */

#define ERROR_SUCCESS 0
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608

static const char *DEFAULT_PRODUCTS =
    "Microsoft Visual C++ 2015 x64 Minimum Runtime - 14.0.24215;"
    "Microsoft Visual C++ 2015 x86 Minimum Runtime - 14.0.24215";

/* Copies the index-th product name into name; returns 0 when there is no such product. */
static int product_name(unsigned index, char *name, size_t size)
{
    const char *list = getenv("ALWAYSHOME_MSI_PRODUCTS");
    const char *start = list != NULL ? list : DEFAULT_PRODUCTS;
    unsigned i = 0;
    while (*start != '\0')
    {
        const char *end = strchr(start, ';');
        size_t len = end != NULL ? (size_t)(end - start) : strlen(start);
        if (len > 0)
        {
            if (i == index)
            {
                snprintf(name, size, "%.*s", (int)len, start);
                return 1;
            }
            i++;
        }
        if (end == NULL)
        {
            break;
        }
        start = end + 1;
    }
    return 0;
}

/* Product codes are GUIDs whose last part is the product's index. */
unsigned MsiEnumProducts(unsigned index, char *productCode)
{
    char name[512];
    if (!product_name(index, name, sizeof name))
    {
        return ERROR_NO_MORE_ITEMS;
    }
    sprintf(productCode, "{00000000-0000-0000-0000-%012u}", index);
    return ERROR_SUCCESS;
}

unsigned MsiGetProductInfo(const char *product, const char *property, char *value, unsigned *valueSize)
{
    char name[512];
    unsigned index;
    if (sscanf(product, "{00000000-0000-0000-0000-%12u}", &index) != 1 || !product_name(index, name, sizeof name))
    {
        return ERROR_UNKNOWN_PRODUCT;
    }
    if (strcmp(property, "ProductName") != 0)
    {
        return ERROR_UNKNOWN_PROPERTY;
    }
    if (strlen(name) >= *valueSize)
    {
        *valueSize = strlen(name);
        return ERROR_MORE_DATA;
    }
    strcpy(value, name);
    *valueSize = strlen(name);
    return ERROR_SUCCESS;
}

/* ---- kernel32 ---- */

/* The pid of the peer of the named pipe, which under Mono is a Unix socket. */
int GetNamedPipeClientProcessId(intptr_t pipe, unsigned *clientProcessId)
{
    struct ucred cred;
    socklen_t len = sizeof cred;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &cred, &len) != 0)
    {
        return 0;
    }
    *clientProcessId = (unsigned)cred.pid;
    return 1;
}

#define MAX_TAPS 8

struct tap
{
    intptr_t handle;        /* the descriptor handed to Mono */
    int tapfd;              /* the Linux tap */
    int peer;               /* our end of the socket pair */
    volatile int stop;
    char ifname[IFNAMSIZ];
    unsigned char mac[6];   /* the tap interface's own address */
    uint32_t gchandle;      /* keeps Mono's stream, owner of handle, alive */
    pthread_t thread;
};

static struct tap taps[MAX_TAPS];
static pthread_mutex_t taps_lock = PTHREAD_MUTEX_INITIALIZER;
/* The far end's address, as the TAP-Windows driver answers ARP with one of its own. */
static const unsigned char PEER_MAC[6] = { 0x00, 0xff, 0x54, 0x41, 0x50, 0x01 };

static struct tap *find_tap(intptr_t handle)
{
    for (int i = 0; i < MAX_TAPS; i++)
    {
        if (taps[i].handle == handle && taps[i].tapfd > 0)
        {
            return &taps[i];
        }
    }
    return NULL;
}

/* Frames from the kernel: ARP requests are answered, IPv4 goes to the helper without its header.
   Packets from the helper go to the kernel inside an Ethernet header. */
static void *tap_thread(void *arg)
{
    struct tap *t = arg;
    unsigned char frame[2048];
    struct pollfd fds[2] = { { t->tapfd, POLLIN, 0 }, { t->peer, POLLIN, 0 } };
    while (!t->stop)
    {
        if (poll(fds, 2, 100) <= 0)
        {
            continue;
        }
        if (fds[0].revents & POLLIN)
        {
            ssize_t n = read(t->tapfd, frame, sizeof frame);
            if (n >= 42 && frame[12] == 0x08 && frame[13] == 0x06 && frame[21] == 1)
            {
                unsigned char ip[4];
                memcpy(ip, frame + 38, 4);                /* the address asked for */
                memcpy(frame, frame + 6, 6);              /* Ethernet: back to the asker */
                memcpy(frame + 6, PEER_MAC, 6);
                frame[21] = 2;                            /* ARP reply */
                memcpy(frame + 32, frame + 22, 10);       /* target = the asker */
                memcpy(frame + 22, PEER_MAC, 6);
                memcpy(frame + 28, ip, 4);
                if (write(t->tapfd, frame, 42) < 0)
                {
                    perror("tap arp");
                }
            }
            else if (n > 14 && frame[12] == 0x08 && frame[13] == 0x00)
            {
                if (write(t->peer, frame + 14, n - 14) < 0)
                {
                    perror("tap read");
                }
            }
        }
        if (fds[1].revents & POLLIN)
        {
            ssize_t n = read(t->peer, frame + 14, sizeof frame - 14);
            if (n > 0)
            {
                memcpy(frame, t->mac, 6);
                memcpy(frame + 6, PEER_MAC, 6);
                frame[12] = 0x08;
                frame[13] = 0x00;
                if (write(t->tapfd, frame, n + 14) < 0)
                {
                    perror("tap write");
                }
            }
        }
    }
    return NULL;
}

/* Lets Mono open a file, so that Mono knows the descriptor; returns it and the stream's gchandle. */
static int mono_owned_descriptor(uint32_t *gchandle)
{
    MonoClass *file = mono_class_from_name(mono_get_corlib(), "System.IO", "File");
    MonoMethod *open = mono_class_get_method_from_name(file, "Open", 4);
    int mode = 3, access = 3, share = 3;    /* Open, ReadWrite, ReadWrite */
    void *args[4] = { mono_string_new(mono_domain_get(), "/dev/null"), &mode, &access, &share };
    MonoObject *exc = NULL;
    MonoObject *stream = mono_runtime_invoke(open, NULL, args, &exc);
    if (exc != NULL || stream == NULL)
    {
        return -1;
    }
    MonoMethod *getHandle = mono_class_get_method_from_name(mono_object_get_class(stream), "get_Handle", 0);
    MonoObject *handle = mono_runtime_invoke(getHandle, stream, NULL, &exc);
    if (exc != NULL)
    {
        return -1;
    }
    *gchandle = mono_gchandle_new(stream, 0);
    return (int)*(intptr_t *)mono_object_unbox(handle);
}

/* Opens \\.\Global\<adapter id>.tap: the tap interface named by the adapter id. */
intptr_t CreateFile(const char *filename, unsigned access, unsigned share, int security, unsigned creation, int flags, intptr_t templateFile)
{
    const char *name = strrchr(filename, '\\');
    struct ifreq ifr;
    int pair[2];
    struct tap *t = NULL;

    name = name != NULL ? name + 1 : filename;
    memset(&ifr, 0, sizeof ifr);
    snprintf(ifr.ifr_name, IFNAMSIZ, "%.*s", (int)(strlen(name) > 4 ? strlen(name) - 4 : 0), name);
    int tapfd = open("/dev/net/tun", O_RDWR);
    if (tapfd < 0)
    {
        return -1;
    }
    ifr.ifr_flags = IFF_TAP | IFF_NO_PI;
    int sock = socket(AF_INET, SOCK_DGRAM, 0);
    if (ioctl(tapfd, TUNSETIFF, &ifr) != 0 || ioctl(sock, SIOCGIFHWADDR, &ifr) != 0
        || socketpair(AF_UNIX, SOCK_SEQPACKET, 0, pair) != 0)
    {
        close(sock);
        close(tapfd);
        return -1;
    }
    close(sock);
    pthread_mutex_lock(&taps_lock);
    for (int i = 0; i < MAX_TAPS && t == NULL; i++)
    {
        if (taps[i].tapfd <= 0)
        {
            t = &taps[i];
        }
    }
    if (t != NULL)
    {
        memset(t, 0, sizeof *t);
        t->handle = mono_owned_descriptor(&t->gchandle);
        t->tapfd = tapfd;
        t->peer = pair[1];
        memcpy(t->mac, ifr.ifr_hwaddr.sa_data, 6);
        snprintf(t->ifname, IFNAMSIZ, "%s", ifr.ifr_name);
        dup2(pair[0], (int)t->handle);
        pthread_create(&t->thread, NULL, tap_thread, t);
    }
    pthread_mutex_unlock(&taps_lock);
    close(pair[0]);
    return t != NULL ? t->handle : -1;
}

/* Asks rtnetlink to set the interface's operational state (IF_OPER_UP or IF_OPER_DOWN); returns
   whether /sys then reports it up. */
static int set_operstate(const char *ifname, unsigned char state)
{
    struct
    {
        struct nlmsghdr header;
        struct ifinfomsg info;
        struct rtattr attr;
        unsigned char value[4];
    } request;
    memset(&request, 0, sizeof request);
    request.header.nlmsg_len = sizeof request;
    request.header.nlmsg_type = RTM_NEWLINK;
    request.header.nlmsg_flags = NLM_F_REQUEST;
    request.info.ifi_index = (int)if_nametoindex(ifname);
    request.attr.rta_type = IFLA_OPERSTATE;
    request.attr.rta_len = RTA_LENGTH(1);
    request.value[0] = state;
    int sock = socket(AF_NETLINK, SOCK_RAW, NETLINK_ROUTE);
    if (send(sock, &request, sizeof request, 0) < 0)
    {
        perror("operstate");
    }
    close(sock);
    char path[64], current[16] = "";
    snprintf(path, sizeof path, "/sys/class/net/%s/operstate", ifname);
    FILE *file = fopen(path, "r");
    if (file != NULL)
    {
        if (fscanf(file, "%15s", current) != 1)
        {
            current[0] = '\0';
        }
        fclose(file);
    }
    return strcmp(current, "up") == 0;
}

#define IF_OPER_DOWN 2                       /* from linux/if.h, which clashes with net/if.h */
#define IF_OPER_UP 6
#define TAP_IOCTL_SET_MEDIA_STATUS 0x220018  /* TAP_CONTROL_CODE(6, METHOD_BUFFERED) */
#define TAP_IOCTL_CONFIG_TUN 0x220028        /* TAP_CONTROL_CODE(10, METHOD_BUFFERED) */

int DeviceIoControl(intptr_t device, unsigned code, void *in, unsigned inSize, void *out, unsigned outSize, int *bytesReturned, intptr_t overlapped)
{
    struct tap *t = find_tap(device);
    if (t == NULL)
    {
        return 0;
    }
    *bytesReturned = 0;
    if (code == TAP_IOCTL_SET_MEDIA_STATUS && inSize >= 4)
    {
        /* Media connected: the interface goes up, and so does its operational state. */
        int connected = *(int *)in;
        struct ifreq ifr;
        int sock = socket(AF_INET, SOCK_DGRAM, 0);
        memset(&ifr, 0, sizeof ifr);
        snprintf(ifr.ifr_name, IFNAMSIZ, "%s", t->ifname);
        ioctl(sock, SIOCGIFFLAGS, &ifr);
        ifr.ifr_flags = connected ? (ifr.ifr_flags | IFF_UP) : (ifr.ifr_flags & ~IFF_UP);
        int ok = ioctl(sock, SIOCSIFFLAGS, &ifr) == 0;
        close(sock);
        /* The kernel takes up to a second to see the carrier of a tap that was down; the call
           returns once the adapter reports its new state, as the driver's does. */
        for (int i = 0; i < 30 && set_operstate(t->ifname, connected ? IF_OPER_UP : IF_OPER_DOWN) != connected; i++)
        {
            usleep(100000);
        }
        return ok;
    }
    /* TUN mode: the tap thread already carries bare IPv4 packets. */
    return code == TAP_IOCTL_CONFIG_TUN;
}

int CloseHandle(intptr_t handle)
{
    struct tap *t = find_tap(handle);
    if (t == NULL)
    {
        return close((int)handle) == 0;
    }
    t->stop = 1;
    pthread_join(t->thread, NULL);
    close(t->peer);
    close(t->tapfd);
    t->tapfd = 0;
    /* Mono's own stream closes the descriptor it owns: FileStream.Dispose(true). */
    MonoObject *stream = mono_gchandle_get_target(t->gchandle);
    MonoMethod *dispose = mono_class_get_method_from_name(mono_object_get_class(stream), "Dispose", 1);
    MonoObject *exc = NULL;
    int disposing = 1;
    void *args[1] = { &disposing };
    mono_runtime_invoke(dispose, stream, args, &exc);
    mono_gchandle_free(t->gchandle);
    return 1;
}

/* ---- iphlpapi ---- */

/* The index of the interface the kernel would use to reach destAddr (network byte order). */
int GetBestInterface(uint32_t destAddr, unsigned *bestIfIndex)
{
    struct sockaddr_in dest, local;
    socklen_t len = sizeof local;
    struct ifaddrs *list, *ifa;
    int result = 1;

    memset(&dest, 0, sizeof dest);
    dest.sin_family = AF_INET;
    dest.sin_port = htons(9);
    dest.sin_addr.s_addr = destAddr;
    int sock = socket(AF_INET, SOCK_DGRAM, 0);
    /* Connecting a UDP socket only looks up the route; nothing is sent. */
    if (connect(sock, (struct sockaddr *)&dest, sizeof dest) != 0 || getsockname(sock, (struct sockaddr *)&local, &len) != 0)
    {
        close(sock);
        return 1;
    }
    close(sock);
    if (getifaddrs(&list) != 0)
    {
        return 1;
    }
    for (ifa = list; ifa != NULL; ifa = ifa->ifa_next)
    {
        if (ifa->ifa_addr != NULL && ifa->ifa_addr->sa_family == AF_INET
            && ((struct sockaddr_in *)ifa->ifa_addr)->sin_addr.s_addr == local.sin_addr.s_addr)
        {
            *bestIfIndex = if_nametoindex(ifa->ifa_name);
            result = 0;
            break;
        }
    }
    freeifaddrs(list);
    return result;
}
