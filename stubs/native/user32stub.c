/* Stand-in for user32.dll's window calls in FlowController.Start, reached through
 * <dllmap dll="user32.dll" target="libuser32stub.so" os="!windows"/> in the program's App.config.
 * There is no Windows window to find, rename or maximise: each call does nothing. */
#include <stdint.h>

void *FindWindow(const char *className, const char *windowName) { (void)className; (void)windowName; return 0; }

int SetWindowText(void *hwnd, const char *text) { (void)hwnd; (void)text; return 0; }

int ShowWindow(void *hwnd, int nCmdShow) { (void)hwnd; (void)nCmdShow; return 0; }
