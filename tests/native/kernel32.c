/* Test stand-in for the kernel32 entry points that tested paths reach on Linux:
   Config's initialiser asks SystemDeviceInfo.GetNativeOSArchitecture for the machine. */
#include <stdint.h>

void *GetCurrentProcess(void)
{
    return (void *)(intptr_t)-1;
}

int IsWow64Process2(void *process, uint16_t *processMachine, uint16_t *nativeMachine)
{
    (void)process;
    *processMachine = 0;       /* IMAGE_FILE_MACHINE_UNKNOWN: not under emulation */
    *nativeMachine = 0x8664;   /* IMAGE_FILE_MACHINE_AMD64 */
    return 1;
}
