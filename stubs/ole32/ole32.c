/*
 * Stand-in for the Windows COM runtime's CoCreateInstance (ole32.dll) under Mono, which aborts the
 * process when a COM activation fails. Every class is "created" as one object. Without the
 * environment variable CTAPI_SERVICE_DIR it answers only IUnknown, so a cast to the card reader
 * service's interface fails the way the System Analyzer reports a missing service. With it naming
 * a folder, the object also answers that interface (CtApiObj), a stand-in for the service:
 * Info(command, response) answers from the ASCII file <command>.xml there, or <command>_<n>.xml
 * where the response holds <READER_TYPE>n</READER_TYPE>; a missing file fails the call.
 * Mono finds it through LD_LIBRARY_PATH.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct Obj { void **vtbl; } Obj;

static const unsigned char IID_IUnknown[16] = { 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
static const unsigned char IID_CtApiObj[16] = { 0xD5, 0x54, 0x0B, 0x1F, 0x27, 0x5A, 0x7E, 0x4F, 0x9C, 0x6B, 0x2E, 0x59, 0xD3, 0xA1, 0xB3, 0xC4 };

static int QueryInterface(Obj *self, const unsigned char *iid, void **ppv)
{
    if (memcmp(iid, IID_IUnknown, 16) == 0 || (getenv("CTAPI_SERVICE_DIR") && memcmp(iid, IID_CtApiObj, 16) == 0))
    {
        *ppv = self;
        return 0;
    }
    *ppv = 0;
    return (int)0x80004002; /* E_NOINTERFACE */
}

static unsigned int AddRef(Obj *self) { return 1; }
static unsigned int Release(Obj *self) { return 1; }
static int NotImpl(void) { return (int)0x80004001; /* E_NOTIMPL */ }

/* A BSTR under Mono on Linux: malloc'd, the text's length in bytes in the 4 bytes before its UTF-16 text. */
static void ToAscii(const unsigned short *bstr, char *out, size_t size)
{
    size_t i, n = bstr ? ((const unsigned int *)bstr)[-1] / 2 : 0;
    for (i = 0; i < n && i + 1 < size; i++)
        out[i] = (char)bstr[i];
    out[i] = 0;
}

static int Info(Obj *self, unsigned short **command, unsigned short **response)
{
    char cmd[64], resp[256], path[4096];
    const char *type;
    unsigned int *bstr;
    long n, i;
    FILE *f;

    ToAscii(*command, cmd, sizeof cmd);
    ToAscii(*response, resp, sizeof resp);
    type = strstr(resp, "<READER_TYPE>");
    if (type)
        snprintf(path, sizeof path, "%s/%s_%d.xml", getenv("CTAPI_SERVICE_DIR"), cmd, atoi(type + 13));
    else
        snprintf(path, sizeof path, "%s/%s.xml", getenv("CTAPI_SERVICE_DIR"), cmd);
    f = fopen(path, "rb");
    if (!f)
        return (int)0x80004005; /* E_FAIL */
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    rewind(f);
    bstr = malloc(4 + 2 * n + 2);
    bstr[0] = 2 * n;
    for (i = 0; i < n; i++)
        ((unsigned short *)(bstr + 1))[i] = (unsigned char)fgetc(f);
    ((unsigned short *)(bstr + 1))[n] = 0;
    fclose(f);
    if (*response)
        free((unsigned int *)*response - 1);
    *response = (unsigned short *)(bstr + 1);
    return 0;
}

static void *vtbl[] = { (void *)QueryInterface, (void *)AddRef, (void *)Release,
                        (void *)NotImpl, (void *)NotImpl, (void *)NotImpl, (void *)NotImpl, (void *)Info };
static Obj obj = { vtbl };

int CoCreateInstance(void *clsid, void *outer, unsigned int context, void *iid, void **ppv)
{
    return QueryInterface(&obj, iid, ppv);
}
