/*
 * Stand-in for the vendor's native client library libtoolkit_c_wrapper.
 * It talks to the broadcast server stand-in (stubs/broadcast_server.py) over TCP with
 * tab-separated text lines, hands received messages to the C# SDK through data queues,
 * and reports events, errors and log lines as objects that the C# SDK owns and deletes.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <netdb.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/syscall.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>
#include "md_message.h"

typedef MDString Str;

enum { E_OK, E_UNKNOWN, E_INVAL, E_NOT_FOUND, E_RESOURCE };
enum { EV_STOP, EV_AUTHENTICATE, EV_CONNECTION_CHANGED, EV_CONNECTION_RECOVERY, EV_CONNECT, EV_DISCONNECT,
       EV_LOGIN, EV_SUBSCRIBE, EV_UNSUBSCRIBE, EV_REQUEST_FILE, EV_SNAPSHOT_COMPLETE, EV_RECOVER, EV_RECOVERY_COMPLETE };
enum { L_ALL, L_DEBUG, L_INFO, L_WARN, L_ERROR, L_PANIC, L_NONE };
enum { SRC_MARKET, SRC_RECOVERY, SRC_COUNT };
enum { F_CHAR = 1, F_INT = 2, F_FLOAT = 4, F_DOUBLE = 5, F_STRING = 6, F_BUFFER = 14, F_INT64 = 19, F_EPOCH = 22 };

static char *dup_n(const char *s, size_t n)
{
    char *d = malloc(n + 1);
    if (s && n)
        memcpy(d, s, n);
    d[n] = 0;
    return d;
}

static char *dup_str(const Str *s) { return dup_n(s ? s->ptr : NULL, s ? s->size : 0); }

static Str view(const char *s) { return (Str){ (char *)s, (uint16_t)(s ? strlen(s) : 0) }; }

static uint64_t now_ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return (uint64_t)ts.tv_sec * 1000000000u + (uint64_t)ts.tv_nsec;
}

/* ---------- errors ---------- */

typedef struct { int code; char *desc; } Error;

static Error *error_new(int code, const char *fmt, ...)
{
    Error *e = malloc(sizeof(Error));
    va_list ap;
    va_start(ap, fmt);
    if (vasprintf(&e->desc, fmt, ap) < 0)
        e->desc = dup_n("", 0);
    va_end(ap);
    e->code = code;
    return e;
}

static Error *error_copy(const Error *e) { return e ? error_new(e->code, "%s", e->desc) : NULL; }

void Error_delete(Error *e)
{
    if (e) {
        free(e->desc);
        free(e);
    }
}

bool Error_get_code(Error *e, int *out) { *out = e->code; return true; }
bool Error_get_description(Error *e, Str *out) { *out = view(e->desc); return true; }

/* ---------- logging ---------- */

typedef struct {
    char *text, *file;
    int time;
    uint32_t usec;
    short level, line;
    uint64_t thread;
} LogMessage;

static pthread_mutex_t log_lock = PTHREAD_MUTEX_INITIALIZER;
static FILE *log_file;
static int log_min_level = L_INFO;
static void (*log_cb)(LogMessage *);
static const char *level_names[] = { "ALL", "DEBUG", "INFO", "WARN", "ERROR", "PANIC", "NONE" };

static void log_write(int level, const char *file, int line, const char *fmt, ...)
{
    struct timeval tv;
    char *text;
    va_list ap;
    if (level < log_min_level || level >= L_NONE)
        return;
    va_start(ap, fmt);
    if (vasprintf(&text, fmt, ap) < 0)
        text = NULL;
    va_end(ap);
    if (!text)
        return;
    gettimeofday(&tv, NULL);
    const char *base = strrchr(file, '/') ? strrchr(file, '/') + 1 : file;
    pthread_mutex_lock(&log_lock);
    void (*cb)(LogMessage *) = log_cb;
    if (!cb) {
        char stamp[32];
        struct tm tm;
        localtime_r(&tv.tv_sec, &tm);
        strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", &tm);
        FILE *out = log_file ? log_file : stderr;
        fprintf(out, "%s.%06ld %s [%s:%d] %s\n", stamp, (long)tv.tv_usec, level_names[level], base, line, text);
        fflush(out);
    }
    pthread_mutex_unlock(&log_lock);
    if (cb) {
        LogMessage *m = calloc(1, sizeof(LogMessage));
        m->text = text;
        m->file = dup_n(base, strlen(base));
        m->time = (int)tv.tv_sec;
        m->usec = (uint32_t)tv.tv_usec;
        m->level = (short)level;
        m->line = (short)line;
        m->thread = (uint64_t)syscall(SYS_gettid);
        cb(m);
        return;
    }
    free(text);
}

#define LOG(level, ...) log_write(level, __FILE__, __LINE__, __VA_ARGS__)

LogMessage *LogMessage_new(void)
{
    LogMessage *m = calloc(1, sizeof(LogMessage));
    m->text = dup_n("", 0);
    m->file = dup_n("", 0);
    return m;
}

LogMessage *LogMessage_new_copy(LogMessage *o)
{
    LogMessage *m = malloc(sizeof(LogMessage));
    *m = *o;
    m->text = dup_n(o->text, strlen(o->text));
    m->file = dup_n(o->file, strlen(o->file));
    return m;
}

void LogMessage_delete(LogMessage *m)
{
    if (m) {
        free(m->text);
        free(m->file);
        free(m);
    }
}

bool LogMessage_get_text(LogMessage *m, Str *out) { *out = view(m->text); return true; }
bool LogMessage_get_time(LogMessage *m, int *out) { *out = m->time; return true; }
bool LogMessage_get_microseconds(LogMessage *m, uint32_t *out) { *out = m->usec; return true; }
bool LogMessage_get_level(LogMessage *m, short *out) { *out = m->level; return true; }
bool LogMessage_get_filename(LogMessage *m, Str *out) { *out = view(m->file); return true; }
bool LogMessage_get_line_number(LogMessage *m, short *out) { *out = m->line; return true; }
bool LogMessage_get_thread_id(LogMessage *m, uint64_t *out) { *out = m->thread; return true; }

