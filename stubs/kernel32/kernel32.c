/* Stands in for the Windows kernel32.dll calls the project P/Invokes (INI profile files, WOW64 checks), mapped by Mono's dllmap. */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/utsname.h>

typedef struct { char **lines; int count; } Profile;

/* Windows paths use '\': the file on this system uses '/'. */
static char *unix_path(const char *filename)
{
    char *path = strdup(filename), *p;
    for (p = path; *p; p++)
        if (*p == '\\')
            *p = '/';
    return path;
}

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = 0;
    return s;
}

static void load(const char *filename, Profile *profile)
{
    char *path = unix_path(filename), buffer[4096];
    FILE *file = fopen(path, "r");
    profile->lines = NULL;
    profile->count = 0;
    free(path);
    if (!file)
        return;
    while (fgets(buffer, sizeof buffer, file)) {
        buffer[strcspn(buffer, "\r\n")] = 0;
        profile->lines = realloc(profile->lines, (profile->count + 1) * sizeof(char *));
        profile->lines[profile->count++] = strdup(buffer);
    }
    fclose(file);
}

static int save(const char *filename, Profile *profile)
{
    char *path = unix_path(filename);
    FILE *file = fopen(path, "w");
    int i;
    free(path);
    if (!file)
        return 0;
    for (i = 0; i < profile->count; i++)
        fprintf(file, "%s\r\n", profile->lines[i]);
    return fclose(file) == 0;
}

static void release(Profile *profile)
{
    int i;
    for (i = 0; i < profile->count; i++)
        free(profile->lines[i]);
    free(profile->lines);
}

/* Section name of a "[name]" line (written into name), or 0 if the line is no section header. */
static int section_of(const char *line, char *name, size_t size)
{
    char copy[4096], *s = copy, *close;
    snprintf(copy, sizeof copy, "%s", line);
    s = trim(s);
    if (*s != '[' || !(close = strchr(s, ']')))
        return 0;
    *close = 0;
    snprintf(name, size, "%s", trim(s + 1));
    return 1;
}

/* Key of a "key=value" line (written into key) and the value's offset in the line, or -1. */
static int key_of(const char *line, char *key, size_t size)
{
    const char *equal = strchr(line, '=');
    char copy[4096];
    if (!equal || *line == ';')
        return -1;
    snprintf(copy, sizeof copy, "%.*s", (int)(equal - line), line);
    snprintf(key, size, "%s", trim(copy));
    return (int)(equal - line) + 1;
}

/* Line index of the section header, or -1; *end receives the index after its last line. */
static int find_section(Profile *profile, const char *section, int *end)
{
    char name[4096];
    int i, start = -1;
    for (i = 0; i < profile->count; i++) {
        if (!section_of(profile->lines[i], name, sizeof name))
            continue;
        if (start >= 0)
            break;
        if (strcasecmp(name, section) == 0)
            start = i;
    }
    *end = i;
    return start;
}

static int find_key(Profile *profile, int start, int end, const char *key, int *offset)
{
    char name[4096];
    int i;
    for (i = start + 1; i < end; i++) {
        *offset = key_of(profile->lines[i], name, sizeof name);
        if (*offset >= 0 && strcasecmp(name, key) == 0)
            return i;
    }
    return -1;
}

/* Copies a list of names, each ended by 0, the list ended by a second 0. */
static unsigned copy_list(char **names, int count, char *buffer, unsigned size)
{
    unsigned used = 0;
    int i;
    if (size < 2)
        return 0;
    for (i = 0; i < count; i++) {
        size_t length = strlen(names[i]);
        if (used + length + 2 > size) {
            buffer[size - 2] = buffer[size - 1] = 0;
            return size - 2;
        }
        memcpy(buffer + used, names[i], length + 1);
        used += (unsigned)length + 1;
    }
    buffer[used] = 0;
    return used;
}

