/*
 * Stand-in for the Windows console: the four Kernel32.dll functions that log4net's
 * ColoredConsoleAppender calls, for machines that have no Windows console (Mono on Linux).
 * log4net.dll.config maps Kernel32.dll here; WindowsConsole.targets builds it with gcc.
 * Colours become ANSI escapes written to the standard output or error descriptor.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define STD_OUTPUT_HANDLE ((uint32_t)-11)
#define STD_ERROR_HANDLE ((uint32_t)-12)
#define UTF8_CODE_PAGE 65001
#define WHITE_ON_BLACK 7

typedef struct { int16_t X, Y; } COORD;
typedef struct { int16_t Left, Top, Right, Bottom; } SMALL_RECT;
typedef struct
{
    COORD dwSize;
    COORD dwCursorPosition;
    uint16_t wAttributes;
    SMALL_RECT srWindow;
    COORD dwMaximumWindowSize;
} CONSOLE_SCREEN_BUFFER_INFO;

int GetConsoleOutputCP(void)
{
    return UTF8_CODE_PAGE;
}

/* The handles are the file descriptors themselves. */
intptr_t GetStdHandle(uint32_t type)
{
    if (type == STD_OUTPUT_HANDLE) return STDOUT_FILENO;
    if (type == STD_ERROR_HANDLE) return STDERR_FILENO;
    return -1;
}

int GetConsoleScreenBufferInfo(intptr_t handle, CONSOLE_SCREEN_BUFFER_INFO *info)
{
    if (handle != STDOUT_FILENO && handle != STDERR_FILENO) return 0;
    memset(info, 0, sizeof *info);
    info->dwSize.X = 80;
    info->dwSize.Y = 25;
    info->wAttributes = WHITE_ON_BLACK;
    info->srWindow.Right = 79;
    info->srWindow.Bottom = 24;
    info->dwMaximumWindowSize = info->dwSize;
    return 1;
}

/* Windows colour bits are blue 1, green 2, red 4 and intensity 8; ANSI numbers red 1, green 2, blue 4. */
static int AnsiColour(int bits, int normalBase, int brightBase)
{
    int colour = ((bits & 4) ? 1 : 0) | (bits & 2) | ((bits & 1) ? 4 : 0);
    return ((bits & 8) ? brightBase : normalBase) + colour;
}

int SetConsoleTextAttribute(intptr_t handle, uint16_t attributes)
{
    char escape[16];
    int length = snprintf(escape, sizeof escape, "\033[%d;%dm",
                          AnsiColour(attributes & 0xF, 30, 90), AnsiColour((attributes >> 4) & 0xF, 40, 100));
    return write((int)handle, escape, length) == length;
}