void FEConsumer_log_open(const Str *filename, int append, Error **err)
{
    char *name = dup_str(filename);
    FILE *f = fopen(name, append ? "a" : "w");
    *err = f ? NULL : error_new(E_RESOURCE, "Unable to open log file %s: %s", name, strerror(errno));
    free(name);
    if (!f)
        return;
    pthread_mutex_lock(&log_lock);
    if (log_file)
        fclose(log_file);
    log_file = f;
    pthread_mutex_unlock(&log_lock);
}

void FEConsumer_log_close(void)
{
    pthread_mutex_lock(&log_lock);
    if (log_file)
        fclose(log_file);
    log_file = NULL;
    pthread_mutex_unlock(&log_lock);
}

void FEConsumer_enable_verbose_logging(void) { log_min_level = L_DEBUG; }
void FEConsumer_disable_verbose_logging(void) { log_min_level = L_INFO; }

void FEConsumer_set_logging_callback(void (*cb)(LogMessage *))
{
    pthread_mutex_lock(&log_lock);
    log_cb = cb;
    pthread_mutex_unlock(&log_lock);
}

bool FEConsumer_log(const char *message, int level)
{
    log_write(level, "dotnet", 0, "%s", message);
    return true;
}

/* ---------- events ---------- */

typedef struct {
    int type;
    Error *err;
    char id[37];
    int count;
    char **keys, **values;
    char *all;
} Event;

static void event_join(Event *e)
{
    size_t len = 1;
    for (int i = 0; i < e->count; i++)
        len += strlen(e->keys[i]) + strlen(e->values[i]) + 3;
    free(e->all);
    e->all = calloc(1, len);
    for (int i = 0; i < e->count; i++)
        sprintf(e->all + strlen(e->all), "%s%s=%s", i ? ", " : "", e->keys[i], e->values[i]);
}

static void event_add(Event *e, const char *key, const char *value)
{
    e->keys = realloc(e->keys, sizeof(char *) * (e->count + 1));
    e->values = realloc(e->values, sizeof(char *) * (e->count + 1));
    e->keys[e->count] = dup_n(key, strlen(key));
    e->values[e->count++] = dup_n(value, strlen(value));
    event_join(e);
}

Event *Event_new(void)
{
    static unsigned seed;
    unsigned char b[16];
    Event *e = calloc(1, sizeof(Event));
    FILE *r = fopen("/dev/urandom", "rb");
    if (!r || fread(b, 1, 16, r) != 16) {
        seed += (unsigned)now_ns();
        for (int i = 0; i < 16; i++)
            b[i] = (unsigned char)rand_r(&seed);
    }
    if (r)
        fclose(r);
    b[6] = (b[6] & 0x0f) | 0x40;
    b[8] = (b[8] & 0x3f) | 0x80;
    char *p = e->id;
    for (int i = 0; i < 16; i++)
        p += sprintf(p, "%s%02x", (i == 4 || i == 6 || i == 8 || i == 10) ? "-" : "", b[i]);
    event_join(e);
    return e;
}

static void event_clear(Event *e)
{
    for (int i = 0; i < e->count; i++) {
        free(e->keys[i]);
        free(e->values[i]);
    }
    free(e->keys);
    free(e->values);
    free(e->all);
    Error_delete(e->err);
}

void Event_delete(Event *e)
{
    if (e) {
        event_clear(e);
        free(e);
    }
}

bool Event_copy(Event *dst, Event *src)
{
    if (!dst || !src)
        return false;
    event_clear(dst);
    memset(dst, 0, sizeof(Event));
    dst->type = src->type;
    dst->err = error_copy(src->err);
    memcpy(dst->id, src->id, sizeof dst->id);
    for (int i = 0; i < src->count; i++)
        event_add(dst, src->keys[i], src->values[i]);
    event_join(dst);
    return true;
}

Event *Event_new_copy(Event *o)
{
    Event *e = calloc(1, sizeof(Event));
    Event_copy(e, o);
    return e;
}

bool Event_get_error(Event *e, Error **out) { *out = error_copy(e->err); return true; }
bool Event_get_type(Event *e, int *out) { *out = e->type; return true; }
bool Event_get_id(Event *e, Str *out) { *out = view(e->id); return true; }
bool Event_get_all_values(Event *e, Str *out) { *out = view(e->all); return true; }

static int event_find(Event *e, const Str *key)
{
    for (int i = 0; i < e->count; i++)
        if (strlen(e->keys[i]) == key->size && !memcmp(e->keys[i], key->ptr, key->size))
            return i;
    return -1;
}

bool Event_has_value(Event *e, const Str *key, int *out) { *out = event_find(e, key) >= 0; return true; }

bool Event_get_value(Event *e, const Str *key, Str *out)
{
    int i = event_find(e, key);
    if (i < 0)
        return false;
    *out = view(e->values[i]);
    return true;
}

/* ---------- toolkit messages ---------- */

typedef struct { char *topic; void *data; } ToolkitMessage;

void ToolkitMessage_delete(ToolkitMessage *m)
{
    if (m) {
        free(m->topic);
        MD_Message_delete(m->data);
        free(m);
    }
}

bool ToolkitMessage_get_topic(ToolkitMessage *m, Str *out) { *out = view(m->topic); return true; }
bool ToolkitMessage_get_data(ToolkitMessage *m, void **out) { *out = MD_Message_copy(m->data); return *out != NULL; }

/* ---------- the consumer ---------- */

typedef struct { ToolkitMessage **items; size_t count, cap; } Queue;

typedef struct Pending { uint32_t id; int done; Error *err; char *payload; struct Pending *next; } Pending;

