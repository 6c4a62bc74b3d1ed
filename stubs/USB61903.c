/*
 * Stand-in for the USB-61903 board and its native driver, which these machines lack. It is not the
 * maker's driver: it exports the functions that USB61903Import declares, keeps one board (board
 * number 0, card id 0) in memory and runs it on the wall clock. Counters 0 to 3 run on a 40 MHz
 * timebase; counter 1's output drives counter 0's source and gate pins, counter 3's drives counter
 * 2's. Analog output has two channels of +-10 V with signed 16-bit codes. Trigger and wrap settings
 * are kept, not acted on. USB61903Sim_* exist only here, for tests to look at the board.
 */
#include <math.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define CLOCK_RATE 40e6
#define ERR_CARD (-101)
#define ERR_PARAM (-102)
#define ERR_HALF_BUSY (-103)

typedef struct {
    unsigned short mode, src, pol; /* src: 1 external clock, 2 external gate, 4 external direction */
    unsigned int reg1, reg2, count, held;
    int gate, up, enabled;
    double changed; /* wall time of the last Setup_N or Control */
} Counter;

static Counter ctr[4];

static struct {
    double volts[2];
    short *buf;
    unsigned short nch, chans[2];
    unsigned int len, iterations;
    double rate, t0;
    int dbf, playing;
    unsigned long long fill[2], frozen; /* positions at which each half was refilled; when stopped */
    unsigned short trig_mode, config;
    unsigned int retrigger_count, trig_delay, wrap_timer;
} ao;

static pthread_mutex_t board = PTHREAD_MUTEX_INITIALIZER;

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec * 1e-9;
}

static int partner(int c) { return c == 0 ? 1 : c == 2 ? 3 : -1; }

static int pulse_mode(int c)
{
    unsigned short m = ctr[c].mode;
    return m == 7 || m == 8 || m == 10 || m == 11;
}

/* Since when counter c is enabled with its gate open, or -1. An external gate is open while the
 * wired partner's pulse train runs. */
static double gated_since(int c)
{
    Counter *k = &ctr[c];
    int p = partner(c);
    double s;
    if (!k->enabled || (!(k->src & 2) && !k->gate))
        return -1;
    if (!(k->src & 2))
        return k->changed;
    s = p < 0 || !pulse_mode(p) ? -1 : gated_since(p);
    return s < 0 ? -1 : fmax(s, k->changed);
}

/* Rising edges of counter c's pulse train (reg1 low ticks, then reg2 high ticks) up to time t. */
static double pulses(int c, double t)
{
    double s = pulse_mode(c) ? gated_since(c) : -1, period = (double)ctr[c].reg1 + ctr[c].reg2, e;
    if (s < 0 || period == 0 || t < s)
        return 0;
    e = (t - s) * CLOCK_RATE;
    return e < ctr[c].reg1 ? 0 : floor((e - ctr[c].reg1) / period) + 1;
}

/* Mode 1: counts from reg1 the edges of the counter's clock while it is enabled and gated. */
static unsigned int count_value(int c, double t)
{
    Counter *k = &ctr[c];
    double s = gated_since(c), n;
    int up, p = partner(c);
    if (k->mode != 1 || s < 0)
        return k->held;
    if (k->src & 1)
        n = p < 0 ? 0 : pulses(p, t) - pulses(p, s);
    else
        n = floor((t - s) * CLOCK_RATE);
    up = (k->src & 4) ? (k->pol & 4) != 0 : k->up; /* nothing drives the direction pin: low */
    return up ? k->held + (unsigned int)(unsigned long long)n : k->held - (unsigned int)(unsigned long long)n;
}

short UD_Register_Card(unsigned short card_type, unsigned short board_num)
{
    (void)card_type;
    return board_num == 0 ? 0 : ERR_CARD;
}

short UD_DIO_1902_Config(unsigned short card, unsigned short part1, unsigned short part2)
{
    (void)part1;
    (void)part2;
    return card == 0 ? 0 : ERR_CARD;
}

short UD_GPTC_Setup_N(unsigned short card, unsigned short c, unsigned short mode, unsigned short src,
                      unsigned short pol, unsigned int reg1, unsigned int reg2, unsigned int count)
{
    if (card != 0)
        return ERR_CARD;
    if (c > 3)
        return ERR_PARAM;
    pthread_mutex_lock(&board);
    ctr[c].mode = mode;
    ctr[c].src = src;
    ctr[c].pol = pol;
    ctr[c].reg1 = reg1;
    ctr[c].reg2 = reg2;
    ctr[c].count = count;
    ctr[c].held = reg1;
    ctr[c].changed = now();
    pthread_mutex_unlock(&board);
    return 0;
}

