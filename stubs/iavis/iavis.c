/*
 * Stand-in for the native image classifier of part 004: IAViSEngine.dll and IAImageReader.dll
 * (Windows libraries, not in the repository). Built twice by the Makefile:
 *   -DIAVIS_READER -> libIAImageReader.so: CheckIfImageIsValid, DecodeImageIntoBGRBuffer
 *                     (real PNG/JPEG/BMP/GIF decoding by Debian's libstb-dev, stb_image.h)
 *   -DIAVIS_ENGINE -> libIAViSEngine.so: InitializeIAViSEngine, DeInitializeIAViSEngine, GetIAViSEngineVersion,
 *                     GetIAViSResourcesDetails, GetIAViSCategories, SetIAViSResourceDirectory, ScanImage
 * Exactly the functions SolbeNia's CSharpInterOp imports, with its C shapes (bool is a 4-byte int, long is 64 bits).
 * No models: version, resources and categories come from the table below, and each category's score (0..1) is
 * a statistic of the decoded BGR pixels. Strings and arrays handed to .NET are malloc'd: under Mono the marshaller
 * and Marshal.FreeCoTaskMem release them with free().
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

#ifdef IAVIS_READER
#define STB_IMAGE_IMPLEMENTATION
#include <stb_image.h>

EXPORT int CheckIfImageIsValid(const unsigned char *pucFile, uint32_t fileSize, int *pnWidth, int *pnHeight, uint32_t *pulMemoryToAllocate)
{
    int w, h, comp;
    if (!pucFile || !stbi_info_from_memory(pucFile, (int)fileSize, &w, &h, &comp)) return 0;
    *pnWidth = w; *pnHeight = h; *pulMemoryToAllocate = (uint32_t)w * h * 3;
    return 1;
}

EXPORT int DecodeImageIntoBGRBuffer(const unsigned char *pucFile, uint32_t fileSize, unsigned char *pucBGR, int64_t ulMemoryToAllocate)
{
    int w, h, comp;
    unsigned char *rgb = pucFile && pucBGR ? stbi_load_from_memory(pucFile, (int)fileSize, &w, &h, &comp, 3) : NULL;
    if (!rgb) return 0;
    int64_t n = (int64_t)w * h;
    if (n * 3 > ulMemoryToAllocate) { stbi_image_free(rgb); return 0; }
    for (int64_t i = 0; i < n; i++) {
        pucBGR[3 * i] = rgb[3 * i + 2]; pucBGR[3 * i + 1] = rgb[3 * i + 1]; pucBGR[3 * i + 2] = rgb[3 * i];
    }
    stbi_image_free(rgb);
    return 1;
}
#endif

#ifdef IAVIS_ENGINE
enum { RED = 1, GREEN, BLUE, BRIGHT, DARK, CONTRAST, COLOURFUL, EDGES, NCAT = 8 };
static const char *VERSION = "IAViSEngine stand-in 1.0.0";
static const char *RESOURCES = "stubs/iavis: no models; 8 categories scored from pixel statistics";
static const char *CATEGORIES[NCAT] = { "1\tred", "2\tgreen", "3\tblue", "4\tbright", "5\tdark", "6\tcontrast", "7\tcolourful", "8\tedges" };
static int g_bInitialized;

static char *dup(const char *s) { char *p = malloc(strlen(s) + 1); return p ? strcpy(p, s) : NULL; }
static double max3(double a, double b, double c) { return a > b ? (a > c ? a : c) : (b > c ? b : c); }
static double min3(double a, double b, double c) { return a < b ? (a < c ? a : c) : (b < c ? b : c); }
static double pos(double v) { return v > 0 ? v : 0; }
static double luma(const unsigned char *p) { return (0.114 * p[0] + 0.587 * p[1] + 0.299 * p[2]) / 255.0; }

EXPORT int InitializeIAViSEngine(void) { g_bInitialized = 1; return 1; }
EXPORT int DeInitializeIAViSEngine(int nCategoryID) { (void)nCategoryID; g_bInitialized = 0; return 1; }
EXPORT char *GetIAViSEngineVersion(void) { return dup(VERSION); }
EXPORT char *GetIAViSResourcesDetails(void) { return dup(RESOURCES); }
EXPORT int SetIAViSResourceDirectory(const char *dir) { return dir != NULL; }

EXPORT int GetIAViSCategories(char ***parr)
{
    if (!g_bInitialized || !parr || !(*parr = malloc(NCAT * sizeof(char *)))) return -1;
    for (int i = 0; i < NCAT; i++) (*parr)[i] = dup(CATEGORIES[i]);
    return NCAT;
}

/* category code (or name) from one CSV field; 0 when unknown */
static int category(const char *s, size_t len)
{
    for (int i = 0; i < NCAT; i++) {
        const char *tab = strchr(CATEGORIES[i], '\t');
        if ((len == (size_t)(tab - CATEGORIES[i]) && !strncmp(s, CATEGORIES[i], len)) || (len == strlen(tab + 1) && !strncmp(s, tab + 1, len)))
            return i + 1;
    }
    return 0;
}