/* Work for the consumer's worker thread: an event to deliver, or an asynchronous call to run. */
typedef struct Job {
    int kind; /* 0: deliver event; otherwise the event type of the async call */
    Event *event;
    char *args[7];
    int mode, snap, flag;
    int64_t begin, end;
    struct Job *next;
} Job;

typedef struct {
    int workers;
    pthread_mutex_t lock, write_lock;
    pthread_cond_t cond, data_cond, job_cond;
    bool stopping;
    unsigned timeout_sec, snapshot_timeout_sec, hb_interval_sec, hb_timeout_sec, max_snapshot_queue;
    size_t notify_limit;
    int notify_time_ms, high_watermark;
    char host[256], port[16], token[64];
    bool authenticated, connected, logged_in;
    int fd;
    bool reader_started;
    pthread_t reader, housekeeper, worker;
    uint64_t last_recv, last_hb;
    char **topics;
    size_t topic_count;
    uint32_t next_id;
    Pending *pending;
    Queue *queues;
    Job *jobs, *jobs_tail;
    void (*event_cb)(Event *);
    void *initial_cb;
    bool latency_on;
    unsigned latency_bucket;
    uint64_t latency_start, latency_count, latency_sum, latency_max;
} Consumer;

static void push_job(Consumer *c, Job *j)
{
    pthread_mutex_lock(&c->lock);
    if (c->jobs_tail)
        c->jobs_tail->next = j;
    else
        c->jobs = j;
    c->jobs_tail = j;
    pthread_cond_broadcast(&c->job_cond);
    pthread_mutex_unlock(&c->lock);
}

/* Queues an event for the worker thread to hand to the event callback; takes the error. */
static void emit(Consumer *c, int type, Error *err, const char *key, const char *value, const char *key2, const char *value2)
{
    Job *j = calloc(1, sizeof(Job));
    j->event = Event_new();
    j->event->type = type;
    j->event->err = err;
    if (key)
        event_add(j->event, key, value);
    if (key2)
        event_add(j->event, key2, value2);
    push_job(c, j);
}

static int find_topic(Consumer *c, const char *topic)
{
    for (size_t i = 0; i < c->topic_count; i++)
        if (!strcmp(c->topics[i], topic))
            return (int)i;
    return -1;
}

static void remove_topic(Consumer *c, const char *topic)
{
    int i = find_topic(c, topic);
    if (i >= 0) {
        free(c->topics[i]);
        c->topics[i] = c->topics[--c->topic_count];
    }
}

static bool send_line(Consumer *c, int fd, const char *line)
{
    size_t len = strlen(line), done = 0;
    pthread_mutex_lock(&c->write_lock);
    while (done < len) {
        ssize_t n = send(fd, line + done, len - done, MSG_NOSIGNAL);
        if (n <= 0)
            break;
        done += (size_t)n;
    }
    pthread_mutex_unlock(&c->write_lock);
    return done == len;
}

static int open_socket(Consumer *c, Error **err)
{
    struct addrinfo hints = { 0 }, *res = NULL;
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    int rc = getaddrinfo(c->host, c->port, &hints, &res);
    if (rc) {
        *err = error_new(E_RESOURCE, "Unable to resolve %s: %s", c->host, gai_strerror(rc));
        return -1;
    }
    int fd = -1;
    for (struct addrinfo *a = res; a; a = a->ai_next) {
        fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        if (fd >= 0 && connect(fd, a->ai_addr, a->ai_addrlen) == 0)
            break;
        if (fd >= 0)
            close(fd);
        fd = -1;
    }
    freeaddrinfo(res);
    if (fd < 0)
        *err = error_new(E_RESOURCE, "Unable to reach server %s:%s: %s", c->host, c->port, strerror(errno));
    return fd;
}

/* Splits a line on tabs in place; returns the field count. */
static int split(char *line, char **parts, int max)
{
    int n = 0;
    parts[n++] = line;
    for (char *p = line; *p && n < max; p++)
        if (*p == '\t') {
            *p = 0;
            parts[n++] = p + 1;
        }
    return n;
}

static Error *server_error(char **parts, int n, int first)
{
    return error_new(n > first ? atoi(parts[first]) : E_UNKNOWN, "%s", n > first + 1 ? parts[first + 1] : "Server refused the request");
}

static void fail_pending(Consumer *c, const char *why)
{
    for (Pending *p = c->pending; p; p = p->next)
        if (!p->done) {
            p->done = 1;
            p->err = error_new(E_RESOURCE, "%s", why);
        }
    pthread_cond_broadcast(&c->cond);
}

