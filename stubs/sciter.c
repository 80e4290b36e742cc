/* Stand-in for sciter.dll and user32.dll on Linux: not the Sciter renderer nor a Windows window.
 * It lets SciterHost run unchanged. Each line read from standard input is a request the page would
 * send (tqcall:method?args=[...]), handed to the kept callback as SC_LOAD_DATA; every script that
 * the host evaluates (a pushed event) and every reply body is written to standard output as a line.
 * As in Sciter, script may be evaluated only on the thread that created the window; a call from
 * another thread is refused and reported on standard output.
 * Built as libsciter.dll.so, with libuser32.dll.so a link to the same library (see Makefile). */
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef unsigned (*callback_fn)(void *notification, void *param);

static pthread_mutex_t out_lock = PTHREAD_MUTEX_INITIALIZER;
static callback_fn kept_callback;
static void *kept_param;
static int window_handle;
static pthread_t window_thread;
static uintptr_t requests;

/* UTF-16 (as the host marshals LPWStr) to UTF-8; n < 0 means up to the terminating zero. */
static char *to_utf8(const uint16_t *s, long n)
{
    if (n < 0) for (n = 0; s[n]; n++) ;
    char *out = malloc(n * 3 + 1), *p = out;
    for (long i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

static uint16_t *to_utf16(const unsigned char *s)
{
    uint16_t *out = malloc((strlen((const char *)s) + 1) * sizeof *out), *p = out;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*s & 0xC0) == 0x80; more--) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *p++ = 0xD800 + (c >> 10); c = 0xDC00 + (c & 0x3FF); }
        *p++ = c;
    }
    *p = 0;
    return out;
}

/* Writes one line under the lock, so that lines from several threads do not interleave. */
static void write_line(FILE *f, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    pthread_mutex_lock(&out_lock);
    vfprintf(f, format, args);
    fputc('\n', f);
    fflush(f);
    va_end(args);
    pthread_mutex_unlock(&out_lock);
}

/* --- the SciterAPI table (slots as SciterHost reads them) --- */

static int DataReadyAsync(void *hwnd, const uint16_t *uri, const char *data, unsigned len, void *request_id)
{
    char *u = to_utf8(uri, -1);
    write_line(stdout, "reply %s: %.*s", u, (int)len, data);
    free(u);
    return 1;
}

static int LoadFile(void *hwnd, const uint16_t *filename)
{
    char *name = to_utf8(filename, -1);
    int exists = access(name, R_OK) == 0;
    free(name);
    return exists;
}

static void SetCallback(void *hwnd, callback_fn cb, void *param)
{
    kept_callback = cb;
    kept_param = param;
}

static int Eval(void *hwnd, const uint16_t *script, unsigned len, void *result)
{
    if (!pthread_equal(pthread_self(), window_thread)) {
        write_line(stdout, "eval refused: not on the window thread");
        return 0;
    }
    char *s = to_utf8(script, len);
    write_line(stdout, "%s", s);
    free(s);
    return 1;
}

static void *read_input(void *unused);

static void *CreateWindow(unsigned flags, void *frame, void *delegate, void *delegate_param, void *parent)
{
    pthread_t reader;
    window_thread = pthread_self();
    pthread_create(&reader, NULL, read_input, NULL);
    return &window_handle;
}

static struct { uint64_t version; void *slots[31]; } api = {
    .version = 1,
    .slots = { [3] = DataReadyAsync, [6] = LoadFile, [8] = SetCallback, [17] = Eval, [30] = CreateWindow },
};

void *SciterAPI(void) { return &api; }

/* --- user32 --- */

struct msg { void *hwnd; unsigned message; intptr_t wparam, lparam; unsigned time; int x, y; };
struct rect { int left, top, right, bottom; };

/* The window thread's message queue: posted messages, and the input lines that the reader thread
 * queues as requests. The end of input ends the loop as WM_QUIT would. */
struct queued { struct queued *next; struct msg m; char *line; int quit; };
static pthread_mutex_t queue_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t queue_ready = PTHREAD_COND_INITIALIZER;
static struct queued *head, **tail = &head;

static void enqueue(struct queued *q)
{
    pthread_mutex_lock(&queue_lock);
    *tail = q;
    tail = &q->next;
    pthread_cond_signal(&queue_ready);
    pthread_mutex_unlock(&queue_lock);
}

static void *read_input(void *unused)
{
    char *line = NULL;
    size_t cap = 0;
    ssize_t n;
    while ((n = getline(&line, &cap, stdin)) >= 0) {
        while (n > 0 && (line[n - 1] == '\n' || line[n - 1] == '\r')) line[--n] = 0;
        struct queued *q = calloc(1, sizeof *q);
        q->line = strdup(line);
        enqueue(q);
    }
    free(line);
    struct queued *q = calloc(1, sizeof *q);
    q->quit = 1;
    enqueue(q);
    return NULL;
}

int PostMessage(void *hwnd, unsigned message, intptr_t wparam, intptr_t lparam)
{
    struct queued *q = calloc(1, sizeof *q);
    q->m = (struct msg){ .hwnd = hwnd, .message = message, .wparam = wparam, .lparam = lparam };
    enqueue(q);
    return 1;
}

int GetMessage(struct msg *m, void *hwnd, unsigned min, unsigned max)
{
    pthread_mutex_lock(&queue_lock);
    while (!head) pthread_cond_wait(&queue_ready, &queue_lock);
    struct queued *q = head;
    if (!(head = q->next)) tail = &head;
    pthread_mutex_unlock(&queue_lock);
    *m = q->m;
    int quit = q->quit;
    if (q->line) {
        uint16_t *uri = to_utf16((unsigned char *)q->line);
        /* The SC_LOAD_DATA notification as SciterHost reads it: code at 0, uri at 16, requestId at 40. */
        union { unsigned char bytes[64]; void *align; } notification = { 0 };
        unsigned code = 1;
        void *request_id = (void *)++requests;
        memcpy(notification.bytes, &code, sizeof code);
        memcpy(notification.bytes + 16, &uri, sizeof uri);
        memcpy(notification.bytes + 40, &request_id, sizeof request_id);
        if (kept_callback) kept_callback(notification.bytes, kept_param);
        free(uri);
        free(q->line);
    }
    free(q);
    return !quit;
}

int TranslateMessage(struct msg *m) { return 0; }
intptr_t DispatchMessage(struct msg *m) { return 0; }
int SetWindowText(void *hwnd, const uint16_t *text) { return 1; }
int ShowWindow(void *hwnd, int cmd) { return 0; }
int UpdateWindow(void *hwnd) { return 1; }
unsigned GetDpiForSystem(void) { return 96; }

int SystemParametersInfo(unsigned action, unsigned param, struct rect *work, unsigned ini)
{
    *work = (struct rect){ 0, 0, 1920, 1080 };
    return 1;
}

int MessageBox(void *hwnd, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    char *t = to_utf8(text, -1);
    write_line(stderr, "%s", t);
    free(t);
    return 1;
}