short UD_GPTC_Control(unsigned short card, unsigned short c, unsigned short param, unsigned short value)
{
    double t = now();
    if (card != 0)
        return ERR_CARD;
    if (c > 3 || param > 2)
        return ERR_PARAM;
    pthread_mutex_lock(&board);
    ctr[c].held = count_value(c, t);
    if (param == 0)
        ctr[c].gate = value;
    else if (param == 1)
        ctr[c].up = value;
    else
        ctr[c].enabled = value;
    ctr[c].changed = t;
    pthread_mutex_unlock(&board);
    return 0;
}

/* Mode 2 reads the wired partner's period in edges of the counter's clock, once one has passed. */
short UD_GPTC_Read(unsigned short card, unsigned short c, unsigned int *value)
{
    double t = now(), s, period;
    int p = partner(c);
    if (card != 0)
        return ERR_CARD;
    if (c > 3)
        return ERR_PARAM;
    pthread_mutex_lock(&board);
    if (ctr[c].mode == 2) {
        s = gated_since(c);
        period = p < 0 ? 0 : (double)ctr[p].reg1 + ctr[p].reg2;
        *value = s < 0 || period == 0 || (t - s) * CLOCK_RATE < period ? 0
               : (ctr[c].src & 1) ? 1 : (unsigned int)period;
    } else {
        *value = count_value(c, t);
    }
    pthread_mutex_unlock(&board);
    return 0;
}

short USB61903Sim_GPTCSetup(unsigned short card, unsigned short c, unsigned short *mode,
                            unsigned int *reg1, unsigned int *reg2, unsigned int *count)
{
    if (card != 0)
        return ERR_CARD;
    if (c > 3)
        return ERR_PARAM;
    pthread_mutex_lock(&board);
    *mode = ctr[c].mode;
    *reg1 = ctr[c].reg1;
    *reg2 = ctr[c].reg2;
    *count = ctr[c].count;
    pthread_mutex_unlock(&board);
    return 0;
}

static double code_volts(short code) { return (code + 32768.0) / 65535.0 * 20.0 - 10.0; }

/* Samples per channel played so far. Finite output that has played all its iterations stops,
 * holding its last sample. */
static unsigned long long played(double t)
{
    unsigned long long p, total = (unsigned long long)ao.len * ao.iterations;
    int i;
    if (!ao.playing)
        return ao.frozen;
    p = (unsigned long long)((t - ao.t0) * ao.rate);
    if (!ao.dbf && ao.iterations && p >= total) {
        for (i = 0; i < ao.nch; i++)
            ao.volts[ao.chans[i]] = code_volts(ao.buf[(ao.len - 1) * ao.nch + i]);
        ao.playing = 0;
        ao.frozen = p = total;
    }
    return p;
}

static double channel_volts(unsigned short ch, unsigned long long p)
{
    int i;
    if (ao.playing)
        for (i = 0; i < ao.nch; i++)
            if (ao.chans[i] == ch)
                return code_volts(ao.buf[(p % ao.len) * ao.nch + i]);
    return ao.volts[ch];
}

/* A half has played since it was refilled once a whole pass over it began at or after the refill
 * and ended by position p. */
static int half_played(int h, unsigned long long p)
{
    unsigned long long half = ao.len / 2, first = h * half, k = 0;
    if (ao.fill[h] > first)
        k = (ao.fill[h] - first + ao.len - 1) / ao.len;
    return k * ao.len + first + half <= p;
}

short UD_AO_1902_Config(unsigned short card, unsigned short trig_mode, unsigned short config,
                        unsigned int retrigger_count, unsigned int trig_delay, unsigned int wrap_timer)
{
    if (card != 0)
        return ERR_CARD;
    pthread_mutex_lock(&board);
    ao.trig_mode = trig_mode;
    ao.config = config;
    ao.retrigger_count = retrigger_count;
    ao.trig_delay = trig_delay;
    ao.wrap_timer = wrap_timer;
    pthread_mutex_unlock(&board);
    return 0;
}

