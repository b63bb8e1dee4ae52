/*
 * Stand-in for the native message-bus SDK (X2MBSDK/x2mbsdk.dll), which can't be had here.
 * A small working client of the K1 gateway: it keeps messages, speaks K1 frames with the X2
 * body over TCP, sends heartbeats, reconnects, and hands answers, pushes and lost requests
 * to the callbacks that X2mbsdkSharp registers. It exports what X2mbsdkSharp.NativeMethods
 * declares, no more.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))

enum { PACK_ANSWER = 1, PACK_PUBLISH = 9 };
enum { STATUS_CONNECTING = 1, STATUS_ESTABLISHED = 2, STATUS_DISCONNECTED = 3 };
enum { EVENT_RECONNECT_OUT_OF_LIMIT = 1 };
enum {
    OPT_HOST, OPT_PORT, OPT_COMPRESS, OPT_ENCRYPT, OPT_AUTO_RECONNECT, OPT_HEARTBEAT,
    OPT_RECONNECT_MAX, OPT_RECONNECT_INTVAL, OPT_LOG_DIR, OPT_LOG_LEVEL, OPT_TRACEID,
    OPT_CERT_FILE, OPT_ACCESS_AUTH, OPT_ACCESS_CER, OPT_RESERVED_1, OPT_MAX_LOST_HEARTBEAT,
    OPT_COUNT = 25
};

#define ERR_INVALID_PARAM -1
#define ERR_INVALID_OPTION -2
#define ERR_NOT_CONNECTED -3
#define ERR_CONNECT_FAILED -4
#define ERR_TIMEOUT -5
#define ERR_LICENSE -6
#define ERR_SEND_FAILED -7

#define HEAD_LEN 16
static const unsigned char PREFIX[4] = {0xFD, 0xD7, 0xFD, 0xFD};
#define CONNECT_TIMEOUT_MS 3000

typedef struct {
    void *user_data;
    void (*on_connect)(void *);
    void (*on_disconnect)(void *);
    void (*on_push)(void *, void *);
    void (*on_msg)(void *, void *);
} callbacks_t;

typedef struct {
    void *user_data;
    int (*on_event)(int, void *, void *);
    void (*on_discard)(void **, unsigned int);
} event_callbacks_t;

typedef struct message {
    int pack_type, return_code, protocol, data_len;
    long long packet_id;
    char *topic, *service, *fn_url, *token, *ref_value, *routing_key, *trace_id;
    unsigned char *data, *serialized;
    struct message *next; /* pending list of the client */
} message_t;

typedef struct waiter {
    long long packet_id;
    message_t *answer;
    struct waiter *next;
} waiter_t;

typedef struct {
    pthread_mutex_t lock, send_lock;
    pthread_cond_t answered;
    char *options[OPT_COUNT];
    char host[256];
    int port, auto_reconnect, heartbeat_sec, reconnect_max, reconnect_ms, trace_id, max_lost;
    callbacks_t cb;
    event_callbacks_t ev;
    int fd, worker_fd, generation, status, lost_heartbeats, stop, free_on_exit;
    int reconnecting, attempts_left;
    long long next_attempt_ms, next_heartbeat_ms;
    int wake[2];
    pthread_t worker;
    int worker_started;
    message_t *pending;
    waiter_t *waiters;
    char local_addr[64], peer_addr[64];
    int last_error;
    char last_error_info[320];
} client_t;

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

static long long now_us(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000000LL + ts.tv_nsec / 1000;
}

static char *dup_text(const char *text)
{
    return strdup(text ? text : "");
}

static void set_text(char **field, const char *text)
{
    free(*field);
    *field = dup_text(text);
}

/* ---- messages ---- */

static message_t *message_new(void)
{
    message_t *m = calloc(1, sizeof(message_t));
    m->topic = dup_text(NULL);
    m->service = dup_text(NULL);
    m->fn_url = dup_text(NULL);
    m->token = dup_text(NULL);
    m->ref_value = dup_text(NULL);
    m->routing_key = dup_text(NULL);
    m->trace_id = dup_text(NULL);
    return m;
}

static void message_free(message_t *m)
{
    if (!m)
        return;
    free(m->topic); free(m->service); free(m->fn_url); free(m->token);
    free(m->ref_value); free(m->routing_key); free(m->trace_id);
    free(m->data); free(m->serialized);
    free(m);
}

static void set_data(message_t *m, const unsigned char *data, int length)
{
    free(m->data);
    m->data_len = length > 0 ? length : 0;
    m->data = malloc(m->data_len + 1);
    if (m->data_len)
        memcpy(m->data, data, m->data_len);
}

