/*
 * Stand-in for Windows user32.dll keyboard functions on Linux:
 * GetAsyncKeyState and keybd_event over one shared table of 256 virtual-key
 * states, plus StubSetKeyState for the test host to press keys silently.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o libuser32.so user32.c -lpthread
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>

#define KEYEVENTF_KEYUP 0x2

static pthread_mutex_t g_mu = PTHREAD_MUTEX_INITIALIZER;
static unsigned char g_down[256];

static void set_key(int vk, int down)
{
    pthread_mutex_lock(&g_mu);
    g_down[vk & 0xFF] = down != 0;
    pthread_mutex_unlock(&g_mu);
}

/* Name as in System.Windows.Forms.Keys; "0xNN" when not listed. */
static const char *key_name(int vk, char *buf)
{
    static const struct { int vk; const char *name; } names[] = {
        {0x01, "LButton"}, {0x02, "RButton"}, {0x09, "Tab"}, {0x0D, "Return"},
        {0x10, "ShiftKey"}, {0x11, "ControlKey"}, {0x12, "Menu"}, {0x14, "Capital"},
        {0x1B, "Escape"}, {0x20, "Space"}, {0x21, "PageUp"}, {0x22, "Next"},
        {0x23, "End"}, {0x24, "Home"}, {0x25, "Left"}, {0x26, "Up"},
        {0x27, "Right"}, {0x28, "Down"}, {0xA0, "LShiftKey"}, {0xA1, "RShiftKey"},
        {0xA2, "LControlKey"}, {0xA3, "RControlKey"}, {0xA4, "LMenu"}, {0xA5, "RMenu"},
    };
    if (vk >= 'A' && vk <= 'Z') { buf[0] = (char)vk; buf[1] = 0; return buf; }
    if (vk >= '0' && vk <= '9') { buf[0] = 'D'; buf[1] = (char)vk; buf[2] = 0; return buf; }
    if (vk >= 0x70 && vk <= 0x87) { snprintf(buf, 8, "F%d", vk - 0x6F); return buf; }
    for (unsigned i = 0; i < sizeof names / sizeof names[0]; i++)
        if (names[i].vk == vk) return names[i].name;
    snprintf(buf, 8, "0x%02X", vk);
    return buf;
}

short GetAsyncKeyState(int vKey)
{
    pthread_mutex_lock(&g_mu);
    int down = g_down[vKey & 0xFF];
    pthread_mutex_unlock(&g_mu);
    return down ? (short)0x8000 : 0;
}

void keybd_event(unsigned char bVk, unsigned char bScan, unsigned int dwFlags, uintptr_t dwExtraInfo)
{
    char buf[8];
    int down = !(dwFlags & KEYEVENTF_KEYUP);
    (void)bScan; (void)dwExtraInfo;
    set_key(bVk, down);
    printf("[Key] %s %s\n", key_name(bVk, buf), down ? "down" : "up");
    fflush(stdout);
}

void StubSetKeyState(int vKey, int down)
{
    set_key(vKey, down);
}
