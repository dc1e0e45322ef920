/* Stand-in for user32's SendMessage with WM_COPYDATA across processes. A window handle hwnd is
   the Unix stream socket "copydata-<hwnd>" in the abstract namespace. A message is wParam, dwData
   and cbData as three 64-bit integers, then the bytes; the answer is one 64-bit result. Before it
   sends, a process listens on "copydata-<wParam>" in a thread of its own, which hands what arrives
   to the WndProc of the Windows Forms control with that handle (Mono's embedding API, exported by
   the mono executable) and sends back the message's Result. */
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/threads.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

#define WM_COPYDATA 0x004A

typedef struct { intptr_t dwData; int32_t cbData; void *lpData; } COPYDATASTRUCT;

static pthread_mutex_t listening_lock = PTHREAD_MUTEX_INITIALIZER;
static intptr_t listening[64];
static int listening_count;

static socklen_t address(intptr_t hwnd, struct sockaddr_un *a)
{
    memset(a, 0, sizeof *a);
    a->sun_family = AF_UNIX;
    int n = snprintf(a->sun_path + 1, sizeof a->sun_path - 1, "copydata-%ld", (long)hwnd);
    /* The name ends in its NUL byte, as Mono.Posix's UnixEndPoint writes it. */
    return offsetof(struct sockaddr_un, sun_path) + 1 + n + 1;
}

static int transfer(int s, void *buffer, size_t size, int sending)
{
    for (size_t done = 0; done < size;) {
        ssize_t n = sending ? write(s, (char *)buffer + done, size - done) : read(s, (char *)buffer + done, size - done);
        if (n <= 0)
            return 0;
        done += n;
    }
    return 1;
}

static MonoMethod *method(const char *klass, const char *name, int params)
{
    MonoImage *image = mono_image_loaded("System.Windows.Forms");
    return mono_class_get_method_from_name(mono_class_from_name(image, "System.Windows.Forms", klass), name, params);
}

/* Control.FromHandle(hwnd).WndProc(ref message), then message.Result. */
static int64_t dispatch(intptr_t hwnd, intptr_t wParam, COPYDATASTRUCT *data)
{
    int msg = WM_COPYDATA;
    intptr_t lParam = (intptr_t)data;
    MonoObject *exception = NULL;
    void *handle_args[] = { &hwnd };
    MonoObject *control = mono_runtime_invoke(method("Control", "FromHandle", 1), NULL, handle_args, &exception);
    if (control == NULL || exception != NULL)
        return 0;
    void *create_args[] = { &hwnd, &msg, &wParam, &lParam };
    MonoObject *boxed = mono_runtime_invoke(method("Message", "Create", 4), NULL, create_args, &exception);
    void *message = mono_object_unbox(boxed);
    void *wndproc_args[] = { message };
    mono_runtime_invoke(mono_object_get_virtual_method(control, method("Control", "WndProc", 1)), control, wndproc_args, &exception);
    if (exception != NULL)
        return 0;
    MonoObject *result = mono_runtime_invoke(method("Message", "get_Result", 0), message, NULL, &exception);
    return *(intptr_t *)mono_object_unbox(result);
}

typedef struct { intptr_t hwnd; int server; } listener_t;

typedef struct { intptr_t hwnd; intptr_t wParam; COPYDATASTRUCT *data; int64_t result; } call_t;

/* Runs one dispatch on a thread of its own that ends with it, so that the runtime forgets the
   thread: neither its exit nor its garbage collector then waits for the listener. */
static void *call(void *arg)
{
    call_t *c = arg;
    MonoThread *thread = mono_thread_attach(mono_get_root_domain());
    c->result = dispatch(c->hwnd, c->wParam, c->data);
    mono_thread_detach(thread);
    return NULL;
}

static void *serve(void *arg)
{
    listener_t *listener = arg;
    for (int client; (client = accept(listener->server, NULL, NULL)) >= 0; close(client)) {
        int64_t head[3];
        if (!transfer(client, head, sizeof head, 0))
            continue;
        COPYDATASTRUCT data = { (intptr_t)head[1], (int32_t)head[2], malloc(head[2] + 1) };
        if (transfer(client, data.lpData, head[2], 0)) {
            call_t c = { listener->hwnd, (intptr_t)head[0], &data, 0 };
            pthread_t thread;
            if (pthread_create(&thread, NULL, call, &c) == 0)
                pthread_join(thread, NULL);
            transfer(client, &c.result, sizeof c.result, 1);
        }
        free(data.lpData);
    }
    return NULL;
}

/* Listens on the socket of hwnd before it returns, so that an answer to the message about to be
   sent can already arrive. */
static void listen_on(intptr_t hwnd)
{
    pthread_mutex_lock(&listening_lock);
    int known = 0;
    for (int i = 0; i < listening_count; i++)
        known |= listening[i] == hwnd;
    if (!known && listening_count < 64) {
        listener_t *listener = malloc(sizeof *listener);
        struct sockaddr_un a;
        socklen_t length = address(hwnd, &a);
        pthread_t thread;
        listener->hwnd = hwnd;
        listener->server = socket(AF_UNIX, SOCK_STREAM, 0);
        listening[listening_count++] = hwnd;
        if (bind(listener->server, (struct sockaddr *)&a, length) == 0 && listen(listener->server, 8) == 0
            && pthread_create(&thread, NULL, serve, listener) == 0)
            pthread_detach(thread);
    }
    pthread_mutex_unlock(&listening_lock);
}

intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t wParam, COPYDATASTRUCT *data)
{
    listen_on(wParam);
    struct sockaddr_un a;
    socklen_t length = address(hwnd, &a);
    int s = socket(AF_UNIX, SOCK_STREAM, 0);
    int64_t head[3] = { wParam, data->dwData, data->cbData }, result = 0;
    if (connect(s, (struct sockaddr *)&a, length) != 0 || !transfer(s, head, sizeof head, 1)
        || !transfer(s, data->lpData, data->cbData, 1) || !transfer(s, &result, sizeof result, 0))
        result = 0;
    close(s);
    return (intptr_t)result;
}
