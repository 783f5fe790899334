/*
 * Stand-in for Windows' user32.dll (a device stand-in: this machine has no Windows input).
 * Built as libuser32.so by RawInputMacro.csproj and copied beside Mimic.exe, where Mono's
 * DllImport("user32.dll") finds it. It serves only the functions NativeMethods imports:
 * - SetWindowsHookExW / UnhookWindowsHookEx / CallNextHookEx: while a low-level hook is installed,
 *   a thread feeds the hooks the input scripted in the file MIMIC_USER32_INPUT names, from its top,
 *   each line at its time in ms after the first hook went in:
 *     <ms> key down|up <vk> [<scan>] [ext]
 *     <ms> move <x> <y>
 *     <ms> button left|right|middle|x1|x2 down|up <x> <y>
 *     <ms> wheel|hwheel <delta> <x> <y>
 * - SendInput: appends each INPUT to the file MIMIC_USER32_LOG names, as
 *     <ms> key <vk> <scan> <flags>   or   <ms> mouse <dx> <dy> <data> <flags>
 *   (ms since the first SendInput of the process).
 * - RegisterHotKey and RegisterRawInputDevices fail, with the last error Windows gives;
 *   IsWindowEnabled reports any window enabled.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);

typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
typedef struct { int32_t x, y; uint32_t mouseData, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

enum { WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, MAX_HOOKS = 16 };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct { int id; HOOKPROC proc; } hooks[MAX_HOOKS];
static int feed_generation;
static double log_origin = -1;

static double now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1e6;
}

static void deliver(int id, uintptr_t message, void *data, int generation)
{
    HOOKPROC procs[MAX_HOOKS];
    int count = 0;
    pthread_mutex_lock(&lock);
    if (generation == feed_generation)
        for (int i = MAX_HOOKS - 1; i >= 0; i--)
            if (hooks[i].proc && hooks[i].id == id) procs[count++] = hooks[i].proc;
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < count; i++) procs[i](0, message, (intptr_t)data);
}

static void feed_line(char *line, int generation)
{
    char kind[16] = "", a[16] = "", b[16] = "";
    long x = 0, y = 0;
    double ms;
    int used = 0;
    if (sscanf(line, "%lf %15s%n", &ms, kind, &used) != 2) return;
    const char *rest = line + used;
    uint32_t tick = (uint32_t)now_ms();
    if (!strcmp(kind, "key")) {
        KBDLLHOOKSTRUCT k = { .time = tick };
        unsigned long vk = 0, scan = 0;
        int n = sscanf(rest, "%15s %li %lu %15s", a, &vk, &scan, b);
        if (n < 2) return;
        k.vkCode = vk;
        k.scanCode = scan;
        int up = !strcmp(a, "up");
        k.flags = (up ? 0x80 : 0) | ((n == 4 && !strcmp(b, "ext")) ? 0x01 : 0);
        deliver(WH_KEYBOARD_LL, up ? 0x101 : 0x100, &k, generation);
        return;
    }
    MSLLHOOKSTRUCT m = { .time = tick };
    uintptr_t message;
    if (!strcmp(kind, "move")) {
        if (sscanf(rest, "%ld %ld", &x, &y) != 2) return;
        message = 0x200;
    } else if (!strcmp(kind, "button")) {
        if (sscanf(rest, "%15s %15s %ld %ld", a, b, &x, &y) != 4) return;
        int up = !strcmp(b, "up");
        if (!strcmp(a, "left")) message = up ? 0x202 : 0x201;
        else if (!strcmp(a, "right")) message = up ? 0x205 : 0x204;
        else if (!strcmp(a, "middle")) message = up ? 0x208 : 0x207;
        else { message = up ? 0x20C : 0x20B; m.mouseData = (uint32_t)(!strcmp(a, "x2") ? 2 : 1) << 16; }
    } else if (!strcmp(kind, "wheel") || !strcmp(kind, "hwheel")) {
        long delta;
        if (sscanf(rest, "%ld %ld %ld", &delta, &x, &y) != 3) return;
        message = kind[0] == 'h' ? 0x20E : 0x20A;
        m.mouseData = (uint32_t)(uint16_t)(int16_t)delta << 16;
    } else {
        return;
    }
    m.x = (int32_t)x;
    m.y = (int32_t)y;
    deliver(WH_MOUSE_LL, message, &m, generation);
}

static void *feed(void *arg)
{
    int generation = (int)(intptr_t)arg;
    const char *path = getenv("MIMIC_USER32_INPUT");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file) return NULL;
    double origin = now_ms();
    char line[256];
    while (fgets(line, sizeof line, file)) {
        double ms;
        if (line[0] == '#' || sscanf(line, "%lf", &ms) != 1) continue;
        for (;;) {
            pthread_mutex_lock(&lock);
            int current = generation == feed_generation;
            pthread_mutex_unlock(&lock);
            if (!current) { fclose(file); return NULL; }
            double wait = origin + ms - now_ms();
            if (wait <= 0) break;
            struct timespec ts = { 0, (long)((wait > 5 ? 5 : wait) * 1e6) };
            nanosleep(&ts, NULL);
        }
        feed_line(line, generation);
    }
    fclose(file);
    return NULL;
}

intptr_t SetWindowsHookExW(int id, HOOKPROC proc, void *module, uint32_t thread)
{
    (void)module; (void)thread;
    pthread_mutex_lock(&lock);
    int slot = -1, installed = 0;
    for (int i = 0; i < MAX_HOOKS; i++) {
        if (hooks[i].proc) installed++;
        else if (slot < 0) slot = i;
    }
    if (slot < 0 || (id != WH_KEYBOARD_LL && id != WH_MOUSE_LL)) {
        pthread_mutex_unlock(&lock);
        errno = 87; /* ERROR_INVALID_PARAMETER */
        return 0;
    }
    hooks[slot].id = id;
    hooks[slot].proc = proc;
    int generation = installed == 0 ? ++feed_generation : 0;
    pthread_mutex_unlock(&lock);
    if (generation) {
        pthread_t thread_id;
        if (pthread_create(&thread_id, NULL, feed, (void *)(intptr_t)generation) == 0)
            pthread_detach(thread_id);
    }
    return slot + 1;
}