short UD_AO_AsyncDblBufferMode(unsigned short card, int enable, int retrigger)
{
    (void)retrigger;
    if (card != 0)
        return ERR_CARD;
    pthread_mutex_lock(&board);
    ao.dbf = enable != 0;
    pthread_mutex_unlock(&board);
    return 0;
}

short UD_AO_ContWriteMultiChannels(unsigned short card, unsigned short nch, unsigned short *chans,
                                   short *buffer, unsigned int count, unsigned int iterations,
                                   unsigned int scan_interval, unsigned short definite, unsigned short sync_mode)
{
    int i;
    short *copy;
    (void)definite;
    (void)sync_mode;
    if (card != 0)
        return ERR_CARD;
    if (nch < 1 || nch > 2 || count == 0 || scan_interval == 0)
        return ERR_PARAM;
    for (i = 0; i < nch; i++)
        if (chans[i] > 1)
            return ERR_PARAM;
    copy = malloc((size_t)count * nch * sizeof(short));
    if (!copy)
        return ERR_PARAM;
    memcpy(copy, buffer, (size_t)count * nch * sizeof(short));
    pthread_mutex_lock(&board);
    free(ao.buf);
    ao.buf = copy;
    ao.nch = nch;
    memcpy(ao.chans, chans, nch * sizeof(unsigned short));
    ao.len = count;
    ao.iterations = iterations;
    ao.rate = CLOCK_RATE / scan_interval;
    ao.fill[0] = ao.fill[1] = ao.frozen = 0;
    ao.playing = 1;
    ao.t0 = now();
    pthread_mutex_unlock(&board);
    return 0;
}

short UD_AO_AsyncCheck(unsigned short card, unsigned char *stopped, unsigned int *access_count)
{
    if (card != 0)
        return ERR_CARD;
    pthread_mutex_lock(&board);
    *access_count = (unsigned int)played(now());
    *stopped = !ao.playing;
    pthread_mutex_unlock(&board);
    return 0;
}

short UD_AO_AsyncClear(unsigned short card, unsigned int *access_count, unsigned short stop_mode)
{
    unsigned long long p;
    int i;
    (void)stop_mode;
    if (card != 0)
        return ERR_CARD;
    pthread_mutex_lock(&board);
    p = played(now());
    if (ao.playing) {
        for (i = 0; i < ao.nch; i++)
            ao.volts[ao.chans[i]] = channel_volts(ao.chans[i], p);
        ao.playing = 0;
        ao.frozen = p;
    }
    *access_count = (unsigned int)p;
    pthread_mutex_unlock(&board);
    return 0;
}

short UD_AO_AsyncDblBufferHalfReady(unsigned short card, unsigned char *half_ready)
{
    unsigned long long p;
    if (card != 0)
        return ERR_CARD;
    pthread_mutex_lock(&board);
    p = played(now());
    *half_ready = ao.playing && ao.dbf && (half_played(0, p) || half_played(1, p));
    pthread_mutex_unlock(&board);
    return 0;
}

/* Copies new samples into a half that has played since its last refill; refuses any other. */
short UD_AO_AsyncDblBufferTransfer(unsigned short card, unsigned short half, unsigned short *buffer)
{
    unsigned long long p;
    size_t n;
    short result = 0;
    if (card != 0)
        return ERR_CARD;
    pthread_mutex_lock(&board);
    p = played(now());
    n = (size_t)(ao.len / 2) * ao.nch;
    if (!ao.playing || !ao.dbf || half > 1)
        result = ERR_PARAM;
    else if (!half_played(half, p))
        result = ERR_HALF_BUSY;
    else {
        memcpy(ao.buf + half * n, buffer, n * sizeof(short));
        ao.fill[half] = p;
    }
    pthread_mutex_unlock(&board);
    return result;
}

short UD_AO_VWriteChannel(unsigned short card, unsigned short ch, double volts)
{
    if (card != 0)
        return ERR_CARD;
    if (ch > 1 || volts < -10 || volts > 10)
        return ERR_PARAM;
    pthread_mutex_lock(&board);
    ao.volts[ch] = volts;
    pthread_mutex_unlock(&board);
    return 0;
}

double USB61903Sim_AOVoltage(unsigned short card, unsigned short ch, unsigned int *position)
{
    unsigned long long p;
    double v;
    if (card != 0 || ch > 1)
        return NAN;
    pthread_mutex_lock(&board);
    p = played(now());
    v = channel_volts(ch, p);
    *position = (unsigned int)p;
    pthread_mutex_unlock(&board);
    return v;
}