static message_t *message_copy(const message_t *src)
{
    message_t *m = message_new();
    m->pack_type = src->pack_type;
    m->return_code = src->return_code;
    m->protocol = src->protocol;
    m->packet_id = src->packet_id;
    set_text(&m->topic, src->topic);
    set_text(&m->service, src->service);
    set_text(&m->fn_url, src->fn_url);
    set_text(&m->token, src->token);
    set_text(&m->ref_value, src->ref_value);
    set_text(&m->routing_key, src->routing_key);
    set_text(&m->trace_id, src->trace_id);
    set_data(m, src->data, src->data_len);
    return m;
}

/* The X2 body: fields as text split by byte 2, ended by byte 1, then the pack data. */
static unsigned char *message_body(const message_t *m, int *length)
{
    const char *texts[14];
    char numbers[5][32];
    snprintf(numbers[0], 32, "%d", m->pack_type);
    snprintf(numbers[1], 32, "%lld", m->packet_id);
    snprintf(numbers[2], 32, "%d", m->data_len);
    snprintf(numbers[3], 32, "%d", m->return_code);
    snprintf(numbers[4], 32, "%d", m->protocol);
    texts[0] = numbers[0]; texts[1] = m->topic; texts[2] = ""; texts[3] = numbers[1];
    texts[4] = numbers[2]; texts[5] = numbers[3]; texts[6] = numbers[4]; texts[7] = m->service;
    texts[8] = m->fn_url; texts[9] = "0"; texts[10] = m->token; texts[11] = m->ref_value;
    texts[12] = m->trace_id; texts[13] = m->routing_key;
    size_t total = m->data_len + 1;
    for (int i = 0; i < 14; i++)
        total += strlen(texts[i]) + 1;
    unsigned char *body = malloc(total), *p = body;
    for (int i = 0; i < 14; i++) {
        size_t n = strlen(texts[i]);
        memcpy(p, texts[i], n);
        p += n;
        *p++ = i < 13 ? 2 : 1;
    }
    if (m->data_len)
        memcpy(p, m->data, m->data_len);
    *length = (int)total - 1;
    return body;
}

static message_t *message_parse(const unsigned char *body, int length)
{
    message_t *m = message_new();
    const unsigned char *end = memchr(body, 1, length);
    if (!end)
        return m;
    char *fields[14] = {0};
    const unsigned char *start = body;
    for (int i = 0; i < 14 && start <= end; i++) {
        const unsigned char *stop = memchr(start, 2, end - start);
        if (!stop)
            stop = end;
        fields[i] = strndup((const char *)start, stop - start);
        start = stop + 1;
    }
    m->pack_type = fields[0] ? atoi(fields[0]) : 0;
    set_text(&m->topic, fields[1]);
    m->packet_id = fields[3] ? atoll(fields[3]) : 0;
    m->return_code = fields[5] ? atoi(fields[5]) : 0;
    m->protocol = fields[6] ? atoi(fields[6]) : 0;
    set_text(&m->service, fields[7]);
    set_text(&m->fn_url, fields[8]);
    set_text(&m->token, fields[10]);
    set_text(&m->ref_value, fields[11]);
    set_text(&m->trace_id, fields[12]);
    set_text(&m->routing_key, fields[13]);
    for (int i = 0; i < 14; i++)
        free(fields[i]);
    set_data(m, end + 1, length - (int)(end + 1 - body));
    return m;
}

/* ---- frames ---- */

static void put_int(unsigned char *p, int value)
{
    p[0] = (unsigned char)(value >> 24); p[1] = (unsigned char)(value >> 16);
    p[2] = (unsigned char)(value >> 8); p[3] = (unsigned char)value;
}

static int get_int(const unsigned char *p)
{
    return (int)((unsigned)p[0] << 24 | (unsigned)p[1] << 16 | (unsigned)p[2] << 8 | p[3]);
}

/* Mono's garbage collector stops threads with signals, so calls see EINTR and are made again. */
static int poll_again(struct pollfd *fds, nfds_t count, int timeout_ms)
{
    int rc;
    while ((rc = poll(fds, count, timeout_ms)) < 0 && errno == EINTR) {
    }
    return rc;
}

static ssize_t recv_again(int fd, void *buffer, size_t length)
{
    ssize_t n;
    while ((n = recv(fd, buffer, length, 0)) < 0 && errno == EINTR) {
    }
    return n;
}

static int send_all(int fd, const unsigned char *data, size_t length)
{
    while (length > 0) {
        ssize_t n = send(fd, data, length, MSG_NOSIGNAL);
        if (n < 0 && errno == EINTR)
            continue;
        if (n <= 0)
            return -1;
        data += n;
        length -= n;
    }
    return 0;
}

