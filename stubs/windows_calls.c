/*
 * Stand-in for the Windows calls that the installer P/Invokes from gdi32.dll and user32.dll,
 * which Mono has nowhere to send on Linux. Font files are read with fontconfig; nothing is
 * drawn and no window is told anything. App.config maps both DLL names to this library.
 * Strings arrive as UTF-16, as the DllImports declare CharSet.Unicode.
 */
#include <fontconfig/fontconfig.h>
#include <fontconfig/fcfreetype.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;

/* The fonts added and not yet removed, as the font table of this process. */
struct added
{
    char *path;
    FcPattern *pattern;
    struct added *next;
};
static struct added *added_fonts;

struct font
{
    char *face;
    unsigned charset;
};

struct dc
{
    struct font *font;
};

static char *utf8(const WCHAR *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *end = out;
    for (size_t index = 0; index < length; index++)
    {
        FcChar32 c = text[index];
        if (c >= 0xD800 && c < 0xDC00 && text[index + 1] >= 0xDC00 && text[index + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++index] - 0xDC00);
        end += FcUcs4ToUtf8(c, (FcChar8 *)end);
    }
    *end = 0;
    return out;
}

int AddFontResourceEx(const WCHAR *path, unsigned flags, void *reserved)
{
    char *file = utf8(path);
    int faces = 0;
    FcPattern *pattern = FcFreeTypeQuery((const FcChar8 *)file, 0, NULL, &faces);
    if (!pattern)
    {
        free(file);
        return 0;
    }
    struct added *entry = malloc(sizeof *entry);
    entry->path = file;
    entry->pattern = pattern;
    entry->next = added_fonts;
    added_fonts = entry;
    return faces;
}

int RemoveFontResourceEx(const WCHAR *path, unsigned flags, void *reserved)
{
    char *file = utf8(path);
    struct added **link = &added_fonts;
    while (*link && strcmp((*link)->path, file) != 0) link = &(*link)->next;
    free(file);
    if (!*link) return 0;
    struct added *entry = *link;
    *link = entry->next;
    FcPatternDestroy(entry->pattern);
    free(entry->path);
    free(entry);
    return 1;
}

void *CreateFont(int height, int width, int escapement, int orientation, int weight,
    unsigned italic, unsigned underline, unsigned strikeOut, unsigned charSet,
    unsigned outputPrecision, unsigned clipPrecision, unsigned quality,
    unsigned pitchAndFamily, const WCHAR *face)
{
    struct font *font = malloc(sizeof *font);
    font->face = utf8(face);
    font->charset = charSet;
    return font;
}

void *CreateCompatibleDC(void *hdc)
{
    return calloc(1, sizeof(struct dc));
}

void *SelectObject(void *hdc, void *obj)
{
    struct dc *dc = hdc;
    void *previous = dc->font;
    dc->font = obj;
    return previous;
}

int DeleteObject(void *obj)
{
    struct font *font = obj;
    free(font->face);
    free(font);
    return 1;
}

int DeleteDC(void *hdc)
{
    free(hdc);
    return 1;
}

/*
 * The face the font mapper settles on: an added font whose family is the requested face, else
 * a substitute, the machine's best fontconfig match for the requested character set. The
 * returned pattern is the caller's to destroy; family receives the face's name.
 */
static FcPattern *realize(const struct font *font, const FcChar8 **family)
{
    for (struct added *entry = added_fonts; entry; entry = entry->next)
    {
        FcChar8 *name;
        for (int index = 0;
             FcPatternGetString(entry->pattern, FC_FAMILY, index, &name) == FcResultMatch; index++)
        {
            if (FcStrCmpIgnoreCase(name, (const FcChar8 *)font->face) == 0)
            {
                FcPatternReference(entry->pattern);
                *family = name;
                return entry->pattern;
            }
        }
    }
    FcPattern *request = FcPatternCreate();
    if (font->charset == 128) FcPatternAddString(request, FC_LANG, (const FcChar8 *)"ja");
    FcConfigSubstitute(NULL, request, FcMatchPattern);
    FcDefaultSubstitute(request);
    FcResult result;
    FcPattern *match = FcFontMatch(NULL, request, &result);
    FcPatternDestroy(request);
    if (!match || FcPatternGetString(match, FC_FAMILY, 0, (FcChar8 **)family) != FcResultMatch)
        *family = (const FcChar8 *)"";
    return match;
}

int GetTextFace(void *hdc, int count, WCHAR *face)
{
    const FcChar8 *family;
    FcPattern *pattern = realize(((struct dc *)hdc)->font, &family);
    int length = 0, left = (int)strlen((const char *)family);
    while (left > 0 && length < count - 2)
    {
        FcChar32 c;
        int used = FcUtf8ToUcs4(family, &c, left);
        if (used <= 0) break;
        family += used;
        left -= used;
        if (c >= 0x10000)
        {
            c -= 0x10000;
            face[length++] = 0xD800 + (c >> 10);
            c = 0xDC00 + (c & 0x3FF);
        }
        face[length++] = c;
    }
    if (count > 0) face[length] = 0;
    if (pattern) FcPatternDestroy(pattern);
    return length + 1;
}

/* SHIFTJIS_CHARSET (128) only where it was asked for and the face maps Japanese kana. */
int GetTextCharset(void *hdc)
{
    const struct font *font = ((struct dc *)hdc)->font;
    const FcChar8 *family;
    FcPattern *pattern = realize(font, &family);
    FcCharSet *chars;
    int kana = pattern && FcPatternGetCharSet(pattern, FC_CHARSET, 0, &chars) == FcResultMatch &&
        FcCharSetHasChar(chars, 0x3042) && FcCharSetHasChar(chars, 0x30A2);
    if (pattern) FcPatternDestroy(pattern);
    return font->charset == 128 && kana ? 128 : 0;
}

/* A broadcast that no window answers: it returns at once, successfully, with a zero result. */
void *SendMessageTimeout(void *window, unsigned message, intptr_t wparam, intptr_t lparam,
    unsigned flags, unsigned timeout, intptr_t *result)
{
    *result = 0;
    return (void *)1;
}
