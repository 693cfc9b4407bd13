/*
 * Stand-in for Windows Media Foundation on Linux.
 *
 * Windows Media Foundation (mfplat.dll, mfreadwrite.dll) and ole32.dll's PropVariantClear do
 * not exist on Linux. This file is a plain working replacement for the few parts the program
 * uses, not the real thing. It exports the functions the C# binding declares (MFStartup,
 * MFShutdown, MFCreateAttributes, MFCreateMediaType, MFCreateSourceReaderFromURL and
 * PropVariantClear) and hands out COM objects whose vtables follow the order of the Windows SDK
 * headers (mfobjects.h, mfreadwrite.h), so Mono's COM interop calls them through the same
 * [ComImport] interfaces that run against the real DLLs on Windows.
 *
 * The source reader opens the first video stream of a file with FFmpeg (libavformat,
 * libavcodec) and hands out every frame as RGB32 (bytes blue, green, red, unused, rows top-down)
 * converted with libswscale. Times are in 100 ns units from the start of the movie. Only the
 * members the program calls do work; every other vtable slot answers E_NOTIMPL.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#include <libavcodec/avcodec.h>
#include <libavformat/avformat.h>
#include <libswscale/swscale.h>

/* ---------------------------------------------------------------- Windows types and values */

typedef int32_t HRESULT;
typedef uint32_t ULONG;

#define S_OK                             ((HRESULT)0x00000000)
#define E_NOTIMPL                        ((HRESULT)0x80004001)
#define E_NOINTERFACE                    ((HRESULT)0x80004002)
#define E_POINTER                        ((HRESULT)0x80004003)
#define E_FAIL                           ((HRESULT)0x80004005)
#define E_OUTOFMEMORY                    ((HRESULT)0x8007000E)
#define E_INVALIDARG                     ((HRESULT)0x80070057)
#define MF_E_INVALIDREQUEST              ((HRESULT)0xC00D36B2)
#define MF_E_INVALIDSTREAMNUMBER         ((HRESULT)0xC00D36B3)
#define MF_E_INVALIDMEDIATYPE            ((HRESULT)0xC00D36B4)
#define MF_E_INVALIDTYPE                 ((HRESULT)0xC00D36BD)
#define MF_E_UNSUPPORTED_BYTESTREAM_TYPE ((HRESULT)0xC00D36C4)
#define MF_E_UNSUPPORTED_TIME_FORMAT     ((HRESULT)0xC00D36C5)
#define MF_E_ATTRIBUTENOTFOUND           ((HRESULT)0xC00D36E6)
#define FAILED(hr)                       ((hr) < 0)

/* PROPVARIANT type tags; the attribute types of MF_ATTRIBUTE_TYPE use the same numbers. */
#define VT_DATE     7
#define VT_ERROR    10
#define VT_BOOL     11
#define VT_I1       16
#define VT_UI4      19
#define VT_I8       20
#define VT_UI8      21
#define VT_UINT     23
#define VT_FILETIME 64
#define VT_CLSID    72

#define MF_SOURCE_READER_FIRST_VIDEO_STREAM 0xFFFFFFFCu
#define MF_SOURCE_READER_MEDIASOURCE        0xFFFFFFFFu
#define MF_SOURCE_READERF_ERROR             0x00000001u
#define MF_SOURCE_READERF_ENDOFSTREAM       0x00000002u
#define MFMEDIASOURCE_CAN_SEEK              0x00000002u

typedef struct
{
    uint32_t Data1;
    uint16_t Data2;
    uint16_t Data3;
    uint8_t Data4[8];
} GUID;

/* PROPVARIANT: the type tag, three reserved words, then a union as wide as two pointers. */
typedef struct
{
    uint16_t vt;
    uint16_t reserved[3];
    union
    {
        uint32_t ulVal;
        int64_t hVal;
        uint64_t uhVal;
        void *pointers[2];
    } u;
} PROPVARIANT;

static const GUID GUID_NULL = {0};
static const GUID IID_IUnknown =
    {0x00000000, 0x0000, 0x0000, {0xc0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46}};
static const GUID IID_IMFAttributes =
    {0x2cd2d921, 0xc447, 0x44a7, {0xa1, 0x3c, 0x4a, 0xda, 0xbf, 0xc2, 0x47, 0xe3}};
static const GUID IID_IMFMediaType =
    {0x44ae0fa8, 0xea31, 0x4109, {0x8d, 0x2e, 0x4c, 0xae, 0x49, 0x97, 0xc5, 0x55}};
static const GUID IID_IMFSample =
    {0xc40a00f2, 0xb93a, 0x4d80, {0xae, 0x8c, 0x5a, 0x1c, 0x63, 0x4f, 0x58, 0xe4}};
static const GUID IID_IMFMediaBuffer =
    {0x045fa593, 0x8799, 0x42b8, {0xbc, 0x8d, 0x89, 0x68, 0xc6, 0x45, 0x35, 0x07}};