static int send_frame(int fd, int protocol, int flag, int sequence, const unsigned char *body, int length)
{
    unsigned char *frame = malloc(HEAD_LEN + length);
    memcpy(frame, PREFIX, 4);
    frame[4] = (unsigned char)protocol; frame[5] = (unsigned char)flag; frame[6] = 0; frame[7] = 0;
    put_int(frame + 8, sequence);
    put_int(frame + 12, length);
    if (length)
        memcpy(frame + HEAD_LEN, body, length);
    int rc = send_all(fd, frame, HEAD_LEN + length);
    free(frame);
    return rc;
}

static int send_heartbeat(int fd)
{
    return send_frame(fd, 1, 1, 0, NULL, 0);
}

/* ---- sockets ---- */

static int tcp_connect(const char *host, int port, int timeout_ms)
{
    struct addrinfo hints = {0}, *found = NULL;
    char service[16];
    hints.ai_socktype = SOCK_STREAM;
    snprintf(service, sizeof service, "%d", port);
    if (!host || !*host || port <= 0 || getaddrinfo(host, service, &hints, &found) != 0)
        return -1;
    int fd = socket(found->ai_family, SOCK_STREAM, 0);
    if (fd < 0) {
        freeaddrinfo(found);
        return -1;
    }
    int flags = fcntl(fd, F_GETFL, 0);
    fcntl(fd, F_SETFL, flags | O_NONBLOCK);
    int rc = connect(fd, found->ai_addr, found->ai_addrlen);
    freeaddrinfo(found);
    if (rc != 0 && errno == EINPROGRESS) {
        struct pollfd p = {fd, POLLOUT, 0};
        int err = 0;
        socklen_t len = sizeof err;
        int ready = poll_again(&p, 1, timeout_ms);
        rc = ready == 1 && getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &len) == 0 && err == 0 ? 0 : -1;
        if (err != 0)
            errno = err;
        else if (ready == 0)
            errno = ETIMEDOUT;
    }
    if (rc != 0) {
        close(fd);
        return -1;
    }
    fcntl(fd, F_SETFL, flags);
    int one = 1;
    setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
    return fd;
}

static void address_text(int fd, int peer, char *out, size_t size)
{
    struct sockaddr_storage addr;
    socklen_t len = sizeof addr;
    char ip[INET6_ADDRSTRLEN] = "";
    int port = 0;
    out[0] = 0;
    if ((peer ? getpeername(fd, (struct sockaddr *)&addr, &len) : getsockname(fd, (struct sockaddr *)&addr, &len)) != 0)
        return;
    if (addr.ss_family == AF_INET) {
        struct sockaddr_in *a = (struct sockaddr_in *)&addr;
        inet_ntop(AF_INET, &a->sin_addr, ip, sizeof ip);
        port = ntohs(a->sin_port);
    } else {
        struct sockaddr_in6 *a = (struct sockaddr_in6 *)&addr;
        inet_ntop(AF_INET6, &a->sin6_addr, ip, sizeof ip);
        port = ntohs(a->sin6_port);
    }
    snprintf(out, size, "%s:%d", ip, port);
}

/* ---- client ---- */

static const char *error_text(int code)
{
    switch (code) {
    case 0: return "success";
    case ERR_INVALID_PARAM: return "invalid parameter";
    case ERR_INVALID_OPTION: return "option value not accepted";
    case ERR_NOT_CONNECTED: return "not connected";
    case ERR_CONNECT_FAILED: return "connect failed";
    case ERR_TIMEOUT: return "timed out waiting for the answer";
    case ERR_LICENSE: return "licence certificate could not be validated";
    case ERR_SEND_FAILED: return "send failed";
    default: return "unknown error";
    }
}

/* Called with the lock held. */
static int fail(client_t *c, int code, const char *detail)
{
    c->last_error = code;
    snprintf(c->last_error_info, sizeof c->last_error_info, "%s%s%s", error_text(code), detail ? ": " : "", detail ? detail : "");
    return code;
}

static void wake_worker(client_t *c)
{
    char byte = 1;
    if (write(c->wake[1], &byte, 1) < 0) {
        /* the pipe is full, so the worker wakes anyway */
    }
}

/* Called with the lock held: the new socket becomes the live connection. */
static void establish(client_t *c, int fd)
{
    c->fd = fd;
    c->generation++;
    c->status = STATUS_ESTABLISHED;
    c->reconnecting = 0;
    c->lost_heartbeats = 0;
    c->next_heartbeat_ms = now_ms() + c->heartbeat_sec * 1000LL;
    address_text(fd, 0, c->local_addr, sizeof c->local_addr);
    address_text(fd, 1, c->peer_addr, sizeof c->peer_addr);
}

/*
 * Called with the lock held: takes the live connection down. Returns the socket for the caller to
 * close, or -1 when there is none or the worker is reading it (the worker closes it then).
 */
