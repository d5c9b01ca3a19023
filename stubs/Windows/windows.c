/* Stand-in for the Windows desktop that Ace sees through user32, kernel32 and oleacc, and for the screen reader's
 * AceHook.dll, AceProxy.dll and Interop.GlobalHooksDispatcher.dll: only the functions that Ace calls, with Windows'
 * signatures, plus CreateStandInWindow and ResetStandInDesktop for the Desktop (Interop.UIAutomation/Desktop.cs).
 * Built into libwindows.so; Ace.dll.config sends all six DLL names here, so they share one desktop. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef int32_t HRESULT;
#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define WM_QUIT 0x0012
#define VT_I4 3
#define MAX_ITEMS 256
#define MAX_MESSAGES 64

typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; int32_t x, y; } MSG;
typedef struct { uint16_t vt, reserved[3]; union { int32_t lVal; void *record[2]; } u; } VARIANT;
typedef void (*WINEVENTPROC)(void *hook, uint32_t event, void *hwnd, int32_t idObject, int32_t idChild,
                             uint32_t eventThread, uint32_t eventTime);

enum { HOOK_FREE, HOOK_WIN_EVENT, HOOK_WINDOWS };

struct window { intptr_t hwnd, parent; uint16_t className[256]; uint32_t processID; int32_t role; };
struct process { uint32_t id; uint16_t imageName[260]; };
struct hook { intptr_t handle; int kind; uint32_t eventMin, eventMax, threadID; WINEVENTPROC proc; };
/* a queued win event (hook != 0) or a posted message */
struct item { intptr_t hook; uint32_t event; intptr_t hwnd; int32_t idObject, idChild; MSG msg; };
struct queue { uint32_t threadID; pthread_cond_t ready; struct item items[MAX_MESSAGES]; int head, count; };

static pthread_mutex_t m_lock = PTHREAD_MUTEX_INITIALIZER;
static struct window m_windows[MAX_ITEMS];
static struct process m_processes[MAX_ITEMS];
static struct hook m_hooks[64];
static struct queue m_queues[MAX_ITEMS];
static int m_windowCount, m_processCount, m_queueCount;
static intptr_t m_foreground, m_lastWindow = 0x10000, m_lastHook;
static uint32_t m_lastProcessID = 1000;

static uint32_t CurrentThread(void)
{
    return (uint32_t)syscall(SYS_gettid);
}

static int CopyString(uint16_t *to, const uint16_t *from, int size)
{
    int n = 0;
    while (n < size - 1 && from[n])
    {
        to[n] = from[n];
        n++;
    }
    to[n] = 0;
    return n;
}

static int SameString(const uint16_t *a, const uint16_t *b)
{
    while (*a && *a == *b)
    {
        a++;
        b++;
    }
    return *a == *b;
}

static struct window *FindWindow(void *hwnd)
{
    for (int i = 0; i < m_windowCount; i++)
        if (m_windows[i].hwnd == (intptr_t)hwnd)
            return &m_windows[i];
    return NULL;
}

static struct process *FindProcess(uint32_t id)
{
    for (int i = 0; i < m_processCount; i++)
        if (m_processes[i].id == id)
            return &m_processes[i];
    return NULL;
}

static struct hook *FindHook(void *handle, int kind)
{
    for (int i = 0; i < 64; i++)
        if (m_hooks[i].kind == kind && m_hooks[i].handle == (intptr_t)handle)
            return &m_hooks[i];
    return NULL;
}

static struct queue *ThreadQueue(uint32_t threadID)
{
    for (int i = 0; i < m_queueCount; i++)
        if (m_queues[i].threadID == threadID)
            return &m_queues[i];
    if (m_queueCount == MAX_ITEMS)
        return NULL;
    struct queue *queue = &m_queues[m_queueCount++];
    queue->threadID = threadID;
    pthread_cond_init(&queue->ready, NULL);
    return queue;
}

static int Post(uint32_t threadID, struct item item)
{
    struct queue *queue = ThreadQueue(threadID);
    if (!queue || queue->count == MAX_MESSAGES)
        return 0;
    queue->items[(queue->head + queue->count++) % MAX_MESSAGES] = item;
    pthread_cond_signal(&queue->ready);
    return 1;
}