static void handle_message(Consumer *c, char **parts, int n)
{
    int source = atoi(parts[1]);
    if (source < 0 || source >= SRC_COUNT)
        return;
    void *msg = MD_Message_new();
    for (int i = 3; i < n; i++) {
        char *type_start = strchr(parts[i], ':');
        char *value = type_start ? strchr(type_start + 1, ':') : NULL;
        if (!value)
            continue;
        uint16_t fid = (uint16_t)atoi(parts[i]);
        int type = atoi(type_start + 1);
        value++;
        switch (type) {
        case F_CHAR: MD_Message_updateChar(msg, fid, value[0]); break;
        case F_INT: MD_Message_updateInt(msg, fid, (int32_t)strtol(value, NULL, 10)); break;
        case F_INT64: MD_Message_updateInt64(msg, fid, strtoll(value, NULL, 10)); break;
        case F_FLOAT: MD_Message_updateFloat(msg, fid, strtof(value, NULL)); break;
        case F_DOUBLE: MD_Message_updateDouble(msg, fid, strtod(value, NULL)); break;
        case F_STRING: MD_Message_updateString(msg, fid, view(value)); break;
        case F_BUFFER: MD_Message_updateBuffer(msg, fid, view(value)); break;
        case F_EPOCH: MD_Message_updateEpochNS(msg, fid, strtoull(value, NULL, 10)); break;
        }
    }
    LOG(L_DEBUG, "Received %s message for topic %s with %d fields", source ? "recovery" : "market", parts[2], n - 3);
    ToolkitMessage *tm = malloc(sizeof(ToolkitMessage));
    tm->topic = dup_n(parts[2], strlen(parts[2]));
    tm->data = msg;
    int64_t genesis;
    uint64_t now = now_ns();
    unsigned h = 5381;
    for (const char *p = tm->topic; *p; p++)
        h = h * 33 + (unsigned char)*p;
    pthread_mutex_lock(&c->lock);
    if (source == SRC_MARKET && c->latency_on && MD_Message_getInt64(msg, 1409, &genesis) && (uint64_t)genesis <= now) {
        uint64_t latency = now - (uint64_t)genesis;
        c->latency_count++;
        c->latency_sum += latency;
        if (latency > c->latency_max)
            c->latency_max = latency;
    }
    Queue *q = &c->queues[source * c->workers + (int)(h % (unsigned)c->workers)];
    if (q->count == q->cap) {
        q->cap = q->cap ? q->cap * 2 : 64;
        q->items = realloc(q->items, q->cap * sizeof(ToolkitMessage *));
    }
    q->items[q->count++] = tm;
    pthread_cond_broadcast(&c->data_cond);
    pthread_mutex_unlock(&c->lock);
}

static void handle_line(Consumer *c, char *line)
{
    char *parts[4096];
    int n = split(line, parts, 4096);
    if (!strcmp(parts[0], "M") && n >= 3) {
        handle_message(c, parts, n);
    } else if (!strcmp(parts[0], "R") && n >= 3) {
        uint32_t id = (uint32_t)strtoul(parts[1], NULL, 10);
        pthread_mutex_lock(&c->lock);
        for (Pending *p = c->pending; p; p = p->next)
            if (p->id == id) {
                p->done = 1;
                if (strcmp(parts[2], "OK"))
                    p->err = server_error(parts, n, 3);
                else
                    p->payload = dup_n(n > 3 ? parts[3] : "", n > 3 ? strlen(parts[3]) : 0);
            }
        pthread_cond_broadcast(&c->cond);
        pthread_mutex_unlock(&c->lock);
    } else if (!strcmp(parts[0], "E") && n >= 3) {
        if (!strcmp(parts[1], "SNAPSHOT_COMPLETE"))
            emit(c, EV_SNAPSHOT_COMPLETE, NULL, "Topic", parts[2], NULL, NULL);
        else if (!strcmp(parts[1], "RECOVERY_COMPLETE"))
            emit(c, EV_RECOVERY_COMPLETE, NULL, "Topic", parts[2], NULL, NULL);
    }
}

static void *reader_main(void *arg)
{
    Consumer *c = arg;
    size_t cap = 65536, len = 0;
    char *buf = malloc(cap);
    for (;;) {
        if (len == cap)
            buf = realloc(buf, cap *= 2);
        ssize_t n = recv(c->fd, buf + len, cap - len, 0);
        if (n <= 0)
            break;
        pthread_mutex_lock(&c->lock);
        c->last_recv = now_ns();
        pthread_mutex_unlock(&c->lock);
        len += (size_t)n;
        char *start = buf, *nl;
        while ((nl = memchr(start, '\n', len - (size_t)(start - buf)))) {
            *nl = 0;
            handle_line(c, start);
            start = nl + 1;
        }
        len -= (size_t)(start - buf);
        memmove(buf, start, len);
    }
    free(buf);
    pthread_mutex_lock(&c->lock);
    fail_pending(c, "Connection to the server was lost");
    bool lost = c->connected;
    c->connected = c->logged_in = false;
    while (lost && c->topic_count)
        free(c->topics[--c->topic_count]);
    pthread_mutex_unlock(&c->lock);
    if (lost) {
        LOG(L_WARN, "Connection to %s:%s lost", c->host, c->port);
        if (!c->stopping)
            emit(c, EV_CONNECTION_CHANGED, NULL, "Connected", "false", NULL, NULL);
    }
    return NULL;
}

/* Sends a request over the connection and waits up to TimeoutSec for its answer. */
static Error *request(Consumer *c, char **payload, const char *verb, const char *args)
{
    pthread_mutex_lock(&c->lock);
    if (c->fd < 0) {
        pthread_mutex_unlock(&c->lock);
        return error_new(E_INVAL, "Not connected");
    }
    Pending p = { .id = ++c->next_id, .next = c->pending };
    c->pending = &p;
    int fd = c->fd;
    pthread_mutex_unlock(&c->lock);
    char *line;
    if (asprintf(&line, "%u\t%s%s%s\n", p.id, verb, args ? "\t" : "", args ? args : "") < 0)
        line = NULL;
    bool sent = line && send_line(c, fd, line);
    free(line);
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += c->timeout_sec ? c->timeout_sec : 3600 * 24 * 365;
    pthread_mutex_lock(&c->lock);
    while (sent && !p.done && pthread_cond_timedwait(&c->cond, &c->lock, &deadline) != ETIMEDOUT)
        ;
    for (Pending **pp = &c->pending; *pp; pp = &(*pp)->next)
        if (*pp == &p) {
            *pp = p.next;
            break;
        }
    pthread_mutex_unlock(&c->lock);
    if (!sent)
        return error_new(E_RESOURCE, "Unable to send %s request", verb);
    if (!p.done)
        return error_new(E_RESOURCE, "Timed out after %u seconds waiting for the %s answer", c->timeout_sec, verb);
    if (payload)
        *payload = p.payload;
    else
        free(p.payload);
    return p.err;
}

