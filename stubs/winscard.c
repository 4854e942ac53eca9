/*
 * Stand-in for the Windows smart-card service (WinScard.dll), its readers and cards, and for the
 * two Kernel32 calls AldaTo makes to reach WinScard's exported data (LoadLibrary, GetProcAddress).
 * It lets AldaTo's own code run under Mono on a machine without that service.
 *
 * Readers and cards come from WINSCARD_READERS, read at each call, for example
 *   WINSCARD_READERS="Reader A=3B8F8001804F0CA000000306030001000000006A;Reader B"
 * A reader with '=' and an ATR in hex holds that card; one without is empty.
 * Context and card handles are pointer-sized (ULONG_PTR) and, on 64-bit, use the high half too, so
 * a caller that keeps only 32 bits of one loses it. Codes are 32-bit DWORD and LONG, reader names
 * char* in, a UTF-16 multi-string out of SCardStatus.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef uint32_t DWORD;
typedef int32_t LONG;
typedef unsigned char BYTE;
typedef uintptr_t SCARDCONTEXT;
typedef uintptr_t SCARDHANDLE;

#define SCARD_E_CANCELLED ((LONG)0x80100002)
#define SCARD_E_INVALID_HANDLE ((LONG)0x80100003)
#define SCARD_E_INVALID_PARAMETER ((LONG)0x80100004)
#define SCARD_E_INSUFFICIENT_BUFFER ((LONG)0x80100008)
#define SCARD_E_UNKNOWN_READER ((LONG)0x80100009)
#define SCARD_E_TIMEOUT ((LONG)0x8010000A)
#define SCARD_E_NO_SMARTCARD ((LONG)0x8010000C)
#define SCARD_E_NOT_TRANSACTED ((LONG)0x80100016)
#define SCARD_E_NO_READERS_AVAILABLE ((LONG)0x8010002E)
#define SCARD_W_REMOVED_CARD ((LONG)0x80100069)

#define SCARD_AUTOALLOCATE 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu
#define SCARD_SPECIFIC 6
#define SCARD_PROTOCOL_T0 1
#define SCARD_PROTOCOL_T1 2
#define SCARD_STATE_CHANGED 0x0002
#define SCARD_STATE_UNKNOWN 0x0004
#define SCARD_STATE_EMPTY 0x0010
#define SCARD_STATE_PRESENT 0x0020

typedef struct { DWORD dwProtocol; DWORD cbPciLength; } SCARD_IO_REQUEST;
SCARD_IO_REQUEST g_rgSCardT0Pci = { SCARD_PROTOCOL_T0, sizeof(SCARD_IO_REQUEST) };
SCARD_IO_REQUEST g_rgSCardT1Pci = { SCARD_PROTOCOL_T1, sizeof(SCARD_IO_REQUEST) };
SCARD_IO_REQUEST g_rgSCardRawPci = { 0x00010000, sizeof(SCARD_IO_REQUEST) };

typedef struct {
    const char *szReader;
    void *pvUserData;
    DWORD dwCurrentState;
    DWORD dwEventState;
    DWORD cbAtr;
    BYTE rgbAtr[36];
} SCARD_READERSTATE;

#define MAX_READERS 16
#define MAX_NAME 128
#define MAX_ATR 33
#define MAX_HANDLES 64
#define HIGH_HALF (~(uintptr_t)UINT32_MAX)
#define CONTEXT_BASE (HIGH_HALF | 0x100)
#define CARD_BASE (HIGH_HALF | 0x10000)

typedef struct { char name[MAX_NAME]; BYTE atr[MAX_ATR]; DWORD atrLen; } Reader;
typedef struct { int used; int inTransaction; DWORD protocol; char reader[MAX_NAME]; } Card;

static int contexts[MAX_HANDLES];
static int cancels[MAX_HANDLES];
static Card cards[MAX_HANDLES];

static int hexval(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

/* Reads WINSCARD_READERS into r; returns the number of readers. */
static int list_readers(Reader *r)
{
    const char *s = getenv("WINSCARD_READERS");
    int n = 0;
    while (s && *s && n < MAX_READERS) {
        const char *end = strchr(s, ';');
        if (!end) end = s + strlen(s);
        const char *eq = memchr(s, '=', end - s);
        size_t len = (eq ? eq : end) - s;
        if (len > 0 && len < MAX_NAME) {
            memcpy(r[n].name, s, len);
            r[n].name[len] = 0;
            r[n].atrLen = 0;
            for (const char *h = eq ? eq + 1 : end; h + 1 < end && r[n].atrLen < MAX_ATR; h += 2) {
                int hi = hexval(h[0]), lo = hexval(h[1]);
                if (hi < 0 || lo < 0) break;
                r[n].atr[r[n].atrLen++] = (BYTE)(hi * 16 + lo);
            }
            n++;
        }
        s = *end ? end + 1 : end;
    }
    return n;
}