static const GUID IID_IMFSourceReader =
    {0x70ae66f2, 0xc809, 0x4e4f, {0x89, 0x15, 0xbd, 0xcb, 0x40, 0x6b, 0x79, 0x93}};

static const GUID MF_MT_MAJOR_TYPE =
    {0x48eba18e, 0xf8c9, 0x4687, {0xbf, 0x11, 0x0a, 0x74, 0xc9, 0xf9, 0x6a, 0x8f}};
static const GUID MF_MT_SUBTYPE =
    {0xf7e34c9a, 0x42e8, 0x4714, {0xb7, 0x4b, 0xcb, 0x29, 0xd7, 0x2c, 0x35, 0xe5}};
static const GUID MF_MT_FRAME_SIZE =
    {0x1652c33d, 0xd6b2, 0x4012, {0xb8, 0x34, 0x72, 0x03, 0x08, 0x49, 0xa3, 0x7d}};
static const GUID MF_MT_DEFAULT_STRIDE =
    {0x644b4e48, 0x1e02, 0x4516, {0xb0, 0xeb, 0xc0, 0x1c, 0xa9, 0xd4, 0x9a, 0xc6}};
static const GUID MFMediaType_Video =
    {0x73646976, 0x0000, 0x0010, {0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71}};
static const GUID MFVideoFormat_RGB32 =
    {0x00000016, 0x0000, 0x0010, {0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71}};
static const GUID MF_PD_DURATION =
    {0x6c990d33, 0xbb8e, 0x477a, {0x85, 0x98, 0x0d, 0x5d, 0x96, 0xfc, 0xd8, 0x8a}};
static const GUID MF_SOURCE_READER_MEDIASOURCE_CHARACTERISTICS =
    {0x6d23f5c8, 0xc5d7, 0x4a9b, {0x99, 0x71, 0x5d, 0x11, 0xf8, 0xbc, 0xa8, 0x80}};

/* Media Foundation times are in 100 ns units. */
static const AVRational HNS = {1, 10000000};

static int guid_equal(const GUID *a, const GUID *b)
{
    return memcmp(a, b, sizeof(GUID)) == 0;
}

/* ---------------------------------------------------------------- COM objects */

/*
 * A vtable is an array of slots in the order of the SDK header. Each slot is cast back to its
 * real type by whoever calls it (Mono, through the [ComImport] interface).
 */
typedef void (*Slot)(void);
#define SLOT(function) ((Slot)(function))

/* Every slot the program does not call. */
static HRESULT not_implemented(void)
{
    return E_NOTIMPL;
}
#define NOTIMPL SLOT(not_implemented)

/* The head of every object. A COM interface pointer points at it. */
typedef struct Object Object;
struct Object
{
    const Slot *vtbl;
    ULONG refs;
    const GUID *const *iids;        /* interfaces answered besides IUnknown, NULL at the end */
    void (*destroy)(Object *self);  /* frees the object when the last reference goes */
};

static void object_init(Object *self, const Slot *vtbl, const GUID *const *iids,
                        void (*destroy)(Object *self))
{
    self->vtbl = vtbl;
    self->refs = 1;
    self->iids = iids;
    self->destroy = destroy;
}

static ULONG object_add_ref(Object *self)
{
    return __atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
}

static ULONG object_release(Object *self)
{
    ULONG refs = __atomic_sub_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    if (refs == 0)
    {
        self->destroy(self);
    }
    return refs;
}

static HRESULT object_query_interface(Object *self, const GUID *iid, void **out)
{
    if (out == NULL)
    {
        return E_POINTER;
    }
    *out = NULL;
    if (iid == NULL)
    {
        return E_POINTER;
    }

    int found = guid_equal(iid, &IID_IUnknown);
    for (const GUID *const *known = self->iids; !found && *known != NULL; known++)
    {
        found = guid_equal(iid, *known);
    }
    if (!found)
    {
        return E_NOINTERFACE;
    }

    object_add_ref(self);
    *out = self;
    return S_OK;
}

/* ---------------------------------------------------------------- attribute store */

/* One attribute: a UINT32, a UINT64 or a GUID under a GUID key. */
typedef struct
{
    GUID key;
    uint16_t type;  /* VT_UI4, VT_UI8 or VT_CLSID, as MF_ATTRIBUTE_TYPE numbers them */
    union
    {
        uint32_t u32;
        uint64_t u64;
        GUID guid;
    } value;
} Item;

/* An IMFAttributes object; media types and samples start with one. */
typedef struct
{
    Object com;
    Item *items;
    size_t count;
} Attributes;

static void attributes_free_items(Attributes *self)
{
    free(self->items);
    self->items = NULL;
    self->count = 0;
}

static void attributes_destroy(Object *self)
{
    attributes_free_items((Attributes *)self);
    free(self);
}

/* The item of a key, or NULL. */
static Item *attributes_find(Attributes *self, const GUID *key)
{
    for (size_t i = 0; i < self->count; i++)
    {
        if (guid_equal(&self->items[i].key, key))
        {
            return &self->items[i];
        }
    }
    return NULL;
}

