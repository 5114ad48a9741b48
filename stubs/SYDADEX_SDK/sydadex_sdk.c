/*
 * Stand-in for the camera SDK (SYDADEX_SDK.dll) and the camera it drives over USB, neither of
 * which can be had here. It exports the SYDADEX_* functions that SydadexBase imports and
 * simulates two cameras: "SIM8X8-0001" (8 x 8 pixels) and "SIM128X1-0001" (128 x 1 pixels).
 * Photon events come from a generator seeded by frame and pixel, so the same settings give the
 * same data. The settings checks, the acquisition outputs, the file headers, the settings files
 * and the raw recording and its replay are done for real.
 *
 * Linux: gcc -shared -fPIC -O2 -o SYDADEX_SDK.dll.so sydadex_sdk.c -lpthread
 * Windows (MinGW): gcc -shared -O2 -o SYDADEX_SDK.dll sydadex_sdk.c -lpthread
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_PATTERN_SIZE 8192
#define MAX_SERIAL_LENGTH 20
#define MAX_DATETIME_LENGTH 100
#define TDC_FULL_SCALE 4096
#define DEAD_TIME_MIN_NS 10
#define DEAD_TIME_MAX_NS 1000
#define MAX_PATTERN_TICKS 65536
#define THRESHOLD_MIN (-2.0)
#define THRESHOLD_MAX 2.5
#define QUEUE_BYTES_MAX (1ull << 30)
#define HEADER_FIRST_LINE "SDXRAW01\n" /* exactly 9 bytes */
#define DATA_MARKER "*__DATA__*"

enum {
    NO_ERR = 0, DEVICE_NOT_FOUND = 1, DEVICE_NOT_OPEN = 3, DEVICE_ALREADY_OPEN = 4,
    DEVICE_OPEN_AS_CONVERTER = 5, INVALID_DATA_FILE = 6, INVALID_PIXEL_NUMBER = 9,
    INVALID_DEAD_TIME = 10, INVALID_HALVES_CONFIG = 11, INVALID_START_RATE = 12,
    INVALID_DIVISION_FACTOR = 13, INVALID_FRAME_BURST_COUNT = 14, INVALID_GATE_LENGHT = 15,
    INVALID_LASER_SYNC_LENGHT = 16, INVALID_CONFIG = 17, INVALID_THRESHOLD = 18,
    NO_SUCH_FILE_OR_DIRECTORY = 19, ACQ_ONGOING = 20, RAM_FULL = 22, NULL_POINTER = 23,
    PATTERN_TOO_LONG = 24, INVALID_CHANNEL = 25, INVALID_ENUM = 26
};

enum { MODE_TIMING = 0, MODE_COUNTING = 1 };

/* The structs as SydadexBase marshals them: natural alignment, one-byte bools. */
typedef struct {
    char DateTime[MAX_DATETIME_LENGTH];
    uint64_t acquiredFramesCount;
} SYDADEX_AcquisitionInfo;

typedef struct {
    double acquisitionTime; /* us */
    int64_t capturedFrameCount, decodedFrameCount, deviceRamUsageBytes, downloadedBytes,
        hostAllocatedBytes, availableRawCount, availableFramesCount, availableTimeTagsCount,
        availableHistogramCount, auxBitACount, auxBitBCount;
    uint8_t ongoing, deviceRamFull;
} SYDADEX_AcquisitionStatus;

typedef struct {
    int32_t SensorType;
    char Serial[MAX_SERIAL_LENGTH];
    int32_t FwMajorVersion, FwMinorVersion, FwPatchVersion;
    int32_t SdkMajorVersion, SdkMinorVersion, SdkPatchVersion;
    int32_t UsbSpeed;
} SYDADEX_DeviceInfo;

typedef struct {
    int32_t deadTimeNs;
    int32_t activePixels;
    uint8_t half1Enable, half2Enable;
    int32_t countingMode;
    int32_t integPeriodFrames;
    uint64_t acqMaxFrames;
    uint8_t startIsExternal;
    double frameRate;
    double externalStartThreshold;
    uint8_t externalStartPosedge;
    int32_t externalStartDivisionFactor;
    uint8_t gateIsExternal;
    double externalGateThreshold;
    uint8_t externalGateInvert;
    uint16_t internalGatePattern[MAX_PATTERN_SIZE];
    int32_t internalGatePatternLenght;
    uint16_t laserSyncPattern[MAX_PATTERN_SIZE];
    int32_t laserSyncPatternLenght;
    int32_t chan1Selection, chan2Selection, chan3Selection;
    uint8_t acquireOnExtTrigger;
    int32_t externalTriggerBurstCount;
    int32_t AuxInputASamplingMode, AuxInputBSamplingMode;
} SydadexCameraSettings;

typedef struct {
    double T_ltc2991, Vcc, Vspad;
    double Vpwr5, Vpwr12, Vpwr33, Ispad, Ipwr5, Ipwr12, Ipwr33, T_ad5593R;
    double T_spad_ext_ntc, T_spad_int_ntc;
    double dbgExtStartFreq, dbgExtGateFreq, dbgExtTrigFreq;
    uint16_t failingChannel;
    double failingValue;
    uint8_t supplyfailure;
} SydadexDiagnosticsData;

typedef struct {
    const char *serial;
    int sensorType, rows, cols;
} Camera;

static const Camera cameras[] = {
    { "SIM8X8-0001", 0, 8, 8 },
    { "SIM128X1-0001", 1, 1, 128 },
};
#define CAMERA_COUNT ((int)(sizeof(cameras) / sizeof(cameras[0])))

/* Sensors by SYDADEX_SensorType: 8 x 8, 128 x 1, 32 x 32. */
static const int sensorRows[] = { 8, 1, 32 };
static const int sensorCols[] = { 8, 128, 32 };

/* A first-in first-out store of fixed-size elements that the program downloads. */
typedef struct {
    unsigned char *data;
    size_t elem, head, count, cap; /* head, count and cap in elements */
} Queue;

enum { CLOSED = 0, OPEN_CAMERA, OPEN_CONVERTER };

