/*
 * Stand-in for user32.dll for running the Windows program under Mono on Linux, where Mono's own
 * Windows Forms draws the windows and no user32 exists. It answers the few calls VellaVia makes
 * straight to user32: SendMessage (cue banners, trackbar geometry) gets no answer from a native
 * control (0, out-structures left as they were), SetProcessDPIAware reports success (X11 does not
 * scale windows), and ShowWindow reports the window was hidden before. Built by stubs/build.
 */
#include <stdint.h>

intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam) { (void)hwnd; (void)msg; (void)wparam; (void)lparam; return 0; }
intptr_t SendMessageW(void *hwnd, int msg, intptr_t wparam, intptr_t lparam) { return SendMessage(hwnd, msg, wparam, lparam); }
intptr_t SendMessageA(void *hwnd, int msg, intptr_t wparam, intptr_t lparam) { return SendMessage(hwnd, msg, wparam, lparam); }
int SetProcessDPIAware(void) { return 1; }
int ShowWindow(void *hwnd, int cmd) { (void)hwnd; (void)cmd; return 0; }