static int take_down(client_t *c)
{
    int fd = c->fd;
    c->fd = -1;
    c->generation++;
    c->status = STATUS_DISCONNECTED;
    c->local_addr[0] = c->peer_addr[0] = 0;
    if (fd >= 0)
        shutdown(fd, SHUT_RDWR);
    return fd == c->worker_fd ? -1 : fd;
}

static void start_reconnecting(client_t *c)
{
    if (!c->auto_reconnect)
        return;
    c->reconnecting = 1;
    c->attempts_left = c->reconnect_max;
    c->next_attempt_ms = now_ms() + c->reconnect_ms;
}

/* The link was lost under the worker: tell the callbacks, hand back unanswered requests. */
static void link_lost(client_t *c, int generation)
{
    pthread_mutex_lock(&c->lock);
    if (c->generation != generation) {
        pthread_mutex_unlock(&c->lock);
        return;
    }
    take_down(c);
    message_t *lost = c->pending;
    c->pending = NULL;
    start_reconnecting(c);
    callbacks_t cb = c->cb;
    event_callbacks_t ev = c->ev;
    pthread_mutex_unlock(&c->lock);
    if (cb.on_disconnect)
        cb.on_disconnect(cb.user_data);
    unsigned int count = 0;
    for (message_t *m = lost; m; m = m->next)
        count++;
    if (count) {
        void **array = malloc(count * sizeof(void *));
        unsigned int i = 0;
        for (message_t *m = lost; m; m = m->next)
            array[i++] = m;
        if (ev.on_discard)
            ev.on_discard(array, count);
        free(array);
        while (lost) {
            message_t *next = lost->next;
            message_free(lost);
            lost = next;
        }
    }
}

static void dispatch(client_t *c, const unsigned char *frame, int body_len)
{
    pthread_mutex_lock(&c->lock);
    c->lost_heartbeats = 0;
    pthread_mutex_unlock(&c->lock);
    if (frame[4] != 4 || frame[5] != 0)
        return; /* heartbeats and other frames only show the link is alive */
    message_t *m = message_parse(frame + HEAD_LEN, body_len);
    pthread_mutex_lock(&c->lock);
    callbacks_t cb = c->cb;
    if (m->pack_type != PACK_PUBLISH) {
        for (waiter_t *w = c->waiters; w; w = w->next) {
            if (w->packet_id == m->packet_id && !w->answer) {
                w->answer = m;
                pthread_cond_broadcast(&c->answered);
                pthread_mutex_unlock(&c->lock);
                return;
            }
        }
        for (message_t **p = &c->pending; *p; p = &(*p)->next) {
            if ((*p)->packet_id == m->packet_id) {
                message_t *done = *p;
                *p = done->next;
                message_free(done);
                break;
            }
        }
    }
    pthread_mutex_unlock(&c->lock);
    if (m->pack_type == PACK_PUBLISH) {
        if (cb.on_push)
            cb.on_push(m, cb.user_data);
    } else if (cb.on_msg) {
        cb.on_msg(m, cb.user_data);
    }
    message_free(m);
}

/* One reconnect attempt, made by the worker without the lock held. */
static void reconnect_attempt(client_t *c)
{
    char host[256];
    int port, generation;
    pthread_mutex_lock(&c->lock);
    snprintf(host, sizeof host, "%s", c->host);
    port = c->port;
    generation = c->generation;
    c->status = STATUS_CONNECTING;
    pthread_mutex_unlock(&c->lock);
    int fd = tcp_connect(host, port, CONNECT_TIMEOUT_MS);
    pthread_mutex_lock(&c->lock);
    if (fd >= 0 && c->reconnecting && c->generation == generation) {
        establish(c, fd);
        callbacks_t cb = c->cb;
        pthread_mutex_unlock(&c->lock);
        if (cb.on_connect)
            cb.on_connect(cb.user_data);
        return;
    }
    if (fd >= 0)
        close(fd);
    if (c->fd < 0)
        c->status = STATUS_DISCONNECTED;
    int out_of_limit = 0;
    if (c->reconnecting && c->generation == generation) {
        fail(c, ERR_CONNECT_FAILED, strerror(errno));
        if (c->reconnect_max > 0 && --c->attempts_left <= 0) {
            c->reconnecting = 0;
            out_of_limit = 1;
        }
        c->next_attempt_ms = now_ms() + c->reconnect_ms;
    }
    event_callbacks_t ev = c->ev;
    pthread_mutex_unlock(&c->lock);
    if (out_of_limit && ev.on_event)
        ev.on_event(EVENT_RECONNECT_OUT_OF_LIMIT, NULL, ev.user_data);
}

