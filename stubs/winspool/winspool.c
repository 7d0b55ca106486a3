/*
 * Stand-in for the Windows print spooler (winspool.drv), which these machines lack. It has only
 * the functions that src/OtherPrinterUtility.cs imports. Each printer is a file in the folder that
 * WINSPOOL_DIR names ("printers" in the working folder when it is not set): EnumPrintersA lists
 * those files' names, OpenPrinterA fails for a name with no such file, and WritePrinter appends
 * the bytes of each document to the printer's file.
 *
 * Built with: gcc -shared -fPIC -o libwinspool.drv.so winspool.c
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct
{
    char *pPrinterName;
    char *pServerName;
    uint32_t Attributes;
} PRINTER_INFO_4A;

static const char *printer_folder(void)
{
    const char *folder = getenv("WINSPOOL_DIR");
    return folder != NULL && *folder != '\0' ? folder : "printers";
}

/* Writes the path of the printer's file and tells whether such a file is there. */
static int printer_file(const char *name, char *path, size_t size)
{
    struct stat info;
    if (name == NULL || *name == '\0' || name[0] == '.' || strchr(name, '/') != NULL)
        return 0;
    snprintf(path, size, "%s/%s", printer_folder(), name);
    return stat(path, &info) == 0 && S_ISREG(info.st_mode);
}

int EnumPrintersA(int32_t flags, const char *name, int32_t level, unsigned char *buffer, int32_t size,
                  int32_t *needed, int32_t *returned)
{
    char path[4096];
    struct dirent *entry;
    int32_t count = 0, total = 0;
    DIR *folder = opendir(printer_folder());

    *needed = 0;
    *returned = 0;
    if (folder == NULL)
        return 1;
    while ((entry = readdir(folder)) != NULL)
    {
        if (printer_file(entry->d_name, path, sizeof path))
        {
            count++;
            total += (int32_t)(sizeof(PRINTER_INFO_4A) + strlen(entry->d_name) + 1);
        }
    }
    *needed = total;
    if (buffer == NULL || size < total)
    {
        closedir(folder);
        return count == 0;
    }

    rewinddir(folder);
    PRINTER_INFO_4A *infos = (PRINTER_INFO_4A *)buffer;
    char *names = (char *)(infos + count);
    int32_t filled = 0;
    while ((entry = readdir(folder)) != NULL && filled < count)
    {
        if (printer_file(entry->d_name, path, sizeof path))
        {
            strcpy(names, entry->d_name);
            infos[filled].pPrinterName = names;
            infos[filled].pServerName = NULL;
            infos[filled].Attributes = 0;
            names += strlen(names) + 1;
            filled++;
        }
    }
    closedir(folder);
    *returned = filled;
    return 1;
}

int OpenPrinterA(const char *name, void **printer, void *defaults)
{
    char path[4096];
    *printer = printer_file(name, path, sizeof path) ? fopen(path, "ab") : NULL;
    return *printer != NULL;
}

int ClosePrinter(void *printer)
{
    return printer != NULL && fclose((FILE *)printer) == 0;
}

int StartDocPrinterA(void *printer, int32_t level, void *document)
{
    return printer != NULL;
}

int EndDocPrinter(void *printer)
{
    return printer != NULL && fflush((FILE *)printer) == 0;
}

int StartPagePrinter(void *printer)
{
    return printer != NULL;
}

int EndPagePrinter(void *printer)
{
    return printer != NULL;
}

int WritePrinter(void *printer, const void *bytes, int32_t count, int32_t *written)
{
    *written = printer != NULL && count > 0 ? (int32_t)fwrite(bytes, 1, (size_t)count, (FILE *)printer) : 0;
    return printer != NULL && *written == count;
}
