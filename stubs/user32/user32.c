/* Stand-in for the four user32.dll functions src/Native.cs calls, so the launcher runs under
   Mono where there is no user32. It changes nothing: no system menu and no window drag. */

void *GetSystemMenu(void *window, int revert)
{
    return window;
}

int AppendMenu(void *menu, int flags, int id, const void *item)
{
    return 1;
}

int ReleaseCapture(void)
{
    return 1;
}

void *SendMessage(void *window, int message, void *w, void *l)
{
    return 0;
}
