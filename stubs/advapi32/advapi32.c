/* Stands in for the Windows advapi32.dll SID string conversions the project P/Invokes, mapped by Mono's dllmap. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* A SID: revision, count of sub-authorities, 48-bit big-endian authority, 32-bit little-endian sub-authorities. */
int GetLengthSid(const unsigned char *sid)
{
    return sid ? 8 + 4 * sid[1] : 0;
}

/* The string is allocated with malloc: the caller frees it (Marshal.FreeHGlobal, LocalFree). */
int ConvertSidToStringSid(const unsigned char *sid, char **text)
{
    uint64_t authority = 0;
    size_t used;
    int i;
    if (!sid || !text || sid[0] != 1 || sid[1] > 15)
        return 0;
    for (i = 2; i < 8; i++)
        authority = (authority << 8) | sid[i];
    *text = malloc(16 + 24 + 11 * sid[1]);
    used = sprintf(*text, authority >> 32 ? "S-1-0x%llX" : "S-1-%llu", (unsigned long long)authority);
    for (i = 0; i < sid[1]; i++) {
        const unsigned char *p = sid + 8 + 4 * i;
        used += sprintf(*text + used, "-%u", p[0] | p[1] << 8 | p[2] << 16 | (unsigned)p[3] << 24);
    }
    return 1;
}

int ConvertStringSidToSid(const char *text, unsigned char **sid)
{
    unsigned char buffer[8 + 4 * 15];
    unsigned long long authority;
    const char *p = text;
    char *end;
    int count = 0, i;
    if (!text || !sid || strncmp(p, "S-1-", 4) != 0)
        return 0;
    authority = strtoull(p + 4, &end, 0);
    if (end == p + 4)
        return 0;
    for (p = end; *p == '-' && count < 15; p = end, count++) {
        unsigned long value = strtoul(p + 1, &end, 10);
        if (end == p + 1)
            return 0;
        for (i = 0; i < 4; i++)
            buffer[8 + 4 * count + i] = (unsigned char)(value >> (8 * i));
    }
    if (*p)
        return 0;
    buffer[0] = 1;
    buffer[1] = (unsigned char)count;
    for (i = 0; i < 6; i++)
        buffer[2 + i] = (unsigned char)(authority >> (8 * (5 - i)));
    *sid = malloc(8 + 4 * count);
    memcpy(*sid, buffer, 8 + 4 * count);
    return 1;
}
