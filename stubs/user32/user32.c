/*
 * Stand-in for Windows' user32.dll, so that MeldeRen.Host runs on Linux.
 * Only the one call the host makes: AllowSetForegroundWindow. There is no
 * foreground window to hand over here, so it reports success (nonzero).
 * Build: cc -shared -fPIC -o user32.dll.so user32.c
 */
int AllowSetForegroundWindow(int processId)
{
    (void)processId;
    return 1;
}
