/*
 * Stand-in for the Vosk speech engine (libvosk), which has no build for this machine and no model in any registry.
 * It exports the vosk_* functions that the teleprompter engine's Vosk.cs imports and hands the recognition to
 * Debian's pocketsphinx with its US English model. The model folder's conf/model.conf names pocketsphinx's
 * acoustic model, language model and dictionary; a recognizer with a grammar listens for its words through a
 * JSGF grammar. Results, partial results and final results are JSON as Vosk writes them, with word times.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pocketsphinx.h>

typedef struct {
    char hmm[1024], lm[1024], dict[1024];
} VoskModel;

typedef struct {
    ps_decoder_t *ps;
    cmd_ln_t *config;
    int words;
    int in_utt;           /* speech has started in the current utterance */
    long samples;         /* samples taken since the recognizer started */
    long utt_start;       /* where the current utterance started, in samples */
    float rate;
    char *json;           /* the last answer, owned here until the next call */
} VoskRecognizer;

static int quiet = 1;

void vosk_recognizer_free(VoskRecognizer *r);

void vosk_set_log_level(int level) { quiet = level < 0; }

VoskModel *vosk_model_new(const char *path)
{
    char conf[2048], key[64], value[1024];
    snprintf(conf, sizeof conf, "%s/conf/model.conf", path);
    FILE *f = fopen(conf, "r");
    if (!f) return NULL;
    VoskModel *m = calloc(1, sizeof *m);
    while (fscanf(f, "%63s %1023s", key, value) == 2) {
        if (!strcmp(key, "--hmm")) strcpy(m->hmm, value);
        else if (!strcmp(key, "--lm")) strcpy(m->lm, value);
        else if (!strcmp(key, "--dict")) strcpy(m->dict, value);
    }
    fclose(f);
    if (!m->hmm[0] || !m->lm[0] || !m->dict[0]) { free(m); return NULL; }
    return m;
}

void vosk_model_free(VoskModel *m) { free(m); }

static VoskRecognizer *make(VoskModel *m, float rate)
{
    if (!m) return NULL;
    char samprate[32];
    snprintf(samprate, sizeof samprate, "%g", rate);
    VoskRecognizer *r = calloc(1, sizeof *r);
    r->config = cmd_ln_init(NULL, ps_args(), TRUE, "-hmm", m->hmm, "-lm", m->lm, "-dict", m->dict,
                            "-samprate", samprate, "-logfn", quiet ? "/dev/null" : "/dev/stderr", NULL);
    r->ps = r->config ? ps_init(r->config) : NULL;
    if (!r->ps) { if (r->config) cmd_ln_free_r(r->config); free(r); return NULL; }
    r->rate = rate;
    ps_start_utt(r->ps);
    return r;
}

VoskRecognizer *vosk_recognizer_new(VoskModel *m, float rate) { return make(m, rate); }