typedef struct {
    int open;
    char serial[MAX_SERIAL_LENGTH];
    int sensorType, rows, cols;
    SydadexCameraSettings s;
    /* ConfigAcquisition */
    int mode;
    int framesEnable, histogramsEnable, timeTagsEnable, liveEnable, rawEnable;
    char *rawOutPath;
    /* converter */
    char *rawInPath;
    long rawDataOffset;
    /* the acquisition, with the settings it started with */
    int running, ramFull, acqMode, active, integ;
    double rate;
    uint64_t maxFrames, produced;
    struct timespec start;
    char dateTime[MAX_DATETIME_LENGTH];
    FILE *rawOut, *rawIn;
    int64_t rawBytes;
    uint32_t *frameAcc, *histAcc, *frameWords;
    int integCount;
    Queue frames, histograms, timeTags;
    uint32_t *liveCounts, *liveHistograms;
    int liveIsNew;
} Device;

static pthread_mutex_t sdkLock = PTHREAD_MUTEX_INITIALIZER;

/* ------------------------------------------------------------------------------------------ */
/* Queues */

static void queue_init(Queue *q, size_t elem)
{
    free(q->data);
    memset(q, 0, sizeof(*q));
    q->elem = elem;
}

static int queue_push(Queue *q, const void *element)
{
    if (q->head > 0 && q->head + q->count == q->cap) {
        memmove(q->data, q->data + q->head * q->elem, q->count * q->elem);
        q->head = 0;
    }
    if (q->count == q->cap) {
        size_t cap = q->cap ? q->cap * 2 : 16;
        unsigned char *data = realloc(q->data, cap * q->elem);
        if (!data)
            return RAM_FULL;
        q->data = data;
        q->cap = cap;
    }
    memcpy(q->data + (q->head + q->count) * q->elem, element, q->elem);
    q->count++;
    return NO_ERR;
}

static uint64_t queue_pop(Queue *q, void *buf, uint64_t capacity)
{
    uint64_t n = q->count < capacity ? q->count : capacity;
    if (n == 0)
        return 0;
    memcpy(buf, q->data + q->head * q->elem, n * q->elem);
    q->head += n;
    q->count -= n;
    if (q->count == 0)
        q->head = 0;
    return n;
}

static size_t queued_bytes(const Device *d)
{
    return (d->frames.count * d->frames.elem) + (d->histograms.count * d->histograms.elem) +
           (d->timeTags.count * d->timeTags.elem);
}

/* ------------------------------------------------------------------------------------------ */
/* Settings checks, shared by the Config calls and LoadSettingsFromFile */

static double max_frame_rate(int activePixels)
{
    double hz = 12.8e6 / activePixels;
    return hz > 1e6 ? 1e6 : hz;
}

/* A pattern fits when its ticks (about one ns each) stay below the frame period. */
static int pattern_fits(const uint16_t *pattern, int len, double frameRate)
{
    long sum = 0;
    for (int i = 0; i < len; i++)
        sum += pattern[i];
    return sum <= MAX_PATTERN_TICKS && sum < 1e9 / frameRate;
}

static int bad_threshold(double threshold)
{
    return !(threshold >= THRESHOLD_MIN && threshold <= THRESHOLD_MAX);
}

static int cfg_dead_time(Device *d, int32_t deadTimeNs)
{
    if (deadTimeNs < DEAD_TIME_MIN_NS || deadTimeNs > DEAD_TIME_MAX_NS)
        return INVALID_DEAD_TIME;
    d->s.deadTimeNs = deadTimeNs;
    return NO_ERR;
}

static int cfg_sensor(Device *d, int32_t activePixels, int half1, int half2, double *maxFrequency)
{
    if (activePixels < 1 || activePixels > d->rows * d->cols)
        return INVALID_PIXEL_NUMBER;
    if (!half1 && !half2)
        return INVALID_HALVES_CONFIG;
    d->s.activePixels = activePixels;
    d->s.half1Enable = half1 != 0;
    d->s.half2Enable = half2 != 0;
    if (maxFrequency)
        *maxFrequency = max_frame_rate(activePixels);
    return NO_ERR;
}

static int cfg_start_internal(Device *d, double frameRate, double *actualBin)
{
    if (!(frameRate > 0) || frameRate > max_frame_rate(d->s.activePixels))
        return INVALID_START_RATE;
    d->s.startIsExternal = 0;
    d->s.frameRate = frameRate;
    if (actualBin) {
        /* The pattern generator runs at 125 MHz: the ticks stretch to fill whole clock periods. */
        double clocks = 125e6 / frameRate;
        *actualBin = clocks / (long)clocks;
    }
    if (!d->s.gateIsExternal && !pattern_fits(d->s.internalGatePattern, d->s.internalGatePatternLenght, frameRate))
        return INVALID_GATE_LENGHT;
    if (!pattern_fits(d->s.laserSyncPattern, d->s.laserSyncPatternLenght, frameRate))
        return INVALID_LASER_SYNC_LENGHT;
    return NO_ERR;
}

static int cfg_start_external(Device *d, double frameRate, double threshold, int posedge, int32_t divFactor)
{
    if (divFactor < 1 || divFactor > 1000)
        return INVALID_DIVISION_FACTOR;
    if (bad_threshold(threshold))
        return INVALID_THRESHOLD;
    if (!(frameRate > 0))
        return INVALID_START_RATE;
    d->s.startIsExternal = 1;
    d->s.frameRate = frameRate;
    d->s.externalStartThreshold = threshold;
    d->s.externalStartPosedge = posedge != 0;
    d->s.externalStartDivisionFactor = divFactor;
    return NO_ERR;
}

/* Checks a pattern and stores it in place; tooLong is the code for a pattern over the period. */
static int cfg_pattern(Device *d, const int32_t *pattern, int32_t len, uint16_t *stored, int32_t *storedLen, int tooLong)
{
    uint16_t checked[MAX_PATTERN_SIZE];
    if (len > MAX_PATTERN_SIZE)
        return PATTERN_TOO_LONG;
    if (len < 0)
        return tooLong;
    if (!pattern && len > 0)
        return NULL_POINTER;
    for (int i = 0; i < len; i++) {
        if (pattern[i] < 0 || pattern[i] > MAX_PATTERN_TICKS)
            return tooLong;
        checked[i] = (uint16_t)pattern[i];
    }
    if (!pattern_fits(checked, len, d->s.frameRate))
        return tooLong;
    memcpy(stored, checked, len * sizeof(uint16_t));
    *storedLen = len;
    return NO_ERR;
}

static int cfg_gate_internal(Device *d, const int32_t *pattern, int32_t len)
{
    int rc = cfg_pattern(d, pattern, len, d->s.internalGatePattern, &d->s.internalGatePatternLenght, INVALID_GATE_LENGHT);
    if (rc == NO_ERR)
        d->s.gateIsExternal = 0;
    return rc;
}

