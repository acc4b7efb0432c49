/*
 * Stand-in for CoCreateGuid of ole32.dll, the Windows system library that
 * Calsatec.AddIn's NativeMethods calls and that Linux lacks. The build compiles
 * it into libole32.so beside Calsatec.AddIn.dll, where Mono finds it for
 * [DllImport("ole32.dll")]. It fills the GUID with random bytes from the
 * kernel as a version-4 GUID; it returns 0, or non-zero when it cannot.
 */
#include <stdio.h>

int CoCreateGuid(unsigned char *guid)
{
    FILE *random = fopen("/dev/urandom", "rb");
    size_t read;

    if (random == NULL)
        return 1;
    read = fread(guid, 1, 16, random);
    fclose(random);
    if (read != 16)
        return 1;
    /* version 4 in the high nibble of Data3, which is stored little-endian */
    guid[7] = (guid[7] & 0x0F) | 0x40;
    /* the RFC 4122 variant */
    guid[8] = (guid[8] & 0x3F) | 0x80;
    return 0;
}