static void *worker_main(void *arg)
{
    client_t *c = arg;
    unsigned char *buffer = NULL;
    size_t used = 0, capacity = 0;
    int buffer_generation = -1;
    for (;;) {
        pthread_mutex_lock(&c->lock);
        if (c->stop)
            break;
        int fd = c->fd, generation = c->generation;
        c->worker_fd = fd;
        long long now = now_ms(), due = now + 1000;
        int attempt = 0, heartbeat_lost = 0, heartbeat = 0;
        if (fd >= 0) {
            if (now >= c->next_heartbeat_ms) {
                if (c->max_lost > 0 && c->lost_heartbeats >= c->max_lost) {
                    heartbeat_lost = 1;
                } else {
                    heartbeat = 1;
                    c->lost_heartbeats++;
                    c->next_heartbeat_ms = now + c->heartbeat_sec * 1000LL;
                }
            }
            due = c->next_heartbeat_ms;
        } else if (c->reconnecting) {
            attempt = now >= c->next_attempt_ms;
            due = c->next_attempt_ms;
        }
        pthread_mutex_unlock(&c->lock);
        if (buffer_generation != generation)
            used = 0, buffer_generation = generation;
        if (attempt) {
            reconnect_attempt(c);
            continue;
        }
        if (heartbeat_lost) {
            link_lost(c, generation);
            goto release;
        }
        if (heartbeat) {
            pthread_mutex_lock(&c->send_lock);
            send_heartbeat(fd);
            pthread_mutex_unlock(&c->send_lock);
        }
        struct pollfd p[2] = {{c->wake[0], POLLIN, 0}, {fd, POLLIN, 0}};
        long long wait = due - now_ms();
        poll(p, fd >= 0 ? 2 : 1, wait < 0 ? 0 : wait > 1000 ? 1000 : (int)wait);
        if (p[0].revents) {
            char drain[64];
            while (read(c->wake[0], drain, sizeof drain) == (ssize_t)sizeof drain) {
            }
        }
        if (fd >= 0 && p[1].revents) {
            if (capacity - used < 65536) {
                capacity = capacity * 2 + 65536;
                buffer = realloc(buffer, capacity);
            }
            ssize_t n = recv_again(fd, buffer + used, capacity - used);
            if (n <= 0) {
                link_lost(c, generation);
                goto release;
            }
            used += n;
            size_t start = 0;
            while (used - start >= HEAD_LEN) {
                if (memcmp(buffer + start, PREFIX, 4) != 0) {
                    start++;
                    continue;
                }
                int length = get_int(buffer + start + 12);
                if (length < 0 || used - start - HEAD_LEN < (size_t)length)
                    break;
                dispatch(c, buffer + start, length);
                start += HEAD_LEN + length;
            }
            memmove(buffer, buffer + start, used - start);
            used -= start;
        }
    release:
        pthread_mutex_lock(&c->lock);
        c->worker_fd = -1;
        int stale = fd >= 0 && c->generation != generation;
        pthread_mutex_unlock(&c->lock);
        if (stale)
            close(fd);
    }
    int free_client = c->free_on_exit;
    pthread_mutex_unlock(&c->lock);
    free(buffer);
    if (free_client) {
        close(c->wake[0]);
        close(c->wake[1]);
        free(c);
    }
    return NULL;
}

/* Called with the lock held. */
static void ensure_worker(client_t *c)
{
    if (!c->worker_started) {
        c->worker_started = 1;
        pthread_create(&c->worker, NULL, worker_main, c);
    }
    wake_worker(c);
}

API void *X2mbSdkCreateClient(void)
{
    client_t *c = calloc(1, sizeof(client_t));
    pthread_mutex_init(&c->lock, NULL);
    pthread_mutex_init(&c->send_lock, NULL);
    pthread_cond_init(&c->answered, NULL);
    if (pipe(c->wake) != 0) {
        free(c);
        return NULL;
    }
    fcntl(c->wake[0], F_SETFL, O_NONBLOCK);
    fcntl(c->wake[1], F_SETFL, O_NONBLOCK);
    c->fd = c->worker_fd = -1;
    c->status = STATUS_DISCONNECTED;
    c->auto_reconnect = 1;
    c->heartbeat_sec = 10;
    c->reconnect_max = 10;
    c->reconnect_ms = 5000;
    c->max_lost = 3;
    return c;
}