static int cfg_gate_external(Device *d, double threshold, int invert)
{
    if (bad_threshold(threshold))
        return INVALID_THRESHOLD;
    d->s.gateIsExternal = 1;
    d->s.externalGateThreshold = threshold;
    d->s.externalGateInvert = invert != 0;
    return NO_ERR;
}

static int cfg_laser_sync(Device *d, const int32_t *pattern, int32_t len)
{
    return cfg_pattern(d, pattern, len, d->s.laserSyncPattern, &d->s.laserSyncPatternLenght, INVALID_LASER_SYNC_LENGHT);
}

static int cfg_outputs(Device *d, int32_t chan1, int32_t chan2, int32_t chan3)
{
    if (chan1 < 0 || chan1 > 7 || chan2 < 0 || chan2 > 7 || chan3 < 0 || chan3 > 7)
        return INVALID_CHANNEL;
    d->s.chan1Selection = chan1;
    d->s.chan2Selection = chan2;
    d->s.chan3Selection = chan3;
    return NO_ERR;
}

static int cfg_aux_inputs(Device *d, int32_t modeA, int32_t modeB, double thresholdA)
{
    if (modeA < 0 || modeA > 3 || modeB < 0 || modeB > 3)
        return INVALID_ENUM;
    if (bad_threshold(thresholdA))
        return INVALID_THRESHOLD;
    d->s.AuxInputASamplingMode = modeA;
    d->s.AuxInputBSamplingMode = modeB;
    return NO_ERR;
}

static int cfg_trigger_external(Device *d, int32_t frameBurstCount)
{
    if (frameBurstCount < 0 || frameBurstCount > 65535)
        return INVALID_FRAME_BURST_COUNT;
    d->s.acquireOnExtTrigger = 1;
    d->s.externalTriggerBurstCount = frameBurstCount;
    return NO_ERR;
}

static void default_settings(Device *d)
{
    static const int32_t gate[] = { 20, 800 }, laserSync[] = { 100, 10 };
    memset(&d->s, 0, sizeof(d->s));
    d->s.deadTimeNs = 50;
    d->s.activePixels = d->rows * d->cols;
    d->s.half1Enable = d->s.half2Enable = 1;
    d->s.countingMode = MODE_COUNTING;
    d->s.integPeriodFrames = 1;
    d->s.frameRate = 100e3;
    d->s.externalStartThreshold = d->s.externalGateThreshold = 0.5;
    d->s.externalStartPosedge = 1;
    d->s.externalStartDivisionFactor = 1;
    d->s.externalTriggerBurstCount = 1;
    cfg_gate_internal(d, gate, 2);
    cfg_laser_sync(d, laserSync, 2);
}

/* ------------------------------------------------------------------------------------------ */
/* Settings files and headers: lines "name = value;" */

static void write_pattern(FILE *f, const char *name, const uint16_t *pattern, int len)
{
    fprintf(f, "%s = ", name);
    for (int i = 0; i < len; i++)
        fprintf(f, i ? ",%u" : "%u", pattern[i]);
    fprintf(f, ";\n");
}

/* The counts that StartAcquisition changes have a fixed width, so a header rewritten in place
   keeps its length. */
static void write_settings(FILE *f, const Device *d)
{
    const SydadexCameraSettings *s = &d->s;
    fprintf(f, "serial = %s;\nsensorType = %d;\nfirmwareVersion = 1.2.0;\nsdkVersion = 1.0.0;\n",
            d->serial, d->sensorType);
    fprintf(f, "deadTimeNs = %d;\nactivePixels = %d;\nhalf1Enable = %d;\nhalf2Enable = %d;\n",
            s->deadTimeNs, s->activePixels, s->half1Enable, s->half2Enable);
    fprintf(f, "countingMode = %d;\nintegPeriodFrames = %010d;\nacqMaxFrames = %020llu;\n",
            s->countingMode, s->integPeriodFrames, (unsigned long long)s->acqMaxFrames);
    fprintf(f, "startIsExternal = %d;\nframeRate = %.6f;\nexternalStartThreshold = %.6f;\n",
            s->startIsExternal, s->frameRate, s->externalStartThreshold);
    fprintf(f, "externalStartPosedge = %d;\nexternalStartDivisionFactor = %d;\n",
            s->externalStartPosedge, s->externalStartDivisionFactor);
    fprintf(f, "gateIsExternal = %d;\nexternalGateThreshold = %.6f;\nexternalGateInvert = %d;\n",
            s->gateIsExternal, s->externalGateThreshold, s->externalGateInvert);
    write_pattern(f, "internalGatePattern", s->internalGatePattern, s->internalGatePatternLenght);
    write_pattern(f, "laserSyncPattern", s->laserSyncPattern, s->laserSyncPatternLenght);
    fprintf(f, "chan1Selection = %d;\nchan2Selection = %d;\nchan3Selection = %d;\n",
            s->chan1Selection, s->chan2Selection, s->chan3Selection);
    fprintf(f, "acquireOnExtTrigger = %d;\nexternalTriggerBurstCount = %d;\n",
            s->acquireOnExtTrigger, s->externalTriggerBurstCount);
    fprintf(f, "AuxInputASamplingMode = %d;\nAuxInputBSamplingMode = %d;\n",
            s->AuxInputASamplingMode, s->AuxInputBSamplingMode);
}

static void write_header(FILE *f, const Device *d)
{
    fputs(HEADER_FIRST_LINE, f);
    write_settings(f, d);
    fputs(DATA_MARKER "\n", f);
}

/* Reads one line without its end; returns 0 at the end of the file. */
static int read_line(FILE *f, char **line, size_t *cap)
{
    size_t len = 0;
    int c;
    while ((c = fgetc(f)) != EOF && c != '\n') {
        if (len + 2 > *cap) {
            size_t newCap = *cap ? *cap * 2 : 256;
            char *grown = realloc(*line, newCap);
            if (!grown)
                return 0;
            *line = grown;
            *cap = newCap;
        }
        (*line)[len++] = (char)c;
    }
    if (c == EOF && len == 0)
        return 0;
    if (!*line) {
        *line = malloc(1);
        *cap = 1;
    }
    if (len > 0 && (*line)[len - 1] == '\r')
        len--;
    (*line)[len] = '\0';
    return 1;
}

static int read_pattern(const char *value, int32_t *pattern)
{
    int len = 0;
    char *end;
    while (*value && len <= MAX_PATTERN_SIZE) {
        long v = strtol(value, &end, 10);
        if (end == value)
            break;
        if (len < MAX_PATTERN_SIZE)
            pattern[len] = (int32_t)v;
        len++;
        value = *end == ',' ? end + 1 : end;
    }
    return len;
}

