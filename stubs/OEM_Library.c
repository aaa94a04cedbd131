/* Stand-in for the USB-PD controller and its vendor library OEM_Library.dll, built into
   libOEM_Library.so beside FenteDex.exe. A plain device: its state is the file that
   FENTEDEX_DEVICE names, one "Key=Value" a line (FwVersion, IcVersion, PdDevice, MuxVersion,
   VendorID, EEPROM), read at every call. Flashing writes the version that the image holds (its
   first line) to FwVersion, so the device then runs the image. Only the entries the program
   calls. */
#include <unistd.h>
#include "setting.h"

#define DEVICE "FENTEDEX_DEVICE"

static volatile int flash_status;
static volatile int flash_progress;

/* Strings go NUL-terminated into the caller's buffer, of the size that the caller gives it. */
static void read_string(const char *key, char *buffer, size_t size)
{
    if (!read_setting(DEVICE, key, buffer, size))
        buffer[0] = 0;
}

static void write_firmware(const char *version)
{
    const char *path = getenv(DEVICE);
    char text[4096] = "", line[256];
    size_t used = 0;
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f)
        return;
    while (fgets(line, sizeof line, f) && used + strlen(line) + 1 < sizeof text) {
        if (strncmp(line, "FwVersion=", 10) != 0)
            used += (size_t)sprintf(text + used, "%s%s", line, strchr(line, '\n') ? "" : "\n");
    }
    fclose(f);
    f = fopen(path, "w");
    if (f) {
        fprintf(f, "%sFwVersion=%s\n", text, version);
        fclose(f);
    }
}

int OEM_PreupdateStatus(void)
{
    const char *path = getenv(DEVICE);
    return path && access(path, R_OK) == 0;
}

void ColdResetRequest(void)
{
}

int GetVenderID(void)
{
    return read_number(DEVICE, "VendorID", 0);
}

void OEM_GetFWVersion(char *version)
{
    read_string("FwVersion", version, 100);
}

void OEM_GetPDICInfo(char *version)
{
    read_string("IcVersion", version, 30);
}

void PDPortDevice(char *device)
{
    read_string("PdDevice", device, 10);
}

void GetMUXICVersion(char *version)
{
    read_string("MuxVersion", version, 30);
}

int CheckEEPROMPresence(void)
{
    return read_number(DEVICE, "EEPROM", 1) != 0;
}

/* Flashes the image at path (a Windows path: '\' reads as '/'): Erase, Check, Program and Verify
   each go from 0 to 100, then the status is 0x80. Returns 1 when the image cannot be read. */
int OEM_MainUpdateTask(const char *path)
{
    char file[4096], version[100] = "";
    int phase, progress;
    FILE *f;
    snprintf(file, sizeof file, "%s", path);
    for (char *c = file; *c; c++)
        if (*c == '\\')
            *c = '/';
    flash_status = 0;
    flash_progress = 0;
    f = fopen(file, "rb");
    if (!f)
        return 1;
    if (fgets(version, sizeof version, f))
        version[strcspn(version, "\r\n")] = 0;
    fclose(f);
    for (phase = 1; phase <= 4; phase++) {
        for (progress = 0; progress <= 100; progress += 5) {
            flash_progress = progress;
            flash_status = phase;
            usleep(100000);
        }
        if (phase == 3)
            write_firmware(version);
    }
    flash_status = 0x80;
    return 0;
}

int OEM_FlashStatus(void)
{
    return flash_status;
}

int OEM_FlashProgress(int status)
{
    (void)status;
    return flash_progress;
}

int IsUpdatePDFinish(const char *id)
{
    char version[100];
    read_string("FwVersion", version, sizeof version);
    return strcmp(id, version) == 0;
}

void OEM_EndUpdateTask(void)
{
    flash_status = 0;
    flash_progress = 0;
}