/* The item of a key holding the given type. */
static HRESULT attributes_get(Attributes *self, const GUID *key, uint16_t type, Item **item)
{
    if (key == NULL)
    {
        return E_POINTER;
    }
    *item = attributes_find(self, key);
    if (*item == NULL)
    {
        return MF_E_ATTRIBUTENOTFOUND;
    }
    return (*item)->type == type ? S_OK : MF_E_INVALIDTYPE;
}

/* The item of a key, added if missing, set to the given type; the caller sets its value. */
static HRESULT attributes_set(Attributes *self, const GUID *key, uint16_t type, Item **item)
{
    if (key == NULL)
    {
        return E_POINTER;
    }
    *item = attributes_find(self, key);
    if (*item == NULL)
    {
        Item *items = realloc(self->items, (self->count + 1) * sizeof(Item));
        if (items == NULL)
        {
            return E_OUTOFMEMORY;
        }
        self->items = items;
        *item = &items[self->count++];
        memset(*item, 0, sizeof(Item));
        (*item)->key = *key;
    }
    (*item)->type = type;
    return S_OK;
}

static HRESULT attributes_get_uint32(Attributes *self, const GUID *key, uint32_t *value)
{
    Item *item;
    HRESULT hr = value == NULL ? E_POINTER : attributes_get(self, key, VT_UI4, &item);
    if (!FAILED(hr))
    {
        *value = item->value.u32;
    }
    return hr;
}

static HRESULT attributes_get_uint64(Attributes *self, const GUID *key, uint64_t *value)
{
    Item *item;
    HRESULT hr = value == NULL ? E_POINTER : attributes_get(self, key, VT_UI8, &item);
    if (!FAILED(hr))
    {
        *value = item->value.u64;
    }
    return hr;
}

static HRESULT attributes_get_guid(Attributes *self, const GUID *key, GUID *value)
{
    Item *item;
    HRESULT hr = value == NULL ? E_POINTER : attributes_get(self, key, VT_CLSID, &item);
    if (!FAILED(hr))
    {
        *value = item->value.guid;
    }
    return hr;
}

static HRESULT attributes_set_uint32(Attributes *self, const GUID *key, uint32_t value)
{
    Item *item;
    HRESULT hr = attributes_set(self, key, VT_UI4, &item);
    if (!FAILED(hr))
    {
        item->value.u32 = value;
    }
    return hr;
}

static HRESULT attributes_set_uint64(Attributes *self, const GUID *key, uint64_t value)
{
    Item *item;
    HRESULT hr = attributes_set(self, key, VT_UI8, &item);
    if (!FAILED(hr))
    {
        item->value.u64 = value;
    }
    return hr;
}

static HRESULT attributes_set_guid(Attributes *self, const GUID *key, const GUID *value)
{
    Item *item;
    HRESULT hr = value == NULL ? E_POINTER : attributes_set(self, key, VT_CLSID, &item);
    if (!FAILED(hr))
    {
        item->value.guid = *value;
    }
    return hr;
}

/* IUnknown and IMFAttributes in the order of mfobjects.h, the start of three vtables. */
#define ATTRIBUTES_SLOTS                                             \
    SLOT(object_query_interface),   /* QueryInterface */             \
    SLOT(object_add_ref),           /* AddRef */                     \
    SLOT(object_release),           /* Release */                    \
    NOTIMPL,                        /* GetItem */                    \
    NOTIMPL,                        /* GetItemType */                \
    NOTIMPL,                        /* CompareItem */                \
    NOTIMPL,                        /* Compare */                    \
    SLOT(attributes_get_uint32),    /* GetUINT32 */                  \
    SLOT(attributes_get_uint64),    /* GetUINT64 */                  \
    NOTIMPL,                        /* GetDouble */                  \
    SLOT(attributes_get_guid),      /* GetGUID (slot 10) */          \
    NOTIMPL,                        /* GetStringLength */            \
    NOTIMPL,                        /* GetString */                  \
    NOTIMPL,                        /* GetAllocatedString */         \
    NOTIMPL,                        /* GetBlobSize */                \
    NOTIMPL,                        /* GetBlob */                    \
    NOTIMPL,                        /* GetAllocatedBlob */           \
    NOTIMPL,                        /* GetUnknown */                 \
    NOTIMPL,                        /* SetItem */                    \
    NOTIMPL,                        /* DeleteItem */                 \
    NOTIMPL,                        /* DeleteAllItems */             \
    SLOT(attributes_set_uint32),    /* SetUINT32 */                  \
    SLOT(attributes_set_uint64),    /* SetUINT64 */                  \
    NOTIMPL,                        /* SetDouble */                  \
    SLOT(attributes_set_guid),      /* SetGUID */                    \
    NOTIMPL,                        /* SetString */                  \
    NOTIMPL,                        /* SetBlob */                    \
    NOTIMPL,                        /* SetUnknown */                 \
    NOTIMPL,                        /* LockStore */                  \
    NOTIMPL,                        /* UnlockStore */                \
    NOTIMPL,                        /* GetCount */                   \
    NOTIMPL,                        /* GetItemByIndex */             \
    NOTIMPL                         /* CopyAllItems */