API void X2mbSdkDestroyClient(void *client)
{
    client_t *c = client;
    if (!c)
        return;
    pthread_mutex_lock(&c->lock);
    c->stop = 1;
    c->reconnecting = 0;
    int fd = take_down(c);
    int on_worker = c->worker_started && pthread_equal(c->worker, pthread_self());
    pthread_mutex_unlock(&c->lock);
    if (fd >= 0)
        close(fd);
    if (c->worker_started) {
        wake_worker(c);
        if (on_worker) {
            /* destroyed from one of its own callbacks: the worker frees the client as it ends */
            c->free_on_exit = 1;
            pthread_detach(c->worker);
            return;
        }
        pthread_join(c->worker, NULL);
    }
    while (c->pending) {
        message_t *next = c->pending->next;
        message_free(c->pending);
        c->pending = next;
    }
    for (int i = 0; i < OPT_COUNT; i++)
        free(c->options[i]);
    close(c->wake[0]);
    close(c->wake[1]);
    free(c);
}

API const char *X2mbSdkGetVersion(void)
{
    return "x2mbsdk stand-in 1.0";
}

API const char *X2mbSdkGetErrorInfo(void *client, int code)
{
    (void)client;
    return error_text(code);
}

API int X2mbSdkGetLastError(void *client)
{
    return client ? ((client_t *)client)->last_error : ERR_INVALID_PARAM;
}

API const char *X2mbSdkGetLastErrorInfo(void *client)
{
    return client ? ((client_t *)client)->last_error_info : "";
}

static int parse_int(const char *text, int *out)
{
    char *end;
    if (!text || !*text)
        return 0;
    long value = strtol(text, &end, 10);
    if (*end)
        return 0;
    *out = (int)value;
    return 1;
}

static int parse_bool(const char *text, int *out)
{
    if (text && strcmp(text, "true") == 0)
        return *out = 1, 1;
    if (text && strcmp(text, "false") == 0)
        return *out = 0, 1;
    return 0;
}

API int X2mbSdkSetOption(void *client, int option, const char *value)
{
    client_t *c = client;
    int number = 0, ok = 1;
    if (!c || option < 0 || option >= OPT_COUNT)
        return ERR_INVALID_PARAM;
    pthread_mutex_lock(&c->lock);
    switch (option) {
    case OPT_HOST:
        ok = value && *value && strlen(value) < sizeof c->host;
        if (ok)
            snprintf(c->host, sizeof c->host, "%s", value);
        break;
    case OPT_PORT:
        ok = parse_int(value, &number) && number > 0 && number < 65536;
        if (ok)
            c->port = number;
        break;
    case OPT_AUTO_RECONNECT: ok = parse_bool(value, &c->auto_reconnect); break;
    case OPT_TRACEID: ok = parse_bool(value, &c->trace_id); break;
    case OPT_HEARTBEAT:
        ok = parse_int(value, &number) && number > 0;
        if (ok)
            c->heartbeat_sec = number;
        break;
    case OPT_RECONNECT_MAX: ok = parse_int(value, &c->reconnect_max); break;
    case OPT_RECONNECT_INTVAL:
        ok = parse_int(value, &number) && number > 0;
        if (ok)
            c->reconnect_ms = number;
        break;
    case OPT_MAX_LOST_HEARTBEAT:
        ok = parse_int(value, &number) && number > 0;
        if (ok)
            c->max_lost = number;
        break;
    default:
        break;
    }
    int rc = ok ? 0 : fail(c, ERR_INVALID_OPTION, value);
    if (ok)
        set_text(&c->options[option], value);
    pthread_mutex_unlock(&c->lock);
    return rc;
}

API int X2mbSdkInit(void *client, callbacks_t callbacks, const char *user_data)
{
    client_t *c = client;
    (void)user_data;
    if (!c)
        return ERR_INVALID_PARAM;
    pthread_mutex_lock(&c->lock);
    c->cb = callbacks;
    pthread_mutex_unlock(&c->lock);
    return 0;
}

API int X2mbSdkSetEventCallback(void *client, event_callbacks_t callbacks)
{
    client_t *c = client;
    if (!c)
        return ERR_INVALID_PARAM;
    pthread_mutex_lock(&c->lock);
    c->ev = callbacks;
    pthread_mutex_unlock(&c->lock);
    return 0;
}

API int X2mbSdkConnect(void *client)
{
    client_t *c = client;
    char host[256];
    if (!c)
        return ERR_INVALID_PARAM;
    pthread_mutex_lock(&c->lock);
    if (c->options[OPT_CERT_FILE]) {
        /* A stand-in can't validate the licence certificate. */
        int rc = fail(c, ERR_LICENSE, c->options[OPT_CERT_FILE]);
        pthread_mutex_unlock(&c->lock);
        return rc;
    }
    if (c->status == STATUS_ESTABLISHED) {
        pthread_mutex_unlock(&c->lock);
        return 0;
    }
    c->status = STATUS_CONNECTING;
    c->reconnecting = 0;
    snprintf(host, sizeof host, "%s", c->host);
    int port = c->port, generation = c->generation;
    pthread_mutex_unlock(&c->lock);

    int fd = tcp_connect(host, port, CONNECT_TIMEOUT_MS);
    int error = errno;
    pthread_mutex_lock(&c->lock);
    if (fd >= 0 && c->generation == generation && !c->stop) {
        establish(c, fd);
        ensure_worker(c);
        callbacks_t cb = c->cb;
        pthread_mutex_unlock(&c->lock);
        if (cb.on_connect)
            cb.on_connect(cb.user_data);
        return 0;
    }
    if (fd >= 0)
        close(fd);
    if (c->fd < 0)
        c->status = STATUS_DISCONNECTED;
    int rc = fail(c, ERR_CONNECT_FAILED, strerror(error));
    start_reconnecting(c);
    if (c->reconnecting)
        ensure_worker(c);
    pthread_mutex_unlock(&c->lock);
    return rc;
}

