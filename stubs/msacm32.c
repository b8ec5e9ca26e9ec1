/*
 * Stand-in for Windows' msacm32.dll (the Audio Compression Manager), for machines that lack it.
 * It exports the 13 functions that src/ACM_Native.cs imports, with its structs laid out as on 64-bit
 * Windows (pack 1, pointer-sized handles). Two drivers live in it: "PCM", a converter between 8 and
 * 16 bit and mono and stereo PCM, and "G.711", a codec between 16-bit PCM and u-law. Every answer
 * is computed from these tables and the caller's input; nothing mutable is shared.
 */
#include <stdint.h>
#include <stdlib.h>
#include <stdio.h>
#include <string.h>

#define NOERROR 0
#define INVALHANDLE 5
#define NOMEM 7
#define NOTSUPPORTED 8
#define INVALPARAM 11
#define NOTPOSSIBLE 512
#define UNPREPARED 514

#define TAG_PCM 1
#define TAG_ULAW 7
#define FORMATENUMF_WFORMATTAG 0x10000u
#define FORMATSUGGESTF_WFORMATTAG 0x10000u
#define FORMATTAGDETAILSF_LARGESTSIZE 2u
#define STREAMSIZEF_DESTINATION 1u
#define STATUSF_DONE 0x10000u
#define STATUSF_PREPARED 0x20000u

#pragma pack(push, 1)
typedef struct
{
    int16_t wFormatTag;
    int16_t nChannels;
    int32_t nSamplesPerSec;
    int32_t nAvgBytesPerSec;
    int16_t nBlockAlign;
    int16_t wBitsPerSample;
    int16_t cbSize;
} WAVEFORMATEX;

typedef struct
{
    uint32_t cbStruct;
    uint8_t fccType[4];
    uint8_t fccComp[4];
    uint16_t wMid;
    uint16_t wPid;
    uint32_t vdwACM;
    uint32_t vdwDriver;
    uint32_t fdwSupport;
    uint32_t cFormatTags;
    uint32_t cFilterTags;
    void *hicon;
    char szShortName[32];
    char szLongName[128];
    char szCopyright[80];
    char szLicensing[128];
    char szFeatures[512];
} ACMDRIVERDETAILS;

typedef struct
{
    uint32_t cbStruct;
    uint32_t dwFormatTagIndex;
    uint32_t dwFormatTag;
    uint32_t cbFormatSize;
    uint32_t fdwSupport;
    uint32_t cStandardFormats;
    char szFormatTag[48];
} ACMFORMATTAGDETAILS;

typedef struct
{
    uint32_t cbStruct;
    uint32_t dwFormatIndex;
    uint32_t dwFormatTag;
    uint32_t fdwSupport;
    WAVEFORMATEX *pwfx;
    uint32_t cbwfx;
    char szFormat[128];
} ACMFORMATDETAILS;

/* The prepared addresses and lengths are kept in the driver's 15 reserved words. */
typedef struct
{
    uint32_t cbStruct;
    uint32_t fdwStatus;
    void *dwUser;
    uint8_t *pbSrc;
    uint32_t cbSrcLength;
    uint32_t cbSrcLengthUsed;
    void *dwSrcUser;
    uint8_t *pbDst;
    uint32_t cbDstLength;
    uint32_t cbDstLengthUsed;
    void *dwDstUser;
    uint8_t *preparedSrc;
    uint8_t *preparedDst;
    uint32_t preparedSrcLength;
    uint32_t preparedDstLength;
    int32_t reserved[9];
} ACMSTREAMHEADER;
#pragma pack(pop)

typedef int (*DRIVERENUMCB)(void *hadid, void *dwInstance, uint32_t fdwSupport);
typedef int (*FORMATTAGENUMCB)(void *hadid, ACMFORMATTAGDETAILS *paftd, void *dwInstance,
    uint32_t fdwSupport);
typedef int (*FORMATENUMCB)(void *hadid, ACMFORMATDETAILS *pafd, void *dwInstance,
    uint32_t fdwSupport);

