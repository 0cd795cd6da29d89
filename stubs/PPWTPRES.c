/*
 * Stand-in for the pen vendor's PPWTPRES.dll, the pressure screen's reader,
 * which can't be had. The screen is a device and is not rebuilt: this
 * stand-in reports a pen that is not pressing. Only the functions that the
 * C# binding calls are exported, with its DllImport signatures (BOOL is 4 bytes).
 */
#include <stdint.h>

#ifdef _WIN32
#define API __declspec(dllexport) __stdcall
#else
#define API __attribute__((visibility("default")))
#endif

typedef int BOOL;

API BOOL IPWT(int dwRunType)
{
    return 1;
}

API void UIPWT(void)
{
}

API BOOL GCPI(intptr_t *X, intptr_t *Y, intptr_t *Pressure)
{
    *X = 0;
    *Y = 0;
    *Pressure = 0;
    return 1;
}