static const Reader *find_reader(const Reader *r, int n, const char *name)
{
    for (int i = 0; i < n; i++)
        if (name && strcmp(r[i].name, name) == 0) return &r[i];
    return NULL;
}

static int context_index(SCARDCONTEXT h)
{
    SCARDCONTEXT i = h - CONTEXT_BASE;
    return (h >= CONTEXT_BASE && i < MAX_HANDLES && contexts[i]) ? (int)i : -1;
}

static Card *card_of(SCARDHANDLE h)
{
    SCARDHANDLE i = h - CARD_BASE;
    return (h >= CARD_BASE && i < MAX_HANDLES && cards[i].used) ? &cards[i] : NULL;
}

/* The card handle's reader, as long as it still holds a card. */
static LONG card_reader(SCARDHANDLE hCard, Card **card, Reader *r, const Reader **reader)
{
    *card = card_of(hCard);
    if (!*card) return SCARD_E_INVALID_HANDLE;
    *reader = find_reader(r, list_readers(r), (*card)->reader);
    return (*reader && (*reader)->atrLen) ? 0 : SCARD_W_REMOVED_CARD;
}

static DWORD protocol_for(DWORD preferred)
{
    return (preferred & SCARD_PROTOCOL_T1) ? SCARD_PROTOCOL_T1 : SCARD_PROTOCOL_T0;
}

void *LoadLibrary(const char *name)
{
    Dl_info self;
    if (!name || strcasecmp(name, "WINSCARD.DLL") != 0 || !dladdr((void *)LoadLibrary, &self))
        return NULL;
    return dlopen(self.dli_fname, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    return module ? dlsym(module, name) : NULL;
}

LONG SCardEstablishContext(DWORD scope, void *reserved1, void *reserved2, SCARDCONTEXT *phContext)
{
    if (!phContext) return SCARD_E_INVALID_PARAMETER;
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (!contexts[i]) {
            contexts[i] = 1;
            *phContext = CONTEXT_BASE + i;
            return 0;
        }
    }
    return SCARD_E_INVALID_PARAMETER;
}

LONG SCardReleaseContext(SCARDCONTEXT hContext)
{
    int i = context_index(hContext);
    if (i < 0) return SCARD_E_INVALID_HANDLE;
    contexts[i] = 0;
    return 0;
}

LONG SCardCancel(SCARDCONTEXT hContext)
{
    int i = context_index(hContext);
    if (i < 0) return SCARD_E_INVALID_HANDLE;
    __atomic_add_fetch(&cancels[i], 1, __ATOMIC_SEQ_CST);
    return 0;
}

LONG SCardFreeMemory(SCARDCONTEXT hContext, void *pvMem)
{
    free(pvMem);
    return 0;
}

