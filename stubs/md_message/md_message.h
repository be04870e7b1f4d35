/* Stand-in for the vendor's libmd_message_c_wrapper: the entry points that the toolkit stand-in uses. */
#ifndef MD_MESSAGE_H
#define MD_MESSAGE_H

#include <stdbool.h>
#include <stdint.h>

typedef struct { char *ptr; uint16_t size; } MDString;

void *MD_Message_new(void);
void *MD_Message_copy(const void *m);
void MD_Message_delete(void *m);
bool MD_Message_exists(void *m, uint16_t fid);
bool MD_Message_getInt64(void *m, uint16_t fid, int64_t *out);
bool MD_Message_updateChar(void *m, uint16_t fid, char v);
bool MD_Message_updateInt(void *m, uint16_t fid, int32_t v);
bool MD_Message_updateInt64(void *m, uint16_t fid, int64_t v);
bool MD_Message_updateFloat(void *m, uint16_t fid, float v);
bool MD_Message_updateDouble(void *m, uint16_t fid, double v);
bool MD_Message_updateString(void *m, uint16_t fid, MDString v);
bool MD_Message_updateBuffer(void *m, uint16_t fid, MDString v);
bool MD_Message_updateEpochNS(void *m, uint16_t fid, uint64_t v);

#endif