static void *housekeeper_main(void *arg)
{
    Consumer *c = arg;
    pthread_mutex_lock(&c->lock);
    while (!c->stopping) {
        struct timespec deadline;
        clock_gettime(CLOCK_REALTIME, &deadline);
        deadline.tv_nsec += 100000000;
        if (deadline.tv_nsec >= 1000000000) {
            deadline.tv_sec++;
            deadline.tv_nsec -= 1000000000;
        }
        pthread_cond_timedwait(&c->job_cond, &c->lock, &deadline);
        uint64_t now = now_ns();
        if (c->connected && c->hb_interval_sec && now - c->last_hb >= c->hb_interval_sec * 1000000000ull) {
            c->last_hb = now;
            int fd = c->fd;
            pthread_mutex_unlock(&c->lock);
            send_line(c, fd, "0\tHB\n");
            pthread_mutex_lock(&c->lock);
        }
        char line[160] = "";
        if (c->connected && c->hb_timeout_sec && now > c->last_recv && now - c->last_recv > c->hb_timeout_sec * 1000000000ull) {
            snprintf(line, sizeof line, "No heartbeat from the server for %u seconds, closing the connection", c->hb_timeout_sec);
            c->last_recv = now;
            shutdown(c->fd, SHUT_RDWR);
        }
        if (c->latency_on && now - c->latency_start >= c->latency_bucket * 1000000000ull) {
            snprintf(line, sizeof line, "Latency bucket of %us: count=%llu avg=%lluus max=%lluus", c->latency_bucket,
                     (unsigned long long)c->latency_count,
                     (unsigned long long)(c->latency_count ? c->latency_sum / c->latency_count / 1000 : 0),
                     (unsigned long long)(c->latency_max / 1000));
            c->latency_start = now;
            c->latency_count = c->latency_sum = c->latency_max = 0;
        }
        if (*line) {
            pthread_mutex_unlock(&c->lock);
            LOG(L_INFO, "%s", line);
            pthread_mutex_lock(&c->lock);
        }
    }
    pthread_mutex_unlock(&c->lock);
    return NULL;
}

/* ---------- session steps (blocking forms) ---------- */

static Error *do_authenticate(Consumer *c, const char *host, const char *user, const char *serial, const char *device,
                              const char *key, const char *counter, const char *path)
{
    char key_buf[256] = "", counter_buf[64] = "";
    const char *colon = strrchr(host, ':');
    if (!colon || !colon[1] || colon == host)
        return error_new(E_INVAL, "Host %s is not of the form name:port", host);
    if (!*key || !*counter) {
        char *file;
        if (asprintf(&file, "%s/%s.data", path, device) < 0)
            return error_new(E_RESOURCE, "Out of memory");
        FILE *f = fopen(file, "r");
        int got = f ? fscanf(f, "%255s %63s", key_buf, counter_buf) : 0;
        if (f)
            fclose(f);
        Error *err = !f ? error_new(E_NOT_FOUND, "Unable to open key file %s: %s", file, strerror(errno))
                   : got != 2 ? error_new(E_INVAL, "Key file %s does not hold a key and a counter", file) : NULL;
        free(file);
        if (err)
            return err;
        key = key_buf;
        counter = counter_buf;
    }
    pthread_mutex_lock(&c->lock);
    snprintf(c->host, sizeof c->host, "%.*s", (int)(colon - host), host);
    snprintf(c->port, sizeof c->port, "%s", colon + 1);
    pthread_mutex_unlock(&c->lock);
    Error *err = NULL;
    int fd = open_socket(c, &err);
    if (fd < 0)
        return err;
    struct timeval tv = { c->timeout_sec, 0 };
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    char *line, answer[512];
    size_t len = 0;
    if (asprintf(&line, "1\tAUTH\t%s\t%s\t%s\t%s\t%s\n", user, serial, device, key, counter) < 0)
        line = NULL;
    bool sent = line && send_line(c, fd, line);
    free(line);
    while (sent && len < sizeof answer - 1 && !memchr(answer, '\n', len)) {
        ssize_t n = recv(fd, answer + len, sizeof answer - 1 - len, 0);
        if (n <= 0)
            break;
        len += (size_t)n;
    }
    close(fd);
    answer[len] = 0;
    char *nl = strchr(answer, '\n');
    if (!nl)
        return error_new(E_RESOURCE, "No answer from %s:%s to authentication", c->host, c->port);
    *nl = 0;
    char *parts[8];
    int n = split(answer, parts, 8);
    if (n < 4 || strcmp(parts[2], "OK"))
        return server_error(parts, n, 3);
    pthread_mutex_lock(&c->lock);
    snprintf(c->token, sizeof c->token, "%s", parts[3]);
    c->authenticated = true;
    pthread_mutex_unlock(&c->lock);
    LOG(L_INFO, "Authenticated %s with %s:%s", user, c->host, c->port);
    return NULL;
}

static void join_reader(Consumer *c)
{
    if (c->reader_started) {
        pthread_join(c->reader, NULL);
        c->reader_started = false;
        close(c->fd);
        c->fd = -1;
    }
}

static Error *do_connect(Consumer *c)
{
    if (!c->authenticated)
        return error_new(E_INVAL, "Not authenticated: authenticate before connecting");
    if (c->connected)
        return error_new(E_INVAL, "Already connected");
    join_reader(c);
    Error *err = NULL;
    int fd = open_socket(c, &err);
    if (fd < 0)
        return err;
    pthread_mutex_lock(&c->lock);
    c->fd = fd;
    c->last_recv = c->last_hb = now_ns();
    pthread_mutex_unlock(&c->lock);
    pthread_create(&c->reader, NULL, reader_main, c);
    c->reader_started = true;
    err = request(c, NULL, "HELLO", c->token);
    if (err) {
        shutdown(fd, SHUT_RDWR);
        join_reader(c);
        return err;
    }
    pthread_mutex_lock(&c->lock);
    c->connected = true;
    pthread_mutex_unlock(&c->lock);
    LOG(L_INFO, "Connected to %s:%s", c->host, c->port);
    emit(c, EV_CONNECTION_CHANGED, NULL, "Connected", "true", NULL, NULL);
    return NULL;
}