static void *AddHook(int kind, uint32_t eventMin, uint32_t eventMax, WINEVENTPROC proc)
{
    pthread_mutex_lock(&m_lock);
    struct hook *hook = FindHook(NULL, HOOK_FREE);
    if (hook)
        *hook = (struct hook){ ++m_lastHook, kind, eventMin, eventMax, CurrentThread(), proc };
    pthread_mutex_unlock(&m_lock);
    return hook ? (void *)hook->handle : NULL;
}

static int RemoveHook(void *handle, int kind)
{
    pthread_mutex_lock(&m_lock);
    struct hook *hook = handle ? FindHook(handle, kind) : NULL;
    if (hook)
        hook->kind = HOOK_FREE;
    pthread_mutex_unlock(&m_lock);
    return hook != NULL;
}

/* user32 */

void *GetForegroundWindow(void)
{
    pthread_mutex_lock(&m_lock);
    void *window = (void *)m_foreground;
    pthread_mutex_unlock(&m_lock);
    return window;
}

int SetForegroundWindow(void *hwnd)
{
    pthread_mutex_lock(&m_lock);
    int known = FindWindow(hwnd) != NULL;
    if (known)
        m_foreground = (intptr_t)hwnd;
    pthread_mutex_unlock(&m_lock);
    return known;
}

int IsChild(void *parent, void *hwnd)
{
    pthread_mutex_lock(&m_lock);
    struct window *window = FindWindow(hwnd);
    while (window && window->parent != (intptr_t)parent)
        window = FindWindow((void *)window->parent);
    pthread_mutex_unlock(&m_lock);
    return parent && window != NULL;
}

int GetClassNameW(void *hwnd, uint16_t *className, int size)
{
    pthread_mutex_lock(&m_lock);
    struct window *window = FindWindow(hwnd);
    int length = window && size > 0 ? CopyString(className, window->className, size) : 0;
    pthread_mutex_unlock(&m_lock);
    return length;
}

/* each stand-in process has one thread, whose id is the process's */
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *processID)
{
    pthread_mutex_lock(&m_lock);
    struct window *window = FindWindow(hwnd);
    uint32_t id = window ? window->processID : 0;
    pthread_mutex_unlock(&m_lock);
    if (processID)
        *processID = id;
    return id;
}

void *SetWinEventHook(uint32_t eventMin, uint32_t eventMax, void *module, WINEVENTPROC proc, uint32_t processID,
                      uint32_t threadID, uint32_t flags)
{
    return AddHook(HOOK_WIN_EVENT, eventMin, eventMax, proc);
}

int UnhookWinEvent(void *hook)
{
    return RemoveHook(hook, HOOK_WIN_EVENT);
}

/* out of context: the event waits in the queue of each hook's thread, whose GetMessageW calls the hook */
void NotifyWinEvent(uint32_t event, void *hwnd, int32_t idObject, int32_t idChild)
{
    pthread_mutex_lock(&m_lock);
    for (int i = 0; i < 64; i++)
    {
        struct hook *hook = &m_hooks[i];
        if (hook->kind == HOOK_WIN_EVENT && hook->eventMin <= event && event <= hook->eventMax)
            Post(hook->threadID, (struct item){ hook->handle, event, (intptr_t)hwnd, idObject, idChild });
    }
    pthread_mutex_unlock(&m_lock);
}

int GetMessageW(MSG *msg, void *hwnd, uint32_t messageFilterMin, uint32_t messageFilterMax)
{
    pthread_mutex_lock(&m_lock);
    struct queue *queue = ThreadQueue(CurrentThread());
    if (!queue)
    {
        pthread_mutex_unlock(&m_lock);
        return -1;
    }
    for (;;)
    {
        while (queue->count == 0)
            pthread_cond_wait(&queue->ready, &m_lock);
        struct item item = queue->items[queue->head];
        queue->head = (queue->head + 1) % MAX_MESSAGES;
        queue->count--;
        if (!item.hook)
        {
            *msg = item.msg;
            pthread_mutex_unlock(&m_lock);
            return msg->message != WM_QUIT;
        }
        struct hook *hook = FindHook((void *)item.hook, HOOK_WIN_EVENT);
        if (hook)
        {
            WINEVENTPROC proc = hook->proc;
            pthread_mutex_unlock(&m_lock);
            proc((void *)item.hook, item.event, (void *)item.hwnd, item.idObject, item.idChild, 0, 0);
            pthread_mutex_lock(&m_lock);
        }
    }
}

