/* Stand-in for the Windows DLLs that src/wizard.cs calls (msvcr100, kernel32, secur32, ws2_32).
   The build links this file, with the C library, into four shared libraries of those names.
   The C library serves the rest; this file defines only what it lacks and the library calls. */
#include <string.h>
#include <time.h>
#include <unistd.h>

char *_strdup(const char *source)
{
    return strdup(source);
}

int CloseHandle(void *handle)
{
    return close((int)(long)handle) == 0;
}

void Sleep(unsigned int milliseconds)
{
    struct timespec delay = { milliseconds / 1000, (long)(milliseconds % 1000) * 1000000L };
    nanosleep(&delay, NULL);
}

int WSACleanup(void)
{
    return 0;
}

/* Windows sign-in is not rebuilt: the security handles hold nothing to release. */
int DeleteSecurityContext(void *context)
{
    return 0;
}

int FreeCredentialsHandle(void *credentials)
{
    return 0;
}