unsigned GetPrivateProfileString(const char *section, const char *key, const char *dflt,
                                 char *buffer, unsigned size, const char *filename)
{
    Profile profile;
    char value[4096], name[4096], *names[1024];
    int start, end, line, offset, count = 0, i;
    size_t length;
    if (!buffer || size == 0)
        return 0;
    load(filename, &profile);
    if (!section) {
        for (i = 0; i < profile.count && count < 1024; i++)
            if (section_of(profile.lines[i], name, sizeof name))
                names[count++] = strdup(name);
        release(&profile);
        length = copy_list(names, count, buffer, size);
        for (i = 0; i < count; i++)
            free(names[i]);
        return (unsigned)length;
    }
    start = find_section(&profile, section, &end);
    if (!key) {
        for (i = start + 1; start >= 0 && i < end && count < 1024; i++)
            if (key_of(profile.lines[i], name, sizeof name) >= 0)
                names[count++] = strdup(name);
        release(&profile);
        length = copy_list(names, count, buffer, size);
        for (i = 0; i < count; i++)
            free(names[i]);
        return (unsigned)length;
    }
    line = start < 0 ? -1 : find_key(&profile, start, end, key, &offset);
    if (line >= 0) {
        char *v;
        snprintf(value, sizeof value, "%s", profile.lines[line] + offset);
        v = trim(value);
        length = strlen(v);
        if (length >= 2 && (v[0] == '"' || v[0] == '\'') && v[length - 1] == v[0]) {
            v[length - 1] = 0;
            v++;
        }
        memmove(value, v, strlen(v) + 1);
    } else {
        snprintf(value, sizeof value, "%s", dflt ? dflt : "");
        length = strlen(value);
        while (length > 0 && value[length - 1] == ' ')
            value[--length] = 0;
    }
    release(&profile);
    snprintf(buffer, size, "%s", value);
    return (unsigned)strlen(buffer);
}

unsigned GetPrivateProfileInt(const char *section, const char *key, int dflt, const char *filename)
{
    char value[64];
    if (GetPrivateProfileString(section, key, "", value, sizeof value, filename) == 0)
        return (unsigned)dflt;
    return (unsigned)strtol(value, NULL, 10);
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *filename)
{
    Profile profile;
    char line[8192];
    int start, end, index, offset, ok;
    if (!section)
        return 0;
    load(filename, &profile);
    start = find_section(&profile, section, &end);
    if (!key) {
        /* No key: the whole section goes. */
        if (start >= 0) {
            for (index = start; index < end; index++)
                free(profile.lines[index]);
            memmove(profile.lines + start, profile.lines + end, (profile.count - end) * sizeof(char *));
            profile.count -= end - start;
        }
    } else {
        if (start < 0 && value) {
            snprintf(line, sizeof line, "[%s]", section);
            profile.lines = realloc(profile.lines, (profile.count + 1) * sizeof(char *));
            profile.lines[profile.count++] = strdup(line);
            start = profile.count - 1;
            end = profile.count;
        }
        index = start < 0 ? -1 : find_key(&profile, start, end, key, &offset);
        if (index >= 0 && !value) {
            /* No value: the key goes. */
            free(profile.lines[index]);
            memmove(profile.lines + index, profile.lines + index + 1, (profile.count - index - 1) * sizeof(char *));
            profile.count--;
        } else if (value) {
            snprintf(line, sizeof line, "%s=%s", key, value);
            if (index >= 0) {
                free(profile.lines[index]);
                profile.lines[index] = strdup(line);
            } else {
                /* After the section's last non-blank line. */
                index = end;
                while (index - 1 > start && trim(profile.lines[index - 1])[0] == 0)
                    index--;
                profile.lines = realloc(profile.lines, (profile.count + 1) * sizeof(char *));
                memmove(profile.lines + index + 1, profile.lines + index, (profile.count - index) * sizeof(char *));
                profile.lines[index] = strdup(line);
                profile.count++;
            }
        }
    }
    ok = save(filename, &profile);
    release(&profile);
    return ok;
}

/* Module and process calls that tell whether a 32-bit process runs on a 64-bit system. */
void *GetModuleHandle(const char *name)
{
    Dl_info self;
    /* kernel32 itself is this library. */
    if (strncasecmp(name, "kernel32", 8) == 0 && dladdr((void *)&GetModuleHandle, &self))
        return dlopen(self.dli_fname, RTLD_NOW);
    return dlopen(name, RTLD_NOW | RTLD_NOLOAD);
}

void *GetProcAddress(void *module, const char *name)
{
    return module ? dlsym(module, name) : NULL;
}

void *GetCurrentProcess(void)
{
    return (void *)(intptr_t)-1;
}

int IsWow64Process(void *process, int *wow64)
{
    struct utsname name;
    if (uname(&name) != 0)
        return 0;
    *wow64 = sizeof(void *) == 4 && strstr(name.machine, "64") != NULL;
    return 1;
}
