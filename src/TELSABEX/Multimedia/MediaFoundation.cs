/*
 * Interop declarations for the part of Windows Media Foundation that MFMediaReader uses: the
 * startup and factory functions, PropVariantClear, a PROPVARIANT with its native layout and the
 * COM interfaces of the source reader, media types, samples and buffers. C# interop does not
 * inherit vtables, so every interface lists all of its methods, those of its base interfaces
 * first, in the order of the Windows SDK headers (mfobjects.h, mfreadwrite.h). A method that is
 * never called still holds its slot. Every method returns its HRESULT.
 */
using System;
using System.Runtime.InteropServices;

namespace TELSABEX.Multimedia
{
    /// <summary>
    /// Flat functions exported by the Media Foundation platform, the source reader and OLE.
    /// </summary>
    internal static class Functions
    {
        /// <summary>
        /// Starts Media Foundation. Must succeed before any other Media Foundation call.
        /// </summary>
        /// <param name="version">MF_VERSION of the SDK the caller was built against.</param>
        /// <param name="flags">MFSTARTUP_* flags, for example MFSTARTUP_NOSOCKET (1).</param>
        [DllImport("mfplat.dll")]
        public static extern int MFStartup(uint version, uint flags);

        /// <summary>
        /// Shuts down Media Foundation, once for each successful MFStartup.
        /// </summary>
        [DllImport("mfplat.dll")]
        public static extern int MFShutdown();

        /// <summary>
        /// Creates an empty attribute store.
        /// </summary>
        /// <param name="attributes">Receives the new store.</param>
        /// <param name="initialSize">Number of attributes to make room for at first.</param>
        [DllImport("mfplat.dll")]
        public static extern int MFCreateAttributes(out IMFAttributes attributes, uint initialSize);

        /// <summary>
        /// Creates an empty media type.
        /// </summary>
        /// <param name="mediaType">Receives the new media type.</param>
        [DllImport("mfplat.dll")]
        public static extern int MFCreateMediaType(out IMFMediaType mediaType);

        /// <summary>
        /// Creates a source reader for a file name or URL.
        /// </summary>
        /// <param name="url">File name or URL, passed as UTF-16.</param>
        /// <param name="attributes">Configuration of the reader, may be null.</param>
        /// <param name="sourceReader">Receives the new source reader.</param>
        [DllImport("mfreadwrite.dll")]
        public static extern int MFCreateSourceReaderFromURL([MarshalAs(UnmanagedType.LPWStr)] string url, IMFAttributes attributes, out IMFSourceReader sourceReader);

        /// <summary>
        /// Frees whatever a PROPVARIANT holds and sets its type to VT_EMPTY.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern int PropVariantClear(ref PropVariant value);
    }

    /// <summary>
    /// PROPVARIANT with its native layout: the type tag at offset 0, three reserved words, and the
    /// value at offset 8. The union is as wide as two pointers, so the whole struct takes 24 bytes
    /// on a 64-bit machine. Only the members MFMediaReader uses are declared.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct PropVariant
    {
        /// <summary>
        /// Type tag (VARTYPE), for example VT_UI4 (19), VT_I8 (20) or VT_UI8 (21).
        /// </summary>
        [FieldOffset(0)]
        public ushort vt;

        /// <summary>
        /// The value when vt is VT_UI4.
        /// </summary>
        [FieldOffset(8)]
        public uint uintVal;

        /// <summary>
        /// The value when vt is VT_I8, or the bits of the value when vt is VT_UI8.
        /// </summary>
        [FieldOffset(8)]
        public long longVal;
    }

