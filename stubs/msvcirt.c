/* Stand-in for the MSVC C++ runtime (msvcirt): only the members the program's externs name, over
   C stdio. The program keeps pointers in 4-byte ints, so every block from new lies below 2 GB. */
#define _GNU_SOURCE
#include <stdio.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

/* new: the first free pages from 256 MB up, with the mapped length in the 16 bytes in front. */
void *new(unsigned size)
{
    static char *next = (char *)0x10000000;
    size_t page = sysconf(_SC_PAGESIZE), length = (size + 16 + page - 1) / page * page;
    for (; next + length <= (char *)0x80000000; next += page) {
        char *block = mmap(next, length, PROT_READ | PROT_WRITE,
                           MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (block == next) {
            next += length;
            memcpy(block, &length, sizeof length);
            return block + 16;
        }
    }
    return NULL;
}

void delete(void *pointer)
{
    size_t length;
    if (pointer) {
        memcpy(&length, (char *)pointer - 16, sizeof length);
        munmap((char *)pointer - 16, length);
    }
}

/* A stream object starts with a pointer to its ios part, 12 bytes in for an ifstream and 8 for an
   ofstream (where DestroyIfstream and DestroyOfstream find it), and the ios part holds the FILE.
   Neither need be aligned. */
static void *load(const void *from)
{
    void *pointer;
    memcpy(&pointer, from, sizeof pointer);
    return pointer;
}

static FILE *file(void *stream)
{
    return load(load(stream));
}

static void *attach(char *self, int offset, const char *name, const char *mode)
{
    char *ios = self + offset;
    FILE *opened = fopen(name, mode);
    memcpy(self, &ios, sizeof ios);
    memcpy(ios, &opened, sizeof opened);
    return self;
}

void *ifstream_constructor(char *self, const char *name, int mode, int prot, int flags) { return attach(self, 12, name, "r"); }
void *ofstream_constructor(char *self, const char *name, int mode, int prot, int flags) { return attach(self, 8, name, "w"); }

/* Stream destructors close the file; the ios destructor has nothing left to do. */
void ifstream_destructor(void *ios)
{
    FILE *opened = load(ios), *closed = NULL;
    if (opened)
        fclose(opened);
    memcpy(ios, &closed, sizeof closed);
}

void ofstream_destructor(void *ios) { ifstream_destructor(ios); }
void ios_destructor(void *ios) { }

/* >> and <<: a stream whose file did not open reads and writes nothing. */
void *read_text(void *s, char *text) { if (file(s)) fscanf(file(s), "%s", text); return s; }
void *read_int(void *s, int *value) { if (file(s)) fscanf(file(s), "%d", value); return s; }
void *read_double(void *s, double *value) { if (file(s)) fscanf(file(s), "%lf", value); return s; }
void *write_byte(void *s, unsigned char value) { if (file(s)) fputc(value, file(s)); return s; }
void *write_int(void *s, int value) { if (file(s)) fprintf(file(s), "%d", value); return s; }
void *write_text(void *s, const char *text) { if (file(s)) fputs(text, file(s)); return s; }
void *flush_stream(void *s) { if (file(s)) fflush(file(s)); return s; }