#define SLOT_GET_GUID 10

/* Calls IMFAttributes::GetGUID of any object with the IMFAttributes methods first. */
static HRESULT call_get_guid(void *object, const GUID *key, GUID *value)
{
    typedef HRESULT (*GetGuid)(void *self, const GUID *key, GUID *value);
    const Slot *vtbl = *(const Slot **)object;
    return ((GetGuid)vtbl[SLOT_GET_GUID])(object, key, value);
}

static const Slot attributes_vtbl[] =
{
    ATTRIBUTES_SLOTS
};

static const GUID *const attributes_iids[] = {&IID_IMFAttributes, NULL};

static const Slot media_type_vtbl[] =
{
    ATTRIBUTES_SLOTS,
    NOTIMPL,    /* GetMajorType */
    NOTIMPL,    /* IsCompressedFormat */
    NOTIMPL,    /* IsEqual */
    NOTIMPL,    /* GetRepresentation */
    NOTIMPL     /* FreeRepresentation */
};

static const GUID *const media_type_iids[] = {&IID_IMFMediaType, &IID_IMFAttributes, NULL};

static Attributes *media_type_new(void)
{
    Attributes *self = calloc(1, sizeof(Attributes));
    if (self != NULL)
    {
        object_init(&self->com, media_type_vtbl, media_type_iids, attributes_destroy);
    }
    return self;
}

/* ---------------------------------------------------------------- media buffer */

/* An IMFMediaBuffer owning one block of memory, full of data. */
typedef struct
{
    Object com;
    uint8_t *data;
    uint32_t length;
} MediaBuffer;

static void media_buffer_destroy(Object *self)
{
    free(((MediaBuffer *)self)->data);
    free(self);
}

static HRESULT media_buffer_lock(MediaBuffer *self, uint8_t **data, uint32_t *max_length,
                                 uint32_t *current_length)
{
    if (data == NULL)
    {
        return E_POINTER;
    }
    *data = self->data;
    if (max_length != NULL)
    {
        *max_length = self->length;
    }
    if (current_length != NULL)
    {
        *current_length = self->length;
    }
    return S_OK;
}

static HRESULT media_buffer_unlock(MediaBuffer *self)
{
    return S_OK;
}

static HRESULT media_buffer_get_length(MediaBuffer *self, uint32_t *length)
{
    if (length == NULL)
    {
        return E_POINTER;
    }
    *length = self->length;
    return S_OK;
}

/* IUnknown and IMFMediaBuffer in the order of mfobjects.h. */
static const Slot media_buffer_vtbl[] =
{
    SLOT(object_query_interface),   /* QueryInterface */
    SLOT(object_add_ref),           /* AddRef */
    SLOT(object_release),           /* Release */
    SLOT(media_buffer_lock),        /* Lock */
    SLOT(media_buffer_unlock),      /* Unlock */
    SLOT(media_buffer_get_length),  /* GetCurrentLength */
    NOTIMPL,                        /* SetCurrentLength */
    SLOT(media_buffer_get_length)   /* GetMaxLength */
};

static const GUID *const media_buffer_iids[] = {&IID_IMFMediaBuffer, NULL};

static MediaBuffer *media_buffer_new(uint32_t length)
{
    MediaBuffer *self = calloc(1, sizeof(MediaBuffer));
    if (self == NULL)
    {
        return NULL;
    }
    self->data = malloc(length);
    if (self->data == NULL)
    {
        free(self);
        return NULL;
    }
    self->length = length;
    object_init(&self->com, media_buffer_vtbl, media_buffer_iids, media_buffer_destroy);
    return self;
}

/* ---------------------------------------------------------------- sample */

/* An IMFSample holding one buffer, with its time and duration in 100 ns units. */
typedef struct
{
    Attributes attributes;
    MediaBuffer *buffer;
    int64_t time;
    int64_t duration;
} Sample;

static void sample_destroy(Object *self)
{
    Sample *sample = (Sample *)self;
    object_release(&sample->buffer->com);
    attributes_free_items(&sample->attributes);
    free(sample);
}

static HRESULT sample_get_time(Sample *self, int64_t *time)
{
    if (time == NULL)
    {
        return E_POINTER;
    }
    *time = self->time;
    return S_OK;
}

static HRESULT sample_get_duration(Sample *self, int64_t *duration)
{
    if (duration == NULL)
    {
        return E_POINTER;
    }
    *duration = self->duration;
    return S_OK;
}

/* The sample has one buffer, so it is already contiguous: hand out another reference. */
static HRESULT sample_convert_to_contiguous_buffer(Sample *self, MediaBuffer **buffer)
{
    if (buffer == NULL)
    {
        return E_POINTER;
    }
    object_add_ref(&self->buffer->com);
    *buffer = self->buffer;
    return S_OK;
}

