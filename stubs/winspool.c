/* Stand-in for the Windows spooler (winspool.drv) and the receipt printer behind it, for builds off Windows.
 * Only the functions RawPrinterHelper imports: printer NAME is the file NAME.prn in $EVVANO_SPOOL
 * (the temp folder when unset), and each job's bytes are appended to it. Names come as UTF-16. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;

static size_t utf16_length(const uint16_t *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    return n;
}

BOOL OpenPrinterW(const uint16_t *name, void **printer, void *defaults)
{
    char utf8[1024] = "", path[4096];
    char *in = (char *)name, *out = utf8;
    size_t in_left = name != NULL ? 2 * utf16_length(name) : 0, out_left = sizeof utf8 - 1;
    const char *dir = getenv("EVVANO_SPOOL");
    iconv_t cd;
    (void)defaults;
    *printer = NULL;
    if (in_left == 0)
        return 0;
    cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    *out = '\0';
    if (dir == NULL || *dir == '\0')
        dir = getenv("TMPDIR");
    if (dir == NULL || *dir == '\0')
        dir = "/tmp";
    snprintf(path, sizeof path, "%s/%s.prn", dir, utf8);
    *printer = fopen(path, "ab");
    return *printer != NULL;
}

DWORD StartDocPrinterW(void *printer, DWORD level, void *doc)
{
    (void)level;
    (void)doc;
    return printer != NULL ? 1 : 0;
}

BOOL StartPagePrinter(void *printer)
{
    return printer != NULL;
}

BOOL WritePrinter(void *printer, const void *bytes, DWORD count, DWORD *written)
{
    *written = (DWORD)fwrite(bytes, 1, count, (FILE *)printer);
    return *written == count;
}

BOOL EndPagePrinter(void *printer)
{
    return fflush((FILE *)printer) == 0;
}

BOOL EndDocPrinter(void *printer)
{
    return fflush((FILE *)printer) == 0;
}

BOOL ClosePrinter(void *printer)
{
    return fclose((FILE *)printer) == 0;
}
