/* Stand-in for the Windows profile API (kernel32): GetPrivateProfileString and
   GetPrivateProfileInt, reading real ini files. Built as libkernel32.so beside TalveTix.exe,
   where Mono looks for DllImport("kernel32"). */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end = s + strlen(s);
    while (isspace((unsigned char)*s))
        s++;
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

/* Copies the trimmed value of key in section into value; returns 1 when the key is there.
   Sections and keys match without regard to case; the path may use '\' separators. */
static int find_value(const char *section, const char *key, const char *path, char *value, size_t size)
{
    char name[4096], line[4096], *p, *mark;
    int in_section = 0, found = 0;
    FILE *file;

    snprintf(name, sizeof name, "%s", path);
    for (p = name; *p; p++)
        if (*p == '\\')
            *p = '/';
    if (!(file = fopen(name, "r")))
        return 0;
    while (!found && fgets(line, sizeof line, file)) {
        p = trim(line);
        if (*p == '[' && (mark = strchr(p, ']'))) {
            *mark = '\0';
            in_section = strcasecmp(trim(p + 1), section) == 0;
        } else if (in_section && (mark = strchr(p, '='))) {
            *mark = '\0';
            if (strcasecmp(trim(p), key) == 0) {
                snprintf(value, size, "%s", trim(mark + 1));
                found = 1;
            }
        }
    }
    fclose(file);
    return found;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *path)
{
    char value[4096];

    if (size <= 0)
        return 0;
    if (!find_value(section, key, path, value, sizeof value))
        snprintf(value, sizeof value, "%s", def ? def : "");
    snprintf(ret, size, "%s", value);
    return (int)strlen(ret);
}

int GetPrivateProfileInt(const char *section, const char *key, int def, const char *path)
{
    char value[4096];

    return find_value(section, key, path, value, sizeof value) ? atoi(value) : def;
}