typedef struct {
    SydadexCameraSettings s;
    int32_t gate[MAX_PATTERN_SIZE], laserSync[MAX_PATTERN_SIZE];
    int gateLen, laserSyncLen;
    char serial[MAX_SERIAL_LENGTH];
    int sensorType, known, converted;
} SettingsFile;

/* Takes one "name = value;" line into the file's settings; names it does not know are passed
   over. */
static void parse_setting(SettingsFile *sf, char *line)
{
    SydadexCameraSettings *s = &sf->s;
    char *eq = strstr(line, " = ");
    char *semicolon = strrchr(line, ';');
    if (!eq || !semicolon || semicolon < eq)
        return;
    *eq = '\0';
    *semicolon = '\0';
    const char *name = line, *value = eq + 3;
    long v = strtol(value, NULL, 10);
    sf->known++;
    if (!strcmp(name, "serial")) {
        snprintf(sf->serial, sizeof(sf->serial), "%s", value);
    } else if (!strcmp(name, "sensorType")) sf->sensorType = (int)v;
    else if (!strcmp(name, "deadTimeNs")) s->deadTimeNs = (int32_t)v;
    else if (!strcmp(name, "activePixels")) s->activePixels = (int32_t)v;
    else if (!strcmp(name, "half1Enable")) s->half1Enable = v != 0;
    else if (!strcmp(name, "half2Enable")) s->half2Enable = v != 0;
    else if (!strcmp(name, "countingMode")) s->countingMode = (int32_t)v;
    else if (!strcmp(name, "integPeriodFrames")) s->integPeriodFrames = (int32_t)v;
    else if (!strcmp(name, "acqMaxFrames")) s->acqMaxFrames = strtoull(value, NULL, 10);
    else if (!strcmp(name, "startIsExternal")) s->startIsExternal = v != 0;
    else if (!strcmp(name, "frameRate")) s->frameRate = strtod(value, NULL);
    else if (!strcmp(name, "externalStartThreshold")) s->externalStartThreshold = strtod(value, NULL);
    else if (!strcmp(name, "externalStartPosedge")) s->externalStartPosedge = v != 0;
    else if (!strcmp(name, "externalStartDivisionFactor")) s->externalStartDivisionFactor = (int32_t)v;
    else if (!strcmp(name, "gateIsExternal")) s->gateIsExternal = v != 0;
    else if (!strcmp(name, "externalGateThreshold")) s->externalGateThreshold = strtod(value, NULL);
    else if (!strcmp(name, "externalGateInvert")) s->externalGateInvert = v != 0;
    else if (!strcmp(name, "internalGatePattern")) sf->gateLen = read_pattern(value, sf->gate);
    else if (!strcmp(name, "laserSyncPattern")) sf->laserSyncLen = read_pattern(value, sf->laserSync);
    else if (!strcmp(name, "chan1Selection")) s->chan1Selection = (int32_t)v;
    else if (!strcmp(name, "chan2Selection")) s->chan2Selection = (int32_t)v;
    else if (!strcmp(name, "chan3Selection")) s->chan3Selection = (int32_t)v;
    else if (!strcmp(name, "acquireOnExtTrigger")) s->acquireOnExtTrigger = v != 0;
    else if (!strcmp(name, "externalTriggerBurstCount")) s->externalTriggerBurstCount = (int32_t)v;
    else if (!strcmp(name, "AuxInputASamplingMode")) s->AuxInputASamplingMode = (int32_t)v;
    else if (!strcmp(name, "AuxInputBSamplingMode")) s->AuxInputBSamplingMode = (int32_t)v;
    else {
        if (!strcmp(name, "convertedFileType"))
            sf->converted = 1;
        sf->known--;
    }
}

/* Reads the settings lines of a file up to the data marker. Returns the file, positioned at
   the data, or NULL when it cannot be opened. */
static FILE *read_settings_file(const char *path, SettingsFile *sf, const SydadexCameraSettings *current, int *firstLineOk)
{
    FILE *f = fopen(path, "rb");
    char *line = NULL;
    size_t cap = 0;
    char first[9];
    if (!f)
        return NULL;
    memset(sf, 0, sizeof(*sf));
    sf->s = *current;
    sf->gateLen = current->internalGatePatternLenght;
    for (int i = 0; i < sf->gateLen; i++)
        sf->gate[i] = current->internalGatePattern[i];
    sf->laserSyncLen = current->laserSyncPatternLenght;
    for (int i = 0; i < sf->laserSyncLen; i++)
        sf->laserSync[i] = current->laserSyncPattern[i];
    sf->sensorType = -1;

    *firstLineOk = fread(first, 1, 9, f) == 9 && memcmp(first, HEADER_FIRST_LINE, 9) == 0;
    if (!*firstLineOk)
        rewind(f);
    while (read_line(f, &line, &cap)) {
        if (strstr(line, DATA_MARKER))
            break;
        parse_setting(sf, line);
    }
    free(line);
    return f;
}

/* Applies a file's settings as the Config calls would; on any refusal nothing changes. */
static int apply_settings(Device *d, const SettingsFile *sf)
{
    const SydadexCameraSettings *n = &sf->s;
    SydadexCameraSettings old = d->s;
    int rc = cfg_sensor(d, n->activePixels, n->half1Enable, n->half2Enable, NULL);
    if (!rc) rc = cfg_dead_time(d, n->deadTimeNs);
    if (!rc) rc = cfg_start_external(d, n->frameRate, n->externalStartThreshold, n->externalStartPosedge, n->externalStartDivisionFactor);
    if (!rc && !n->startIsExternal) {
        rc = cfg_start_internal(d, n->frameRate, NULL);
        if (rc == INVALID_GATE_LENGHT || rc == INVALID_LASER_SYNC_LENGHT)
            rc = NO_ERR;
    }
    if (!rc) rc = cfg_gate_external(d, n->externalGateThreshold, n->externalGateInvert);
    if (!rc) rc = cfg_gate_internal(d, sf->gate, sf->gateLen);
    if (!rc && n->gateIsExternal) rc = cfg_gate_external(d, n->externalGateThreshold, n->externalGateInvert);
    if (!rc) rc = cfg_laser_sync(d, sf->laserSync, sf->laserSyncLen);
    if (!rc) rc = cfg_outputs(d, n->chan1Selection, n->chan2Selection, n->chan3Selection);
    if (!rc) rc = cfg_aux_inputs(d, n->AuxInputASamplingMode, n->AuxInputBSamplingMode, 0.5);
    if (!rc) rc = cfg_trigger_external(d, n->externalTriggerBurstCount);
    if (!rc) d->s.acquireOnExtTrigger = n->acquireOnExtTrigger;
    if (!rc && (n->countingMode < MODE_TIMING || n->countingMode > MODE_COUNTING || n->integPeriodFrames < 1))
        rc = INVALID_CONFIG;
    if (rc) {
        d->s = old;
        return INVALID_CONFIG;
    }
    d->s.countingMode = n->countingMode;
    d->s.integPeriodFrames = n->integPeriodFrames;
    d->s.acqMaxFrames = n->acqMaxFrames;
    return NO_ERR;
}

