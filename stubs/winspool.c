/* Stand-in for the Windows print spooler (winspool.drv): OpenPrinter, GetPrinterW at level 2
   and ClosePrinter, handing on to CUPS. A printer is a CUPS queue and its port is the queue's
   device-uri. Built as libwinspool.drv.so beside TalveTix.exe. */
#include <cups/cups.h>
#include <stdint.h>
#include <string.h>

/* PRINTER_INFO_2 as DlgCustomInstallation lays it out: 13 pointers, then 8 32-bit values. */
typedef struct {
    void *pServerName, *pPrinterName, *pShareName;
    uint16_t *pPortName;
    void *pointers_after_port[9];
    uint32_t values[8];
} PRINTER_INFO_2;

int OpenPrinter(const char *name, void **printer, void *defaults)
{
    *printer = cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL);
    return *printer != NULL;
}

int GetPrinterW(void *printer, int level, unsigned char *buffer, int size, int *needed)
{
    cups_dest_t *dest = printer;
    const char *uri;
    PRINTER_INFO_2 *info = (PRINTER_INFO_2 *)buffer;
    size_t i, length;

    *needed = 0;
    if (!dest || level != 2)
        return 0;
    uri = cupsGetOption("device-uri", dest->num_options, dest->options);
    length = uri ? strlen(uri) : 0;
    *needed = (int)(sizeof(PRINTER_INFO_2) + (length + 1) * sizeof(uint16_t));
    if (!buffer || size < *needed)
        return 0;
    memset(buffer, 0, *needed);
    info->pPortName = (uint16_t *)(info + 1);
    for (i = 0; i < length; i++)
        info->pPortName[i] = (unsigned char)uri[i];
    return 1;
}

int ClosePrinter(void *printer)
{
    cupsFreeDests(printer ? 1 : 0, printer);
    return 1;
}
