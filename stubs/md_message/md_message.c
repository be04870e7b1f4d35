/*
 * Stand-in for the vendor's native message library libmd_message_c_wrapper.
 * A message is a set of typed fields keyed by a 16-bit field id; this file holds
 * every entry point that CyveLia.Datafeed.MD.Message and MD.DateTime call.
 */
#include <inttypes.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "md_message.h"

enum { T_CHAR, T_INT, T_INT64, T_FLOAT, T_DOUBLE, T_STRING, T_BUFFER, T_EPOCHNS, T_DATETIME };

typedef struct { int32_t date; int32_t time; int16_t offset; } MDDateTime;

typedef struct {
    uint16_t fid;
    int type;
    union { char c; int32_t i; int64_t l; float f; double d; uint64_t ns; MDString s; MDDateTime dt; } v;
} Field;

typedef struct { Field *fields; size_t count, cap; } Message;

static Field *find(Message *m, uint16_t fid)
{
    for (size_t i = 0; i < m->count; i++)
        if (m->fields[i].fid == fid)
            return &m->fields[i];
    return NULL;
}

static void release(Field *f)
{
    if (f->type == T_STRING || f->type == T_BUFFER)
        free(f->v.s.ptr);
}

/* Adds (or, with replace, replaces) a field; the value's bytes are copied for strings and buffers. */
static bool put(Message *m, uint16_t fid, int type, Field value, bool replace)
{
    if (!m)
        return false;
    Field *f = find(m, fid);
    if (f && !replace)
        return false;
    if (type == T_STRING || type == T_BUFFER) {
        char *copy = malloc(value.v.s.size + 1);
        if (!copy)
            return false;
        if (value.v.s.size)
            memcpy(copy, value.v.s.ptr, value.v.s.size);
        copy[value.v.s.size] = 0;
        value.v.s.ptr = copy;
    }
    if (!f) {
        if (m->count == m->cap) {
            size_t cap = m->cap ? m->cap * 2 : 8;
            Field *grown = realloc(m->fields, cap * sizeof(Field));
            if (!grown)
                return false;
            m->fields = grown;
            m->cap = cap;
        }
        f = &m->fields[m->count++];
    } else {
        release(f);
    }
    value.fid = fid;
    value.type = type;
    *f = value;
    return true;
}

static Field *typed(void *m, uint16_t fid, int type)
{
    Field *f = m ? find(m, fid) : NULL;
    return f && f->type == type ? f : NULL;
}

void *MD_Message_new(void) { return calloc(1, sizeof(Message)); }

void *MD_Message_copy(const void *src)
{
    const Message *s = src;
    Message *m = MD_Message_new();
    for (size_t i = 0; m && i < s->count; i++)
        put(m, s->fields[i].fid, s->fields[i].type, s->fields[i], false);
    return m;
}

void MD_Message_clear(void *p)
{
    Message *m = p;
    for (size_t i = 0; i < m->count; i++)
        release(&m->fields[i]);
    m->count = 0;
}

void MD_Message_delete(void *p)
{
    if (!p)
        return;
    MD_Message_clear(p);
    free(((Message *)p)->fields);
    free(p);
}

#define GETTER(name, type, T, member) \
    bool MD_Message_get##name(void *m, uint16_t fid, type *out) \
    { Field *f = typed(m, fid, T); if (!f) return false; *out = f->v.member; return true; }
GETTER(Char, char, T_CHAR, c)
GETTER(Int, int32_t, T_INT, i)
GETTER(Int64, int64_t, T_INT64, l)
GETTER(Float, float, T_FLOAT, f)
GETTER(Double, double, T_DOUBLE, d)
GETTER(String, MDString, T_STRING, s)
GETTER(Buffer, MDString, T_BUFFER, s)
GETTER(EpochNS, uint64_t, T_EPOCHNS, ns)

#define SETTERS(name, type, T, member) \
    bool MD_Message_add##name(void *m, uint16_t fid, type v) \
    { Field f; f.v.member = v; return put(m, fid, T, f, false); } \
    bool MD_Message_update##name(void *m, uint16_t fid, type v) \
    { Field f; f.v.member = v; return put(m, fid, T, f, true); }
SETTERS(Char, char, T_CHAR, c)
SETTERS(Int, int32_t, T_INT, i)
SETTERS(Int64, int64_t, T_INT64, l)
SETTERS(Float, float, T_FLOAT, f)
SETTERS(Double, double, T_DOUBLE, d)
SETTERS(String, MDString, T_STRING, s)
SETTERS(Buffer, MDString, T_BUFFER, s)
SETTERS(EpochNS, uint64_t, T_EPOCHNS, ns)

bool MD_Message_getDateTime(void *m, uint16_t fid, void **out)
{
    Field *f = typed(m, fid, T_DATETIME);
    MDDateTime *copy = f ? malloc(sizeof(MDDateTime)) : NULL;
    if (!copy)
        return false;
    *copy = f->v.dt;
    *out = copy;
    return true;
}