int UnhookWindowsHookEx(intptr_t hook)
{
    pthread_mutex_lock(&lock);
    int ok = hook >= 1 && hook <= MAX_HOOKS && hooks[hook - 1].proc;
    if (ok) {
        hooks[hook - 1].proc = NULL;
        int left = 0;
        for (int i = 0; i < MAX_HOOKS; i++) left += hooks[i].proc != NULL;
        if (!left) feed_generation++;
    }
    pthread_mutex_unlock(&lock);
    if (!ok) errno = 1404; /* ERROR_INVALID_HOOK_HANDLE */
    return ok;
}

intptr_t CallNextHookEx(intptr_t hook, int code, uintptr_t wParam, intptr_t lParam)
{
    (void)hook; (void)code; (void)wParam; (void)lParam;
    return 0;
}

uint32_t SendInput(uint32_t count, INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) { errno = 87; return 0; }
    const char *path = getenv("MIMIC_USER32_LOG");
    pthread_mutex_lock(&lock);
    double now = now_ms();
    if (log_origin < 0) log_origin = now;
    FILE *file = path ? fopen(path, "a") : NULL;
    for (uint32_t i = 0; file && i < count; i++) {
        if (inputs[i].type == 1)
            fprintf(file, "%.1f key %u %u 0x%x\n", now - log_origin, inputs[i].u.ki.wVk, inputs[i].u.ki.wScan, inputs[i].u.ki.dwFlags);
        else if (inputs[i].type == 0)
            fprintf(file, "%.1f mouse %d %d %d 0x%x\n", now - log_origin, inputs[i].u.mi.dx, inputs[i].u.mi.dy,
                (int32_t)inputs[i].u.mi.mouseData, inputs[i].u.mi.dwFlags);
    }
    if (file) fclose(file);
    pthread_mutex_unlock(&lock);
    return count;
}

int RegisterHotKey(void *window, int id, uint32_t modifiers, uint32_t key)
{
    (void)window; (void)id; (void)modifiers; (void)key;
    errno = 1409; /* ERROR_HOTKEY_ALREADY_REGISTERED */
    return 0;
}

int UnregisterHotKey(void *window, int id)
{
    (void)window; (void)id;
    errno = 1419; /* ERROR_HOTKEY_NOT_REGISTERED */
    return 0;
}

int RegisterRawInputDevices(void *devices, uint32_t count, uint32_t size)
{
    (void)devices; (void)count; (void)size;
    errno = 5; /* ERROR_ACCESS_DENIED */
    return 0;
}

uint32_t GetRawInputData(void *input, uint32_t command, void *data, uint32_t *size, uint32_t header)
{
    (void)input; (void)command; (void)data; (void)size; (void)header;
    errno = 6; /* ERROR_INVALID_HANDLE: no raw input is ever delivered here */
    return (uint32_t)-1;
}

int IsWindowEnabled(void *window)
{
    return window != NULL;
}
