/* Stand-in for HpBatteryCdm.dll, the test-framework (CDM) logging library that BatteryTest calls in -cdm mode.
   Each call writes one line to the file named by HP_CDM_LOG (appended), or to standard output when it is unset. */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>

static void CdmLine(const char *psFormat, ...)
{
    const char *psLog = getenv("HP_CDM_LOG");
    FILE *pFile = (psLog != NULL && psLog[0] != 0) ? fopen(psLog, "a") : stdout;
    va_list args;
    if (pFile == NULL)
        return;
    va_start(args, psFormat);
    vfprintf(pFile, psFormat, args);
    va_end(args);
    fputc('\n', pFile);
    if (pFile == stdout)
        fflush(pFile);
    else
        fclose(pFile);
}

void CDM_HandleCommandLineOptions(int argc, const char **argv, const char *psSubTest)
{
    char sArgs[4096] = "";
    size_t n = 0;
    int i;
    for (i = 0; i < argc && n < sizeof(sArgs); i++)
        n += snprintf(sArgs + n, sizeof(sArgs) - n, " %s", argv[i]);
    CdmLine("OPTIONS%s SUBTEST=%s", sArgs, psSubTest != NULL ? psSubTest : "");
}

void CDM_LogString(const char *psResult)
{
    CdmLine("STRING %s", psResult != NULL ? psResult : "");
}

void CDM_LogResult(unsigned int uiResultCode)
{
    CdmLine("RESULT 0x%04X", uiResultCode);
}

void CDM_LogStringDebug(void)
{
    CdmLine("DEBUG");
}

void CDM_EndTest(int iStatus)
{
    CdmLine("END %d", iStatus);
}