static const Slot sample_vtbl[] =
{
    ATTRIBUTES_SLOTS,
    NOTIMPL,                                    /* GetSampleFlags */
    NOTIMPL,                                    /* SetSampleFlags */
    SLOT(sample_get_time),                      /* GetSampleTime */
    NOTIMPL,                                    /* SetSampleTime */
    SLOT(sample_get_duration),                  /* GetSampleDuration */
    NOTIMPL,                                    /* SetSampleDuration */
    NOTIMPL,                                    /* GetBufferCount */
    NOTIMPL,                                    /* GetBufferByIndex */
    SLOT(sample_convert_to_contiguous_buffer),  /* ConvertToContiguousBuffer */
    NOTIMPL,                                    /* AddBuffer */
    NOTIMPL,                                    /* RemoveBufferByIndex */
    NOTIMPL,                                    /* RemoveAllBuffers */
    NOTIMPL,                                    /* GetTotalLength */
    NOTIMPL                                     /* CopyToBuffer */
};

static const GUID *const sample_iids[] = {&IID_IMFSample, &IID_IMFAttributes, NULL};

/* A new sample taking over the caller's reference to the buffer. */
static Sample *sample_new(MediaBuffer *buffer, int64_t time, int64_t duration)
{
    Sample *self = calloc(1, sizeof(Sample));
    if (self != NULL)
    {
        object_init(&self->attributes.com, sample_vtbl, sample_iids, sample_destroy);
        self->buffer = buffer;
        self->time = time;
        self->duration = duration;
    }
    return self;
}

/* ---------------------------------------------------------------- source reader */

/* An IMFSourceReader on the first video stream of a file. */
typedef struct
{
    Object com;
    AVFormatContext *format;
    AVCodecContext *decoder;
    AVPacket *packet;
    AVFrame *frame;
    struct SwsContext *scaler;
    int stream;         /* index of the video stream in the file */
    int width;          /* size of the frames handed out */
    int height;
    int selected;
    int draining;       /* the file has ended; the decoder gives back the frames it holds */
    int64_t next_time;  /* 100 ns; the time of a frame that carries none */
} SourceReader;

static void source_reader_destroy(Object *self)
{
    SourceReader *reader = (SourceReader *)self;
    sws_freeContext(reader->scaler);
    av_frame_free(&reader->frame);
    av_packet_free(&reader->packet);
    avcodec_free_context(&reader->decoder);
    avformat_close_input(&reader->format);
    free(reader);
}

static int is_video_stream(const SourceReader *self, uint32_t index)
{
    return index == MF_SOURCE_READER_FIRST_VIDEO_STREAM || index == (uint32_t)self->stream;
}

/* Opens the file and a decoder for its first video stream. */
static HRESULT source_reader_open(SourceReader *self, const char *path)
{
    if (avformat_open_input(&self->format, path, NULL, NULL) < 0 ||
        avformat_find_stream_info(self->format, NULL) < 0)
    {
        return MF_E_UNSUPPORTED_BYTESTREAM_TYPE;
    }

    self->stream = -1;
    for (unsigned int i = 0; i < self->format->nb_streams && self->stream < 0; i++)
    {
        const AVStream *stream = self->format->streams[i];
        if (stream->codecpar->codec_type == AVMEDIA_TYPE_VIDEO &&
            !(stream->disposition & AV_DISPOSITION_ATTACHED_PIC))
        {
            self->stream = (int)i;
        }
    }
    if (self->stream < 0)
    {
        return MF_E_UNSUPPORTED_BYTESTREAM_TYPE;
    }

    const AVStream *stream = self->format->streams[self->stream];
    const AVCodec *codec = avcodec_find_decoder(stream->codecpar->codec_id);
    if (codec == NULL)
    {
        return MF_E_UNSUPPORTED_BYTESTREAM_TYPE;
    }
    self->decoder = avcodec_alloc_context3(codec);
    self->packet = av_packet_alloc();
    self->frame = av_frame_alloc();
    if (self->decoder == NULL || self->packet == NULL || self->frame == NULL)
    {
        return E_OUTOFMEMORY;
    }
    if (avcodec_parameters_to_context(self->decoder, stream->codecpar) < 0)
    {
        return MF_E_UNSUPPORTED_BYTESTREAM_TYPE;
    }
    self->decoder->pkt_timebase = stream->time_base;
    if (avcodec_open2(self->decoder, codec, NULL) < 0)
    {
        return MF_E_UNSUPPORTED_BYTESTREAM_TYPE;
    }

    self->width = self->decoder->width;
    self->height = self->decoder->height;
    if (self->width <= 0 || self->height <= 0)
    {
        return MF_E_UNSUPPORTED_BYTESTREAM_TYPE;
    }
    self->selected = 1;
    return S_OK;
}

static HRESULT source_reader_set_stream_selection(SourceReader *self, uint32_t index,
                                                  int32_t selected)
{
    if (!is_video_stream(self, index))
    {
        return MF_E_INVALIDSTREAMNUMBER;
    }
    self->selected = selected != 0;
    return S_OK;
}