bool MD_Message_addDateTime(void *m, uint16_t fid, void *dt)
{
    Field f;
    if (!dt)
        return false;
    f.v.dt = *(MDDateTime *)dt;
    return put(m, fid, T_DATETIME, f, false);
}

bool MD_Message_updateDateTime(void *m, uint16_t fid, void *dt)
{
    Field f;
    if (!dt)
        return false;
    f.v.dt = *(MDDateTime *)dt;
    return put(m, fid, T_DATETIME, f, true);
}

bool MD_Message_erase(void *p, uint16_t fid)
{
    Message *m = p;
    Field *f = find(m, fid);
    if (!f)
        return false;
    release(f);
    memmove(f, f + 1, (m->count - (size_t)(f - m->fields) - 1) * sizeof(Field));
    m->count--;
    return true;
}

bool MD_Message_erase_array(void *m, uint16_t *fids, uint64_t n)
{
    bool all = true;
    for (uint64_t i = 0; i < n; i++)
        all = MD_Message_erase(m, fids[i]) && all;
    return all;
}

bool MD_Message_empty(void *m) { return ((Message *)m)->count == 0; }

bool MD_Message_exists(void *m, uint16_t fid) { return find(m, fid) != NULL; }

uint64_t MD_Message_fieldCount(void *m) { return ((Message *)m)->count; }

uint32_t MD_Message_getSize(void *p)
{
    static const uint32_t sizes[] = { 1, 4, 8, 4, 8, 0, 0, 8, 10 };
    Message *m = p;
    uint32_t size = 0;
    for (size_t i = 0; i < m->count; i++) {
        Field *f = &m->fields[i];
        size += 3 + (f->type == T_STRING || f->type == T_BUFFER ? 2u + f->v.s.size : sizes[f->type]);
    }
    return size;
}

bool MD_Message_getFieldIds(void *p, uint16_t *out, uint64_t *len)
{
    Message *m = p;
    for (size_t i = 0; i < m->count; i++)
        out[i] = m->fields[i].fid;
    *len = m->count;
    return true;
}

bool MD_Message_print(void *p)
{
    Message *m = p;
    for (size_t i = 0; i < m->count; i++) {
        Field *f = &m->fields[i];
        printf("%u: ", f->fid);
        switch (f->type) {
        case T_CHAR: printf("%c", f->v.c); break;
        case T_INT: printf("%" PRId32, f->v.i); break;
        case T_INT64: printf("%" PRId64, f->v.l); break;
        case T_FLOAT: printf("%g", f->v.f); break;
        case T_DOUBLE: printf("%g", f->v.d); break;
        case T_STRING: case T_BUFFER: printf("%.*s", f->v.s.size, f->v.s.ptr); break;
        case T_EPOCHNS: printf("%" PRIu64, f->v.ns); break;
        case T_DATETIME: printf("%d %d %d", f->v.dt.date, f->v.dt.time, f->v.dt.offset); break;
        }
        printf("\n");
    }
    fflush(stdout);
    return true;
}

void *MD_DateTime_new(int32_t date, int32_t time, int16_t offset)
{
    MDDateTime *d = malloc(sizeof(MDDateTime));
    if (d)
        *d = (MDDateTime){ date, time, offset };
    return d;
}

void *MD_DateTime_new_empty(void) { return calloc(1, sizeof(MDDateTime)); }

void MD_DateTime_delete(void *d) { free(d); }

/* The serialized form: date, time and offset, little-endian, at the start of a 64-byte buffer. */
bool MD_DateTime_serialize(uint8_t *dst, MDDateTime *src)
{
    uint32_t values[3] = { (uint32_t)src->date, (uint32_t)src->time, (uint32_t)(uint16_t)src->offset };
    memset(dst, 0, 64);
    for (int v = 0; v < 3; v++)
        for (int b = 0; b < 4; b++)
            dst[v * 4 + b] = (uint8_t)(values[v] >> (8 * b));
    return true;
}

bool MD_DateTime_deserialize(MDDateTime *dst, const uint8_t *src)
{
    uint32_t values[3] = { 0, 0, 0 };
    for (int v = 0; v < 3; v++)
        for (int b = 0; b < 4; b++)
            values[v] |= (uint32_t)src[v * 4 + b] << (8 * b);
    dst->date = (int32_t)values[0];
    dst->time = (int32_t)values[1];
    dst->offset = (int16_t)values[2];
    return true;
}

bool MD_DateTime_date(MDDateTime *d, int32_t *out) { *out = d->date; return true; }
bool MD_DateTime_time(MDDateTime *d, int32_t *out) { *out = d->time; return true; }
bool MD_DateTime_exch_gmt_offset(MDDateTime *d, int16_t *out) { *out = d->offset; return true; }
