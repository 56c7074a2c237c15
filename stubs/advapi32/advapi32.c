/*
 * Stand-in for the Windows service control manager (advapi32.dll) on Linux/Mono.
 * This machine has no SCM, so exactly the calls the service makes (SetServiceStatus in
 * WindowsService, OpenSCManager/OpenService/ChangeServiceConfig/CloseServiceHandle in
 * ServiceHelper) are answered here: handles are handed out and every call succeeds without
 * changing anything, except that a service reporting SERVICE_STOPPED has its process ended, as
 * the SCM ends a service process whose service stopped (mono-service itself only stops on a
 * signal). Mono resolves "advapi32.dll" to libadvapi32.so beside the executable.
 */
#include <stdint.h>
#include <unistd.h>

/* The start of SERVICE_STATUS, whose fields are all 32-bit. */
struct service_status
{
    uint32_t service_type;
    uint32_t current_state;
};

#define SERVICE_STOPPED 1

static int handle_count = 0;

int SetServiceStatus(void *handle, struct service_status *status)
{
    if (status->current_state == SERVICE_STOPPED)
    {
        _exit(0);
    }

    return 1;
}

void *OpenSCManager(const uint16_t *machine_name, const uint16_t *database_name, uint32_t desired_access)
{
    return (void *)(intptr_t)++handle_count;
}

void *OpenService(void *sc_manager, const uint16_t *service_name, uint32_t desired_access)
{
    return sc_manager ? (void *)(intptr_t)++handle_count : 0;
}

int ChangeServiceConfig(void *service, uint32_t service_type, uint32_t start_type, uint32_t error_control,
    const uint16_t *binary_path_name, const uint16_t *load_order_group, void *tag_id, const uint16_t *dependencies,
    const uint16_t *service_start_name, const uint16_t *password, const uint16_t *display_name)
{
    return service != 0;
}

int CloseServiceHandle(void *handle)
{
    return handle != 0;
}
