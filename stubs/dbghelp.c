/* Stand-in for the Windows dbghelp.dll, for running CollectLog under Mono off Windows.
 * MiniDumpWriteDump writes the signature "MDMP" followed by the text of /proc/<pid>/status
 * to the file whose descriptor is hFile (under Mono a FileStream's handle is its descriptor).
 * It is not a Windows minidump. Built as libdbghelp.so. */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

int MiniDumpWriteDump(void *hProcess, unsigned int ProcessId, void *hFile, int DumpType,
                      void *ExceptionParam, void *UserStreamParam, void *CallbackParam)
{
    char path[64];
    char buffer[4096];
    size_t count;
    int fd = (int)(intptr_t)hFile;
    FILE *status;
    int ok = 1;

    (void)hProcess; (void)DumpType; (void)ExceptionParam; (void)UserStreamParam; (void)CallbackParam;

    snprintf(path, sizeof path, "/proc/%u/status", ProcessId);
    status = fopen(path, "r");
    if (status == NULL)
        return 0;

    if (write(fd, "MDMP", 4) != 4)
        ok = 0;
    while (ok && (count = fread(buffer, 1, sizeof buffer, status)) > 0)
        if (write(fd, buffer, count) != (ssize_t)count)
            ok = 0;

    fclose(status);
    return ok;
}
