/* Stand-in for kernel32's WritePrivateProfileString under Mono, built with gcc into libkernel32.so beside
   MFUtility64.exe. It writes key=value into [section] of an INI file as Windows does: it creates the file or
   the section when missing, replaces the value of a key that is there and keeps every other line.
   Backslashes in the path are taken as '/'. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static const char *skip_blanks(const char *s)
{
    while (*s == ' ' || *s == '\t')
        s++;
    return s;
}

/* The section's name when the line is a header "[name]", else NULL; *length is the name's length. */
static const char *section_name(const char *line, size_t *length)
{
    const char *start = skip_blanks(line), *end;
    if (*start != '[' || (end = strchr(start, ']')) == NULL || memchr(start, '\n', end - start))
        return NULL;
    *length = end - start - 1;
    return start + 1;
}

static int is_key(const char *line, const char *key)
{
    const char *s = skip_blanks(line);
    size_t n = strlen(key);
    return strncasecmp(s, key, n) == 0 && *skip_blanks(s + n) == '=';
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    char *path = strdup(file), *text = NULL, *out = NULL, *p;
    size_t text_size = 0, out_size = 0, length;
    int in_section = 0, found_section = 0, written = 0;
    FILE *in, *mem, *f;

    for (p = path; *p; p++)
        if (*p == '\\')
            *p = '/';
    if ((in = fopen(path, "rb")) != NULL) {
        mem = open_memstream(&text, &text_size);
        int c;
        while ((c = fgetc(in)) != EOF)
            fputc(c, mem);
        fclose(mem);
        fclose(in);
    }

    mem = open_memstream(&out, &out_size);
    for (p = text; p && *p;) {
        char *end = strchr(p, '\n');
        size_t line_length = end ? (size_t)(end - p + 1) : strlen(p);
        const char *name = section_name(p, &length);
        if (name) {
            if (in_section && !written) {
                fprintf(mem, "%s=%s\r\n", key, value);
                written = 1;
            }
            in_section = length == strlen(section) && strncasecmp(name, section, length) == 0;
            found_section |= in_section;
        } else if (in_section && !written && is_key(p, key)) {
            fprintf(mem, "%s=%s\r\n", key, value);
            written = 1;
            p += line_length;
            continue;
        }
        fwrite(p, 1, line_length, mem);
        p += line_length;
    }
    if (!written) {
        if (text_size > 0 && text[text_size - 1] != '\n')
            fputs("\r\n", mem);
        if (!found_section)
            fprintf(mem, "[%s]\r\n", section);
        fprintf(mem, "%s=%s\r\n", key, value);
    }
    fclose(mem);

    if ((f = fopen(path, "wb")) != NULL) {
        fwrite(out, 1, out_size, f);
        written = fclose(f) == 0;
    } else {
        written = 0;
    }
    free(path);
    free(text);
    free(out);
    return written;
}
