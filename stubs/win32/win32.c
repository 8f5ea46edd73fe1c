/*
 * Stand-in for the parts of Windows that QualeNo calls from advapi32, wtsapi32, kernel32 and
 * user32; QualeNo.exe.config maps those DLLs to this library under Mono. It stands in for the
 * service control manager, one signed-in console session and the pen controller device:
 * the FIFO $TMPDIR/<service>.ctl takes lines "control eventType [value]" and hands each to the
 * service's control handler.
 */
#include <errno.h>
#include <pthread.h>
#include <pwd.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define SERVICE_CONTROL_STOP 1
#define SERVICE_CONTROL_SHUTDOWN 5
#define SERVICE_CONTROL_DEVICEEVENT 11
#define SERVICE_CONTROL_SESSIONCHANGE 14
#define WTS_SESSION_LOCK 7
#define WTS_SESSION_UNLOCK 8
#define WTS_SESSIONSTATE_LOCK 0
#define WTS_SESSIONSTATE_UNLOCK 1
#define WTSActive 0
#define WTSUserName 5
#define WTSSessionInfoEx 25
#define DBT_DEVTYP_HANDLE 6
#define SESSION_ID 1
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

extern char **environ;

typedef int (*HandlerEx)(int control, int eventType, void *eventData, void *context);

typedef struct
{
    uint32_t SessionId;
    char *pWinStationName;
    int32_t State;
} WTS_SESSION_INFO;

/* Laid out as SessionHelper's WTSINFOEX declares it. */
typedef struct
{
    uint32_t Level;
    uint32_t Reserved;
    uint32_t SessionId;
    int32_t SessionState;
    int32_t SessionFlags;
    char WinStationName[33];
    char UserName[21];
    char DomainName[18];
} WTSINFOEX;

typedef struct
{
    int32_t dbch_size;
    int32_t dbch_devicetype;
    int32_t dbch_reserved;
    void *dbch_handle;
    void *dbch_hdevnotify;
    unsigned char dbch_eventguid[16];
    int32_t dbch_nameoffset;
    unsigned char dbch_data[1];
} DEV_BROADCAST_HANDLE;

typedef struct
{
    void *hProcess;
    void *hThread;
    int32_t dwProcessId;
    int32_t dwThreadId;
} PROCESS_INFORMATION;

static volatile int32_t sessionFlags = WTS_SESSIONSTATE_UNLOCK;
static void *volatile notifiedDevice;
static int device;
static int userToken;
static HandlerEx handler;
static void *handlerContext;
static char fifoPath[4096];

static const char *UserName(void)
{
    struct passwd *pw = getpwuid(geteuid());
    return pw ? pw->pw_name : "";
}

static void *ControlLoop(void *unused)
{
    /* Opened for reading and writing, so it stays open when a writer closes. */
    FILE *fifo = fopen(fifoPath, "r+");
    char line[256];

    while (fifo && fgets(line, sizeof line, fifo))
    {
        int control, eventType, value = 0;
        void *eventData = NULL;
        DEV_BROADCAST_HANDLE broadcast;

        if (sscanf(line, "%d %d %d", &control, &eventType, &value) < 2)
        {
            continue;
        }
        if (control == SERVICE_CONTROL_SESSIONCHANGE && eventType == WTS_SESSION_LOCK)
        {
            sessionFlags = WTS_SESSIONSTATE_LOCK;
        }
        else if (control == SERVICE_CONTROL_SESSIONCHANGE && eventType == WTS_SESSION_UNLOCK)
        {
            sessionFlags = WTS_SESSIONSTATE_UNLOCK;
        }
        else if (control == SERVICE_CONTROL_DEVICEEVENT)
        {
            if (notifiedDevice == NULL)
            {
                continue;
            }
            memset(&broadcast, 0, sizeof broadcast);
            broadcast.dbch_size = sizeof broadcast;
            broadcast.dbch_devicetype = DBT_DEVTYP_HANDLE;
            broadcast.dbch_handle = notifiedDevice;
            broadcast.dbch_data[0] = (unsigned char)value;
            eventData = &broadcast;
        }

        handler(control, eventType, eventData, handlerContext);

        if (control == SERVICE_CONTROL_STOP || control == SERVICE_CONTROL_SHUTDOWN)
        {
            /* The service has stopped: mono-service ends the process and removes its lock file. */
            unlink(fifoPath);
            kill(getpid(), SIGTERM);
            break;
        }
    }
    return NULL;
}

