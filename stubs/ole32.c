/* Stand-in for the Windows ole32.dll: the two class-object calls that
 * RendaTia.MulTiCAComSrv.ComHelperClass makes. It keeps the class object
 * (an IUnknown, AddRef'd) under a cookie and returns S_OK; there is no COM
 * activation on this machine, so nothing else reaches it. */
#include <stdint.h>

typedef struct IUnknownVtbl {
    long (*QueryInterface)(void *self, const void *riid, void **ppv);
    unsigned long (*AddRef)(void *self);
    unsigned long (*Release)(void *self);
} IUnknownVtbl;
typedef struct { IUnknownVtbl *lpVtbl; } IUnknown;

#define MAX_OBJECTS 64
static IUnknown *objects[MAX_OBJECTS];

int CoRegisterClassObject(const void *rclsid, IUnknown *pUnk, uint32_t dwClsContext, uint32_t flags, uint32_t *lpdwRegister)
{
    for (uint32_t i = 0; i < MAX_OBJECTS; i++) {
        if (objects[i] == 0) {
            if (pUnk) pUnk->lpVtbl->AddRef(pUnk);
            objects[i] = pUnk;
            *lpdwRegister = i + 1;
            return 0;
        }
    }
    return (int)0x80004005; /* E_FAIL */
}

int CoRevokeClassObject(uint32_t dwRegister)
{
    if (dwRegister == 0 || dwRegister > MAX_OBJECTS || objects[dwRegister - 1] == 0)
        return (int)0x80040111; /* CO_E_OBJNOTREG */
    IUnknown *pUnk = objects[dwRegister - 1];
    objects[dwRegister - 1] = 0;
    if (pUnk) pUnk->lpVtbl->Release(pUnk);
    return 0;
}
