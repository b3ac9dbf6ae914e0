/* Stand-in for the Windows user32.dll, for running CollectLog under Mono off Windows.
 * Only the functions the program calls; there is no Win32 window manager here, so there is no
 * foreground window and window positioning is accepted without effect. Built as libuser32.so. */
#include <stddef.h>

void *GetForegroundWindow(void)
{
    return NULL;
}

int SetWindowPos(void *hWnd, void *hWndInsertAfter, int X, int Y, int cx, int cy, unsigned int uFlags)
{
    (void)hWnd; (void)hWndInsertAfter; (void)X; (void)Y; (void)cx; (void)cy; (void)uFlags;
    return 1;
}
