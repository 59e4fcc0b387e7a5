/* Stand-in for the user32.dll functions that NativeMethods declares and a job calls, for Mono on Linux
   (built as libuser32.dll.so beside the exe). The X server places the windows: the focus calls report
   success, and FlashWindow reports that the window was not flashing before. */
#include <stdint.h>

int32_t AllowSetForegroundWindow(int32_t processId) { (void)processId; return 1; }

int32_t SetForegroundWindow(void *window) { (void)window; return 1; }

int32_t FlashWindow(void *window, int32_t invert) { (void)window; (void)invert; return 0; }
