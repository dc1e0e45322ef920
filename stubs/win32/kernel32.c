/* Stand-in for the kernel32 entry points TraceMain declares: a named event is a named POSIX
   semaphore, removed again when its handle closes. */
#include <fcntl.h>
#include <semaphore.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { sem_t *sem; char name[256]; } event_t;

void *CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
    event_t *event = calloc(1, sizeof *event);
    snprintf(event->name, sizeof event->name, "/%s", name ? name : "");
    event->sem = sem_open(event->name, O_CREAT, 0600, initialState ? 1 : 0);
    if (event->sem == SEM_FAILED) {
        free(event);
        return NULL;
    }
    return event;
}

int CloseHandle(void *handle)
{
    event_t *event = handle;
    sem_close(event->sem);
    sem_unlink(event->name);
    free(event);
    return 1;
}
