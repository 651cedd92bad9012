/*
 * Stand-in for kernel32.dll (Windows API) as far as the OpenVPN engine calls it: OpenEvent.
 * Mono maps Kernel32.dll to this library through <dllmap> in ZentaVik.Core.dll.config.
 * No process on this machine can create a Windows named event, so no event of any name exists:
 * OpenEvent answers as Windows does then, with NULL and last error ERROR_FILE_NOT_FOUND.
 */
#include <errno.h>
#include <stddef.h>

#define ERROR_FILE_NOT_FOUND 2

/* CharSet.Auto is ANSI under Mono, so Mono looks the function up as OpenEventA. */
void *OpenEventA(unsigned int desiredAccess, int inheritHandle, const char *name)
{
    (void)desiredAccess;
    (void)inheritHandle;
    (void)name;
    /* Mono reads the last error from errno. */
    errno = ERROR_FILE_NOT_FOUND;
    return NULL;
}