int PostThreadMessageW(uint32_t threadID, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
    pthread_mutex_lock(&m_lock);
    int posted = Post(threadID, (struct item){ .msg = { NULL, message, wParam, lParam } });
    pthread_mutex_unlock(&m_lock);
    return posted;
}

int TranslateMessage(const MSG *msg)
{
    return 0;
}

/* no window here has a window procedure */
intptr_t DispatchMessageW(const MSG *msg)
{
    return 0;
}

void *SetWindowsHookExW(int32_t idHook, void *proc, void *module, uint32_t threadID)
{
    return AddHook(HOOK_WINDOWS, 0, 0, NULL);
}

int UnhookWindowsHookEx(void *hook)
{
    return RemoveHook(hook, HOOK_WINDOWS);
}

/* kernel32 */

uint32_t GetCurrentThreadId(void)
{
    return CurrentThread();
}

/* a process handle is the process id */
void *OpenProcess(uint32_t desiredAccess, int inheritHandle, uint32_t processID)
{
    pthread_mutex_lock(&m_lock);
    int known = FindProcess(processID) != NULL;
    pthread_mutex_unlock(&m_lock);
    return known ? (void *)(uintptr_t)processID : NULL;
}

int QueryFullProcessImageNameW(void *process, uint32_t flags, uint16_t *imageName, uint32_t *size)
{
    pthread_mutex_lock(&m_lock);
    struct process *found = FindProcess((uint32_t)(uintptr_t)process);
    int ok = found && *size > 0;
    if (ok)
        *size = CopyString(imageName, found->imageName, *size);
    pthread_mutex_unlock(&m_lock);
    return ok;
}

int CloseHandle(void *handle)
{
    return 1;
}

/* COM objects: an IAccessible whose role is its window's, and AceHook's areas (IUnknown only) */

struct object { void **vtable; int32_t references; int32_t role; const uint8_t *iid; };