static Error *do_disconnect(Consumer *c)
{
    pthread_mutex_lock(&c->lock);
    bool was = c->connected;
    c->connected = c->logged_in = false;
    while (c->topic_count)
        free(c->topics[--c->topic_count]);
    if (c->fd >= 0)
        shutdown(c->fd, SHUT_RDWR);
    pthread_mutex_unlock(&c->lock);
    join_reader(c);
    if (!was)
        return error_new(E_INVAL, "Not connected");
    LOG(L_INFO, "Disconnected from %s:%s", c->host, c->port);
    if (!c->stopping)
        emit(c, EV_CONNECTION_CHANGED, NULL, "Connected", "false", NULL, NULL);
    return NULL;
}

static Error *do_login(Consumer *c)
{
    if (!c->connected)
        return error_new(E_INVAL, "Not connected: connect before logging in");
    Error *err = request(c, NULL, "LOGIN", NULL);
    if (!err) {
        c->logged_in = true;
        LOG(L_INFO, "Logged in");
    }
    return err;
}

static Error *need_login(Consumer *c)
{
    return c->logged_in ? NULL : error_new(E_INVAL, "Not logged in: log in first");
}

static Error *do_subscribe(Consumer *c, const char *topic, int snap, int mode)
{
    Error *err = need_login(c);
    char *args;
    if (err || asprintf(&args, "%s\t%d\t%d", topic, snap, mode) < 0)
        return err;
    err = request(c, NULL, "SUB", args);
    free(args);
    pthread_mutex_lock(&c->lock);
    if (!err && find_topic(c, topic) < 0) {
        c->topics = realloc(c->topics, sizeof(char *) * (c->topic_count + 1));
        c->topics[c->topic_count++] = dup_n(topic, strlen(topic));
    }
    pthread_mutex_unlock(&c->lock);
    if (!err)
        LOG(L_INFO, "Subscribed to %s", topic);
    return err;
}

static Error *do_unsubscribe(Consumer *c, const char *topic)
{
    Error *err = need_login(c);
    if (!err)
        err = request(c, NULL, "UNSUB", topic);
    if (!err) {
        pthread_mutex_lock(&c->lock);
        remove_topic(c, topic);
        pthread_mutex_unlock(&c->lock);
        LOG(L_INFO, "Unsubscribed from %s", topic);
    }
    return err;
}

static Error *do_recover(Consumer *c, const char *topic, int64_t begin, int64_t end, int mode)
{
    Error *err = need_login(c);
    char *args;
    if (err || asprintf(&args, "%s\t%lld\t%lld\t%d", topic, (long long)begin, (long long)end, mode) < 0)
        return err;
    err = request(c, NULL, "RECOVER", args);
    free(args);
    return err;
}

static Error *do_request_file(Consumer *c, const char *name, char **contents, uint64_t *length)
{
    char *hex = NULL;
    Error *err = need_login(c);
    if (!err)
        err = request(c, &hex, "FILE", name);
    if (err)
        return err;
    size_t n = strlen(hex) / 2;
    char *data = malloc(n + 1);
    for (size_t i = 0; i < n; i++) {
        unsigned byte;
        sscanf(hex + 2 * i, "%2x", &byte);
        data[i] = (char)byte;
    }
    data[n] = 0;
    free(hex);
    *contents = data;
    *length = n;
    return NULL;
}

/* ---------- the worker thread: events and asynchronous calls ---------- */

static void run_async(Consumer *c, Job *j)
{
    Error *err = NULL;
    char *contents = NULL;
    uint64_t length = 0;
    switch (j->kind) {
    case EV_AUTHENTICATE:
        err = do_authenticate(c, j->args[0], j->args[1], j->args[2], j->args[3], j->args[4], j->args[5], j->args[6]);
        break;
    case EV_CONNECT: err = do_connect(c); break;
    case EV_DISCONNECT: err = do_disconnect(c); break;
    case EV_LOGIN: err = do_login(c); break;
    case EV_SUBSCRIBE: err = do_subscribe(c, j->args[0], j->snap, j->mode); break;
    case EV_UNSUBSCRIBE: err = do_unsubscribe(c, j->args[0]); break;
    case EV_RECOVER: err = do_recover(c, j->args[0], j->begin, j->end, j->mode); break;
    case EV_REQUEST_FILE: err = do_request_file(c, j->args[0], &contents, &length); break;
    }
    if (j->kind == EV_REQUEST_FILE)
        emit(c, j->kind, err, "Filename", j->args[0], contents ? "Contents" : NULL, contents);
    else
        emit(c, j->kind, err, j->args[0] && j->kind != EV_AUTHENTICATE ? "Topic" : NULL, j->args[0], NULL, NULL);
    free(contents);
}

static void *worker_main(void *arg)
{
    Consumer *c = arg;
    pthread_mutex_lock(&c->lock);
    for (;;) {
        while (!c->jobs && !c->stopping)
            pthread_cond_wait(&c->job_cond, &c->lock);
        Job *j = c->jobs;
        if (!j)
            break;
        c->jobs = j->next;
        if (!c->jobs)
            c->jobs_tail = NULL;
        bool stopping = c->stopping;
        void (*cb)(Event *) = c->event_cb;
        pthread_mutex_unlock(&c->lock);
        if (j->event && cb && !stopping)
            cb(j->event);
        else if (j->event)
            Event_delete(j->event);
        else if (!stopping)
            run_async(c, j);
        for (int i = 0; i < 7; i++)
            free(j->args[i]);
        free(j);
        pthread_mutex_lock(&c->lock);
    }
    pthread_mutex_unlock(&c->lock);
    return NULL;
}

