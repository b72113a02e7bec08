/*
 * Stand-in for the Windows COM runtime's CoCreateInstance (ole32.dll) under Mono, which aborts the
 * process when a COM activation fails. Every class is "created" as one object that answers only
 * IUnknown, so a cast to the card reader service's interface fails the way the System Analyzer
 * reports a missing service. Mono finds it through LD_LIBRARY_PATH.
 */
#include <string.h>

typedef struct Obj { void **vtbl; } Obj;

static const unsigned char IID_IUnknown[16] = { 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };

static int QueryInterface(Obj *self, const unsigned char *iid, void **ppv)
{
    if (memcmp(iid, IID_IUnknown, 16) == 0)
    {
        *ppv = self;
        return 0;
    }
    *ppv = 0;
    return (int)0x80004002; /* E_NOINTERFACE */
}

static unsigned int AddRef(Obj *self) { return 1; }
static unsigned int Release(Obj *self) { return 1; }

static void *vtbl[] = { (void *)QueryInterface, (void *)AddRef, (void *)Release };
static Obj obj = { vtbl };

int CoCreateInstance(void *clsid, void *outer, unsigned int context, void *iid, void **ppv)
{
    return QueryInterface(&obj, iid, ppv);
}