/* ------------------------------------------------------------------------------------------ */
/* The simulated photons */

static uint64_t mix(uint64_t x)
{
    x += 0x9E3779B97F4A7C15ull;
    x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9ull;
    x = (x ^ (x >> 27)) * 0x94D049BB133111EBull;
    return x ^ (x >> 31);
}

/* At most one photon per pixel and frame. The chance of one (in 1/65536) varies across the
   sensor in stripes; its TDC code gathers around one peak, over a flat dark-count floor. */
static int simulate_photon(const Device *d, uint64_t frame, int pixel, uint32_t *tdc)
{
    uint64_t h = mix((frame << 12) ^ (uint64_t)pixel ^ 0x5344584Dull);
    int row = pixel / d->cols, col = pixel % d->cols;
    uint32_t chance = 600 + 400 * (uint32_t)((row * 3 + col * 5) % 8);
    if ((h & 0xFFFF) >= chance)
        return 0;
    if (((h >> 16) & 0xF) == 0)
        *tdc = (uint32_t)((h >> 20) & 0xFFF);
    else
        *tdc = 500 + (uint32_t)(((h >> 32) & 0xFF) + ((h >> 40) & 0xFF) + ((h >> 48) & 0xFF) + ((h >> 56) & 0xFF));
    return 1;
}

static void end_acquisition(Device *d)
{
    d->running = 0;
    if (d->rawOut) {
        fclose(d->rawOut);
        d->rawOut = NULL;
    }
    if (d->rawIn) {
        fclose(d->rawIn);
        d->rawIn = NULL;
    }
}

/* Produces one frame: from the generator, or from the raw file when replaying. Returns 0 when
   the file has no more frames. */
static int produce_frame(Device *d)
{
    uint64_t f = d->produced;
    uint32_t n = 0;
    int active = d->active;

    if (d->rawIn) {
        if (fread(&n, sizeof(n), 1, d->rawIn) != 1 || n > (uint32_t)(d->rows * d->cols) ||
            fread(d->frameWords, sizeof(uint32_t), n, d->rawIn) != n)
            return 0;
    } else {
        uint32_t tdc;
        for (int p = 0; p < active; p++)
            if (simulate_photon(d, f, p, &tdc))
                d->frameWords[n++] = ((uint32_t)p << 12) | tdc;
    }
    if (d->rawOut) {
        fwrite(&n, sizeof(n), 1, d->rawOut);
        fwrite(d->frameWords, sizeof(uint32_t), n, d->rawOut);
        d->rawBytes += (int64_t)(n + 1) * 4;
    }

    for (uint32_t i = 0; i < n; i++) {
        int p = (int)(d->frameWords[i] >> 12);
        uint32_t tdc = d->frameWords[i] & 0xFFF;
        if (p >= active)
            continue;
        if (d->acqMode == MODE_COUNTING)
            d->frameAcc[p]++;
        else
            d->frameAcc[p] = tdc;
        d->histAcc[(size_t)p * TDC_FULL_SCALE + tdc]++;
        if (d->timeTagsEnable) {
            uint64_t tag = (f << 22) | ((uint64_t)p << 12) | tdc;
            if (queue_push(&d->timeTags, &tag))
                d->ramFull = 1;
        }
        if (d->liveEnable) {
            d->liveCounts[p]++;
            d->liveHistograms[(size_t)p * TDC_FULL_SCALE + tdc]++;
        }
    }
    if (d->liveEnable)
        d->liveIsNew = 1;

    d->produced++;
    if (++d->integCount == d->integ) {
        if (d->framesEnable && queue_push(&d->frames, d->frameAcc))
            d->ramFull = 1;
        if (d->histogramsEnable && queue_push(&d->histograms, d->histAcc))
            d->ramFull = 1;
        memset(d->frameAcc, 0, (size_t)active * sizeof(uint32_t));
        memset(d->histAcc, 0, (size_t)active * TDC_FULL_SCALE * sizeof(uint32_t));
        d->integCount = 0;
    }
    if (queued_bytes(d) > QUEUE_BYTES_MAX)
        d->ramFull = 1;
    return 1;
}

/* Brings a running acquisition up to the wall clock: the frames that the frame rate gives
   since it started. */
static int advance(Device *d)
{
    struct timespec now;
    double elapsed;
    uint64_t target;
    if (!d->running)
        return NO_ERR;
    clock_gettime(CLOCK_MONOTONIC, &now);
    elapsed = (double)(now.tv_sec - d->start.tv_sec) + (now.tv_nsec - d->start.tv_nsec) / 1e9;
    target = (uint64_t)(elapsed * d->rate);
    if (d->maxFrames && target > d->maxFrames)
        target = d->maxFrames;
    while (d->produced < target && !d->ramFull) {
        if (!produce_frame(d)) {
            end_acquisition(d);
            return NO_ERR;
        }
    }
    if (d->ramFull) {
        end_acquisition(d);
        return RAM_FULL;
    }
    if (d->maxFrames && d->produced >= d->maxFrames)
        end_acquisition(d);
    return NO_ERR;
}

/* ------------------------------------------------------------------------------------------ */
/* Exported functions */

#define LOCKED(body) do { int rc_; pthread_mutex_lock(&sdkLock); rc_ = (body); pthread_mutex_unlock(&sdkLock); return rc_; } while (0)
/* The same, for a call that needs an open camera. */
#define LOCKED_OPEN(body) do { int rc_; pthread_mutex_lock(&sdkLock); rc_ = need_open(d); if (!rc_) rc_ = (body); pthread_mutex_unlock(&sdkLock); return rc_; } while (0)

static int need_open(Device *d)
{
    if (!d)
        return NULL_POINTER;
    return d->open ? NO_ERR : DEVICE_NOT_OPEN;
}