/* The output type: RGB32 frames of the movie's size, rows top-down. */
static HRESULT source_reader_get_current_media_type(SourceReader *self, uint32_t index,
                                                    Attributes **type)
{
    if (type == NULL)
    {
        return E_POINTER;
    }
    *type = NULL;
    if (!is_video_stream(self, index))
    {
        return MF_E_INVALIDSTREAMNUMBER;
    }

    Attributes *created = media_type_new();
    if (created == NULL)
    {
        return E_OUTOFMEMORY;
    }
    HRESULT hr = attributes_set_guid(created, &MF_MT_MAJOR_TYPE, &MFMediaType_Video);
    if (!FAILED(hr))
    {
        hr = attributes_set_guid(created, &MF_MT_SUBTYPE, &MFVideoFormat_RGB32);
    }
    if (!FAILED(hr))
    {
        uint64_t size = (uint64_t)self->width << 32 | (uint32_t)self->height;
        hr = attributes_set_uint64(created, &MF_MT_FRAME_SIZE, size);
    }
    if (!FAILED(hr))
    {
        hr = attributes_set_uint32(created, &MF_MT_DEFAULT_STRIDE, (uint32_t)self->width * 4);
    }
    if (FAILED(hr))
    {
        object_release(&created->com);
        return hr;
    }
    *type = created;
    return S_OK;
}

/* Accepts only the type this reader produces: uncompressed RGB32 video. */
static HRESULT source_reader_set_current_media_type(SourceReader *self, uint32_t index,
                                                    uint32_t *reserved, void *type)
{
    if (type == NULL)
    {
        return E_POINTER;
    }
    if (!is_video_stream(self, index))
    {
        return MF_E_INVALIDSTREAMNUMBER;
    }

    GUID major;
    GUID subtype;
    if (FAILED(call_get_guid(type, &MF_MT_MAJOR_TYPE, &major)) ||
        !guid_equal(&major, &MFMediaType_Video) ||
        FAILED(call_get_guid(type, &MF_MT_SUBTYPE, &subtype)) ||
        !guid_equal(&subtype, &MFVideoFormat_RGB32))
    {
        return MF_E_INVALIDMEDIATYPE;
    }
    return S_OK;
}

/* Seeks to the keyframe at or before a time, so earlier frames may come first. */
static HRESULT source_reader_set_current_position(SourceReader *self, const GUID *time_format,
                                                  const PROPVARIANT *position)
{
    if (time_format == NULL || position == NULL)
    {
        return E_POINTER;
    }
    if (!guid_equal(time_format, &GUID_NULL))
    {
        return MF_E_UNSUPPORTED_TIME_FORMAT;
    }
    if (position->vt != VT_I8)
    {
        return E_INVALIDARG;
    }

    const AVStream *stream = self->format->streams[self->stream];
    int64_t target = av_rescale_q(position->u.hVal, HNS, stream->time_base);
    if (stream->start_time != AV_NOPTS_VALUE)
    {
        target += stream->start_time;
    }
    /* With no keyframe at or before the time, start at the first one after it. */
    if (av_seek_frame(self->format, self->stream, target, AVSEEK_FLAG_BACKWARD) < 0 &&
        av_seek_frame(self->format, self->stream, target, 0) < 0)
    {
        return E_FAIL;
    }
    avcodec_flush_buffers(self->decoder);
    self->draining = 0;
    self->next_time = position->u.hVal;
    return S_OK;
}

/* Decodes the next frame into self->frame: 0, AVERROR_EOF at the end, or another error. */
static int source_reader_decode(SourceReader *self)
{
    for (;;)
    {
        int result = avcodec_receive_frame(self->decoder, self->frame);
        if (result != AVERROR(EAGAIN))
        {
            return result;
        }

        if (av_read_frame(self->format, self->packet) < 0)
        {
            /* End of the file (or an unreadable rest): drain the decoder. */
            if (self->draining)
            {
                return AVERROR_EOF;
            }
            self->draining = 1;
            avcodec_send_packet(self->decoder, NULL);
            continue;
        }
        if (self->packet->stream_index == self->stream)
        {
            /* A packet the decoder refuses is skipped, as a damaged frame would be. */
            avcodec_send_packet(self->decoder, self->packet);
        }
        av_packet_unref(self->packet);
    }
}

/* The decoded frame as RGB32 in a new buffer. */
static MediaBuffer *source_reader_convert(SourceReader *self)
{
    const AVFrame *frame = self->frame;
    self->scaler = sws_getCachedContext(self->scaler, frame->width, frame->height, frame->format,
                                        self->width, self->height, AV_PIX_FMT_BGR0, SWS_BILINEAR,
                                        NULL, NULL, NULL);
    if (self->scaler == NULL)
    {
        return NULL;
    }

    int stride = self->width * 4;
    MediaBuffer *buffer = media_buffer_new((uint32_t)stride * (uint32_t)self->height);
    if (buffer == NULL)
    {
        return NULL;
    }
    uint8_t *planes[4] = {buffer->data, NULL, NULL, NULL};
    int strides[4] = {stride, 0, 0, 0};
    sws_scale(self->scaler, (const uint8_t *const *)frame->data, frame->linesize, 0,
              frame->height, planes, strides);
    return buffer;
}

