/* Stand-in for the Windows shell32/kernel32 calls of WiX's BootstrapperCore (Command.GetCommandLineArgs):
   CommandLineToArgvW splits a UTF-16 command line by the Windows rules; LocalFree releases its result. */
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t wchar16;

static int is_blank(wchar16 c) { return c == ' ' || c == '\t'; }

/* One allocation: the argv pointers, then the argument strings. */
wchar16 **CommandLineToArgvW(const wchar16 *cmdline, int *numArgs)
{
    size_t len = 0;
    while (cmdline && cmdline[len]) len++;

    size_t maxArgs = len / 2 + 2;
    char *block = malloc(sizeof(wchar16 *) * (maxArgs + 1) + sizeof(wchar16) * (len + maxArgs + 1));
    if (!block) return NULL;
    wchar16 **argv = (wchar16 **)block;
    wchar16 *out = (wchar16 *)(block + sizeof(wchar16 *) * (maxArgs + 1));
    static const wchar16 empty = 0;
    const wchar16 *p = cmdline ? cmdline : &empty;
    int argc = 0;

    /* the program name: up to the closing quote if quoted, else up to a blank; no escapes */
    argv[argc++] = out;
    if (*p == '"') {
        for (p++; *p && *p != '"'; p++) *out++ = *p;
        if (*p == '"') p++;
    } else {
        for (; *p && !is_blank(*p); p++) *out++ = *p;
    }
    *out++ = 0;

    for (;;) {
        while (is_blank(*p)) p++;
        if (!*p) break;
        argv[argc++] = out;
        int quoted = 0;
        while (*p && (quoted || !is_blank(*p))) {
            if (*p == '\\') {
                size_t n = 0;
                while (*p == '\\') { n++; p++; }
                if (*p == '"') {
                    /* 2n backslashes + quote: n backslashes, the quote toggles; 2n+1: n backslashes and a quote */
                    for (size_t i = 0; i < n / 2; i++) *out++ = '\\';
                    if (n % 2) { *out++ = '"'; p++; }
                } else {
                    for (size_t i = 0; i < n; i++) *out++ = '\\';
                }
            } else if (*p == '"') {
                p++;
                if (quoted && *p == '"') { *out++ = '"'; p++; }  /* "" inside quotes: a quote */
                else quoted = !quoted;
            } else {
                *out++ = *p++;
            }
        }
        *out++ = 0;
    }

    argv[argc] = NULL;
    *numArgs = argc;
    return argv;
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}