/* The next string of a JSON array of strings, decoded to UTF-8 (\uXXXX included); NULL at the end. */
static const char *next_string(const char *p, char *out, size_t size)
{
    while (*p && *p != '"') p++;
    if (!*p) return NULL;
    size_t n = 0;
    for (p++; *p && *p != '"'; p++) {
        unsigned c = (unsigned char)*p;
        if (c == '\\' && p[1]) {
            p++;
            if (*p == 'u' && p[1] && p[2] && p[3] && p[4]) {
                char hex[5] = { p[1], p[2], p[3], p[4], 0 };
                c = (unsigned)strtoul(hex, NULL, 16);
                p += 4;
            } else c = (unsigned char)*p;
        }
        if (n + 4 >= size) continue;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
    return *p ? p + 1 : p;
}

VoskRecognizer *vosk_recognizer_new_grm(VoskModel *m, float rate, const char *grammar)
{
    VoskRecognizer *r = make(m, rate);
    if (!r) return NULL;
    size_t size = strlen(grammar) * 2 + 256, used = 0;
    char *jsgf = malloc(size), phrase[512];
    used += snprintf(jsgf, size, "#JSGF V1.0;\ngrammar script;\npublic <script> = <word>+;\n<word> = ");
    for (const char *p = grammar; (p = next_string(p, phrase, sizeof phrase)); ) {
        for (char *word = strtok(phrase, " "); word; word = strtok(NULL, " ")) {
            char *known = ps_lookup_word(r->ps, word);
            if (!known) continue;   /* [unk] and words the dictionary lacks: nothing to listen for */
            ckd_free(known);
            used += snprintf(jsgf + used, size - used, "%s%s", jsgf[used - 2] == '=' ? "" : " | ", word);
        }
    }
    snprintf(jsgf + used, size - used, ";\n");
    ps_end_utt(r->ps);
    int ok = jsgf[used - 2] != '=' && ps_set_jsgf_string(r->ps, "script", jsgf) == 0 && ps_set_search(r->ps, "script") == 0;
    free(jsgf);
    if (!ok) { vosk_recognizer_free(r); return NULL; }
    ps_start_utt(r->ps);
    return r;
}

void vosk_recognizer_set_words(VoskRecognizer *r, int words) { r->words = words; }

static const char *answer(VoskRecognizer *r, char *json)
{
    free(r->json);
    r->json = json;
    return json;
}

/* The utterance so far as Vosk's result JSON, with each word's time and confidence when words are asked for. */
static const char *result(VoskRecognizer *r)
{
    size_t size = 4096, used = 0;
    char *json = malloc(size), text[8192] = "";
    used += snprintf(json, size, "{\n  \"result\" : [");
    int first = 1;
    logmath_t *lmath = ps_get_logmath(r->ps);
    for (ps_seg_t *seg = ps_seg_iter(r->ps); seg; seg = ps_seg_next(seg)) {
        char word[256];
        snprintf(word, sizeof word, "%s", ps_seg_word(seg));
        if (word[0] == '<' || word[0] == '[' || word[0] == '(' || !word[0]) continue;
        char *alt = strchr(word, '(');
        if (alt) *alt = 0;
        int sf, ef, ascr, lscr, lback;
        ps_seg_frames(seg, &sf, &ef);
        double conf = logmath_exp(lmath, ps_seg_prob(seg, &ascr, &lscr, &lback));
        if (conf > 1 || conf <= 0) conf = 1;
        double offset = r->utt_start / r->rate;
        if (used + 512 > size) json = realloc(json, size *= 2);
        if (r->words)
            used += snprintf(json + used, size - used, "%s{\n      \"conf\" : %f,\n      \"end\" : %f,\n      \"start\" : %f,\n      \"word\" : \"%s\"\n    }",
                             first ? "" : ", ", conf, offset + (ef + 1) / 100.0, offset + sf / 100.0, word);
        if (strlen(text) + strlen(word) + 2 < sizeof text) {
            if (text[0]) strcat(text, " ");
            strcat(text, word);
        }
        first = 0;
    }
    if (used + strlen(text) + 64 > size) json = realloc(json, size = used + strlen(text) + 64);
    snprintf(json + used, size - used, "],\n  \"text\" : \"%s\"\n}", text);
    return answer(r, json);
}

static void restart(VoskRecognizer *r)
{
    ps_start_utt(r->ps);
    r->in_utt = 0;
    r->utt_start = r->samples;
}

int vosk_recognizer_accept_waveform(VoskRecognizer *r, const char *data, int length)
{
    ps_process_raw(r->ps, (const int16 *)data, (size_t)length / 2, FALSE, FALSE);
    r->samples += length / 2;
    int speech = ps_get_in_speech(r->ps);
    if (speech) r->in_utt = 1;
    if (!speech && r->in_utt) {
        /* a pause after speech ends the utterance: its result waits for vosk_recognizer_result */
        ps_end_utt(r->ps);
        result(r);
        restart(r);
        return 1;
    }
    return 0;
}

const char *vosk_recognizer_result(VoskRecognizer *r)
{
    if (r->json && strstr(r->json, "\"result\"")) return r->json;
    return answer(r, strdup("{\n  \"text\" : \"\"\n}"));
}

const char *vosk_recognizer_partial_result(VoskRecognizer *r)
{
    int32 score;
    const char *hyp = r->in_utt ? ps_get_hyp(r->ps, &score) : NULL;
    char *json = malloc(strlen(hyp ? hyp : "") + 32);
    sprintf(json, "{\n  \"partial\" : \"%s\"\n}", hyp ? hyp : "");
    return answer(r, json);
}

const char *vosk_recognizer_final_result(VoskRecognizer *r)
{
    ps_end_utt(r->ps);
    const char *json = result(r);
    restart(r);
    return json;
}

void vosk_recognizer_reset(VoskRecognizer *r)
{
    ps_end_utt(r->ps);
    restart(r);
}

void vosk_recognizer_free(VoskRecognizer *r)
{
    if (!r) return;
    ps_free(r->ps);
    cmd_ln_free_r(r->config);
    free(r->json);
    free(r);
}
