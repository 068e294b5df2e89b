/*
 * Declares the Media Foundation interfaces so managed code can drive a sink writer. A sink writer
 * takes an output type through AddStream and an input type through SetInputMediaType, then
 * BeginWriting. After that, each frame goes into an IMFMediaBuffer, which is added to an IMFSample
 * stamped with time and duration and passed to WriteSample. DoFinalize ends the file. Every method
 * is PreserveSig, so failures come back as a negative HRESULT instead of an exception, and the
 * caller must check them.
 */
using System;
using System.Runtime.InteropServices;

namespace ZendeRio
{
    // The Media Foundation COM interfaces MfVideoSink calls, each with its real IID and its whole
    // vtable order up to the last method called: COM interop does not inherit vtables, so an
    // interface that derives from IMFAttributes restates its 30 methods first. Slots that are
    // never called are declared with plain pointers; only their place matters.

    [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFAttributes
    {
        /// <summary>
        /// Parameter types in these placeholder slots are arbitrary; a call through one would not
        /// match the native signature.
        /// </summary>
        [PreserveSig] int GetItem(IntPtr a, IntPtr b);
        [PreserveSig] int GetItemType(IntPtr a, IntPtr b);
        [PreserveSig] int CompareItem(IntPtr a, IntPtr b, IntPtr c);
        [PreserveSig] int Compare(IntPtr a, int b, IntPtr c);
        [PreserveSig] int GetUINT32(IntPtr a, IntPtr b);
        [PreserveSig] int GetUINT64(IntPtr a, IntPtr b);
        [PreserveSig] int GetDouble(IntPtr a, IntPtr b);
        [PreserveSig] int GetGUID(IntPtr a, IntPtr b);
        [PreserveSig] int GetStringLength(IntPtr a, IntPtr b);
        [PreserveSig] int GetString(IntPtr a, IntPtr b, int c, IntPtr d);
        [PreserveSig] int GetAllocatedString(IntPtr a, IntPtr b, IntPtr c);
        [PreserveSig] int GetBlobSize(IntPtr a, IntPtr b);
        [PreserveSig] int GetBlob(IntPtr a, IntPtr b, int c, IntPtr d);
        [PreserveSig] int GetAllocatedBlob(IntPtr a, IntPtr b, IntPtr c);
        [PreserveSig] int GetUnknown(IntPtr a, IntPtr b, IntPtr c);
        [PreserveSig] int SetItem(IntPtr a, IntPtr b);
        [PreserveSig] int DeleteItem(IntPtr a);
        [PreserveSig] int DeleteAllItems();
        /// <summary>
        /// The ref Guid passes the key's address, as the native REFGUID expects.
        /// </summary>
        [PreserveSig] int SetUINT32(ref Guid key, int value);
        /// <summary>
        /// A long fills the native 64-bit unsigned slot; values above long.MaxValue would appear
        /// negative on the managed side.
        /// </summary>
        [PreserveSig] int SetUINT64(ref Guid key, long value);
        [PreserveSig] int SetDouble(ref Guid key, double value);
        [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
    }

    [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaType
    {
        [PreserveSig] int GetItem(IntPtr a, IntPtr b);
        [PreserveSig] int GetItemType(IntPtr a, IntPtr b);
        [PreserveSig] int CompareItem(IntPtr a, IntPtr b, IntPtr c);
        [PreserveSig] int Compare(IntPtr a, int b, IntPtr c);
        [PreserveSig] int GetUINT32(IntPtr a, IntPtr b);
        [PreserveSig] int GetUINT64(IntPtr a, IntPtr b);
        [PreserveSig] int GetDouble(IntPtr a, IntPtr b);
        [PreserveSig] int GetGUID(IntPtr a, IntPtr b);
        [PreserveSig] int GetStringLength(IntPtr a, IntPtr b);
        [PreserveSig] int GetString(IntPtr a, IntPtr b, int c, IntPtr d);
        [PreserveSig] int GetAllocatedString(IntPtr a, IntPtr b, IntPtr c);
        [PreserveSig] int GetBlobSize(IntPtr a, IntPtr b);
        [PreserveSig] int GetBlob(IntPtr a, IntPtr b, int c, IntPtr d);
        [PreserveSig] int GetAllocatedBlob(IntPtr a, IntPtr b, IntPtr c);
        [PreserveSig] int GetUnknown(IntPtr a, IntPtr b, IntPtr c);
        [PreserveSig] int SetItem(IntPtr a, IntPtr b);
        [PreserveSig] int DeleteItem(IntPtr a);
        [PreserveSig] int DeleteAllItems();
        /// <summary>
        /// As in IMFAttributes, only these four setters are typed for real calls, and none of
        /// IMFMediaType's own methods after the 30 attribute slots are declared.
        /// </summary>
        [PreserveSig] int SetUINT32(ref Guid key, int value);
        [PreserveSig] int SetUINT64(ref Guid key, long value);
        [PreserveSig] int SetDouble(ref Guid key, double value);
        [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
    }

    [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSample
    {
        [PreserveSig] int GetItem(IntPtr a, IntPtr b);
        [PreserveSig] int GetItemType(IntPtr a, IntPtr b);
        [PreserveSig] int CompareItem(IntPtr a, IntPtr b, IntPtr c);
        [PreserveSig] int Compare(IntPtr a, int b, IntPtr c);
        [PreserveSig] int GetUINT32(IntPtr a, IntPtr b);
        [PreserveSig] int GetUINT64(IntPtr a, IntPtr b);
        [PreserveSig] int GetDouble(IntPtr a, IntPtr b);
        [PreserveSig] int GetGUID(IntPtr a, IntPtr b);
        [PreserveSig] int GetStringLength(IntPtr a, IntPtr b);
        [PreserveSig] int GetString(IntPtr a, IntPtr b, int c, IntPtr d);
        [PreserveSig] int GetAllocatedString(IntPtr a, IntPtr b, IntPtr c);
        [PreserveSig] int GetBlobSize(IntPtr a, IntPtr b);
        [PreserveSig] int GetBlob(IntPtr a, IntPtr b, int c, IntPtr d);
        [PreserveSig] int GetAllocatedBlob(IntPtr a, IntPtr b, IntPtr c);
        [PreserveSig] int GetUnknown(IntPtr a, IntPtr b, IntPtr c);
        [PreserveSig] int SetItem(IntPtr a, IntPtr b);
        [PreserveSig] int DeleteItem(IntPtr a);
        [PreserveSig] int DeleteAllItems();
        /// <summary>
        /// Here the attribute setters are placeholders too, so attributes cannot be set through
        /// IMFSample as declared.
        /// </summary>
        [PreserveSig] int SetUINT32(IntPtr a, int b);
        [PreserveSig] int SetUINT64(IntPtr a, long b);
        [PreserveSig] int SetDouble(IntPtr a, double b);
        [PreserveSig] int SetGUID(IntPtr a, IntPtr b);
        [PreserveSig] int SetString(IntPtr a, IntPtr b);
        [PreserveSig] int SetBlob(IntPtr a, IntPtr b, int c);
        [PreserveSig] int SetUnknown(IntPtr a, IntPtr b);
        /// <summary>
        /// These slots complete the 30 inherited methods, so GetSampleFlags lands in the first slot
        /// that belongs to IMFSample.
        /// </summary>
        [PreserveSig] int LockStore();
        [PreserveSig] int UnlockStore();
        [PreserveSig] int GetCount(IntPtr a);
        [PreserveSig] int GetItemByIndex(int a, IntPtr b, IntPtr c);
        [PreserveSig] int CopyAllItems(IntPtr a);
        [PreserveSig] int GetSampleFlags(IntPtr a);
        [PreserveSig] int SetSampleFlags(int a);
        [PreserveSig] int GetSampleTime(IntPtr a);
        /// <summary>
        /// Media Foundation times are in 100-nanosecond units. For example, one second is
        /// 10,000,000, and one frame at 30 fps lasts 333,333.
        /// </summary>
        [PreserveSig] int SetSampleTime(long time100ns);
        [PreserveSig] int GetSampleDuration(IntPtr a);
        [PreserveSig] int SetSampleDuration(long duration100ns);
        [PreserveSig] int GetBufferCount(IntPtr a);
        [PreserveSig] int GetBufferByIndex(int a, IntPtr b);
        [PreserveSig] int ConvertToContiguousBuffer(IntPtr a);
        [PreserveSig] int AddBuffer(IMFMediaBuffer buffer);
    }

    [ComImport, Guid("045FA593-8799-42b8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaBuffer
    {
        /// <summary>
        /// Not derived from IMFAttributes, so its own methods start right after IUnknown. Lock
        /// returns the writable memory with its capacity and filled length, and must be paired with
        /// Unlock.
        /// </summary>
        [PreserveSig] int Lock(out IntPtr buffer, out int maxLength, out int currentLength);
        [PreserveSig] int Unlock();
        [PreserveSig] int GetCurrentLength(out int length);
        /// <summary>
        /// Sets how many bytes of the locked memory hold valid data.
        /// </summary>
        [PreserveSig] int SetCurrentLength(int length);
    }

    [ComImport, Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSinkWriter
    {
        /// <summary>
        /// Returns the stream index that later calls take.
        /// </summary>
        [PreserveSig] int AddStream(IMFMediaType targetMediaType, out int streamIndex);
        [PreserveSig] int SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes encodingParameters);
        /// <summary>
        /// Called after the stream and its types are set and before any WriteSample.
        /// </summary>
        [PreserveSig] int BeginWriting();
        [PreserveSig] int WriteSample(int streamIndex, IMFSample sample);
        [PreserveSig] int SendStreamTick(int streamIndex, long timestamp);
        [PreserveSig] int PlaceMarker(int streamIndex, IntPtr context);
        [PreserveSig] int NotifyEndOfSegment(int streamIndex);
        [PreserveSig] int Flush(int streamIndex);
        /// <summary>
        /// Only the slot position counts, not the name: this fills the sink writer's Finalize slot,
        /// which completes the file, and no sample may be written after it.
        /// </summary>
        [PreserveSig] int DoFinalize();
    }
}