/* One format tag per driver; its formats are every rate x bit depth x channel count listed. */
typedef struct
{
    const char *shortName;
    const char *longName;
    uint32_t fdwSupport;
    uint32_t tag;
    const char *tagName;
    uint32_t formatSize;
    int bitDepths;
} DRIVER;

static const DRIVER drivers[] =
{
    { "PCM", "PCM Converter", 0x2, TAG_PCM, "PCM", 16, 2 },
    { "G.711", "G.711 u-Law Codec", 0x1, TAG_ULAW, "u-Law", 18, 1 }
};
#define DRIVER_COUNT ((int)(sizeof(drivers) / sizeof(drivers[0])))

static const int32_t rates[] = { 8000, 11025, 22050, 44100 };

/* A driver's handle is its table index plus one, the same in every loaded copy of this file. */
static void *driver_handle(int index)
{
    return (void *)(uintptr_t)(index + 1);
}

static const DRIVER *driver_of(void *hadid)
{
    uintptr_t index = (uintptr_t)hadid;
    return (index >= 1 && index <= (uintptr_t)DRIVER_COUNT) ? &drivers[index - 1] : NULL;
}

static void make_format(WAVEFORMATEX *wfx, int tag, int channels, int32_t rate, int bits)
{
    wfx->wFormatTag = (int16_t)tag;
    wfx->nChannels = (int16_t)channels;
    wfx->nSamplesPerSec = rate;
    wfx->nBlockAlign = (int16_t)(channels * bits / 8);
    wfx->nAvgBytesPerSec = rate * wfx->nBlockAlign;
    wfx->wBitsPerSample = (int16_t)bits;
    wfx->cbSize = 0;
}

static uint32_t format_size(int tag)
{
    return tag == TAG_PCM ? 16 : 18;
}

static int valid_format(const WAVEFORMATEX *wfx)
{
    int bits = wfx->wBitsPerSample;
    if (wfx->nChannels < 1 || wfx->nChannels > 2 || wfx->nSamplesPerSec <= 0
        || wfx->nBlockAlign != wfx->nChannels * bits / 8)
        return 0;
    return (wfx->wFormatTag == TAG_PCM && (bits == 8 || bits == 16))
        || (wfx->wFormatTag == TAG_ULAW && bits == 8);
}

/* The index of the driver that converts src to dst, or -1 when none does. */
static int driver_for(const WAVEFORMATEX *src, const WAVEFORMATEX *dst)
{
    if (!valid_format(src) || !valid_format(dst) || src->nSamplesPerSec != dst->nSamplesPerSec)
        return -1;
    if (src->wFormatTag == TAG_PCM && dst->wFormatTag == TAG_PCM)
        return 0;
    if (src->nChannels == dst->nChannels
        && ((src->wFormatTag == TAG_PCM && src->wBitsPerSample == 16 && dst->wFormatTag == TAG_ULAW)
        || (src->wFormatTag == TAG_ULAW && dst->wFormatTag == TAG_PCM && dst->wBitsPerSample == 16)))
        return 1;
    return -1;
}

/* ITU-T G.711 u-law, from and to 16-bit linear samples. */
static uint8_t ulaw_encode(int sample)
{
    int sign = sample < 0 ? 0x80 : 0;
    int magnitude = sign ? -sample : sample;
    int exponent = 7;

    if (magnitude > 32635)
        magnitude = 32635;
    magnitude += 0x84;
    while (exponent > 0 && !(magnitude & (0x80 << exponent)))
        exponent--;
    return (uint8_t)~(sign | (exponent << 4) | ((magnitude >> (exponent + 3)) & 0x0F));
}

static int ulaw_decode(uint8_t code)
{
    int u = (uint8_t)~code;
    int magnitude = ((((u & 0x0F) << 3) + 0x84) << ((u >> 4) & 0x07)) - 0x84;
    return (u & 0x80) ? -magnitude : magnitude;
}

