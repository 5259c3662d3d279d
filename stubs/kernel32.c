/* Stand-in for the Windows kernel32.dll: LoadLibraryEx, GetProcAddress and
 * FreeLibrary as ReadStampAPI, ReadStampExAPI and SKFAPI call them, over
 * dlopen, dlsym and dlclose. A '\' in a path is read as '/'. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

void *LoadLibraryEx(const char *path, void *hFile, uint32_t dwFlags)
{
    char *p = strdup(path);
    for (char *c = p; *c; c++)
        if (*c == '\\') *c = '/';
    void *lib = dlopen(p, RTLD_NOW | RTLD_LOCAL);
    free(p);
    return lib;
}

void *GetProcAddress(void *lib, const char *name)
{
    return dlsym(lib, name);
}

int FreeLibrary(void *lib)
{
    return lib != 0 && dlclose(lib) == 0;
}
