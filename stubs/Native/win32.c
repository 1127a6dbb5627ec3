/* Stand-in for the two Windows DLLs FileManager and DialogShow call: user32.dll (FindWindow,
   SendMessage) and Comdlg32.dll (GetOpenFileName). This machine has no Windows windows, so
   FindWindow finds none, SendMessage does nothing, and GetOpenFileName answers "cancelled"
   (FALSE) leaving the caller's buffers as they were. The build compiles this file with gcc into
   libuser32.so and libComdlg32.so, which Mono finds beside the program. */
#include <stddef.h>

void *FindWindow(const char *className, const char *windowName)
{
    (void)className;
    (void)windowName;
    return NULL;
}

int SendMessage(void *window, unsigned int message, int wParam, int lParam)
{
    (void)window;
    (void)message;
    (void)wParam;
    (void)lParam;
    return 0;
}

int GetOpenFileName(void *openFileName)
{
    (void)openFileName;
    return 0;
}