/* Time and duration of the decoded frame, in 100 ns units from the start of the movie. */
static void source_reader_frame_time(SourceReader *self, int64_t *time, int64_t *duration)
{
    const AVStream *stream = self->format->streams[self->stream];
    int64_t timestamp = self->frame->best_effort_timestamp;
#if LIBAVUTIL_VERSION_MAJOR >= 58
    int64_t length = self->frame->duration;
#else
    int64_t length = self->frame->pkt_duration;
#endif

    *time = self->next_time;
    if (timestamp != AV_NOPTS_VALUE)
    {
        if (stream->start_time != AV_NOPTS_VALUE)
        {
            timestamp -= stream->start_time;
        }
        *time = av_rescale_q(timestamp, stream->time_base, HNS);
    }

    *duration = 0;
    if (length > 0)
    {
        *duration = av_rescale_q(length, stream->time_base, HNS);
    }
    else if (stream->avg_frame_rate.num > 0 && stream->avg_frame_rate.den > 0)
    {
        *duration = av_rescale_q(1, av_inv_q(stream->avg_frame_rate), HNS);
    }
    self->next_time = *time + *duration;
}

static HRESULT source_reader_read_sample(SourceReader *self, uint32_t index, uint32_t control,
                                         uint32_t *actual_index, uint32_t *flags,
                                         int64_t *timestamp, Sample **sample)
{
    if (sample == NULL)
    {
        return E_POINTER;
    }
    *sample = NULL;
    if (flags != NULL)
    {
        *flags = 0;
    }
    if (timestamp != NULL)
    {
        *timestamp = 0;
    }
    if (!is_video_stream(self, index))
    {
        return MF_E_INVALIDSTREAMNUMBER;
    }
    if (!self->selected)
    {
        return MF_E_INVALIDREQUEST;
    }
    if (actual_index != NULL)
    {
        *actual_index = (uint32_t)self->stream;
    }

    int result = source_reader_decode(self);
    if (result == AVERROR_EOF)
    {
        if (flags != NULL)
        {
            *flags = MF_SOURCE_READERF_ENDOFSTREAM;
        }
        if (timestamp != NULL)
        {
            *timestamp = self->next_time;
        }
        return S_OK;
    }
    if (result < 0)
    {
        if (flags != NULL)
        {
            *flags = MF_SOURCE_READERF_ERROR;
        }
        return E_FAIL;
    }

    int64_t time;
    int64_t duration;
    source_reader_frame_time(self, &time, &duration);
    MediaBuffer *buffer = source_reader_convert(self);
    av_frame_unref(self->frame);
    if (buffer == NULL)
    {
        return E_OUTOFMEMORY;
    }
    *sample = sample_new(buffer, time, duration);
    if (*sample == NULL)
    {
        object_release(&buffer->com);
        return E_OUTOFMEMORY;
    }
    if (timestamp != NULL)
    {
        *timestamp = time;
    }
    return S_OK;
}

/* The duration (MF_PD_DURATION) and the capabilities of the whole movie. */
static HRESULT source_reader_get_presentation_attribute(SourceReader *self, uint32_t index,
                                                        const GUID *key, PROPVARIANT *value)
{
    if (key == NULL || value == NULL)
    {
        return E_POINTER;
    }
    if (index != MF_SOURCE_READER_MEDIASOURCE)
    {
        return is_video_stream(self, index) ? MF_E_ATTRIBUTENOTFOUND : MF_E_INVALIDSTREAMNUMBER;
    }
    memset(value, 0, sizeof(PROPVARIANT));

    if (guid_equal(key, &MF_PD_DURATION))
    {
        const AVStream *stream = self->format->streams[self->stream];
        int64_t duration = -1;
        if (self->format->duration != AV_NOPTS_VALUE)
        {
            duration = av_rescale_q(self->format->duration, AV_TIME_BASE_Q, HNS);
        }
        else if (stream->duration != AV_NOPTS_VALUE)
        {
            duration = av_rescale_q(stream->duration, stream->time_base, HNS);
        }
        if (duration < 0)
        {
            return MF_E_ATTRIBUTENOTFOUND;
        }
        value->vt = VT_UI8;
        value->u.uhVal = (uint64_t)duration;
        return S_OK;
    }

    if (guid_equal(key, &MF_SOURCE_READER_MEDIASOURCE_CHARACTERISTICS))
    {
        const AVIOContext *io = self->format->pb;
        value->vt = VT_UI4;
        value->u.ulVal = io != NULL && (io->seekable & AVIO_SEEKABLE_NORMAL) ?
                         MFMEDIASOURCE_CAN_SEEK : 0;
        return S_OK;
    }

    return MF_E_ATTRIBUTENOTFOUND;
}

