/* Stand-in for the two user32.dll calls that BrowserForm makes; Mono has no user32.
 *
 * SendMessage(hwnd, WM_COPYDATA, wParam, &cds) sends dwData, wParam and the bytes as one datagram
 * on the Unix socket named after hwnd (see socket_address). The first SendMessage with a wParam
 * starts a thread that receives the datagrams addressed to that window (the sender's own) and
 * posts each to it as WM_COPYDATA, through the X ClientMessage that Mono's X11 driver turns into a posted
 * message. X carries 32 bits a field, so the COPYDATASTRUCT and its bytes lie in an area below
 * 2 GiB, a slot each, reused in turn. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/socket.h>
#include <sys/uio.h>
#include <sys/un.h>
#include <unistd.h>

#ifndef MAP_FIXED_NOREPLACE
#define MAP_FIXED_NOREPLACE 0x100000
#endif

#define WM_COPYDATA 74
#define MAX_BYTES 65536
#define SLOTS 16
#define SLOT_SIZE (sizeof(COPYDATASTRUCT) + MAX_BYTES)

typedef struct {
    intptr_t dwData;
    int32_t cbData;
    void *lpData;
} COPYDATASTRUCT;

/* A datagram: this header, then the bytes. */
typedef struct {
    int64_t dwData;
    int64_t wParam;
} Header;

/* The window whose datagrams this process receives: the first SendMessage's wParam. */
static intptr_t receiving_hwnd;
static int receiving_fd;
static char *receiving_area;
static pthread_mutex_t receiving_lock = PTHREAD_MUTEX_INITIALIZER;

static void socket_address(struct sockaddr_un *address, intptr_t hwnd)
{
    memset(address, 0, sizeof *address);
    address->sun_family = AF_UNIX;
    snprintf(address->sun_path, sizeof address->sun_path, "/tmp/user32-%ld.sock", (long)hwnd);
}

/* The same id for the same name in every process: FNV-1a, folded into 0xC000-0xFFFF. */
int RegisterWindowMessage(const char *name)
{
    uint32_t hash = 2166136261u;
    for (; *name; name++)
        hash = (hash ^ (unsigned char)*name) * 16777619u;
    return 0xC000 + hash % 0x4000;
}

static char *low_area(size_t size)
{
    for (uintptr_t at = 0x10000000; at + size < 0x80000000u; at += 0x1000000) {
        void *area = mmap((void *)at, size, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (area == (void *)at)
            return area;
        if (area != MAP_FAILED)
            munmap(area, size);
    }
    return NULL;
}

static void *deliver(void *unused)
{
    Display *display = XOpenDisplay(NULL);
    if (!display)
        return NULL;
    Atom post = XInternAtom(display, "_SWF_PostMessageAtom", False);
    for (unsigned n = 0;; n++) {
        char *slot = receiving_area + (n % SLOTS) * SLOT_SIZE;
        COPYDATASTRUCT *cds = (COPYDATASTRUCT *)slot;
        Header header;
        struct iovec parts[2] = {{&header, sizeof header}, {slot + sizeof *cds, MAX_BYTES}};
        struct msghdr message = {.msg_iov = parts, .msg_iovlen = 2};
        ssize_t length = recvmsg(receiving_fd, &message, 0);
        if (length < (ssize_t)sizeof header)
            continue;
        cds->dwData = header.dwData;
        cds->cbData = length - sizeof header;
        cds->lpData = slot + sizeof *cds;

        XEvent event;
        memset(&event, 0, sizeof event);
        event.xclient.type = ClientMessage;
        event.xclient.window = receiving_hwnd;
        event.xclient.message_type = post;
        event.xclient.format = 32;
        event.xclient.data.l[0] = receiving_hwnd;
        event.xclient.data.l[1] = WM_COPYDATA;
        event.xclient.data.l[2] = header.wParam;
        event.xclient.data.l[3] = (long)cds;
        XSendEvent(display, receiving_hwnd, False, 0, &event);
        XFlush(display);
    }
    return NULL;
}

/* Binds the window's socket and starts the delivery thread, once. */
static void receive_for(intptr_t hwnd)
{
    pthread_mutex_lock(&receiving_lock);
    if (!receiving_hwnd) {
        struct sockaddr_un address;
        socket_address(&address, hwnd);
        unlink(address.sun_path);
        receiving_fd = socket(AF_UNIX, SOCK_DGRAM, 0);
        receiving_area = low_area(SLOTS * SLOT_SIZE);
        pthread_t thread;
        if (receiving_area && bind(receiving_fd, (struct sockaddr *)&address, sizeof address) == 0
            && pthread_create(&thread, NULL, deliver, NULL) == 0) {
            pthread_detach(thread);
            receiving_hwnd = hwnd;
        }
    }
    pthread_mutex_unlock(&receiving_lock);
}

intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t wParam, const COPYDATASTRUCT *cds)
{
    if (wParam)
        receive_for(wParam);
    if (!hwnd || msg != WM_COPYDATA)
        return 0;
    Header header = {cds->dwData, wParam};
    struct iovec parts[2] = {{&header, sizeof header}, {cds->lpData, cds->cbData}};
    struct sockaddr_un address;
    socket_address(&address, hwnd);
    struct msghdr message = {.msg_name = &address, .msg_namelen = sizeof address, .msg_iov = parts, .msg_iovlen = 2};
    int fd = socket(AF_UNIX, SOCK_DGRAM, 0);
    ssize_t sent = sendmsg(fd, &message, 0);
    close(fd);
    return sent >= 0;
}