static const Camera *find_camera(const char *serial)
{
    for (int i = 0; serial && i < CAMERA_COUNT; i++)
        if (!strcmp(cameras[i].serial, serial))
            return &cameras[i];
    return NULL;
}

static void release_acquisition(Device *d)
{
    end_acquisition(d);
    queue_init(&d->frames, 0);
    queue_init(&d->histograms, 0);
    queue_init(&d->timeTags, 0);
    free(d->frameAcc);
    free(d->histAcc);
    free(d->frameWords);
    free(d->liveCounts);
    free(d->liveHistograms);
    d->frameAcc = d->histAcc = d->frameWords = d->liveCounts = d->liveHistograms = NULL;
}

int SYDADEX_Constr(Device **handle)
{
    if (!handle)
        return NULL_POINTER;
    *handle = calloc(1, sizeof(Device));
    return *handle ? NO_ERR : RAM_FULL;
}

int SYDADEX_Destr(Device *d)
{
    if (!d)
        return NULL_POINTER;
    pthread_mutex_lock(&sdkLock);
    release_acquisition(d);
    free(d->rawOutPath);
    free(d->rawInPath);
    free(d);
    pthread_mutex_unlock(&sdkLock);
    return NO_ERR;
}

static int get_device_count(Device *d, int *count)
{
    if (!d || !count)
        return NULL_POINTER;
    *count = CAMERA_COUNT;
    return NO_ERR;
}
int SYDADEX_GetDeviceCount(Device *d, int *count) { LOCKED(get_device_count(d, count)); }

static int get_device_serial(Device *d, int index, char *buf)
{
    if (!d || !buf)
        return NULL_POINTER;
    if (index < 0 || index >= CAMERA_COUNT)
        return DEVICE_NOT_FOUND;
    strcpy(buf, cameras[index].serial);
    return NO_ERR;
}
int SYDADEX_GetDeviceSerial(Device *d, int index, char *buf) { LOCKED(get_device_serial(d, index, buf)); }

/* A serial names a camera; none gives the open one, or the camera that recorded the file. */
static int get_device_info(Device *d, const char *serial, SYDADEX_DeviceInfo *info)
{
    const Camera *cam = find_camera(serial);
    if (!d || !info)
        return NULL_POINTER;
    memset(info, 0, sizeof(*info));
    if (cam) {
        info->SensorType = cam->sensorType;
        strcpy(info->Serial, cam->serial);
    } else if ((!serial || !*serial) && d->open) {
        info->SensorType = d->sensorType;
        strcpy(info->Serial, d->serial);
    } else {
        return DEVICE_NOT_FOUND;
    }
    info->FwMajorVersion = 1;
    info->FwMinorVersion = 2;
    info->SdkMajorVersion = 1;
    info->UsbSpeed = 3;
    return NO_ERR;
}
int SYDADEX_GetDeviceInfo(Device *d, const char *serial, SYDADEX_DeviceInfo *info) { LOCKED(get_device_info(d, serial, info)); }

static void set_sensor(Device *d, const char *serial, int sensorType)
{
    memset(d->serial, 0, sizeof(d->serial));
    snprintf(d->serial, sizeof(d->serial), "%s", serial);
    d->sensorType = sensorType;
    d->rows = sensorRows[sensorType];
    d->cols = sensorCols[sensorType];
}

static int open_device(Device *d, const char *serial)
{
    const Camera *cam = find_camera(serial);
    if (!d)
        return NULL_POINTER;
    if (d->open)
        return DEVICE_ALREADY_OPEN;
    if (!cam)
        return DEVICE_NOT_FOUND;
    set_sensor(d, cam->serial, cam->sensorType);
    default_settings(d);
    d->open = OPEN_CAMERA;
    return NO_ERR;
}
int SYDADEX_OpenDeviceBySerial(Device *d, const char *serial) { LOCKED(open_device(d, serial)); }

/* Takes the camera and the settings of a raw file that this SDK recorded. */
static int open_converter(Device *d, const char *path)
{
    SettingsFile *sf;
    FILE *f;
    int firstLineOk, rc = NO_ERR;
    if (!d)
        return NULL_POINTER;
    if (d->open)
        return DEVICE_ALREADY_OPEN;
    if (!path)
        return NO_SUCH_FILE_OR_DIRECTORY;
    sf = malloc(sizeof(*sf));
    if (!sf)
        return RAM_FULL;
    memset(&d->s, 0, sizeof(d->s));
    f = read_settings_file(path, sf, &d->s, &firstLineOk);
    if (!f) {
        free(sf);
        return NO_SUCH_FILE_OR_DIRECTORY;
    }
    if (!firstLineOk || sf->converted || sf->sensorType < 0 || sf->sensorType > 2) {
        rc = INVALID_DATA_FILE;
    } else {
        set_sensor(d, sf->serial, sf->sensorType);
        default_settings(d);
        if (apply_settings(d, sf))
            rc = INVALID_DATA_FILE;
    }
    if (!rc) {
        d->rawDataOffset = ftell(f);
        free(d->rawInPath);
        d->rawInPath = strdup(path);
        d->open = OPEN_CONVERTER;
    }
    fclose(f);
    free(sf);
    return rc;
}
int SYDADEX_OpenDeviceAsDataConverter(Device *d, const char *path) { LOCKED(open_converter(d, path)); }

int SYDADEX_SetSpadDeadTime(Device *d, int32_t deadTimeNs) { LOCKED_OPEN(cfg_dead_time(d, deadTimeNs)); }

static int get_sensor_type(Device *d, int32_t *sensorType)
{
    if (!sensorType)
        return NULL_POINTER;
    *sensorType = d->sensorType;
    return NO_ERR;
}
int SYDADEX_GetSensorType(Device *d, int32_t *sensorType) { LOCKED_OPEN(get_sensor_type(d, sensorType)); }

int SYDADEX_ConfigSensor(Device *d, int32_t activePixels, uint8_t half1, uint8_t half2, double *maxFrequency) { LOCKED_OPEN(cfg_sensor(d, activePixels, half1, half2, maxFrequency)); }