/* An ANSI multi-string: each name ended by NUL, the list by one more NUL. */
LONG SCardListReaders(SCARDCONTEXT hContext, const char *groups, char *mszReaders, DWORD *pcchReaders)
{
    Reader r[MAX_READERS];
    if (context_index(hContext) < 0) return SCARD_E_INVALID_HANDLE;
    if (!pcchReaders) return SCARD_E_INVALID_PARAMETER;
    int n = list_readers(r);
    if (n == 0) return SCARD_E_NO_READERS_AVAILABLE;
    DWORD need = 1;
    for (int i = 0; i < n; i++) need += strlen(r[i].name) + 1;
    if (mszReaders) {
        if (*pcchReaders < need) {
            *pcchReaders = need;
            return SCARD_E_INSUFFICIENT_BUFFER;
        }
        char *p = mszReaders;
        for (int i = 0; i < n; i++) p = stpcpy(p, r[i].name) + 1;
        *p = 0;
    }
    *pcchReaders = need;
    return 0;
}

LONG SCardConnect(SCARDCONTEXT hContext, const char *szReader, DWORD dwShareMode,
                  DWORD dwPreferredProtocols, SCARDHANDLE *phCard, DWORD *pdwActiveProtocol)
{
    Reader r[MAX_READERS];
    if (context_index(hContext) < 0) return SCARD_E_INVALID_HANDLE;
    const Reader *reader = find_reader(r, list_readers(r), szReader);
    if (!reader) return SCARD_E_UNKNOWN_READER;
    if (!reader->atrLen) return SCARD_E_NO_SMARTCARD;
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (!cards[i].used) {
            cards[i].used = 1;
            cards[i].inTransaction = 0;
            cards[i].protocol = protocol_for(dwPreferredProtocols);
            strcpy(cards[i].reader, reader->name);
            *phCard = CARD_BASE + i;
            *pdwActiveProtocol = cards[i].protocol;
            return 0;
        }
    }
    return SCARD_E_INVALID_PARAMETER;
}

LONG SCardReconnect(SCARDHANDLE hCard, DWORD dwShareMode, DWORD dwPreferredProtocols,
                    DWORD dwInitialization, DWORD *pdwActiveProtocol)
{
    Reader r[MAX_READERS];
    Card *card;
    const Reader *reader;
    LONG rc = card_reader(hCard, &card, r, &reader);
    if (rc) return rc;
    card->protocol = protocol_for(dwPreferredProtocols);
    *pdwActiveProtocol = card->protocol;
    return 0;
}

LONG SCardDisconnect(SCARDHANDLE hCard, DWORD dwDisposition)
{
    Card *card = card_of(hCard);
    if (!card) return SCARD_E_INVALID_HANDLE;
    card->used = 0;
    return 0;
}

/* Only SCARD_AUTOALLOCATE is asked for: the UTF-16 names are allocated here and freed by
 * SCardFreeMemory. */
LONG SCardStatus(SCARDHANDLE hCard, void *mszReaderNames, DWORD *pcchReaderLen, DWORD *pdwState,
                 DWORD *pdwProtocol, BYTE *pbAtr, DWORD *pcbAtrLen)
{
    Reader r[MAX_READERS];
    Card *card;
    const Reader *reader;
    LONG rc = card_reader(hCard, &card, r, &reader);
    if (rc) return rc;
    if (!mszReaderNames || !pcchReaderLen || *pcchReaderLen != SCARD_AUTOALLOCATE)
        return SCARD_E_INVALID_PARAMETER;
    size_t len = strlen(reader->name);
    uint16_t *names = calloc(len + 2, sizeof(uint16_t));
    for (size_t i = 0; i < len; i++) names[i] = (BYTE)reader->name[i];
    *(uint16_t **)mszReaderNames = names;
    *pcchReaderLen = len + 2;
    *pdwState = SCARD_SPECIFIC;
    *pdwProtocol = card->protocol;
    memcpy(pbAtr, reader->atr, reader->atrLen);
    *pcbAtrLen = reader->atrLen;
    return 0;
}

/* The card answers a command APDU with its data field (the Lc bytes after the 5-byte header)
 * and 90 00, and a command shorter than 4 bytes with 67 00. */
