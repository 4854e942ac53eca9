/*
 * Stand-in for the Cyvira reader and its CyviraRdrControl.dll, so that AldaTo's CyviraRDRControl
 * runs under Mono on a machine without the device. Only the RDR_ functions that CyviraRDRControl's
 * public methods call are here. Each returns 0 on success and a nonzero code otherwise.
 *
 * Readers come from CYVIRA_READERS, read at each call, for example CYVIRA_READERS="SN-0001;SN-0002":
 * their serial numbers, each given out as a 32-byte slot padded with NUL bytes.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t DWORD;
typedef unsigned char BYTE;

#define RDR_OK 0
#define RDR_NOT_OPEN 1
#define RDR_UNKNOWN_READER 2
#define RDR_BAD_SIZE 3

#define SN_SIZE 32
#define MAX_READERS 16
#define RF_PARAMS_SIZE 128
#define FIRMWARE_MAJOR 1
#define FIRMWARE_MINOR 4

static int opened;
static BYTE openSN[SN_SIZE];
static int rfActive, polling;
static BYTE negotiationSpeed;
static BYTE staticRF[RF_PARAMS_SIZE], dynamicRF[RF_PARAMS_SIZE];

/* Writes at most max slots of the readers' serial numbers into list; returns how many it wrote. */
static DWORD reader_slots(BYTE *list, DWORD max)
{
    const char *s = getenv("CYVIRA_READERS");
    DWORD n = 0;
    while (s && *s && n < max) {
        size_t len = strcspn(s, ";");
        if (len > 0 && len <= SN_SIZE) {
            memset(list + n * SN_SIZE, 0, SN_SIZE);
            memcpy(list + n * SN_SIZE, s, len);
            n++;
        }
        s += len + (s[len] == ';');
    }
    return n;
}

int RDR_ListReaders(BYTE *lpSNList, DWORD *lpSNListSize)
{
    *lpSNListSize = reader_slots(lpSNList, *lpSNListSize);
    return RDR_OK;
}

int RDR_OpenComm(void)
{
    if (!reader_slots(openSN, 1)) return RDR_UNKNOWN_READER;
    opened = 1;
    return RDR_OK;
}

int RDR_OpenCommEx(const BYTE *lpSN)
{
    BYTE list[MAX_READERS * SN_SIZE];
    DWORD n = reader_slots(list, MAX_READERS);
    for (DWORD i = 0; i < n; i++) {
        if (memcmp(list + i * SN_SIZE, lpSN, SN_SIZE) == 0) {
            memcpy(openSN, lpSN, SN_SIZE);
            opened = 1;
            return RDR_OK;
        }
    }
    return RDR_UNKNOWN_READER;
}

int RDR_CloseComm(void)
{
    if (!opened) return RDR_NOT_OPEN;
    opened = 0;
    return RDR_OK;
}

int RDR_GetSerialNumber(BYTE *lpSerialNumber)
{
    if (!opened) return RDR_NOT_OPEN;
    memcpy(lpSerialNumber, openSN, SN_SIZE);
    return RDR_OK;
}

int RDR_GetFirmwareVersion(BYTE *byMajor, BYTE *byMinor)
{
    if (!opened) return RDR_NOT_OPEN;
    *byMajor = FIRMWARE_MAJOR;
    *byMinor = FIRMWARE_MINOR;
    return RDR_OK;
}

int RDR_SetRF(int bActive)
{
    if (!opened) return RDR_NOT_OPEN;
    rfActive = bActive != 0;
    return RDR_OK;
}

int RDR_StartPolling(void)
{
    if (!opened) return RDR_NOT_OPEN;
    polling = 1;
    return RDR_OK;
}

int RDR_StopPolling(void)
{
    if (!opened) return RDR_NOT_OPEN;
    polling = 0;
    return RDR_OK;
}

int RDR_SetContactNegotiationSpeed(BYTE byFD)
{
    if (!opened) return RDR_NOT_OPEN;
    negotiationSpeed = byFD;
    return RDR_OK;
}

static int get_params(const BYTE *kept, BYTE *lpRFParams, DWORD *dwRFParamsSize)
{
    if (!opened) return RDR_NOT_OPEN;
    if (*dwRFParamsSize < RF_PARAMS_SIZE) return RDR_BAD_SIZE;
    memcpy(lpRFParams, kept, RF_PARAMS_SIZE);
    *dwRFParamsSize = RF_PARAMS_SIZE;
    return RDR_OK;
}

static int set_params(BYTE *kept, const BYTE *lpNewRFParams, DWORD dwNewRFParamsSize)
{
    if (!opened) return RDR_NOT_OPEN;
    if (dwNewRFParamsSize != RF_PARAMS_SIZE) return RDR_BAD_SIZE;
    memcpy(kept, lpNewRFParams, RF_PARAMS_SIZE);
    return RDR_OK;
}

int RDR_GetStaticRFParams(BYTE *lpRFParams, DWORD *dwRFParamsSize)
{
    return get_params(staticRF, lpRFParams, dwRFParamsSize);
}

int RDR_SetStaticRFParams(const BYTE *lpNewRFParams, DWORD dwNewRFParamsSize)
{
    return set_params(staticRF, lpNewRFParams, dwNewRFParamsSize);
}

int RDR_GetDynamicRFParams(BYTE *lpRFParams, DWORD *dwRFParamsSize)
{
    return get_params(dynamicRF, lpRFParams, dwRFParamsSize);
}

int RDR_SetDynamicRFParams(const BYTE *lpNewRFParams, DWORD dwNewRFParamsSize)
{
    return set_params(dynamicRF, lpNewRFParams, dwNewRFParamsSize);
}

/* The reader answers with the bytes it was sent. */
int RDR_SendCommand(BYTE byMessageType, BYTE bySlot, const BYTE *lpInputBuffer, DWORD nInBufferSize,
                    BYTE *lpOutputBuffer, DWORD *lpBytesReturned)
{
    if (!opened) return RDR_NOT_OPEN;
    if (nInBufferSize > *lpBytesReturned) return RDR_BAD_SIZE;
    memcpy(lpOutputBuffer, lpInputBuffer, nInBufferSize);
    *lpBytesReturned = nInBufferSize;
    return RDR_OK;
}