static int config_acquisition(Device *d, int32_t mode, uint8_t framesEnable, uint8_t histogramsEnable, uint8_t timeTagsEnable, uint8_t liveEnable, uint8_t rawEnable, const char *rawPath)
{
    if (mode != MODE_TIMING && mode != MODE_COUNTING)
        return INVALID_ENUM;
    if (rawEnable && !rawPath)
        return NULL_POINTER;
    d->s.countingMode = mode;
    d->framesEnable = framesEnable != 0;
    d->histogramsEnable = histogramsEnable != 0;
    d->timeTagsEnable = timeTagsEnable != 0;
    d->liveEnable = liveEnable != 0;
    d->rawEnable = rawEnable != 0;
    free(d->rawOutPath);
    d->rawOutPath = rawEnable ? strdup(rawPath) : NULL;
    return NO_ERR;
}
int SYDADEX_ConfigAcquisition(Device *d, int32_t mode, uint8_t framesEnable, uint8_t histogramsEnable, uint8_t timeTagsEnable, uint8_t liveEnable, uint8_t rawEnable, const char *rawPath) { LOCKED_OPEN(config_acquisition(d, mode, framesEnable, histogramsEnable, timeTagsEnable, liveEnable, rawEnable, rawPath)); }

static int start_acquisition(Device *d, uint64_t acqMaxFrames, int32_t integPeriodFrames)
{
    int pixels;
    time_t now = time(NULL);
    if (d->running)
        return ACQ_ONGOING;
    if (integPeriodFrames < 1)
        return INVALID_CONFIG;
    if (!(d->s.frameRate > 0))
        return INVALID_START_RATE;
    release_acquisition(d);
    d->s.acqMaxFrames = acqMaxFrames;
    d->s.integPeriodFrames = integPeriodFrames;

    pixels = d->rows * d->cols;
    d->acqMode = d->s.countingMode;
    d->active = d->s.activePixels;
    d->integ = integPeriodFrames;
    d->rate = d->s.frameRate;
    d->maxFrames = acqMaxFrames;
    d->produced = 0;
    d->integCount = 0;
    d->ramFull = 0;
    d->rawBytes = 0;
    d->liveIsNew = 0;
    queue_init(&d->frames, (size_t)d->active * sizeof(uint32_t));
    queue_init(&d->histograms, (size_t)d->active * TDC_FULL_SCALE * sizeof(uint32_t));
    queue_init(&d->timeTags, sizeof(uint64_t));
    d->frameAcc = calloc(d->active, sizeof(uint32_t));
    d->histAcc = calloc((size_t)d->active * TDC_FULL_SCALE, sizeof(uint32_t));
    d->frameWords = calloc(pixels, sizeof(uint32_t));
    d->liveCounts = calloc(pixels, sizeof(uint32_t));
    d->liveHistograms = calloc((size_t)pixels * TDC_FULL_SCALE, sizeof(uint32_t));
    if (!d->frameAcc || !d->histAcc || !d->frameWords || !d->liveCounts || !d->liveHistograms) {
        release_acquisition(d);
        return RAM_FULL;
    }

    if (d->open == OPEN_CONVERTER) {
        d->rawIn = fopen(d->rawInPath, "rb");
        if (!d->rawIn || fseek(d->rawIn, d->rawDataOffset, SEEK_SET)) {
            release_acquisition(d);
            return NO_SUCH_FILE_OR_DIRECTORY;
        }
    }
    if (d->rawEnable) {
        d->rawOut = fopen(d->rawOutPath, "wb");
        if (!d->rawOut) {
            release_acquisition(d);
            return NO_SUCH_FILE_OR_DIRECTORY;
        }
        write_header(d->rawOut, d);
    }
    strftime(d->dateTime, sizeof(d->dateTime), "%Y-%m-%d %H:%M:%S", localtime(&now));
    clock_gettime(CLOCK_MONOTONIC, &d->start);
    d->running = 1;
    return NO_ERR;
}
int SYDADEX_StartAcquisition(Device *d, uint64_t acqMaxFrames, int32_t integPeriodFrames) { LOCKED_OPEN(start_acquisition(d, acqMaxFrames, integPeriodFrames)); }

/* Ends the acquisition with the frames produced so far; force also drops what is not yet
   downloaded. */
static int stop_acquisition(Device *d, uint8_t force)
{
    advance(d);
    end_acquisition(d);
    if (force) {
        d->frames.count = d->histograms.count = d->timeTags.count = 0;
        d->frames.head = d->histograms.head = d->timeTags.head = 0;
    }
    return NO_ERR;
}
int SYDADEX_StopAcquisition(Device *d, uint8_t force) { LOCKED_OPEN(stop_acquisition(d, force)); }

static int get_acquisition_status(Device *d, SYDADEX_AcquisitionStatus *status)
{
    int rc;
    if (!status)
        return NULL_POINTER;
    rc = advance(d);
    memset(status, 0, sizeof(*status));
    status->acquisitionTime = d->rate > 0 ? d->produced / d->rate * 1e6 : 0;
    status->capturedFrameCount = status->decodedFrameCount = (int64_t)d->produced;
    status->downloadedBytes = d->rawBytes;
    status->hostAllocatedBytes = (int64_t)queued_bytes(d);
    status->availableFramesCount = (int64_t)d->frames.count;
    status->availableTimeTagsCount = (int64_t)d->timeTags.count;
    status->availableHistogramCount = (int64_t)d->histograms.count;
    status->ongoing = (uint8_t)d->running;
    status->deviceRamFull = (uint8_t)d->ramFull;
    return rc;
}
int SYDADEX_GetAcquisitionStatus(Device *d, SYDADEX_AcquisitionStatus *status) { LOCKED_OPEN(get_acquisition_status(d, status)); }

enum { FRAMES, HISTOGRAMS, TIME_TAGS };

/* Copies at most capacity whole elements of one output, and only of an enabled one. */
static int get_data(Device *d, int kind, void *buf, uint64_t capacity, uint64_t *copied)
{
    int rc;
    Queue *q;
    int enabled;
    if (!buf || !copied)
        return NULL_POINTER;
    rc = advance(d);
    q = kind == FRAMES ? &d->frames : kind == HISTOGRAMS ? &d->histograms : &d->timeTags;
    enabled = kind == FRAMES ? d->framesEnable : kind == HISTOGRAMS ? d->histogramsEnable : d->timeTagsEnable;
    *copied = enabled ? queue_pop(q, buf, capacity) : 0;
    return rc;
}
int SYDADEX_GetFramesData(Device *d, uint32_t *buf, uint64_t capacity, uint64_t *copied) { LOCKED_OPEN(get_data(d, FRAMES, buf, capacity, copied)); }
int SYDADEX_GetHistogramData(Device *d, uint32_t *buf, uint64_t capacity, uint64_t *copied) { LOCKED_OPEN(get_data(d, HISTOGRAMS, buf, capacity, copied)); }
int SYDADEX_GetTimeTagsData(Device *d, uint64_t *buf, uint64_t capacity, uint64_t *copied) { LOCKED_OPEN(get_data(d, TIME_TAGS, buf, capacity, copied)); }

