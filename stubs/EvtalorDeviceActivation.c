/*
 * Stand-in for the native EvtalorDeviceActivation library, which reads and writes a device's
 * activation data. The device is an attached-device folder (see AttachedDevices.cs) whose
 * device.json holds the device id; its 560 activation bytes are kept in activation.bin there.
 * Mono resolves DllImport("EvtalorDeviceActivation.dll") to libEvtalorDeviceActivation.so.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ACTIVATION_DATA_SIZE 560

/* Copies the "Id" string of a device.json into id, undoing the JSON escapes. */
static int read_device_id(const char *file, char *id, size_t size)
{
    char text[16384];
    FILE *f = fopen(file, "rb");
    if (f == NULL)
        return -1;
    size_t length = fread(text, 1, sizeof(text) - 1, f);
    fclose(f);
    text[length] = '\0';

    char *p = strstr(text, "\"Id\"");
    if (p == NULL)
        return -1;
    p = strchr(p + 4, ':');
    if (p == NULL || (p = strchr(p, '"')) == NULL)
        return -1;
    size_t n = 0;
    for (p++; *p != '\0' && *p != '"' && n + 1 < size; p++)
    {
        if (*p == '\\' && p[1] != '\0')
            p++;
        id[n++] = *p;
    }
    id[n] = '\0';
    return *p == '"' ? 0 : -1;
}

/* Finds the folder of the attached device with this id. */
static int find_device(const char *deviceId, char *folder, size_t size, char *error, int errorBufSize)
{
    const char *root = getenv("STUB_DEVICES");
    DIR *dir = root != NULL ? opendir(root) : NULL;
    if (dir == NULL)
    {
        snprintf(error, errorBufSize, "No attached devices");
        return -1;
    }
    struct dirent *entry;
    int found = -1;
    while (found != 0 && (entry = readdir(dir)) != NULL)
    {
        char file[4096], id[1024];
        if (entry->d_name[0] == '.')
            continue;
        snprintf(file, sizeof(file), "%s/%s/device.json", root, entry->d_name);
        if (read_device_id(file, id, sizeof(id)) == 0 && strcasecmp(id, deviceId) == 0)
        {
            snprintf(folder, size, "%s/%s", root, entry->d_name);
            found = 0;
        }
    }
    closedir(dir);
    if (found != 0)
        snprintf(error, errorBufSize, "Device %s is not attached", deviceId);
    return found;
}

int SetEvtalorActivationData(const char *deviceId, const unsigned char *activationData, char *error, int errorBufSize)
{
    char folder[4096], file[4200];
    if (find_device(deviceId, folder, sizeof(folder), error, errorBufSize) != 0)
        return 1;
    snprintf(file, sizeof(file), "%s/activation.bin", folder);
    FILE *f = fopen(file, "wb");
    if (f == NULL || fwrite(activationData, 1, ACTIVATION_DATA_SIZE, f) != ACTIVATION_DATA_SIZE)
    {
        snprintf(error, errorBufSize, "Cannot write the activation data of %s", deviceId);
        if (f != NULL)
            fclose(f);
        return 2;
    }
    fclose(f);
    return 0;
}

int GetEvtalorActivationData(const char *deviceId, unsigned char *activationData, char *error, int errorBufSize)
{
    char folder[4096], file[4200];
    if (find_device(deviceId, folder, sizeof(folder), error, errorBufSize) != 0)
        return 1;
    snprintf(file, sizeof(file), "%s/activation.bin", folder);
    FILE *f = fopen(file, "rb");
    size_t read = 0;
    if (f != NULL)
    {
        read = fread(activationData, 1, ACTIVATION_DATA_SIZE, f);
        fclose(f);
    }
    if (read != ACTIVATION_DATA_SIZE)
    {
        snprintf(error, errorBufSize, "Device %s has no activation data", deviceId);
        return 3;
    }
    return 0;
}