static int read_sample(const WAVEFORMATEX *wfx, const uint8_t *p)
{
    if (wfx->wFormatTag == TAG_ULAW)
        return ulaw_decode(p[0]);
    if (wfx->wBitsPerSample == 8)
        return (p[0] - 128) * 256;
    return (int16_t)(p[0] | (p[1] << 8));
}

static void write_sample(const WAVEFORMATEX *wfx, uint8_t *p, int sample)
{
    if (wfx->wFormatTag == TAG_ULAW)
        p[0] = ulaw_encode(sample);
    else if (wfx->wBitsPerSample == 8)
        p[0] = (uint8_t)((sample >> 8) + 128);
    else
    {
        p[0] = (uint8_t)(sample & 0xFF);
        p[1] = (uint8_t)((sample >> 8) & 0xFF);
    }
}

static void fill_tag_details(ACMFORMATTAGDETAILS *details, const DRIVER *driver)
{
    details->dwFormatTagIndex = 0;
    details->dwFormatTag = driver->tag;
    details->cbFormatSize = driver->formatSize;
    details->fdwSupport = driver->fdwSupport;
    details->cStandardFormats = (uint32_t)(4 * driver->bitDepths * 2);
    snprintf(details->szFormatTag, sizeof(details->szFormatTag), "%s", driver->tagName);
}

int acmDriverEnum(DRIVERENUMCB callback, void *dwInstance, uint32_t fdwEnum)
{
    (void)fdwEnum;
    for (int i = 0; i < DRIVER_COUNT; i++)
        if (!callback(driver_handle(i), dwInstance, drivers[i].fdwSupport))
            break;
    return NOERROR;
}

int acmDriverDetails(void *hadid, ACMDRIVERDETAILS *details, uint32_t fdwDetails)
{
    const DRIVER *driver = driver_of(hadid);
    ACMDRIVERDETAILS full;
    uint32_t size = details->cbStruct;

    (void)fdwDetails;
    if (driver == NULL)
        return INVALHANDLE;
    memset(&full, 0, sizeof(full));
    full.cbStruct = size < sizeof(full) ? size : (uint32_t)sizeof(full);
    full.fdwSupport = driver->fdwSupport;
    full.cFormatTags = 1;
    snprintf(full.szShortName, sizeof(full.szShortName), "%s", driver->shortName);
    snprintf(full.szLongName, sizeof(full.szLongName), "%s", driver->longName);
    memcpy(details, &full, full.cbStruct);
    return NOERROR;
}

int acmFormatTagEnum(void *had, ACMFORMATTAGDETAILS *paftd, FORMATTAGENUMCB callback,
    void *dwInstance, uint32_t fdwEnum)
{
    (void)had;
    (void)fdwEnum;
    for (int i = 0; i < DRIVER_COUNT; i++)
    {
        fill_tag_details(paftd, &drivers[i]);
        if (!callback(driver_handle(i), paftd, dwInstance, drivers[i].fdwSupport))
            break;
    }
    return NOERROR;
}

int acmFormatTagDetails(void *had, ACMFORMATTAGDETAILS *paftd, uint32_t fdwDetails)
{
    const DRIVER *found = NULL;
    int anyTag = fdwDetails == FORMATTAGDETAILSF_LARGESTSIZE && paftd->dwFormatTag == 0;

    (void)had;
    for (int i = 0; i < DRIVER_COUNT; i++)
        if ((anyTag || paftd->dwFormatTag == drivers[i].tag)
            && (found == NULL || drivers[i].formatSize > found->formatSize))
            found = &drivers[i];
    if (found == NULL)
        return NOTPOSSIBLE;
    fill_tag_details(paftd, found);
    return NOERROR;
}

