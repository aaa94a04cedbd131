/* Stand-in for Windows' kernel32.dll on Linux, built into libkernel32.so beside FenteDex.exe.
   Only the functions the program calls:
   - GetSystemPowerStatus: the machine's power supply, a plain stand-in. AC and Battery come from
     the file that FENTEDEX_POWER names ("AC=1", "Battery=80"), read at every call; without it
     the machine is on mains with a full battery.
   - GetPrivateProfileString: a small working INI reader (UTF-16 strings, as CharSet.Unicode
     passes them; the file is read byte by byte, like an ANSI file). */
#include <ctype.h>
#include <strings.h>
#include "setting.h"

typedef struct {
    unsigned char ACLineStatus;
    unsigned char BatteryFlag;
    unsigned char BatteryLifePercent;
    unsigned char Reserved1;
    int BatteryLifeTime;
    int BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

int GetSystemPowerStatus(SYSTEM_POWER_STATUS *status)
{
    status->ACLineStatus = (unsigned char)read_number("FENTEDEX_POWER", "AC", 1);
    status->BatteryLifePercent = (unsigned char)read_number("FENTEDEX_POWER", "Battery", 100);
    return 1;
}

/* UTF-16 (BMP) to UTF-8, so that section, key and path can be used with the C library. */
static void narrow(const unsigned short *w, char *out, size_t n)
{
    size_t i = 0;
    for (; w && *w && i + 4 < n; w++) {
        if (*w < 0x80) {
            out[i++] = (char)*w;
        } else if (*w < 0x800) {
            out[i++] = (char)(0xC0 | (*w >> 6));
            out[i++] = (char)(0x80 | (*w & 0x3F));
        } else {
            out[i++] = (char)(0xE0 | (*w >> 12));
            out[i++] = (char)(0x80 | ((*w >> 6) & 0x3F));
            out[i++] = (char)(0x80 | (*w & 0x3F));
        }
    }
    out[i] = 0;
}

static char *trim(char *s)
{
    char *end = s + strlen(s);
    while (isspace((unsigned char)*s))
        s++;
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = 0;
    return s;
}

/* Copies the value of key in [section] of file, or the default when either is missing, into
   result, cut to size - 1 characters and NUL-terminated; returns the characters copied. Section
   and key names compare without regard to case. */
int GetPrivateProfileString(const unsigned short *section, const unsigned short *key,
                            const unsigned short *fallback, unsigned short *result, int size,
                            const unsigned short *file)
{
    char wanted_section[256], wanted_key[256], value[1024], path[4096], line[1024];
    int in_section = 0, found = 0, copied = 0;
    FILE *f;
    narrow(section, wanted_section, sizeof wanted_section);
    narrow(key, wanted_key, sizeof wanted_key);
    narrow(fallback, value, sizeof value);
    narrow(file, path, sizeof path);
    f = fopen(path, "r");
    while (f && !found && fgets(line, sizeof line, f)) {
        char *text = trim(line), *equals;
        if (*text == '[') {
            text[strcspn(text, "]")] = 0;
            in_section = strcasecmp(trim(text + 1), wanted_section) == 0;
        } else if (in_section && (equals = strchr(text, '=')) != NULL) {
            *equals = 0;
            if (strcasecmp(trim(text), wanted_key) == 0) {
                snprintf(value, sizeof value, "%s", trim(equals + 1));
                found = 1;
            }
        }
    }
    if (f)
        fclose(f);
    if (size <= 0)
        return 0;
    for (; value[copied] && copied < size - 1; copied++)
        result[copied] = (unsigned char)value[copied];
    result[copied] = 0;
    return copied;
}
