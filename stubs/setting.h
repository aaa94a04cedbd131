/* Shared by the C stand-ins in stubs/: reads one "Key=Value" line from the small settings file
   that an environment variable names. The file is read again at every call, so a run can change
   it while the program runs. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Copies the value of key into out (n bytes, NUL-terminated); returns 0 when the variable, the
   file or the key is missing. */
static int read_setting(const char *env, const char *key, char *out, size_t n)
{
    const char *path = getenv(env);
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[256];
    size_t len = strlen(key);
    int found = 0;
    if (!f)
        return 0;
    while (!found && fgets(line, sizeof line, f)) {
        if (strncmp(line, key, len) == 0 && line[len] == '=') {
            line[strcspn(line, "\r\n")] = 0;
            snprintf(out, n, "%s", line + len + 1);
            found = 1;
        }
    }
    fclose(f);
    return found;
}

static int read_number(const char *env, const char *key, int fallback)
{
    char value[32];
    return read_setting(env, key, value, sizeof value) ? atoi(value) : fallback;
}
