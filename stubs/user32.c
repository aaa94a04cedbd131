/* Stand-in for Windows' user32.dll on Linux, built into libuser32.so beside FenteDex.exe. The
   window system is the host's: these let the window-drag code run and move nothing. */

int ReleaseCapture(void)
{
    return 1;
}

int SendMessage(void *window, int message, int wparam, int lparam)
{
    (void)window;
    (void)message;
    (void)wparam;
    (void)lparam;
    return 0;
}
