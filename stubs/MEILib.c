/*
 * Stand-in for MEILib.dll, the native library that reaches the management engine (ME) through
 * HECI. No ME is on this machine, so one in-memory device answers the eight MEI_* calls the
 * library makes; MEIStub_Set lets the WS-Man stand-in mark the device provisioned and lets tests
 * set the device facts. Built with gcc by Stubs.csproj.
 */
#include <stdint.h>
#include <string.h>

#define MEI_SUCCESS 0x0
#define MEI_INVALID_PARAMETER 0x8001

static const char LocalSystemUser[] = "LocalSystem";
static const char LocalSystemPassword[] = "L0cal$ystem!";

static uint32_t brand;
static uint32_t cpuBrand;
static uint32_t majorCoreVersion;
static uint32_t alarmClockSupported;
static uint32_t provisioningState;
static uint32_t provisioningMode;
static uint32_t heciVersion[4];

/* The default device: brand Full, CPU brand vPro, ME 9 with alarm clock, not provisioned. */
static void Reset(void)
{
    brand = 1;
    cpuBrand = 2;
    majorCoreVersion = 9;
    alarmClockSupported = 1;
    provisioningState = 0;
    provisioningMode = 0;
    heciVersion[0] = 9;
    heciVersion[1] = 0;
    heciVersion[2] = 2;
    heciVersion[3] = 1345;
}

__attribute__((constructor)) static void Load(void)
{
    Reset();
}

uint32_t MEI_GetLocalSystemAccount(char *username, char *password)
{
    if (username == NULL || password == NULL)
    {
        return MEI_INVALID_PARAMETER;
    }
    strcpy(username, LocalSystemUser);
    strcpy(password, LocalSystemPassword);
    return MEI_SUCCESS;
}

uint32_t MEI_UnProvision(uint32_t mode)
{
    (void)mode;
    provisioningState = 0;
    provisioningMode = 0;
    return MEI_SUCCESS;
}

uint32_t MEI_IsAlarmClockSupported(int32_t *supported)
{
    *supported = alarmClockSupported != 0;
    return MEI_SUCCESS;
}

uint32_t MEI_GetSystemSku(uint32_t *sku, uint32_t *cpu)
{
    *sku = brand;
    *cpu = cpuBrand;
    return MEI_SUCCESS;
}

uint32_t MEI_GetProvisioningState(uint32_t *state)
{
    *state = provisioningState;
    return MEI_SUCCESS;
}

uint32_t MEI_GetSystemMajorCoreVersion(uint32_t *version)
{
    *version = majorCoreVersion;
    return MEI_SUCCESS;
}

uint32_t MEI_GetProvisioningMode(uint32_t *mode)
{
    *mode = provisioningMode;
    return MEI_SUCCESS;
}

uint32_t MEI_GetHeciVersion(uint32_t *major, uint32_t *minor, uint32_t *hotfix, uint32_t *build)
{
    *major = heciVersion[0];
    *minor = heciVersion[1];
    *hotfix = heciVersion[2];
    *build = heciVersion[3];
    return MEI_SUCCESS;
}

/* Sets one device fact by name; "Reset" brings back the default device. */
uint32_t MEIStub_Set(const char *fact, uint32_t value)
{
    if (strcmp(fact, "Reset") == 0)
    {
        Reset();
    }
    else if (strcmp(fact, "Brand") == 0)
    {
        brand = value;
    }
    else if (strcmp(fact, "CpuBrand") == 0)
    {
        cpuBrand = value;
    }
    else if (strcmp(fact, "MajorCoreVersion") == 0)
    {
        majorCoreVersion = value;
    }
    else if (strcmp(fact, "AlarmClockSupported") == 0)
    {
        alarmClockSupported = value;
    }
    else if (strcmp(fact, "ProvisioningState") == 0)
    {
        provisioningState = value;
    }
    else if (strcmp(fact, "ProvisioningMode") == 0)
    {
        provisioningMode = value;
    }
    else
    {
        return MEI_INVALID_PARAMETER;
    }
    return MEI_SUCCESS;
}
