/*
 * Stand-in for the Windows service control manager functions of advapi32.dll that the service calls
 * (SetServiceStatus, OpenSCManagerW, OpenServiceW, ChangeServiceConfig2W, CloseServiceHandle), for Mono:
 * the service's App.config maps advapi32.dll to this libadvapi32stub.so on non-Windows systems.
 * There is no service control manager here: handles are checked and every valid call answers success.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

#define HANDLE_MAGIC 0x5343484eu /* "SCHN" */
#define EINVALID_HANDLE 6        /* ERROR_INVALID_HANDLE */

struct sc_handle { uint32_t magic; int is_manager; };

static void *new_handle(int is_manager)
{
    struct sc_handle *h = malloc(sizeof *h);
    if (h) { h->magic = HANDLE_MAGIC; h->is_manager = is_manager; }
    return h;
}

static int valid(void *handle, int is_manager)
{
    struct sc_handle *h = handle;
    if (h && h->magic == HANDLE_MAGIC && h->is_manager == is_manager) return 1;
    errno = EINVALID_HANDLE;
    return 0;
}

void *OpenSCManagerW(const uint16_t *machine, const uint16_t *database, uint32_t access)
{
    (void)machine; (void)database; (void)access;
    return new_handle(1);
}

void *OpenServiceW(void *manager, const uint16_t *service, uint32_t access)
{
    (void)access;
    if (!valid(manager, 1)) return NULL;
    if (!service || !service[0]) { errno = 123; /* ERROR_INVALID_NAME */ return NULL; }
    return new_handle(0);
}

int ChangeServiceConfig2W(void *service, uint32_t info_level, void *info)
{
    (void)info_level;
    if (!valid(service, 0)) return 0;
    if (!info) { errno = 87; /* ERROR_INVALID_PARAMETER */ return 0; }
    return 1;
}

int CloseServiceHandle(void *handle)
{
    struct sc_handle *h = handle;
    if (!h || h->magic != HANDLE_MAGIC) { errno = EINVALID_HANDLE; return 0; }
    h->magic = 0;
    free(h);
    return 1;
}

int SetServiceStatus(void *status_handle, void *status)
{
    (void)status_handle;
    if (!status) { errno = 87; return 0; }
    return 1;
}