int acmFormatEnum(void *had, ACMFORMATDETAILS *pafd, FORMATENUMCB callback, void *dwInstance,
    uint32_t fdwEnum)
{
    int tag = pafd->pwfx->wFormatTag;

    (void)had;
    for (int d = 0; d < DRIVER_COUNT; d++)
    {
        const DRIVER *driver = &drivers[d];
        uint32_t index = 0;

        if ((fdwEnum & FORMATENUMF_WFORMATTAG) && (uint32_t)tag != driver->tag)
            continue;
        if (pafd->cbwfx < driver->formatSize)
            return INVALPARAM;
        for (int r = 0; r < 4; r++)
            for (int b = 0; b < driver->bitDepths; b++)
                for (int channels = 1; channels <= 2; channels++, index++)
                {
                    WAVEFORMATEX wfx;
                    int bits = driver->tag == TAG_PCM ? 8 * (b + 1) : 8;

                    make_format(&wfx, (int)driver->tag, channels, rates[r], bits);
                    memcpy(pafd->pwfx, &wfx, driver->formatSize);
                    pafd->dwFormatIndex = index;
                    pafd->dwFormatTag = driver->tag;
                    pafd->fdwSupport = driver->fdwSupport;
                    snprintf(pafd->szFormat, sizeof(pafd->szFormat), "%d Hz, %d Bit, %s",
                        (int)rates[r], bits, channels == 1 ? "Mono" : "Stereo");
                    if (!callback(driver_handle(d), pafd, dwInstance, driver->fdwSupport))
                        return NOERROR;
                }
    }
    return NOERROR;
}

int acmMetrics(void *hao, uint32_t metric, int *value)
{
    /* Support flags counted by COUNT_DRIVERS .. COUNT_HARDWARE (1 .. 6); 0 counts every driver. */
    static const uint32_t masks[] = { 0, 0x1, 0x2, 0x4, 0x80000000u, 0x8 };
    int count = 0;
    uint32_t largest = 0;

    (void)hao;
    if ((metric >= 1 && metric <= 6) || (metric >= 20 && metric <= 24))
    {
        for (int i = 0; metric <= 6 && i < DRIVER_COUNT; i++)
            if (masks[metric - 1] == 0 ? !(drivers[i].fdwSupport & 0x80000000u)
                : (drivers[i].fdwSupport & masks[metric - 1]) != 0)
                count++;
        *value = count;
        return NOERROR;
    }
    if (metric == 50)
    {
        for (int i = 0; i < DRIVER_COUNT; i++)
            if (drivers[i].formatSize > largest)
                largest = drivers[i].formatSize;
        *value = (int)largest;
        return NOERROR;
    }
    return NOTSUPPORTED;
}

int acmFormatSuggest(void *had, WAVEFORMATEX *pwfxSrc, WAVEFORMATEX *pwfxDst, uint32_t cbwfxDst,
    uint32_t fdwSuggest)
{
    WAVEFORMATEX suggested;
    int tag = (fdwSuggest & FORMATSUGGESTF_WFORMATTAG) ? pwfxDst->wFormatTag : pwfxSrc->wFormatTag;
    int bits = tag == TAG_ULAW ? 8 : pwfxSrc->wFormatTag == TAG_PCM ? pwfxSrc->wBitsPerSample : 16;

    (void)had;
    make_format(&suggested, tag, pwfxSrc->nChannels, pwfxSrc->nSamplesPerSec, bits);
    if (driver_for(pwfxSrc, &suggested) < 0)
        return NOTPOSSIBLE;
    if (cbwfxDst < format_size(tag))
        return INVALPARAM;
    memcpy(pwfxDst, &suggested, format_size(tag));
    return NOERROR;
}

typedef struct
{
    WAVEFORMATEX src;
    WAVEFORMATEX dst;
} STREAM;

int acmStreamOpen(void **phas, void *had, WAVEFORMATEX *pwfxSrc, WAVEFORMATEX *pwfxDst,
    void *pwfltr, void *dwCallback, void *dwInstance, uint32_t fdwOpen)
{
    STREAM *stream;

    (void)had;
    (void)pwfltr;
    (void)dwCallback;
    (void)dwInstance;
    (void)fdwOpen;
    if (driver_for(pwfxSrc, pwfxDst) < 0)
        return NOTPOSSIBLE;
    stream = malloc(sizeof(STREAM));
    if (stream == NULL)
        return NOMEM;
    stream->src = *pwfxSrc;
    stream->dst = *pwfxDst;
    *phas = stream;
    return NOERROR;
}

