using System;
using System.Runtime.InteropServices;

namespace TELSABEX.Multimedia
{
    /// <summary>
    /// Implementation of BaseMediaReader for the Media Foundation source reader
    /// </summary>
    internal class MFMediaReader : BaseMediaReader
    {
        private IMFSourceReader m_src;
        private System.Drawing.Rectangle m_rect;
        private System.Drawing.Rectangle m_activeRect;
        private bool m_upsideDown = false;

        /// <summary>
        /// The reader must start Media Foundation before any other Media Foundation call. A failed
        /// startup throws, so no instance exists without it.
        /// </summary>
        public MFMediaReader()
        {
            uint startupFlags = 1;
            int hr = Functions.MFStartup(0x00020070, startupFlags);
            if (hr < 0)
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Pairs with MFStartup in the constructor. It runs only on finalization, so shutdown waits
        /// for garbage collection.
        /// </summary>
        ~MFMediaReader()
        {
            Functions.MFShutdown();
        }

        /// <summary>
        /// Are frames returned in 'upside down' order? (last row displayed is first row pixels - this is actually the format of an .avi file).
        /// This value is unknown until media has been opened.
        /// </summary>
        private bool AreFramesUpsideDown { get { return m_upsideDown; } }

        /// <summary>
        /// Does the current reader/media have a seeking capability?
        /// </summary>
        /// <returns>True if the current reader/media combination is seekable and false if not.</returns>
        private bool CanSeek()
        {
            if (null == m_src)
            {
                return false;
            }

            int hr = 0;

            uint mfMediaSourceCharacteristics = 0;
            bool canSeek = false;

            PropVariant value=new PropVariant();
            Guid MF_SOURCE_READER_MEDIASOURCE_CHARACTERISTICS = new Guid("6d23f5c8-c5d7-4a9b-9971-5d11f8bca880");
            hr = m_src.GetPresentationAttribute(MF_SOURCE_READER_MEDIASOURCE, ref MF_SOURCE_READER_MEDIASOURCE_CHARACTERISTICS, out value);
            if(hr>=0)
            {
                mfMediaSourceCharacteristics = value.uintVal;
                // Seeking must be both possible and not marked slow. Open rejects any source that
                // fails this check.
                if((mfMediaSourceCharacteristics&MFMEDIASOURCE_CAN_SEEK)!=0 &&
                   (mfMediaSourceCharacteristics&MFMEDIASOURCE_HAS_SLOW_SEEK)==0)
                {
                    canSeek=true;
                }
            }

            Functions.PropVariantClear(ref value);
            return canSeek;
        }

        /// <summary>
        /// Convert an absolute time value represented in the MediaFoundation from 100 nanosecond units to milliseconds.
        /// </summary>
        /// <param name="oneHundredNanosecondUnits">Time in 100 nanosecond units.</param>
        /// <returns>The equivalent value in milliseconds.</returns>
        protected long ConvertToMS(long oneHundredNanosecondUnits)
        {
            // Dividing by 10000 turns 100 ns units into milliseconds, for example 25,000,000
            // becomes 2500 ms. Any remainder is dropped.
            return oneHundredNanosecondUnits / 1000 / 10;
        }

        private unsafe bool CopySampleToBuffer(IMFSample sample, uint* buffer)
        {
            IMFMediaBuffer mediaBuffer = null;
            if (sample.ConvertToContiguousBuffer(out mediaBuffer) < 0)
            {
               return false;
            }

            int hr = 0;
            uint cbCurrentLength;
            IntPtr ppbBuffer; 
            uint cbMaxLength;

            // The copy uses the smaller of the active rectangle and the opened rectangle, so it
            // never writes past the Width * Height output buffer.
            int w = Math.Min(m_activeRect.Width, m_rect.Width);
            int height = Math.Min(m_activeRect.Height, m_rect.Height);

            // number of source pixels touched by the copy below
            long requiredPixels = (w > 0 && height > 0) ? (long)m_activeRect.Width * (height - 1) + w : 0;

            // get the actual image
            hr = mediaBuffer.Lock(out ppbBuffer,out cbMaxLength,out cbCurrentLength);
            // The copy runs only when the locked data covers every source pixel it reads.
            // Otherwise the output keeps its old contents and the method still returns true.
            if (hr >= 0 && requiredPixels * sizeof(uint) <= cbCurrentLength)
            {
                for (int y = 0; y < height; y++)
                {
                    // Destination rows step by the opened width and source rows step by the active
                    // width, which may differ after a media type change.
                    uint* dstStart = buffer + m_rect.Width * y;
                    uint* srcStart = ((uint*)ppbBuffer.ToPointer()) + m_activeRect.Width * y;
                    // Forces alpha to opaque, because the RGB32 data is not relied on to fill the
                    // top byte.
                    const uint opaqueAlphaMask = 0xff000000;
                    for (int x = 0; x < w; x++)
                    {
                        *dstStart = *srcStart | opaqueAlphaMask;
                        dstStart++;
                        srcStart++;
                    }
                }
            }

            mediaBuffer.Unlock();
            Marshal.ReleaseComObject(mediaBuffer);
            mediaBuffer = null;

            return true;
        }

        /// <summary>
        /// Release the media reader.
        /// </summary>
        public override void Dispose()
        {
            if (null != m_src)
            {
                Marshal.ReleaseComObject(m_src);
                m_src = null;
            }
        }

        /// <summary>
        /// Total movie duration in milliseconds or -1L if unknown.
        /// </summary>
        public override long DurationMS
        {
            get
            {
                long ret = -1L;
                PropVariant value = new PropVariant();
                int hr = 0;

                if (null == m_src)
                {
                    return -1L;
                }

                Guid MF_PD_DURATION = new Guid("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
                hr = m_src.GetPresentationAttribute(MF_SOURCE_READER_MEDIASOURCE, ref MF_PD_DURATION, out value);
                if (hr >= 0)
                {
                    // 10,000 per millisecond
                    if (value.vt == PropVariant_VT_UI8)
                    {
                        // Converts 100 ns units to milliseconds, for example 50,000,000 gives
                        // 5000. Any value type other than VT_UI8 leaves the result at -1.
                        ret = value.longVal / 10000;
                    }
                }

                Functions.PropVariantClear(ref value);
                return ret;
            }
        }

        private static System.Drawing.Rectangle GetVideoInfo(IMFSourceReader source, out bool isUpsideDown)
        {
            int hr = 0;
            uint stride = 0;

            System.Guid subType = Guid.Empty;

            IMFMediaType mediaType = null;

            hr = source.GetCurrentMediaType(MF_SOURCE_READER_FIRST_VIDEO_STREAM, out mediaType);
            if (hr < 0)
            {
                isUpsideDown = false;
                return System.Drawing.Rectangle.Empty;
            }

            hr = mediaType.GetGUID(ref MF_MT_SUBTYPE, out subType);
            // Only RGB32 frames are accepted. Any other subtype returns an empty rectangle, which
            // sets Width and Height to 0.
            if (!subType.Equals(MFVideoFormat_RGB32))
            {
                Marshal.ReleaseComObject(mediaType);
                isUpsideDown = false;
                return System.Drawing.Rectangle.Empty;
            }

            // the frame size is packed into 8 bytes: width in the upper 32 bits, height in the lower 32 bits
            ulong packedSize;
            Guid MF_MT_FRAME_SIZE = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
            hr = mediaType.GetUINT64(ref MF_MT_FRAME_SIZE, out packedSize);
            if (hr < 0)
            {
                Marshal.ReleaseComObject(mediaType);
                isUpsideDown = false;
                return System.Drawing.Rectangle.Empty;
            }
            // For example, a packed value of 0x00000280_000001E0 gives 640 x 480.
            System.Drawing.Rectangle ret = new System.Drawing.Rectangle(0, 0, (int)((packedSize >> 32) & 0xffffffffu), (int)(packedSize & 0xffffffffu));

            // get the surface stride
            Guid MF_MT_DEFAULT_STRIDE = new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
            if (mediaType.GetUINT32(ref MF_MT_DEFAULT_STRIDE, out stride) < 0)
            {
                // Falls back to a positive stride, so a missing stride means the frames are not
                // treated as upside down.
                stride = 1;
            }

            // stride is negative if image is inverted.
            isUpsideDown = ((int)stride < 0);
            if (null != mediaType)
            {
                Marshal.ReleaseComObject(mediaType);
                mediaType = null;
            }

            return ret;
        }

        /// <summary>
        /// Does the current media file have a video component?
        /// </summary>
        public override bool HasVideo { get { return true; } }

        /// <summary>
        /// (Possibly adjusted) Height of movie in pixels.
        /// </summary>
        public override int Height { get { return m_rect.Height; } }

        /// <summary>
        /// Open a specified media file. This method will close any previously opened media file.
        /// </summary>
        /// <param name="fileName">The name of the media file to open.</param>
        /// <returns>True on success and false on failure.</returns>
        public override unsafe bool Open(string fileName)
        {
            IMFAttributes attributes = null;

            // Any source opened earlier is released first, so a failed Open leaves no source
            // behind.
            if (null != m_src)
            {
                Marshal.ReleaseComObject(m_src);
                m_src = null;
            }

            // get a source reader attributes object
            if (Functions.MFCreateAttributes(out attributes, 1) < 0)
            {
                return false;
            }

            // enable video processing in the reader
            Guid MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING = new Guid("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
            // Turns on video processing, so the reader can convert decoded frames to the RGB32
            // type requested below.
            if (attributes.SetUINT32(ref MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING, 1) < 0)
            {
                return false;
            }

            // create the source reader for the file
            if (Functions.MFCreateSourceReaderFromURL(fileName, attributes, out m_src) < 0)
            {
                Marshal.ReleaseComObject(attributes);
                return false;
            }
            Marshal.ReleaseComObject(attributes);

            // create a destination type
            IMFMediaType listenerType = null;
            if (Functions.MFCreateMediaType(out listenerType) < 0)
            {
                return false;
            }

            Guid MF_MT_MAJOR_TYPE = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
            Guid MFMediaType_Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
            if (listenerType.SetGUID(ref MF_MT_MAJOR_TYPE, ref MFMediaType_Video) < 0)
            {
                Marshal.ReleaseComObject(listenerType);
                return false;
            }

            if (listenerType.SetGUID(ref MF_MT_SUBTYPE, ref MFVideoFormat_RGB32) < 0)
            {
                Marshal.ReleaseComObject(listenerType);
                return false;
            }

            // set the type of the reader - set desired stream (video) and set the stream source of that type
            if (m_src.SetCurrentMediaType(MF_SOURCE_READER_FIRST_VIDEO_STREAM, IntPtr.Zero, listenerType) < 0)
            {
                Marshal.ReleaseComObject(listenerType);
                return false;
            }

            // enable the stream of video
            if (m_src.SetStreamSelection(MF_SOURCE_READER_FIRST_VIDEO_STREAM, true) >= 0)
            {
                // If stream selection fails, m_rect keeps its previous value.
                m_rect = GetVideoInfo(m_src, out m_upsideDown);
                m_activeRect = m_rect;
            }

            if (null != listenerType)
            {
                Marshal.ReleaseComObject(listenerType);
                listenerType = null;
            }

            // Non-seekable sources are rejected because ReadFramesSequential always seeks before
            // reading.
            if (false == CanSeek())
            {
                Marshal.ReleaseComObject(m_src);
                m_src = null;
                return false;
            }

            // read the first sample so the active rectangle is up to date
            BaseMediaReader.ReadFrameDelegate callback = ReadFrameStop;
            // Reads one sample with no buffer, so a media type change reported on the first sample
            // updates m_activeRect before any frames are copied.
            ReadFramesSequential(0, null, callback, null);

            return true;
        }

        private unsafe void ReadFrameStop(SampleTime frameTime, uint* pixels, object userData, out bool continueReading)
        {
            continueReading = false;
        }

        /// <summary>
        /// Read the media sequentially frame by frame beginning at a specified requested time - if no start time is specified then start at first frame.
        /// Note that readers are not frame accurate when seeking, one may receive frames before the specified requested time.
        /// </summary>
        /// <param name="requestedStartTime">The time in milliseconds of the desired start of the media stream. If 0, read from first frame.</param>
        /// <param name="frameBuffer">buffer for frame output. May be null if caller doesn't require frame pixels.</param>
        /// <param name="callback">Method to call for each video sample.</param>
        /// <param name="userData">additional user data for callback.</param>
        public override unsafe void ReadFramesSequential(long requestedStartTime, uint* frameBuffer, ReadFrameDelegate callback, object userData)
        {
            // Convert to MF time value.
            long start = requestedStartTime * 10000;

            int hr = 0;
            uint streamIndex;
            uint flags = 0;
            uint terribleErrorCount = 0;

            PropVariant prop = new PropVariant();
            prop.vt = PropVariant_VT_I8;
            prop.longVal = start;

            Guid timeFormat = Guid.Empty;
            // An empty GUID selects the 100 ns time format for the seek. If the seek fails, the
            // callback is never called.
            if (m_src.SetCurrentPosition(ref timeFormat, ref prop) < 0)
            {
                return;
            }

            bool continueReading = true;
            while (continueReading)
            {
                long timeStamp = 0;
                IMFSample sample = null;

                // request sample data
                hr = m_src.ReadSample(MF_SOURCE_READER_FIRST_VIDEO_STREAM, 0, out streamIndex, out flags, out timeStamp, out sample);
                if (hr < 0)
                {
                    return;
                }

                // we are expecting sample data
                const uint MF_SOURCE_READERF_ENDOFSTREAM = 0x00000002;   // End of stream.
                if (0 != (flags & MF_SOURCE_READERF_ENDOFSTREAM))
                {
                    return;
                }

                if (0 != (flags & MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED))
                {
                    bool upsideDown;
                    this.m_activeRect = GetVideoInfo(m_src, out upsideDown);
                    // hr here is still the ReadSample result, which was already checked above.
                    if (hr < 0)
                    {
                        Marshal.ReleaseComObject(sample);
                        return;
                    }
                }

                // get duration of sample
                long sampleDuration = 0;
                if (null == sample || sample.GetSampleDuration(out sampleDuration) < 0)
                {
                    sampleDuration = 0;
                }

                // A null sample without end of stream is skipped. More than 100 of these in one
                // call stops the read with no callback.
                if (null == sample)
                {
                    // this condition seems to occur commonly in mp4 files - don't understand
                    terribleErrorCount++;
                    if (terribleErrorCount > 100)
                    {
                        return;
                    }
                    continue;
                }

                if (null != frameBuffer)
                {
                    // copy pixels to buffer
                    CopySampleToBuffer(sample, frameBuffer);
                }

                Marshal.ReleaseComObject(sample);
                sample = null;

                // callback to user function
                callback(new SampleTime(timeStamp / 10000, sampleDuration / 10000), frameBuffer, userData, out continueReading);
            }
        }

        /// <summary>
        /// (Possibly adjusted) Width of movie in pixels.
        /// </summary>
        public override int Width { get { return m_rect.Width; } }


        private static System.Guid MF_MT_SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        private static System.Guid MFVideoFormat_RGB32 = new Guid("00000016-0000-0010-8000-00aa00389b71");
        /// <summary>
        /// Equal to 0xFFFFFFFC, which selects the first video stream.
        /// </summary>
        private static readonly uint MF_SOURCE_READER_FIRST_VIDEO_STREAM = unchecked((uint)-4);
        private static readonly uint MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED = 0x00000020; // media type changed

        private const uint MF_SOURCE_READER_MEDIASOURCE = 0xFFFFFFFF;
        private const uint MFMEDIASOURCE_CAN_SEEK = 0x2;
        private const uint MFMEDIASOURCE_HAS_SLOW_SEEK = 0x8;
        private const int PropVariant_VT_I8 = 20;
        private const int PropVariant_VT_UI8 = 21;
    }
}