void *RegisterServiceCtrlHandlerEx(const char *serviceName, HandlerEx callback, void *context)
{
    const char *tmp = getenv("TMPDIR");
    pthread_t thread;

    handler = callback;
    handlerContext = context;
    snprintf(fifoPath, sizeof fifoPath, "%s/%s.ctl", tmp && *tmp ? tmp : "/tmp", serviceName);
    if ((mkfifo(fifoPath, 0600) != 0 && errno != EEXIST) || pthread_create(&thread, NULL, ControlLoop, NULL) != 0)
    {
        return NULL;
    }
    pthread_detach(thread);
    return &handler;
}

int WTSEnumerateSessions(void *server, uint32_t reserved, uint32_t version, WTS_SESSION_INFO **sessions, uint32_t *count)
{
    WTS_SESSION_INFO *info = calloc(1, sizeof *info);

    info->SessionId = SESSION_ID;
    info->pWinStationName = "Console";
    info->State = WTSActive;
    *sessions = info;
    *count = 1;
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

int WTSQuerySessionInformation(void *server, uint32_t sessionId, int infoClass, void **buffer, uint32_t *bytesReturned)
{
    const char *user = UserName();

    if (sessionId != SESSION_ID)
    {
        return 0;
    }
    if (infoClass == WTSSessionInfoEx)
    {
        WTSINFOEX *info = calloc(1, sizeof *info);

        info->Level = 1;
        info->SessionId = SESSION_ID;
        info->SessionState = WTSActive;
        info->SessionFlags = sessionFlags;
        strncpy(info->WinStationName, "Console", sizeof info->WinStationName - 1);
        strncpy(info->UserName, user, sizeof info->UserName - 1);
        *buffer = info;
        *bytesReturned = sizeof *info;
        return 1;
    }
    if (infoClass == WTSUserName)
    {
        size_t length = strlen(user);
        uint16_t *name = calloc(length + 1, sizeof *name);

        for (size_t i = 0; i < length; i++)
        {
            name[i] = (unsigned char)user[i];
        }
        *buffer = name;
        *bytesReturned = (uint32_t)((length + 1) * sizeof *name);
        return 1;
    }
    return 0;
}

uint32_t WTSGetActiveConsoleSessionId(void)
{
    return SESSION_ID;
}

int WTSQueryUserToken(uint32_t sessionId, void **token)
{
    if (sessionId != SESSION_ID)
    {
        return 0;
    }
    *token = &userToken;
    return 1;
}

int CreateProcessAsUser(void *token, const char *applicationName, const char *commandLine, void *processAttributes,
    void *threadAttributes, int inheritHandles, uint32_t creationFlags, const char *environment,
    const char *currentDirectory, void *startupInfo, PROCESS_INFORMATION *processInformation)
{
    char *argv[] = { "sh", "-c", (char *)commandLine, NULL };
    pid_t pid;

    if (posix_spawn(&pid, "/bin/sh", NULL, NULL, argv, environ) != 0)
    {
        return 0;
    }
    processInformation->hProcess = (void *)(intptr_t)pid;
    processInformation->hThread = (void *)(intptr_t)pid;
    processInformation->dwProcessId = pid;
    processInformation->dwThreadId = pid;
    return 1;
}

int CloseHandle(void *handle)
{
    return 1;
}

void *CreateFile(const uint16_t *fileName, uint32_t desiredAccess, uint32_t shareMode, void *securityAttributes,
    uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
    static const char devicePrefix[] = "\\\\.\\";

    for (int i = 0; devicePrefix[i]; i++)
    {
        if (fileName[i] != (uint16_t)devicePrefix[i])
        {
            return INVALID_HANDLE_VALUE;
        }
    }
    return &device;
}

void *RegisterDeviceNotification(void *recipient, DEV_BROADCAST_HANDLE *filter, uint32_t flags)
{
    notifiedDevice = filter->dbch_handle;
    return (void *)&notifiedDevice;
}

int UnregisterDeviceNotification(void *notification)
{
    notifiedDevice = NULL;
    return 1;
}