API void X2mbSdkDisConnect(void *client)
{
    client_t *c = client;
    if (!c)
        return;
    pthread_mutex_lock(&c->lock);
    int was_connected = c->status == STATUS_ESTABLISHED;
    c->reconnecting = 0;
    int fd = take_down(c);
    callbacks_t cb = c->cb;
    pthread_mutex_unlock(&c->lock);
    if (fd >= 0)
        close(fd);
    if (was_connected && cb.on_disconnect)
        cb.on_disconnect(cb.user_data);
}

API int X2mbSdkGetConnectionStatus(void *client)
{
    return client ? ((client_t *)client)->status : 0;
}

API const char *X2mbSdkGetLocalAddr(void *client)
{
    return client ? ((client_t *)client)->local_addr : "";
}

API const char *X2mbSdkGetPeerAddr(void *client)
{
    return client ? ((client_t *)client)->peer_addr : "";
}

/* Sends the message on the live connection; with track, it is kept until answered or lost. */
static int send_message(client_t *c, message_t *m, int track)
{
    pthread_mutex_lock(&c->lock);
    int fd = c->fd;
    if (fd < 0) {
        int rc = fail(c, ERR_NOT_CONNECTED, NULL);
        pthread_mutex_unlock(&c->lock);
        return rc;
    }
    if (c->trace_id && !*m->trace_id) {
        static unsigned counter;
        char id[40];
        snprintf(id, sizeof id, "%llx-%u", now_us(), ++counter);
        set_text(&m->trace_id, id);
    }
    if (track) {
        message_t *copy = message_copy(m);
        copy->next = c->pending;
        c->pending = copy;
    }
    pthread_mutex_lock(&c->send_lock);
    pthread_mutex_unlock(&c->lock);
    int length;
    unsigned char *body = message_body(m, &length);
    int rc = send_frame(fd, 4, 0, (int)m->packet_id, body, length);
    free(body);
    pthread_mutex_unlock(&c->send_lock);
    if (rc != 0) {
        pthread_mutex_lock(&c->lock);
        rc = fail(c, ERR_SEND_FAILED, strerror(errno));
        pthread_mutex_unlock(&c->lock);
    }
    return rc;
}

API int X2mbSdkSendMsgAsync(void *client, void *msg)
{
    if (!client || !msg)
        return ERR_INVALID_PARAM;
    return send_message(client, msg, 1);
}

API int X2mbSdkSendMsg(void *client, void *msg, void **response, int timeout_ms)
{
    client_t *c = client;
    message_t *m = msg;
    if (!c || !m || !response)
        return ERR_INVALID_PARAM;
    waiter_t w = {m->packet_id, NULL, NULL};
    pthread_mutex_lock(&c->lock);
    w.next = c->waiters;
    c->waiters = &w;
    pthread_mutex_unlock(&c->lock);
    int rc = send_message(c, m, 0);
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += timeout_ms / 1000;
    until.tv_nsec += (timeout_ms % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L)
        until.tv_sec++, until.tv_nsec -= 1000000000L;
    pthread_mutex_lock(&c->lock);
    while (rc == 0 && !w.answer) {
        if (pthread_cond_timedwait(&c->answered, &c->lock, &until) == ETIMEDOUT && !w.answer)
            rc = fail(c, ERR_TIMEOUT, NULL);
    }
    for (waiter_t **p = &c->waiters; *p; p = &(*p)->next) {
        if (*p == &w) {
            *p = w.next;
            break;
        }
    }
    pthread_mutex_unlock(&c->lock);
    if (rc == 0)
        *response = w.answer;
    else
        message_free(w.answer);
    return rc;
}

API int X2mbSdkPing(const char *ip, int port, int *latency)
{
    long long start = now_us();
    int fd = tcp_connect(ip, port, CONNECT_TIMEOUT_MS);
    if (fd < 0)
        return ERR_CONNECT_FAILED;
    long long elapsed = now_us() - start;
    close(fd);
    if (latency)
        *latency = elapsed > 0 ? (int)elapsed : 1;
    return 0;
}