int acmStreamClose(void *has, uint32_t fdwClose)
{
    (void)fdwClose;
    if (has == NULL)
        return INVALHANDLE;
    free(has);
    return NOERROR;
}

int acmStreamSize(void *has, uint32_t cbInput, uint32_t *pdwOutputBytes, uint32_t fdwSize)
{
    const STREAM *stream = has;
    const WAVEFORMATEX *from, *to;

    if (stream == NULL)
        return INVALHANDLE;
    from = (fdwSize & STREAMSIZEF_DESTINATION) ? &stream->dst : &stream->src;
    to = (fdwSize & STREAMSIZEF_DESTINATION) ? &stream->src : &stream->dst;
    *pdwOutputBytes = cbInput / (uint32_t)from->nBlockAlign * (uint32_t)to->nBlockAlign;
    return NOERROR;
}

int acmStreamPrepareHeader(void *has, ACMSTREAMHEADER *pash, uint32_t fdwPrepare)
{
    (void)fdwPrepare;
    if (has == NULL)
        return INVALHANDLE;
    if (pash->cbStruct < sizeof(ACMSTREAMHEADER))
        return INVALPARAM;
    pash->preparedSrc = pash->pbSrc;
    pash->preparedSrcLength = pash->cbSrcLength;
    pash->preparedDst = pash->pbDst;
    pash->preparedDstLength = pash->cbDstLength;
    pash->fdwStatus |= STATUSF_PREPARED;
    return NOERROR;
}

int acmStreamUnprepareHeader(void *has, ACMSTREAMHEADER *pash, uint32_t fdwUnprepare)
{
    (void)fdwUnprepare;
    if (has == NULL)
        return INVALHANDLE;
    if (!(pash->fdwStatus & STATUSF_PREPARED))
        return UNPREPARED;
    if (pash->pbSrc != pash->preparedSrc || pash->cbSrcLength != pash->preparedSrcLength
        || pash->pbDst != pash->preparedDst || pash->cbDstLength != pash->preparedDstLength)
        return INVALPARAM;
    pash->fdwStatus &= ~(STATUSF_PREPARED | STATUSF_DONE);
    return NOERROR;
}

/* Converts the whole source blocks that fit the destination, one frame of samples a block. */
int acmStreamConvert(void *has, ACMSTREAMHEADER *pash, uint32_t fdwConvert)
{
    const STREAM *stream = has;
    uint32_t srcAlign, dstAlign, blocks, room;

    (void)fdwConvert;
    if (stream == NULL)
        return INVALHANDLE;
    if (!(pash->fdwStatus & STATUSF_PREPARED) || pash->cbSrcLength > pash->preparedSrcLength)
        return UNPREPARED;
    srcAlign = (uint32_t)stream->src.nBlockAlign;
    dstAlign = (uint32_t)stream->dst.nBlockAlign;
    blocks = pash->cbSrcLength / srcAlign;
    room = pash->cbDstLength / dstAlign;
    if (blocks > room)
        blocks = room;
    for (uint32_t i = 0; i < blocks; i++)
    {
        const uint8_t *in = pash->pbSrc + i * srcAlign;
        uint8_t *out = pash->pbDst + i * dstAlign;
        int srcBytes = stream->src.wBitsPerSample / 8, dstBytes = stream->dst.wBitsPerSample / 8;
        int left = read_sample(&stream->src, in);
        int right = stream->src.nChannels == 2 ? read_sample(&stream->src, in + srcBytes) : left;

        if (stream->dst.nChannels == 1)
            write_sample(&stream->dst, out, stream->src.nChannels == 2 ? (left + right) / 2 : left);
        else
        {
            write_sample(&stream->dst, out, left);
            write_sample(&stream->dst, out + dstBytes, right);
        }
    }
    pash->cbSrcLengthUsed = blocks * srcAlign;
    pash->cbDstLengthUsed = blocks * dstAlign;
    pash->fdwStatus |= STATUSF_DONE;
    return NOERROR;
}
