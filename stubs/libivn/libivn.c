/*
 * Stand-in for the tunnel engine libivn.dll that the helper (WindowsIVN) drives. It keeps what the
 * setters give it and connects to no address: it is the far end of the tunnel itself. It answers
 * ICMP echo requests with echo replies through the write callback, and while APP_Run runs it hands
 * out notifications in the helper's format (backtick-separated, the id second): "TUN-Start" once an
 * account has been set, then every second "TUN-Traffic" with "<bytes in>,<bytes out>" counted from
 * the packets that really passed. The service's commands ("offline", "restart") come from a file
 * named ivn-command in the working directory: its first word is handed out once, then the file is
 * removed.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <unistd.h>
#include <pthread.h>

typedef void (*tun_write_callback)(void *data, int32_t len);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static tun_write_callback tun_write = NULL;
static char account[256];
static char host_ips[1024];
static volatile int running = 0;
static long long bytes_in = 0, bytes_out = 0;
static unsigned sequence = 0;

#define QUEUE_SIZE 64
static char queue[QUEUE_SIZE][256];
static int queue_head = 0, queue_count = 0;

static void notify(const char *id, const char *detail)
{
    pthread_mutex_lock(&lock);
    if (queue_count < QUEUE_SIZE)
    {
        snprintf(queue[(queue_head + queue_count) % QUEUE_SIZE], 256, "%u`%s`%s", ++sequence, id, detail);
        queue_count++;
    }
    pthread_mutex_unlock(&lock);
}

uint32_t appX_Init(void)
{
    pthread_mutex_lock(&lock);
    running = 1;
    bytes_in = bytes_out = 0;
    queue_count = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

int32_t appX_SetHostIp(const char *hostname, const char *ipaddresses)
{
    snprintf(host_ips, sizeof host_ips, "%s", ipaddresses);
    return 0;
}

int32_t appX_SetCloudMaintainUpgradeNtsfServerInfo(const char *cloud, const char *maintain, const char *upgrade, const char *ntsf)
{
    return 0;
}

int32_t appX_SetAccountInfo(const char *name, const char *password, uint8_t fromCountry, uint8_t fromZoneIsp, uint8_t toCountry, uint8_t service)
{
    snprintf(account, sizeof account, "%s", name);
    return 0;
}

void appX_SetTunWriteCallback(tun_write_callback callback)
{
    tun_write = callback;
}

void appX_SetAppVersion(const char *version)
{
}

void appX_SetDnsServerInfo(const char *dnsServerInfo)
{
}

void appX_SetDeviceInfo(const char *identifier, const char *name, const char *model, const char *osVersion)
{
}

/* Copies the oldest notification, NUL-terminated, into buffer; returns its length or 0. */
int32_t UP_REQ_GetBroadcast(char *buffer)
{
    int32_t len = 0;
    pthread_mutex_lock(&lock);
    if (queue_count > 0)
    {
        strcpy(buffer, queue[queue_head]);
        len = (int32_t)strlen(buffer);
        queue_head = (queue_head + 1) % QUEUE_SIZE;
        queue_count--;
    }
    pthread_mutex_unlock(&lock);
    return len;
}

static uint16_t checksum(const uint8_t *data, int len)
{
    uint32_t sum = 0;
    for (int i = 0; i + 1 < len; i += 2)
    {
        sum += (uint32_t)(data[i] << 8 | data[i + 1]);
    }
    if (len & 1)
    {
        sum += (uint32_t)(data[len - 1] << 8);
    }
    while (sum >> 16)
    {
        sum = (sum & 0xffff) + (sum >> 16);
    }
    return (uint16_t)~sum;
}

/* A packet from the tun adapter: counted out; an ICMP echo request is answered. */
int32_t DOWN_NTFY_RecvTunPacket(uint8_t *data, int32_t len)
{
    pthread_mutex_lock(&lock);
    bytes_out += len;
    pthread_mutex_unlock(&lock);
    int header = (data[0] & 0x0f) * 4;
    if (len < header + 8 || (data[0] >> 4) != 4 || data[9] != 1 || data[header] != 8 || tun_write == NULL)
    {
        return 0;
    }
    uint8_t reply[2048];
    memcpy(reply, data, len);
    memcpy(reply + 12, data + 16, 4);
    memcpy(reply + 16, data + 12, 4);
    reply[8] = 64;
    reply[10] = reply[11] = 0;
    uint16_t sum = checksum(reply, header);
    reply[10] = sum >> 8;
    reply[11] = sum & 0xff;
    reply[header] = 0;
    reply[header + 2] = reply[header + 3] = 0;
    sum = checksum(reply + header, len - header);
    reply[header + 2] = sum >> 8;
    reply[header + 3] = sum & 0xff;
    pthread_mutex_lock(&lock);
    bytes_in += len;
    pthread_mutex_unlock(&lock);
    tun_write(reply, len);
    return 0;
}

/* Hands out the first word of ./ivn-command as a notification, once. */
static void read_command_file(void)
{
    char word[64];
    FILE *file = fopen("ivn-command", "r");
    if (file == NULL)
    {
        return;
    }
    int found = fscanf(file, "%63s", word) == 1;
    fclose(file);
    remove("ivn-command");
    if (found)
    {
        notify(word, "");
    }
}

void APP_Run(void)
{
    int started = 0;
    while (running)
    {
        for (int i = 0; i < 10 && running; i++)
        {
            usleep(100000);
        }
        if (!running)
        {
            break;
        }
        if (!started)
        {
            if (account[0] != '\0')
            {
                notify("TUN-Start", host_ips);
                started = 1;
            }
            continue;
        }
        char traffic[64];
        pthread_mutex_lock(&lock);
        snprintf(traffic, sizeof traffic, "%lld,%lld", bytes_in, bytes_out);
        pthread_mutex_unlock(&lock);
        notify("TUN-Traffic", traffic);
        read_command_file();
    }
}

void appX_Stop(void)
{
    running = 0;
}

void appX_Cleanup(void)
{
    pthread_mutex_lock(&lock);
    queue_count = 0;
    account[0] = '\0';
    pthread_mutex_unlock(&lock);
}
