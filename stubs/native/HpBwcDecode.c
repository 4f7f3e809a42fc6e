/* Stand-in for HpBwcDecode.dll, which decodes a battery's warranty length and calibration type for a system.
   Answers from the table file named by HP_BWC_TABLE, one entry a line: manufacturer systemid warranty calibration
   (the manufacturer may hold spaces; the last three fields do not; '#' starts a comment line).
   A pair that is not in the table, or no table, gives 0. Strings arrive as UTF-16 (CharSet.Unicode). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Converts a NUL-terminated UTF-16 string into psOut as UTF-8, cut to nOut bytes. */
static void Utf16ToUtf8(const uint16_t *pwsIn, char *psOut, size_t nOut)
{
    size_t n = 0;
    for (; *pwsIn != 0 && n + 4 < nOut; pwsIn++)
    {
        uint32_t c = *pwsIn;
        if (c >= 0xD800 && c < 0xDC00 && pwsIn[1] >= 0xDC00 && pwsIn[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++pwsIn - 0xDC00);
        }
        if (c < 0x80)
            psOut[n++] = (char)c;
        else if (c < 0x800)
        {
            psOut[n++] = (char)(0xC0 | (c >> 6));
            psOut[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            psOut[n++] = (char)(0xE0 | (c >> 12));
            psOut[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            psOut[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            psOut[n++] = (char)(0xF0 | (c >> 18));
            psOut[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            psOut[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            psOut[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    psOut[n] = 0;
}

/* Looks up the pair and hands back field iField of its entry (0 warranty, 1 calibration), or 0. */
static uint16_t BwcLookup(const uint16_t *pwsManufacturer, const uint16_t *pwsSystemID, int iField)
{
    const char *psTable = getenv("HP_BWC_TABLE");
    char sManufacturer[256], sSystemID[256], sLine[1024];
    uint16_t uiResult = 0;
    FILE *pFile;
    if (pwsManufacturer == NULL || pwsSystemID == NULL || psTable == NULL || (pFile = fopen(psTable, "r")) == NULL)
        return 0;
    Utf16ToUtf8(pwsManufacturer, sManufacturer, sizeof(sManufacturer));
    Utf16ToUtf8(pwsSystemID, sSystemID, sizeof(sSystemID));
    while (fgets(sLine, sizeof(sLine), pFile) != NULL)
    {
        char *apsField[3];
        char *psEnd = sLine + strlen(sLine);
        int i;
        /* The last three fields are taken from the end; what stands before them is the manufacturer. */
        for (i = 2; i >= 0; i--)
        {
            while (psEnd > sLine && strchr(" \t\r\n", psEnd[-1]) != NULL)
                *--psEnd = 0;
            while (psEnd > sLine && strchr(" \t", psEnd[-1]) == NULL)
                psEnd--;
            apsField[i] = psEnd;
        }
        while (psEnd > sLine && strchr(" \t", psEnd[-1]) != NULL)
            *--psEnd = 0;
        if (sLine[0] == '#' || apsField[0] == sLine)
            continue;
        if (strcmp(sLine, sManufacturer) == 0 && strcmp(apsField[0], sSystemID) == 0)
        {
            uiResult = (uint16_t)strtoul(apsField[1 + iField], NULL, 0);
            break;
        }
    }
    fclose(pFile);
    return uiResult;
}

uint16_t SysDiagsBatteryGetWarrantyLength(const uint16_t *pwsManufacturer, const uint16_t *pwsSystemID)
{
    return BwcLookup(pwsManufacturer, pwsSystemID, 0);
}

uint16_t SysDiagsBatteryGetCalibrationType(const uint16_t *pwsManufacturer, const uint16_t *pwsSystemID)
{
    return BwcLookup(pwsManufacturer, pwsSystemID, 1);
}
