/*
 * Stand-in for the RTL-SDR stick and its driver library (librtlsdr), for running the receiver and
 * its tests without hardware. Only the functions the program calls. It synthesizes 8-bit I/Q,
 * paced to real time, for the centre frequency, sample rate, gain and ppm correction it was given.
 *
 * Environment (read at each call):
 *   RTLSDR_STUB_DEVICES   product names of the connected sticks, separated by ';' (unset: none).
 *                         A name with "V4" tunes below 24 MHz itself; others need direct sampling.
 *   RTLSDR_STUB_STATIONS  stations "freqHz:AM|FM:toneHz[:level]" separated by ';' (level: carrier
 *                         amplitude at 30 dB gain, default 0.1). AM is 80 % modulated, FM 75 kHz.
 *   RTLSDR_STUB_PPM       the stick's crystal error in ppm (default 0).
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct {
    char product[128];
    uint32_t rate, freq;
    int ppm, manual, gain, direct;
    uint64_t sample;
    double t0;
} dev_t_;

static double now(void) { struct timespec ts; clock_gettime(CLOCK_MONOTONIC, &ts); return ts.tv_sec + ts.tv_nsec * 1e-9; }

/* The i-th product name of RTLSDR_STUB_DEVICES into out; returns the number of sticks. */
static int device(int i, char *out, size_t n)
{
    const char *s = getenv("RTLSDR_STUB_DEVICES");
    int k = 0;
    if (!s || !*s) return 0;
    while (*s) {
        const char *e = strchr(s, ';'); size_t len = e ? (size_t)(e - s) : strlen(s);
        if (k == i && out) { if (len >= n) len = n - 1; memcpy(out, s, len); out[len] = 0; }
        k++;
        if (!e) break;
        s = e + 1;
    }
    return k;
}

uint32_t rtlsdr_get_device_count(void) { return (uint32_t)device(-1, NULL, 0); }

const char *rtlsdr_get_device_name(uint32_t index)
{
    static char name[128];
    if ((int)index >= device(-1, NULL, 0)) return "";
    device((int)index, name, sizeof name);
    return name;
}

int rtlsdr_get_device_usb_strings(uint32_t index, char *manufact, char *product, char *serial)
{
    if ((int)index >= device(-1, NULL, 0)) return -1;
    strcpy(manufact, "RTLSDR stand-in");
    device((int)index, product, 256);
    sprintf(serial, "%08u", index + 1);
    return 0;
}

int rtlsdr_open(void **dev, uint32_t index)
{
    dev_t_ *d;
    if ((int)index >= device(-1, NULL, 0)) return -1;
    d = calloc(1, sizeof *d);
    device((int)index, d->product, sizeof d->product);
    d->rate = 2048000;
    *dev = d;
    return 0;
}

int rtlsdr_close(void *dev) { free(dev); return 0; }
int rtlsdr_set_sample_rate(void *dev, uint32_t rate) { ((dev_t_ *)dev)->rate = rate; return 0; }
int rtlsdr_set_freq_correction(void *dev, int ppm) { ((dev_t_ *)dev)->ppm = ppm; return 0; }
int rtlsdr_set_tuner_gain_mode(void *dev, int manual) { ((dev_t_ *)dev)->manual = manual; return 0; }
int rtlsdr_set_tuner_gain(void *dev, int gain) { ((dev_t_ *)dev)->gain = gain; return 0; }
int rtlsdr_set_agc_mode(void *dev, int on) { (void)dev; (void)on; return 0; }
int rtlsdr_set_direct_sampling(void *dev, int on) { ((dev_t_ *)dev)->direct = on; return 0; }
int rtlsdr_reset_buffer(void *dev) { ((dev_t_ *)dev)->t0 = 0; return 0; }

/* The R820T tuner reaches 24 MHz and up; below that only direct sampling or a V4 gets there. */
static int tunable(const dev_t_ *d, uint32_t f) { return f >= 24000000 || d->direct || strstr(d->product, "V4"); }

int rtlsdr_set_center_freq(void *dev, uint32_t freq)
{
    dev_t_ *d = dev;
    d->freq = freq;
    return tunable(d, freq) ? 0 : -1;
}

static double noise(void) { return ((double)rand() / RAND_MAX + (double)rand() / RAND_MAX - 1.0); }

int rtlsdr_read_sync(void *dev, void *buf, int len, int *n_read)
{
    dev_t_ *d = dev;
    uint8_t *out = buf;
    int n = len / 2, k;
    double g = pow(10, ((d->manual ? d->gain / 10.0 : 30.0) - 30.0) / 20.0);
    const char *ppm = getenv("RTLSDR_STUB_PPM");
    double lo = d->freq * (1 + ((ppm ? atof(ppm) : 0) - d->ppm) * 1e-6);
    char st[1024]; const char *s = getenv("RTLSDR_STUB_STATIONS");
    double sf[16], tone[16], lvl[16]; int fm[16], ns = 0;
    strncpy(st, s ? s : "", sizeof st - 1); st[sizeof st - 1] = 0;
    for (char *p = strtok(st, ";"); p && ns < 16; p = strtok(NULL, ";")) {
        char mode[8] = ""; lvl[ns] = 0.1;
        if (sscanf(p, "%lf:%7[^:]:%lf:%lf", &sf[ns], mode, &tone[ns], &lvl[ns]) >= 3) { fm[ns] = mode[0] == 'F'; ns++; }
    }
    for (k = 0; k < n; k++) {
        double t = (double)(d->sample + k) / d->rate, re = 0.004 * noise() * g, im = 0.004 * noise() * g;
        if (tunable(d, d->freq))
            for (int j = 0; j < ns; j++) {
                double off = sf[j] - lo, a = lvl[j] * g, ph;
                if (fabs(off) > d->rate / 2.0) continue;
                ph = 2 * M_PI * off * t;
                if (fm[j]) ph += 75000.0 / tone[j] * sin(2 * M_PI * tone[j] * t);
                else a *= 1 + 0.8 * sin(2 * M_PI * tone[j] * t);
                re += a * cos(ph); im += a * sin(ph);
            }
        re = 127.5 + 127.5 * re; im = 127.5 + 127.5 * im;
        out[2 * k] = (uint8_t)(re < 0 ? 0 : re > 255 ? 255 : re);
        out[2 * k + 1] = (uint8_t)(im < 0 ? 0 : im > 255 ? 255 : im);
    }
    d->sample += n;
    /* Paced like the stick: a block is handed over when its samples would have arrived. */
    if (d->t0 == 0) d->t0 = now() - (double)d->sample / d->rate;
    { double wait = d->t0 + (double)d->sample / d->rate - now();
      if (wait > 0) { struct timespec ts = { (time_t)wait, (long)((wait - (time_t)wait) * 1e9) }; nanosleep(&ts, NULL); } }
    *n_read = len;
    return 0;
}
