/* Stand-in for Windows' Kernel32.dll: only WTSGetActiveConsoleSessionId, which
   MyWebSocket.connectWithManager compares with Process.SessionId. Mono reports session 0
   for this machine's one session, so the console session is 0 too. */
int WTSGetActiveConsoleSessionId(void)
{
    return 0;
}