static bool async_job(Consumer *c, int kind, const Str *a0, int snap, int mode, int64_t begin, int64_t end)
{
    if (!c)
        return false;
    Job *j = calloc(1, sizeof(Job));
    j->kind = kind;
    j->args[0] = a0 ? dup_str(a0) : NULL;
    j->snap = snap;
    j->mode = mode;
    j->begin = begin;
    j->end = end;
    push_job(c, j);
    return true;
}

/* ---------- exported consumer API ---------- */

Consumer *FEConsumer_new_hwm(int sub_count, int worker_count, int high_watermark)
{
    if (worker_count < 1)
        return NULL;
    Consumer *c = calloc(1, sizeof(Consumer));
    c->workers = worker_count;
    c->high_watermark = high_watermark;
    c->fd = -1;
    c->timeout_sec = 30;
    c->snapshot_timeout_sec = 180;
    c->hb_interval_sec = 5;
    c->hb_timeout_sec = 15;
    c->max_snapshot_queue = 100000;
    c->notify_limit = 100;
    c->notify_time_ms = 10;
    c->latency_bucket = 1;
    c->queues = calloc((size_t)worker_count * SRC_COUNT, sizeof(Queue));
    pthread_mutex_init(&c->lock, NULL);
    pthread_mutex_init(&c->write_lock, NULL);
    pthread_cond_init(&c->cond, NULL);
    pthread_cond_init(&c->data_cond, NULL);
    pthread_cond_init(&c->job_cond, NULL);
    pthread_create(&c->housekeeper, NULL, housekeeper_main, c);
    pthread_create(&c->worker, NULL, worker_main, c);
    LOG(L_INFO, "Consumer created with %d subscriber threads and %d worker threads", sub_count, worker_count);
    return c;
}

Consumer *FEConsumer_new(int sub_count, int worker_count) { return FEConsumer_new_hwm(sub_count, worker_count, 0); }

void FEConsumer_delete(Consumer *c)
{
    if (!c)
        return;
    pthread_mutex_lock(&c->lock);
    c->stopping = true;
    pthread_cond_broadcast(&c->job_cond);
    pthread_cond_broadcast(&c->data_cond);
    pthread_mutex_unlock(&c->lock);
    pthread_join(c->worker, NULL);
    pthread_join(c->housekeeper, NULL);
    Error_delete(do_disconnect(c));
    while (c->jobs) {
        Job *j = c->jobs;
        c->jobs = j->next;
        Event_delete(j->event);
        for (int i = 0; i < 7; i++)
            free(j->args[i]);
        free(j);
    }
    for (int q = 0; q < c->workers * SRC_COUNT; q++) {
        for (size_t i = 0; i < c->queues[q].count; i++)
            ToolkitMessage_delete(c->queues[q].items[i]);
        free(c->queues[q].items);
    }
    free(c->queues);
    free(c->topics);
    free(c);
}

#define WRAP1(name, call) \
    bool FEConsumer_##name(Consumer *c, Error **error_out) { *error_out = call; return true; }
WRAP1(connect, do_connect(c))
WRAP1(disconnect, do_disconnect(c))
WRAP1(log_in, do_login(c))

bool FEConsumer_log_in_request_file(Consumer *c, int request_files, Error **error_out)
{
    *error_out = do_login(c);
    return true;
}

bool FEConsumer_authenticate(Consumer *c, const Str *host, const Str *user, const Str *serial, const Str *key_id,
                             const Str *key, const Str *counter, const Str *path, int force_input, Error **error_out)
{
    char *a[7] = { dup_str(host), dup_str(user), dup_str(serial), dup_str(key_id), dup_str(key), dup_str(counter), dup_str(path) };
    *error_out = do_authenticate(c, a[0], a[1], a[2], a[3], a[4], a[5], a[6]);
    for (int i = 0; i < 7; i++)
        free(a[i]);
    return true;
}

bool FEConsumer_authenticate_no_serial(Consumer *c, const Str *host, const Str *user, const Str *key_id, const Str *key,
                                       const Str *counter, const Str *path, int force_input, Error **error_out)
{
    Str none = view("");
    return FEConsumer_authenticate(c, host, user, &none, key_id, key, counter, path, force_input, error_out);
}

bool FEConsumer_subscribe(Consumer *c, const Str *topic, int snapshot_mode, int data_mode, Error **error_out)
{
    char *t = dup_str(topic);
    *error_out = do_subscribe(c, t, snapshot_mode, data_mode);
    free(t);
    return true;
}

bool FEConsumer_unsubscribe(Consumer *c, const Str *topic, Error **error_out)
{
    char *t = dup_str(topic);
    *error_out = do_unsubscribe(c, t);
    free(t);
    return true;
}

bool FEConsumer_recover(Consumer *c, const Str *topic, int64_t begin, int64_t end, int data_mode, Error **error_out)
{
    char *t = dup_str(topic);
    *error_out = do_recover(c, t, begin, end, data_mode);
    free(t);
    return true;
}

bool FEConsumer_request_file(Consumer *c, const Str *filename, char **contents_out, uint64_t *length_out, Error **error_out)
{
    char *name = dup_str(filename);
    *contents_out = NULL;
    *length_out = 0;
    *error_out = do_request_file(c, name, contents_out, length_out);
    free(name);
    return true;
}

void FEConsumer_delete_string(char *s) { free(s); }
void FEConsumer_delete_toolkit_message_array(ToolkitMessage **a) { free(a); }

bool FEConsumer_authenticate_async(Consumer *c, const Str *host, const Str *user, const Str *serial, const Str *key_id,
                                   const Str *key, const Str *counter, const Str *path, int force_input)
{
    Job *j = calloc(1, sizeof(Job));
    const Str *a[7] = { host, user, serial, key_id, key, counter, path };
    j->kind = EV_AUTHENTICATE;
    for (int i = 0; i < 7; i++)
        j->args[i] = dup_str(a[i]);
    push_job(c, j);
    return true;
}

