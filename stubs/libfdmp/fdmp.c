/*
 * Stand-in for libfdmp, the maker's native FDMP device layer (discovery, set IP and locate of
 * devices on the LAN), which is not available. Plain stand-in: the "devices" are whatever answers
 * on UDP 127.0.0.1:$FDMP_STANDIN_PORT (default 9700); nothing else is ever sent to. One text
 * datagram per message:
 *   sent by the library   DISCOVER
 *                         SETIP <mac> <ip> <netmask> <gateway> <dns>
 *                         LOCATE <mac> <type>
 *   answered by a device  DEVICE <mac> <ip> <netmask> <gateway> <dns>   (to the sender's port)
 * Every DEVICE datagram received between fdmpInit and fdmpUninit is passed to the handler given
 * to fdmpInit, each on a short-lived thread of its own: the receive thread never runs managed
 * code, since Mono cannot exit while a thread it attached for a callback is still alive.
 * All calls return 0 on success and -1 on failure.
 * Built by SolmeRo's project with gcc into libfdmp.so (SolmeRo.exe.config maps libfdmp.dll).
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

typedef void (*fdmp_handler)(const char *mac, const char *ip, const char *netmask, const char *gateway, const char *dns);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int sock = -1;
static volatile int running = 0;
static pthread_t receiver;
static fdmp_handler handler = NULL;
static struct sockaddr_in device;

struct device_answer {
    fdmp_handler handler;
    char mac[64], ip[64], netmask[64], gateway[64], dns[64];
};

static void *report(void *arg)
{
    struct device_answer *a = arg;
    a->handler(a->mac, a->ip, a->netmask, a->gateway, a->dns);
    free(a);
    return NULL;
}

static void *receive_loop(void *arg)
{
    char buf[1500];
    pthread_t thread;
    (void)arg;
    while (running) {
        struct device_answer *a;
        ssize_t n = recv(sock, buf, sizeof(buf) - 1, 0);
        if (n <= 0)
            continue; /* timeout (checks running) or error */
        buf[n] = '\0';
        if (handler == NULL || (a = calloc(1, sizeof(*a))) == NULL)
            continue;
        a->handler = handler;
        if (sscanf(buf, "DEVICE %63s %63s %63s %63s %63s", a->mac, a->ip, a->netmask, a->gateway, a->dns) >= 4
            && pthread_create(&thread, NULL, report, a) == 0)
            pthread_detach(thread);
        else
            free(a);
    }
    return NULL;
}

static int send_text(const char *text)
{
    int ret = -1;
    pthread_mutex_lock(&lock);
    if (running && sendto(sock, text, strlen(text), 0, (struct sockaddr *)&device, sizeof(device)) >= 0)
        ret = 0;
    pthread_mutex_unlock(&lock);
    return ret;
}

int fdmpInit(const char *ifName, fdmp_handler appHandler)
{
    const char *port = getenv("FDMP_STANDIN_PORT");
    struct sockaddr_in local;
    struct timeval timeout = { 0, 200000 };
    int ret = -1;
    (void)ifName;
    pthread_mutex_lock(&lock);
    if (running) {
        handler = appHandler;
        ret = 0;
    } else if ((sock = socket(AF_INET, SOCK_DGRAM, 0)) >= 0) {
        memset(&local, 0, sizeof(local));
        local.sin_family = AF_INET;
        local.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
        memset(&device, 0, sizeof(device));
        device.sin_family = AF_INET;
        device.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
        device.sin_port = htons((unsigned short)(port != NULL ? atoi(port) : 9700));
        setsockopt(sock, SOL_SOCKET, SO_RCVTIMEO, &timeout, sizeof(timeout));
        handler = appHandler;
        running = 1;
        if (bind(sock, (struct sockaddr *)&local, sizeof(local)) == 0 && pthread_create(&receiver, NULL, receive_loop, NULL) == 0) {
            ret = 0;
        } else {
            running = 0;
            close(sock);
            sock = -1;
        }
    }
    pthread_mutex_unlock(&lock);
    return ret;
}

int fdmpUninit(void)
{
    pthread_mutex_lock(&lock);
    if (!running) {
        pthread_mutex_unlock(&lock);
        return -1;
    }
    running = 0;
    pthread_mutex_unlock(&lock);
    pthread_join(receiver, NULL);
    close(sock);
    sock = -1;
    handler = NULL;
    return 0;
}

int fdmpDiscovery(void)
{
    return send_text("DISCOVER");
}

int fdmpSetDevIp(const char *dstMac, const char *ip, const char *netmask, const char *gateway, const char *dns)
{
    char text[512];
    if (dstMac == NULL || ip == NULL)
        return -1;
    snprintf(text, sizeof(text), "SETIP %s %s %s %s %s", dstMac, ip, netmask ? netmask : "-", gateway ? gateway : "-", dns ? dns : "-");
    return send_text(text);
}

int fdmpLocateDev(const char *dstMac, int type)
{
    char text[128];
    if (dstMac == NULL)
        return -1;
    snprintf(text, sizeof(text), "LOCATE %s %d", dstMac, type);
    return send_text(text);
}