EXPORT char *ScanImage(const unsigned char *pucBGR, uint32_t ulSize, int nWidth, int nHeight, const char *strCategories, float *pfScores, float fCutOff)
{
    if (!g_bInitialized || !pucBGR || !strCategories || nWidth <= 0 || nHeight <= 0 || (uint64_t)nWidth * nHeight * 3 > ulSize) return NULL;
    double s[NCAT + 1] = { 0 }, sum2 = 0, n = (double)nWidth * nHeight;
    for (int y = 0; y < nHeight; y++)
        for (int x = 0; x < nWidth; x++) {
            const unsigned char *p = pucBGR + 3 * ((size_t)y * nWidth + x);
            double b = p[0] / 255.0, g = p[1] / 255.0, r = p[2] / 255.0, l = luma(p);
            s[RED] += pos(r - (g > b ? g : b));
            s[GREEN] += pos(g - (r > b ? r : b));
            s[BLUE] += pos(b - (r > g ? r : g));
            s[BRIGHT] += l; sum2 += l * l;
            s[COLOURFUL] += max3(r, g, b) - min3(r, g, b);
            if (x + 1 < nWidth) s[EDGES] += fabs(l - luma(p + 3)) > 0.1;             /* share of pixels on a step */
            if (y + 1 < nHeight) s[EDGES] += fabs(l - luma(p + 3 * (size_t)nWidth)) > 0.1;
        }
    for (int i = 1; i <= NCAT; i++) s[i] /= n;
    s[DARK] = 1 - s[BRIGHT];
    s[CONTRAST] = fmin(1, 2 * sqrt(pos(sum2 / n - s[BRIGHT] * s[BRIGHT])));  /* 2 x standard deviation of luma */
    s[EDGES] = fmin(1, s[EDGES] / 2);

    size_t cap = 256 + NCAT * 32, len;
    char *json = malloc(cap);
    if (!json) return NULL;
    len = (size_t)snprintf(json, cap, "{\"scan_result\":[{");
    int k = 0, first = 1;
    for (const char *f = strCategories; *f; k++) {
        size_t flen = strcspn(f, ",");
        int c = category(f, flen);
        if (c) {
            if (pfScores) pfScores[k] = (float)s[c];
            int v = (int)(s[c] * 10000 + 0.5);  /* fixed point: no locale in the JSON */
            if (s[c] >= fCutOff && len + 64 < cap)
                len += (size_t)snprintf(json + len, cap - len, "%s\"%s\":%d.%04d", first ? "" : ",", strchr(CATEGORIES[c - 1], '\t') + 1, v / 10000, v % 10000), first = 0;
        } else if (pfScores) pfScores[k] = 0;
        f += flen + (f[flen] == ',');
    }
    snprintf(json + len, cap - len, "}],\"img_width\":%d,\"img_height\":%d,\"error_code\":\"0\",\"result\":\"true\"}", nWidth, nHeight);
    return json;
}
#endif