bool FEConsumer_authenticate_no_serial_async(Consumer *c, const Str *host, const Str *user, const Str *key_id,
                                             const Str *key, const Str *counter, const Str *path, int force_input)
{
    Str none = view("");
    return FEConsumer_authenticate_async(c, host, user, &none, key_id, key, counter, path, force_input);
}

bool FEConsumer_connect_async(Consumer *c) { return async_job(c, EV_CONNECT, NULL, 0, 0, 0, 0); }
bool FEConsumer_disconnect_async(Consumer *c) { return async_job(c, EV_DISCONNECT, NULL, 0, 0, 0, 0); }
bool FEConsumer_log_in_async(Consumer *c) { return async_job(c, EV_LOGIN, NULL, 0, 0, 0, 0); }
bool FEConsumer_log_in_request_file_async(Consumer *c, int request_file) { return async_job(c, EV_LOGIN, NULL, 0, 0, 0, 0); }

bool FEConsumer_subscribe_async(Consumer *c, const Str *topic, int snapshot_mode, int data_mode)
{
    return async_job(c, EV_SUBSCRIBE, topic, snapshot_mode, data_mode, 0, 0);
}

bool FEConsumer_unsubscribe_async(Consumer *c, const Str *topic) { return async_job(c, EV_UNSUBSCRIBE, topic, 0, 0, 0, 0); }
bool FEConsumer_request_file_async(Consumer *c, const Str *filename) { return async_job(c, EV_REQUEST_FILE, filename, 0, 0, 0, 0); }

bool FEConsumer_recover_async(Consumer *c, const Str *topic, int64_t begin, int64_t end, int data_mode)
{
    return async_job(c, EV_RECOVER, topic, 0, data_mode, begin, end);
}

#define STATE(name, field) \
    bool FEConsumer_##name(Consumer *c, int *out) { pthread_mutex_lock(&c->lock); *out = c->field; pthread_mutex_unlock(&c->lock); return true; }
STATE(connected, connected)
STATE(authenticated, authenticated)
STATE(logged_in, logged_in)

bool FEConsumer_is_subscribed(Consumer *c, const Str *topic, int *out)
{
    char *t = dup_str(topic);
    pthread_mutex_lock(&c->lock);
    *out = find_topic(c, t) >= 0;
    pthread_mutex_unlock(&c->lock);
    free(t);
    return true;
}

#define SETTING(name, type, field) \
    bool FEConsumer_get_##name(Consumer *c, type *out) { *out = (type)c->field; return true; } \
    bool FEConsumer_set_##name(Consumer *c, type value) { c->field = value; return true; }
SETTING(timeout_sec, unsigned, timeout_sec)
SETTING(snapshot_timeout_sec, unsigned, snapshot_timeout_sec)
SETTING(heartbeat_timeout_sec, unsigned, hb_timeout_sec)
SETTING(heartbeat_interval_sec, unsigned, hb_interval_sec)
SETTING(max_snapshot_queue_size, unsigned, max_snapshot_queue)
SETTING(notify_queue_time_limit_ms, int, notify_time_ms)

bool FEConsumer_get_notify_queue_message_limit(Consumer *c, int *out) { *out = (int)c->notify_limit; return true; }
bool FEConsumer_set_notify_queue_message_limit(Consumer *c, size_t limit) { c->notify_limit = limit; return true; }

bool FEConsumer_enable_latency_tracking(Consumer *c, unsigned bucket_sec)
{
    pthread_mutex_lock(&c->lock);
    c->latency_on = true;
    c->latency_bucket = bucket_sec ? bucket_sec : 1;
    c->latency_start = now_ns();
    c->latency_count = c->latency_sum = c->latency_max = 0;
    pthread_mutex_unlock(&c->lock);
    return true;
}

bool FEConsumer_disable_latency_tracking(Consumer *c)
{
    pthread_mutex_lock(&c->lock);
    c->latency_on = false;
    pthread_mutex_unlock(&c->lock);
    return true;
}

bool FEConsumer_event_cb(Consumer *c, void (*cb)(Event *))
{
    pthread_mutex_lock(&c->lock);
    c->event_cb = cb;
    pthread_mutex_unlock(&c->lock);
    return true;
}

bool FEConsumer_register_initial_callback(Consumer *c, void *cb) { c->initial_cb = cb; return true; }

bool FEConsumer_poll_data_queues(Consumer *c, int timeout_ms, uint64_t *ids, uint64_t *count)
{
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += timeout_ms / 1000;
    deadline.tv_nsec += (long)(timeout_ms % 1000) * 1000000;
    if (deadline.tv_nsec >= 1000000000) {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000;
    }
    *count = 0;
    pthread_mutex_lock(&c->lock);
    for (;;) {
        for (int q = 0; q < c->workers * SRC_COUNT && *count < (uint64_t)c->workers; q++)
            if (c->queues[q].count)
                ids[(*count)++] = (uint64_t)q;
        if (*count || c->stopping || pthread_cond_timedwait(&c->data_cond, &c->lock, &deadline) == ETIMEDOUT)
            break;
    }
    pthread_mutex_unlock(&c->lock);
    return true;
}

bool FEConsumer_swap_data_queue(Consumer *c, uint64_t id, ToolkitMessage ***messages, uint64_t *count)
{
    if (id >= (uint64_t)(c->workers * SRC_COUNT))
        return false;
    pthread_mutex_lock(&c->lock);
    Queue *q = &c->queues[id];
    *messages = q->count ? q->items : NULL;
    *count = q->count;
    if (q->count)
        *q = (Queue){ 0 };
    pthread_mutex_unlock(&c->lock);
    return true;
}

bool FEConsumer_get_source_for_queue(Consumer *c, uint64_t id, int *source)
{
    if (id >= (uint64_t)(c->workers * SRC_COUNT))
        return false;
    *source = (int)(id / (uint64_t)c->workers);
    return true;
}