static const uint8_t IID_IUnknown[16] = { 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
static const uint8_t IID_IDispatch[16] = { 0, 0x04, 0x02, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
/* 618736E0-3C3D-11CF-810C-00AA00389B71 */
static const uint8_t IID_IAccessible[16] = { 0xE0, 0x36, 0x87, 0x61, 0x3D, 0x3C, 0xCF, 0x11,
                                             0x81, 0x0C, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71 };
/* Interop.Ace.IAceArea: 6C1F3A52-2B7E-4D0A-9E63-5A4E1B7C9D20 */
static const uint8_t IID_IAceArea[16] = { 0x52, 0x3A, 0x1F, 0x6C, 0x7E, 0x2B, 0x0A, 0x4D,
                                          0x9E, 0x63, 0x5A, 0x4E, 0x1B, 0x7C, 0x9D, 0x20 };

static uint32_t AddRef(struct object *self)
{
    return __sync_add_and_fetch(&self->references, 1);
}

static uint32_t Release(struct object *self)
{
    uint32_t references = __sync_sub_and_fetch(&self->references, 1);
    if (!references)
        free(self);
    return references;
}

static HRESULT QueryInterface(struct object *self, const uint8_t *iid, void **result)
{
    if (memcmp(iid, IID_IUnknown, 16) && memcmp(iid, self->iid, 16) &&
        (self->iid != IID_IAccessible || memcmp(iid, IID_IDispatch, 16)))
    {
        *result = NULL;
        return E_NOINTERFACE;
    }
    AddRef(self);
    *result = self;
    return S_OK;
}

static HRESULT NotImplemented(void)
{
    return E_NOTIMPL;
}

static HRESULT get_accRole(struct object *self, VARIANT child, VARIANT *role)
{
    memset(role, 0, sizeof *role);
    role->vt = VT_I4;
    role->u.lVal = self->role;
    return S_OK;
}

/* IUnknown 0-2, IDispatch 3-6, IAccessible 7-27, get_accRole at 13 */
static void *m_accessibleVtable[28];
static void *m_areaVtable[3] = { QueryInterface, AddRef, Release };

static void *NewObject(void **vtable, const uint8_t *iid, int32_t role)
{
    struct object *object = malloc(sizeof *object);
    *object = (struct object){ vtable, 1, role, iid };
    return object;
}

/* oleacc */

HRESULT AccessibleObjectFromEvent(void *hwnd, uint32_t objectID, uint32_t childID, void **accessible, VARIANT *child)
{
    pthread_mutex_lock(&m_lock);
    struct window *window = FindWindow(hwnd);
    int32_t role = window ? window->role : 0;
    if (!m_accessibleVtable[0])
    {
        for (int i = 3; i < 28; i++)
            m_accessibleVtable[i] = NotImplemented;
        memcpy(m_accessibleVtable, m_areaVtable, sizeof m_areaVtable);
        m_accessibleVtable[13] = get_accRole;
    }
    pthread_mutex_unlock(&m_lock);

    memset(child, 0, sizeof *child);
    if (!window)
    {
        *accessible = NULL;
        return E_INVALIDARG;
    }
    *accessible = NewObject(m_accessibleVtable, IID_IAccessible, role);
    child->vt = VT_I4;
    child->u.lVal = (int32_t)childID;
    return S_OK;
}

/* Interop.GlobalHooksDispatcher.dll */

void *FS_SetWinEventHook(int32_t eventMin, int32_t eventMax, void *module, WINEVENTPROC proc, uint32_t processID,
                         uint32_t threadID, int32_t flags)
{
    return SetWinEventHook(eventMin, eventMax, module, proc, processID, threadID, flags);
}

int FS_UnhookWinEvent(void *hook)
{
    return UnhookWinEvent(hook);
}

void *FS_SetWindowsHookEx(int32_t idHook, void *proc, void *module, int32_t threadID)
{
    return SetWindowsHookExW(idHook, proc, module, threadID);
}

int FS_UnhookWindowsHookEx(void *hook)
{
    return UnhookWindowsHookEx(hook);
}

/* AceProxy.dll: no cross-process marshalling here, so there is no proxy stub to register */
void LoadProxyStub(void)
{
}

/* AceHook.dll: the area of a known window */
void GetAceArea(void *hwnd, int32_t objectID, int32_t childID, const uint16_t *dllName, void **area)
{
    pthread_mutex_lock(&m_lock);
    int known = FindWindow(hwnd) != NULL;
    pthread_mutex_unlock(&m_lock);
    *area = known ? NewObject(m_areaVtable, IID_IAceArea, 0) : NULL;
}

/* for the Desktop only */

void *CreateStandInWindow(void *parent, const uint16_t *className, const uint16_t *imageName, int32_t role)
{
    pthread_mutex_lock(&m_lock);
    struct process *process = NULL;
    for (int i = 0; i < m_processCount && !process; i++)
        if (SameString(m_processes[i].imageName, imageName))
            process = &m_processes[i];
    if (!process && m_processCount < MAX_ITEMS)
    {
        process = &m_processes[m_processCount++];
        process->id = ++m_lastProcessID;
        CopyString(process->imageName, imageName, 260);
    }
    struct window *window = process && m_windowCount < MAX_ITEMS ? &m_windows[m_windowCount++] : NULL;
    if (window)
    {
        *window = (struct window){ .hwnd = m_lastWindow += 4, .parent = (intptr_t)parent, .processID = process->id, .role = role };
        CopyString(window->className, className, 256);
    }
    pthread_mutex_unlock(&m_lock);
    return window ? (void *)window->hwnd : NULL;
}

void ResetStandInDesktop(void)
{
    pthread_mutex_lock(&m_lock);
    m_windowCount = m_processCount = 0;
    m_foreground = 0;
    pthread_mutex_unlock(&m_lock);
}