/* The counts and histograms of every sensor pixel since the last call. */
static int get_live_data(Device *d, uint32_t *counts, uint32_t *histograms, uint8_t *isNew)
{
    int rc;
    size_t pixels;
    if (!counts || !histograms || !isNew)
        return NULL_POINTER;
    rc = advance(d);
    *isNew = (uint8_t)d->liveIsNew;
    if (d->liveIsNew) {
        pixels = (size_t)d->rows * d->cols;
        memcpy(counts, d->liveCounts, pixels * sizeof(uint32_t));
        memcpy(histograms, d->liveHistograms, pixels * TDC_FULL_SCALE * sizeof(uint32_t));
        memset(d->liveCounts, 0, pixels * sizeof(uint32_t));
        memset(d->liveHistograms, 0, pixels * TDC_FULL_SCALE * sizeof(uint32_t));
        d->liveIsNew = 0;
    }
    return rc;
}
int SYDADEX_GetLiveData(Device *d, uint32_t *counts, uint32_t *histograms, uint8_t *isNew) { LOCKED_OPEN(get_live_data(d, counts, histograms, isNew)); }

static int get_acquisition_info(Device *d, SYDADEX_AcquisitionInfo *info)
{
    int rc;
    if (!info)
        return NULL_POINTER;
    rc = advance(d);
    memset(info, 0, sizeof(*info));
    strcpy(info->DateTime, d->dateTime);
    info->acquiredFramesCount = d->produced;
    return rc;
}
int SYDADEX_GetAcquisitionInfo(Device *d, SYDADEX_AcquisitionInfo *info) { LOCKED_OPEN(get_acquisition_info(d, info)); }

int SYDADEX_ConfigFrameStartExternal(Device *d, double frameRate, double threshold, uint8_t posedge, int32_t divFactor) { LOCKED_OPEN(cfg_start_external(d, frameRate, threshold, posedge, divFactor)); }

int SYDADEX_ConfigFrameStartInternal(Device *d, double frameRate, double *actualBin) { LOCKED_OPEN(cfg_start_internal(d, frameRate, actualBin)); }

int SYDADEX_ConfigGateExternal(Device *d, double threshold, uint8_t invert) { LOCKED_OPEN(cfg_gate_external(d, threshold, invert)); }

int SYDADEX_ConfigGateInternal(Device *d, const int32_t *pattern, int32_t len) { LOCKED_OPEN(cfg_gate_internal(d, pattern, len)); }

int SYDADEX_ConfigLaserSync(Device *d, const int32_t *pattern, int32_t len) { LOCKED_OPEN(cfg_laser_sync(d, pattern, len)); }

int SYDADEX_ConfigOutputs(Device *d, int32_t chan1, int32_t chan2, int32_t chan3) { LOCKED_OPEN(cfg_outputs(d, chan1, chan2, chan3)); }

int SYDADEX_ConfigAuxiliaryInputs(Device *d, int32_t modeA, int32_t modeB, double thresholdA) { LOCKED_OPEN(cfg_aux_inputs(d, modeA, modeB, thresholdA)); }

int SYDADEX_ConfigTriggerExternal(Device *d, int32_t frameBurstCount) { LOCKED_OPEN(cfg_trigger_external(d, frameBurstCount)); }

static int config_trigger_internal(Device *d)
{
    d->s.acquireOnExtTrigger = 0;
    return NO_ERR;
}
int SYDADEX_ConfigTriggerInternal(Device *d) { LOCKED_OPEN(config_trigger_internal(d)); }

static int load_settings(Device *d, const char *path)
{
    SettingsFile *sf;
    FILE *f;
    int firstLineOk, rc;
    if (!path)
        return NO_SUCH_FILE_OR_DIRECTORY;
    sf = malloc(sizeof(*sf));
    if (!sf)
        return RAM_FULL;
    f = read_settings_file(path, sf, &d->s, &firstLineOk);
    if (!f)
        rc = NO_SUCH_FILE_OR_DIRECTORY;
    else
        rc = sf->known ? apply_settings(d, sf) : INVALID_CONFIG;
    if (f)
        fclose(f);
    free(sf);
    return rc;
}
int SYDADEX_LoadSettingsFromFile(Device *d, const char *path) { LOCKED_OPEN(load_settings(d, path)); }

/* header: 0 for a settings file, 1 for a data file's header. */
static int save_settings(Device *d, const char *path, int header)
{
    FILE *f = path ? fopen(path, "wb") : NULL;
    if (!f)
        return NO_SUCH_FILE_OR_DIRECTORY;
    if (header)
        write_header(f, d);
    else
        write_settings(f, d);
    fclose(f);
    return NO_ERR;
}
int SYDADEX_SaveSettingsToFile(Device *d, const char *path) { LOCKED_OPEN(save_settings(d, path, 0)); }
int SYDADEX_UTIL_SaveFileHeader(Device *d, const char *path) { LOCKED_OPEN(save_settings(d, path, 1)); }

static int get_camera_settings(Device *d, SydadexCameraSettings *settings)
{
    if (!settings)
        return NULL_POINTER;
    *settings = d->s;
    return NO_ERR;
}
int SYDADEX_GetCameraSettings(Device *d, SydadexCameraSettings *settings) { LOCKED_OPEN(get_camera_settings(d, settings)); }

static int get_status(Device *d, SydadexDiagnosticsData *data)
{
    if (!data)
        return NULL_POINTER;
    if (d->open == OPEN_CONVERTER)
        return DEVICE_OPEN_AS_CONVERTER;
    memset(data, 0, sizeof(*data));
    data->T_ltc2991 = 31.5;
    data->Vcc = 3.3;
    data->Vspad = 24.0;
    data->Vpwr5 = 5.0;
    data->Vpwr12 = 12.0;
    data->Vpwr33 = 3.3;
    data->Ispad = 0.0012;
    data->Ipwr5 = 0.45;
    data->Ipwr12 = 0.12;
    data->Ipwr33 = 0.8;
    data->T_ad5593R = 33.0;
    data->T_spad_ext_ntc = 28.0;
    data->T_spad_int_ntc = 29.5;
    return NO_ERR;
}
int SYDADEX_UTIL_GetStatus(Device *d, SydadexDiagnosticsData *data) { LOCKED_OPEN(get_status(d, data)); }
