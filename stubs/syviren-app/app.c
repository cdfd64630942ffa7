/* Stand-in for SYVIREN.exe, the desktop app that SolnoBex installs; the real app is not here.
   It keeps running until the same exe is started again with "--cmd quit" (what the installer
   sends), and notes each start and quit in %TEMP%\SYVIREN-standin.log so a launch and a close can be seen.
   build.sh gives each build its version resource. */
#include <windows.h>
#include <stdio.h>
#include <string.h>

static void note(const char *what)
{
    char log[MAX_PATH], self[MAX_PATH];
    GetTempPathA(MAX_PATH, log);
    strcat(log, "SYVIREN-standin.log");
    GetModuleFileNameA(NULL, self, MAX_PATH);
    FILE *file = fopen(log, "a");
    if (file) { fprintf(file, "%s %s version=%s pid=%lu\n", what, self, VERSION, GetCurrentProcessId()); fclose(file); }
}

int main(int argc, char **argv)
{
    /* One quit event per installed copy: named after this exe's path. */
    char name[MAX_PATH + 32] = "Local\\SYVIREN-standin-quit:";
    GetModuleFileNameA(NULL, name + strlen(name), MAX_PATH);
    for (char *c = name + 6; *c; c++) if (*c == '\\') *c = '/';
    HANDLE quit = CreateEventA(NULL, TRUE, FALSE, name);
    if (argc > 2 && strcmp(argv[1], "--cmd") == 0 && strcmp(argv[2], "quit") == 0)
    {
        note("quit sent by");
        SetEvent(quit);
        return 0;
    }
    note("started");
    WaitForSingleObject(quit, INFINITE);
    ResetEvent(quit);
    note("quit");
    return 0;
}