API int X2mbSdkPingRealBackend(const char *ip, int port, int *latency)
{
    int fd = tcp_connect(ip, port, CONNECT_TIMEOUT_MS);
    if (fd < 0)
        return ERR_CONNECT_FAILED;
    long long start = now_us();
    unsigned char reply[HEAD_LEN];
    size_t got = 0;
    int rc = send_heartbeat(fd) == 0 ? 0 : ERR_SEND_FAILED;
    while (rc == 0 && got < HEAD_LEN) {
        struct pollfd p = {fd, POLLIN, 0};
        ssize_t n = poll_again(&p, 1, CONNECT_TIMEOUT_MS) == 1 ? recv_again(fd, reply + got, HEAD_LEN - got) : 0;
        if (n <= 0)
            rc = ERR_TIMEOUT;
        else
            got += n;
    }
    long long elapsed = now_us() - start;
    close(fd);
    if (rc == 0 && latency)
        *latency = elapsed > 0 ? (int)elapsed : 1;
    return rc;
}

/* ---- message entry points ---- */

API void *X2mbSdkCreateEmptyMessage(void *client)
{
    return client ? message_new() : NULL;
}

API void X2mbSdkReleaseMessage(void *client, void *msg)
{
    (void)client;
    message_free(msg);
}

API void *X2mbSdkDeserializeMessage(void *client, const unsigned char *data, unsigned int length)
{
    if (!client || !data)
        return NULL;
    return message_parse(data, (int)length);
}

API const unsigned char *X2mbSdkSerializeMessage(void *msg, unsigned int *length)
{
    message_t *m = msg;
    if (!m)
        return NULL;
    int n;
    free(m->serialized);
    m->serialized = message_body(m, &n);
    if (length)
        *length = (unsigned int)n;
    return m->serialized;
}

API int X2mbSdkChangeRequest2Answer(void *msg)
{
    if (!msg)
        return ERR_INVALID_PARAM;
    ((message_t *)msg)->pack_type = PACK_ANSWER;
    return 0;
}

#define INT_FIELD(Set, Get, field, type)                                 \
    API int Set(void *msg, type value)                                   \
    {                                                                    \
        if (!msg)                                                        \
            return ERR_INVALID_PARAM;                                    \
        ((message_t *)msg)->field = value;                               \
        return 0;                                                        \
    }                                                                    \
    API type Get(void *msg) { return msg ? ((message_t *)msg)->field : 0; }

#define TEXT_FIELD(Set, Get, field)                                      \
    API int Set(void *msg, const char *value)                            \
    {                                                                    \
        if (!msg)                                                        \
            return ERR_INVALID_PARAM;                                    \
        set_text(&((message_t *)msg)->field, value);                     \
        return 0;                                                        \
    }                                                                    \
    API const char *Get(void *msg) { return msg ? ((message_t *)msg)->field : NULL; }

INT_FIELD(X2mbSdkSetPackType, X2mbSdkGetPackType, pack_type, int)
INT_FIELD(X2mbSdkSetPacketId, X2mbSdkGetPacketId, packet_id, long long)
INT_FIELD(X2mbSdkSetReturnCode, X2mbSdkGetReturnCode, return_code, int)
INT_FIELD(X2mbSdkSetProtocol, X2mbSdkGetProtocol, protocol, int)
TEXT_FIELD(X2mbSdkSetTopic, X2mbSdkGetTopic, topic)
TEXT_FIELD(X2mbSdkSetService, X2mbSdkGetService, service)
TEXT_FIELD(X2mbSdkSetFnUrl, X2mbSdkGetFnUrl, fn_url)
TEXT_FIELD(X2mbSdkSetToken, X2mbSdkGetToken, token)
TEXT_FIELD(X2mbSdkSetRefValue, X2mbSdkGetRefValue, ref_value)
TEXT_FIELD(X2mbSdkSetRoutingKey, X2mbSdkGetRoutingKey, routing_key)

API const char *X2mbSdkGetTraceId(void *msg)
{
    return msg ? ((message_t *)msg)->trace_id : NULL;
}

API int X2mbSdkGetPackLen(void *msg)
{
    return msg ? ((message_t *)msg)->data_len : 0;
}

API int X2mbSdkSetPackData(void *msg, const unsigned char *data, int length)
{
    if (!msg || (length > 0 && !data))
        return ERR_INVALID_PARAM;
    set_data(msg, data, length);
    return 0;
}

API const unsigned char *X2mbSdkGetPackData(void *msg, int *length)
{
    message_t *m = msg;
    if (!m)
        return NULL;
    if (length)
        *length = m->data_len;
    return m->data;
}