LONG SCardTransmit(SCARDHANDLE hCard, const SCARD_IO_REQUEST *pioSendPci, const BYTE *pbSendBuffer,
                   DWORD cbSendLength, SCARD_IO_REQUEST *pioRecvPci, BYTE *pbRecvBuffer,
                   DWORD *pcbRecvLength)
{
    Reader r[MAX_READERS];
    Card *card;
    const Reader *reader;
    LONG rc = card_reader(hCard, &card, r, &reader);
    if (rc) return rc;
    DWORD dataLen = 0;
    BYTE sw1 = 0x67, sw2 = 0x00;
    if (cbSendLength >= 4) {
        if (cbSendLength > 5) dataLen = pbSendBuffer[4] < cbSendLength - 5 ? pbSendBuffer[4] : cbSendLength - 5;
        sw1 = 0x90;
    }
    if (*pcbRecvLength < dataLen + 2) return SCARD_E_INSUFFICIENT_BUFFER;
    memcpy(pbRecvBuffer, pbSendBuffer + 5, dataLen);
    pbRecvBuffer[dataLen] = sw1;
    pbRecvBuffer[dataLen + 1] = sw2;
    *pcbRecvLength = dataLen + 2;
    return 0;
}

/* The reader answers a control code with the bytes it was sent. */
LONG SCardControl(SCARDHANDLE hCard, DWORD dwControlCode, const void *lpInBuffer, DWORD nInBufferSize,
                  void *lpOutBuffer, DWORD nOutBufferSize, DWORD *lpBytesReturned)
{
    if (!card_of(hCard)) return SCARD_E_INVALID_HANDLE;
    if (nInBufferSize > nOutBufferSize) return SCARD_E_INSUFFICIENT_BUFFER;
    if (nInBufferSize) memcpy(lpOutBuffer, lpInBuffer, nInBufferSize);
    *lpBytesReturned = nInBufferSize;
    return 0;
}

LONG SCardBeginTransaction(SCARDHANDLE hCard)
{
    Card *card = card_of(hCard);
    if (!card) return SCARD_E_INVALID_HANDLE;
    card->inTransaction = 1;
    return 0;
}

LONG SCardEndTransaction(SCARDHANDLE hCard, DWORD dwDisposition)
{
    Card *card = card_of(hCard);
    if (!card) return SCARD_E_INVALID_HANDLE;
    if (!card->inTransaction) return SCARD_E_NOT_TRANSACTED;
    card->inTransaction = 0;
    return 0;
}

/* Answers at once when a reader's state differs from dwCurrentState; else waits up to dwTimeout
 * ms for a change, or until SCardCancel is called on the context. */
LONG SCardGetStatusChange(SCARDCONTEXT hContext, DWORD dwTimeout, SCARD_READERSTATE *rgReaderStates,
                          DWORD cReaders)
{
    Reader r[MAX_READERS];
    int c = context_index(hContext);
    if (c < 0) return SCARD_E_INVALID_HANDLE;
    int cancel = __atomic_load_n(&cancels[c], __ATOMIC_SEQ_CST);
    const struct timespec tick = { 0, 10 * 1000 * 1000 };
    for (DWORD waited = 0;; waited += 10) {
        int n = list_readers(r), changed = 0;
        for (DWORD i = 0; i < cReaders; i++) {
            SCARD_READERSTATE *st = &rgReaderStates[i];
            const Reader *reader = find_reader(r, n, st->szReader);
            DWORD state = !reader ? SCARD_STATE_UNKNOWN
                        : reader->atrLen ? SCARD_STATE_PRESENT : SCARD_STATE_EMPTY;
            st->cbAtr = state == SCARD_STATE_PRESENT ? reader->atrLen : 0;
            if (st->cbAtr) memcpy(st->rgbAtr, reader->atr, st->cbAtr);
            if (state != (st->dwCurrentState & ~SCARD_STATE_CHANGED)) {
                state |= SCARD_STATE_CHANGED;
                changed = 1;
            }
            st->dwEventState = state;
        }
        if (changed) return 0;
        if (__atomic_load_n(&cancels[c], __ATOMIC_SEQ_CST) != cancel) return SCARD_E_CANCELLED;
        if (dwTimeout != INFINITE && waited >= dwTimeout) return SCARD_E_TIMEOUT;
        nanosleep(&tick, NULL);
    }
}