/* IUnknown and IMFSourceReader in the order of mfreadwrite.h. */
static const Slot source_reader_vtbl[] =
{
    SLOT(object_query_interface),                     /* QueryInterface */
    SLOT(object_add_ref),                             /* AddRef */
    SLOT(object_release),                             /* Release */
    NOTIMPL,                                          /* GetStreamSelection */
    SLOT(source_reader_set_stream_selection),         /* SetStreamSelection */
    NOTIMPL,                                          /* GetNativeMediaType */
    SLOT(source_reader_get_current_media_type),       /* GetCurrentMediaType */
    SLOT(source_reader_set_current_media_type),       /* SetCurrentMediaType */
    SLOT(source_reader_set_current_position),         /* SetCurrentPosition */
    SLOT(source_reader_read_sample),                  /* ReadSample */
    NOTIMPL,                                          /* Flush */
    NOTIMPL,                                          /* GetServiceForStream */
    SLOT(source_reader_get_presentation_attribute)    /* GetPresentationAttribute */
};

static const GUID *const source_reader_iids[] = {&IID_IMFSourceReader, NULL};

/* A UTF-8 copy of a NUL-terminated UTF-16 string, to free(). */
static char *utf16_to_utf8(const uint16_t *text)
{
    size_t units = 0;
    while (text[units] != 0)
    {
        units++;
    }
    /* One unit gives at most three bytes, a surrogate pair (two units) four. */
    unsigned char *utf8 = malloc(units * 3 + 1);
    if (utf8 == NULL)
    {
        return NULL;
    }

    unsigned char *out = utf8;
    for (size_t i = 0; i < units; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < units && text[i + 1] >= 0xDC00 &&
            text[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00u);
        }
        if (c < 0x80)
        {
            *out++ = (unsigned char)c;
        }
        else if (c < 0x800)
        {
            *out++ = (unsigned char)(0xC0 | c >> 6);
            *out++ = (unsigned char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *out++ = (unsigned char)(0xE0 | c >> 12);
            *out++ = (unsigned char)(0x80 | (c >> 6 & 0x3F));
            *out++ = (unsigned char)(0x80 | (c & 0x3F));
        }
        else
        {
            *out++ = (unsigned char)(0xF0 | c >> 18);
            *out++ = (unsigned char)(0x80 | (c >> 12 & 0x3F));
            *out++ = (unsigned char)(0x80 | (c >> 6 & 0x3F));
            *out++ = (unsigned char)(0x80 | (c & 0x3F));
        }
    }
    *out = 0;
    return (char *)utf8;
}

/* ---------------------------------------------------------------- exported functions */

#define EXPORT __attribute__((visibility("default")))

EXPORT HRESULT MFStartup(ULONG version, uint32_t flags)
{
    return S_OK;
}

EXPORT HRESULT MFShutdown(void)
{
    return S_OK;
}

EXPORT HRESULT MFCreateAttributes(Attributes **attributes, uint32_t initial_size)
{
    if (attributes == NULL)
    {
        return E_POINTER;
    }
    *attributes = calloc(1, sizeof(Attributes));
    if (*attributes == NULL)
    {
        return E_OUTOFMEMORY;
    }
    object_init(&(*attributes)->com, attributes_vtbl, attributes_iids, attributes_destroy);
    return S_OK;
}

EXPORT HRESULT MFCreateMediaType(Attributes **type)
{
    if (type == NULL)
    {
        return E_POINTER;
    }
    *type = media_type_new();
    return *type != NULL ? S_OK : E_OUTOFMEMORY;
}

/* The URL is a file name (or anything FFmpeg opens); the attributes are not needed. */
EXPORT HRESULT MFCreateSourceReaderFromURL(const uint16_t *url, void *attributes,
                                           SourceReader **reader)
{
    if (url == NULL || reader == NULL)
    {
        return E_POINTER;
    }
    *reader = NULL;

    SourceReader *created = calloc(1, sizeof(SourceReader));
    char *path = utf16_to_utf8(url);
    if (created == NULL || path == NULL)
    {
        free(created);
        free(path);
        return E_OUTOFMEMORY;
    }
    object_init(&created->com, source_reader_vtbl, source_reader_iids, source_reader_destroy);

    HRESULT hr = source_reader_open(created, path);
    free(path);
    if (FAILED(hr))
    {
        object_release(&created->com);
        return hr;
    }
    *reader = created;
    return S_OK;
}

/* Empties a PROPVARIANT. This stand-in only hands out values that own no memory. */
EXPORT HRESULT PropVariantClear(PROPVARIANT *value)
{
    if (value == NULL)
    {
        return E_POINTER;
    }
    uint16_t vt = value->vt;
    int owns_nothing = vt <= VT_DATE || vt == VT_ERROR || vt == VT_BOOL ||
                       (vt >= VT_I1 && vt <= VT_UINT) || vt == VT_FILETIME;
    if (!owns_nothing)
    {
        return E_NOTIMPL;
    }
    memset(value, 0, sizeof(PROPVARIANT));
    return S_OK;
}
