/* Stand-in for the two functions of Windows' kernel32.dll that ElveRelClass_ftdi imports,
   LoadLibrary and FreeLibrary, over dlopen and dlclose. Built with rpath $ORIGIN, so that a
   bare name such as FTD2XX.DLL is found in the folder of this library. */
#include <dlfcn.h>

void *LoadLibrary(const char *dllToLoad)
{
    return dlopen(dllToLoad, RTLD_NOW);
}

int FreeLibrary(void *hModule)
{
    return hModule != 0 && dlclose(hModule) == 0;
}