    /// <summary>
    /// IMFAttributes: a store of values keyed by GUID.
    /// </summary>
    [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFAttributes
    {
        [PreserveSig]
        int GetItem(ref Guid guidKey, IntPtr pValue);

        [PreserveSig]
        int GetItemType(ref Guid guidKey, out int pType);

        [PreserveSig]
        int CompareItem(ref Guid guidKey, ref PropVariant value, [MarshalAs(UnmanagedType.Bool)] out bool pbResult);

        [PreserveSig]
        int Compare(IMFAttributes pTheirs, int matchType, [MarshalAs(UnmanagedType.Bool)] out bool pbResult);

        [PreserveSig]
        int GetUINT32(ref Guid guidKey, out uint punValue);

        [PreserveSig]
        int GetUINT64(ref Guid guidKey, out ulong punValue);

        [PreserveSig]
        int GetDouble(ref Guid guidKey, out double pfValue);

        [PreserveSig]
        int GetGUID(ref Guid guidKey, out Guid pguidValue);

        [PreserveSig]
        int GetStringLength(ref Guid guidKey, out uint pcchLength);

        [PreserveSig]
        int GetString(ref Guid guidKey, IntPtr pwszValue, uint cchBufSize, out uint pcchLength);

        [PreserveSig]
        int GetAllocatedString(ref Guid guidKey, out IntPtr ppwszValue, out uint pcchLength);

        [PreserveSig]
        int GetBlobSize(ref Guid guidKey, out uint pcbBlobSize);

        [PreserveSig]
        int GetBlob(ref Guid guidKey, IntPtr pBuf, uint cbBufSize, out uint pcbBlobSize);

        [PreserveSig]
        int GetAllocatedBlob(ref Guid guidKey, out IntPtr ppBuf, out uint pcbSize);

        [PreserveSig]
        int GetUnknown(ref Guid guidKey, ref Guid riid, out IntPtr ppv);

        [PreserveSig]
        int SetItem(ref Guid guidKey, ref PropVariant value);

        [PreserveSig]
        int DeleteItem(ref Guid guidKey);

        [PreserveSig]
        int DeleteAllItems();

        [PreserveSig]
        int SetUINT32(ref Guid guidKey, uint unValue);

        [PreserveSig]
        int SetUINT64(ref Guid guidKey, ulong unValue);

        [PreserveSig]
        int SetDouble(ref Guid guidKey, double fValue);

        [PreserveSig]
        int SetGUID(ref Guid guidKey, ref Guid guidValue);

        [PreserveSig]
        int SetString(ref Guid guidKey, [MarshalAs(UnmanagedType.LPWStr)] string wszValue);

        [PreserveSig]
        int SetBlob(ref Guid guidKey, IntPtr pBuf, uint cbBufSize);

        [PreserveSig]
        int SetUnknown(ref Guid guidKey, IntPtr pUnknown);

        [PreserveSig]
        int LockStore();

        [PreserveSig]
        int UnlockStore();

        [PreserveSig]
        int GetCount(out uint pcItems);

        [PreserveSig]
        int GetItemByIndex(uint unIndex, out Guid pguidKey, IntPtr pValue);

        [PreserveSig]
        int CopyAllItems(IMFAttributes pDest);
    }

    /// <summary>
    /// IMFMediaType: the IMFAttributes methods, then the media type's own.
    /// </summary>
    [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaType
    {
        // IMFAttributes

        [PreserveSig]
        int GetItem(ref Guid guidKey, IntPtr pValue);

        [PreserveSig]
        int GetItemType(ref Guid guidKey, out int pType);

        [PreserveSig]
        int CompareItem(ref Guid guidKey, ref PropVariant value, [MarshalAs(UnmanagedType.Bool)] out bool pbResult);

        [PreserveSig]
        int Compare(IMFAttributes pTheirs, int matchType, [MarshalAs(UnmanagedType.Bool)] out bool pbResult);

        [PreserveSig]
        int GetUINT32(ref Guid guidKey, out uint punValue);

        [PreserveSig]
        int GetUINT64(ref Guid guidKey, out ulong punValue);

        [PreserveSig]
        int GetDouble(ref Guid guidKey, out double pfValue);

        [PreserveSig]
        int GetGUID(ref Guid guidKey, out Guid pguidValue);

        [PreserveSig]
        int GetStringLength(ref Guid guidKey, out uint pcchLength);

        [PreserveSig]
        int GetString(ref Guid guidKey, IntPtr pwszValue, uint cchBufSize, out uint pcchLength);

        [PreserveSig]
        int GetAllocatedString(ref Guid guidKey, out IntPtr ppwszValue, out uint pcchLength);

        [PreserveSig]
        int GetBlobSize(ref Guid guidKey, out uint pcbBlobSize);

        [PreserveSig]
        int GetBlob(ref Guid guidKey, IntPtr pBuf, uint cbBufSize, out uint pcbBlobSize);

        [PreserveSig]
        int GetAllocatedBlob(ref Guid guidKey, out IntPtr ppBuf, out uint pcbSize);

        [PreserveSig]
        int GetUnknown(ref Guid guidKey, ref Guid riid, out IntPtr ppv);

        [PreserveSig]
        int SetItem(ref Guid guidKey, ref PropVariant value);

        [PreserveSig]
        int DeleteItem(ref Guid guidKey);

        [PreserveSig]
        int DeleteAllItems();

        [PreserveSig]
        int SetUINT32(ref Guid guidKey, uint unValue);

        [PreserveSig]
        int SetUINT64(ref Guid guidKey, ulong unValue);

        [PreserveSig]
        int SetDouble(ref Guid guidKey, double fValue);

        [PreserveSig]
        int SetGUID(ref Guid guidKey, ref Guid guidValue);

        [PreserveSig]
        int SetString(ref Guid guidKey, [MarshalAs(UnmanagedType.LPWStr)] string wszValue);

        [PreserveSig]
        int SetBlob(ref Guid guidKey, IntPtr pBuf, uint cbBufSize);

        [PreserveSig]
        int SetUnknown(ref Guid guidKey, IntPtr pUnknown);

        [PreserveSig]
        int LockStore();

        [PreserveSig]
        int UnlockStore();

        [PreserveSig]
        int GetCount(out uint pcItems);

        [PreserveSig]
        int GetItemByIndex(uint unIndex, out Guid pguidKey, IntPtr pValue);

        [PreserveSig]
        int CopyAllItems(IMFAttributes pDest);

        // IMFMediaType

        [PreserveSig]
        int GetMajorType(out Guid pguidMajorType);

        [PreserveSig]
        int IsCompressedFormat([MarshalAs(UnmanagedType.Bool)] out bool pfCompressed);

        [PreserveSig]
        int IsEqual(IMFMediaType pIMediaType, out uint pdwFlags);

        [PreserveSig]
        int GetRepresentation(Guid guidRepresentation, out IntPtr ppvRepresentation);

        [PreserveSig]
        int FreeRepresentation(Guid guidRepresentation, IntPtr pvRepresentation);
    }

    /// <summary>
    /// IMFSample: the IMFAttributes methods, then the sample's own (time, duration and buffers).
    /// Times and durations are in 100 ns units.
    /// </summary>
    [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSample
    {
        // IMFAttributes

        [PreserveSig]
        int GetItem(ref Guid guidKey, IntPtr pValue);

        [PreserveSig]
        int GetItemType(ref Guid guidKey, out int pType);

        [PreserveSig]
        int CompareItem(ref Guid guidKey, ref PropVariant value, [MarshalAs(UnmanagedType.Bool)] out bool pbResult);

        [PreserveSig]
        int Compare(IMFAttributes pTheirs, int matchType, [MarshalAs(UnmanagedType.Bool)] out bool pbResult);

        [PreserveSig]
        int GetUINT32(ref Guid guidKey, out uint punValue);

        [PreserveSig]
        int GetUINT64(ref Guid guidKey, out ulong punValue);

        [PreserveSig]
        int GetDouble(ref Guid guidKey, out double pfValue);

        [PreserveSig]
        int GetGUID(ref Guid guidKey, out Guid pguidValue);

        [PreserveSig]
        int GetStringLength(ref Guid guidKey, out uint pcchLength);

        [PreserveSig]
        int GetString(ref Guid guidKey, IntPtr pwszValue, uint cchBufSize, out uint pcchLength);

        [PreserveSig]
        int GetAllocatedString(ref Guid guidKey, out IntPtr ppwszValue, out uint pcchLength);

        [PreserveSig]
        int GetBlobSize(ref Guid guidKey, out uint pcbBlobSize);

        [PreserveSig]
        int GetBlob(ref Guid guidKey, IntPtr pBuf, uint cbBufSize, out uint pcbBlobSize);

        [PreserveSig]
        int GetAllocatedBlob(ref Guid guidKey, out IntPtr ppBuf, out uint pcbSize);

        [PreserveSig]
        int GetUnknown(ref Guid guidKey, ref Guid riid, out IntPtr ppv);

        [PreserveSig]
        int SetItem(ref Guid guidKey, ref PropVariant value);

        [PreserveSig]
        int DeleteItem(ref Guid guidKey);

        [PreserveSig]
        int DeleteAllItems();

        [PreserveSig]
        int SetUINT32(ref Guid guidKey, uint unValue);

        [PreserveSig]
        int SetUINT64(ref Guid guidKey, ulong unValue);

        [PreserveSig]
        int SetDouble(ref Guid guidKey, double fValue);

        [PreserveSig]
        int SetGUID(ref Guid guidKey, ref Guid guidValue);

        [PreserveSig]
        int SetString(ref Guid guidKey, [MarshalAs(UnmanagedType.LPWStr)] string wszValue);

        [PreserveSig]
        int SetBlob(ref Guid guidKey, IntPtr pBuf, uint cbBufSize);

        [PreserveSig]
        int SetUnknown(ref Guid guidKey, IntPtr pUnknown);

        [PreserveSig]
        int LockStore();

        [PreserveSig]
        int UnlockStore();

        [PreserveSig]
        int GetCount(out uint pcItems);

        [PreserveSig]
        int GetItemByIndex(uint unIndex, out Guid pguidKey, IntPtr pValue);

        [PreserveSig]
        int CopyAllItems(IMFAttributes pDest);

        // IMFSample

        [PreserveSig]
        int GetSampleFlags(out uint pdwSampleFlags);

        [PreserveSig]
        int SetSampleFlags(uint dwSampleFlags);

        [PreserveSig]
        int GetSampleTime(out long phnsSampleTime);

        [PreserveSig]
        int SetSampleTime(long hnsSampleTime);

        [PreserveSig]
        int GetSampleDuration(out long phnsSampleDuration);

        [PreserveSig]
        int SetSampleDuration(long hnsSampleDuration);

        [PreserveSig]
        int GetBufferCount(out uint pdwBufferCount);

        [PreserveSig]
        int GetBufferByIndex(uint dwIndex, out IMFMediaBuffer ppBuffer);

        [PreserveSig]
        int ConvertToContiguousBuffer(out IMFMediaBuffer ppBuffer);

        [PreserveSig]
        int AddBuffer(IMFMediaBuffer pBuffer);

        [PreserveSig]
        int RemoveBufferByIndex(uint dwIndex);

        [PreserveSig]
        int RemoveAllBuffers();

        [PreserveSig]
        int GetTotalLength(out uint pcbTotalLength);

        [PreserveSig]
        int CopyToBuffer(IMFMediaBuffer pBuffer);
    }

    /// <summary>
    /// IMFMediaBuffer: a block of memory holding media data. Lock gives its address until Unlock.
    /// </summary>
    [ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaBuffer
    {
        [PreserveSig]
        int Lock(out IntPtr ppbBuffer, out uint pcbMaxLength, out uint pcbCurrentLength);

        [PreserveSig]
        int Unlock();

        [PreserveSig]
        int GetCurrentLength(out uint pcbCurrentLength);

        [PreserveSig]
        int SetCurrentLength(uint cbCurrentLength);

        [PreserveSig]
        int GetMaxLength(out uint pcbMaxLength);
    }

    /// <summary>
    /// IMFSourceReader: reads decoded samples from a media source. Stream indexes may also be
    /// MF_SOURCE_READER_FIRST_VIDEO_STREAM (0xFFFFFFFC) or, for GetPresentationAttribute, the
    /// media source itself, MF_SOURCE_READER_MEDIASOURCE (0xFFFFFFFF).
    /// </summary>
    [ComImport, Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSourceReader
    {
        [PreserveSig]
        int GetStreamSelection(uint dwStreamIndex, [MarshalAs(UnmanagedType.Bool)] out bool pfSelected);

        [PreserveSig]
        int SetStreamSelection(uint dwStreamIndex, [MarshalAs(UnmanagedType.Bool)] bool fSelected);

        [PreserveSig]
        int GetNativeMediaType(uint dwStreamIndex, uint dwMediaTypeIndex, out IMFMediaType ppMediaType);

        [PreserveSig]
        int GetCurrentMediaType(uint dwStreamIndex, out IMFMediaType ppMediaType);

        /// <summary>
        /// Sets the output type of a stream. pdwReserved must be IntPtr.Zero.
        /// </summary>
        [PreserveSig]
        int SetCurrentMediaType(uint dwStreamIndex, IntPtr pdwReserved, IMFMediaType pMediaType);

        /// <summary>
        /// Seeks. With the empty GUID as time format the position is a VT_I8 in 100 ns units.
        /// </summary>
        [PreserveSig]
        int SetCurrentPosition(ref Guid guidTimeFormat, ref PropVariant varPosition);

        /// <summary>
        /// Reads the next sample. At the end of the stream the flags hold
        /// MF_SOURCE_READERF_ENDOFSTREAM (0x2) and the sample is null.
        /// </summary>
        [PreserveSig]
        int ReadSample(uint dwStreamIndex, uint dwControlFlags, out uint pdwActualStreamIndex, out uint pdwStreamFlags, out long pllTimestamp, out IMFSample ppSample);

        [PreserveSig]
        int Flush(uint dwStreamIndex);

        [PreserveSig]
        int GetServiceForStream(uint dwStreamIndex, ref Guid guidService, ref Guid riid, out IntPtr ppvObject);

        [PreserveSig]
        int GetPresentationAttribute(uint dwStreamIndex, ref Guid guidAttribute, out PropVariant pvarAttribute);
    }
}
