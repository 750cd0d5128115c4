/* Stand-in for the Windows host library user32.dll: only the entry point that MainForm calls
 * (SendMessage with EM_SETCUEBANNER for the input boxes' placeholder text). Under Mono the call
 * has no native edit control to reach, so it does nothing and returns 0. Built as
 * libuser32.dll.so, the name Mono tries for "user32.dll". */
#include <stddef.h>

void *SendMessage(void *hwnd, int msg, void *wparam, const void *lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return NULL;
}
