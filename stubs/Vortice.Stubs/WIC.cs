// Stand-in for the unserved Vortice.WIC package: only the members 002_LorsaLor calls (decoding a
// picture file to 32-bit BGRA, and writing BGRA pixels as a PNG), bound to the Windows Imaging
// Component's own COM interfaces through their vtables.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using Vortice.Mathematics;

namespace Vortice.WIC;

/// <summary>The WIC pixel formats used here.</summary>
public static class PixelFormat
{
    public static readonly Guid Format32bppBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc90f");
    public static readonly Guid Format32bppPBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc910");
}

/// <summary>The WIC container formats used here.</summary>
public static class ContainerFormat
{
    public static readonly Guid Png = new("1b7cfaf4-713f-473c-bbcd-6137425faeaf");
}

public enum DecodeOptions { CacheOnDemand = 0 }

public enum BitmapEncoderCacheOption { NoCache = 2 }

/// <summary>The WIC factory, created as a COM object (CLSID_WICImagingFactory).</summary>
[Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70")]
public sealed unsafe class IWICImagingFactory : ComObject
{
    private static readonly Guid Clsid = new("cacaf262-9370-4615-a13b-9f5539da4c0a");

    public IWICImagingFactory() => ComUtilities.CreateComInstance(Clsid, ComContext.InprocServer, typeof(IWICImagingFactory).GUID, this);

    public IWICBitmapDecoder CreateDecoderFromFileName(string fileName, FileAccess access, DecodeOptions options = DecodeOptions.CacheOnDemand)
    {
        nint decoder;
        fixed (char* name = fileName)
            ((Result)((delegate* unmanaged[Stdcall]<nint, char*, Guid*, uint, int, nint*, int>)Native.Slot(this, 3))(
                NativePointer, name, null, Access(access), (int)options, &decoder)).CheckError();
        return new IWICBitmapDecoder(decoder);
    }

    public IWICFormatConverter CreateFormatConverter()
    {
        nint converter;
        ((Result)((delegate* unmanaged[Stdcall]<nint, nint*, int>)Native.Slot(this, 10))(NativePointer, &converter)).CheckError();
        return new IWICFormatConverter(converter);
    }

    /// <summary>A stream over a file, opened for reading or writing.</summary>
    public IWICStream CreateStream(string fileName, FileAccess access)
    {
        nint p;
        ((Result)((delegate* unmanaged[Stdcall]<nint, nint*, int>)Native.Slot(this, 14))(NativePointer, &p)).CheckError();
        var stream = new IWICStream(p);
        try { stream.InitializeFromFilename(fileName, Access(access)); }
        catch { stream.Dispose(); throw; }
        return stream;
    }

    /// <summary>An encoder for the container format, already initialised on the stream.</summary>
    public IWICBitmapEncoder CreateEncoder(Guid containerFormat, IWICStream stream, BitmapEncoderCacheOption cacheOption)
    {
        nint p;
        ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, nint*, int>)Native.Slot(this, 8))(NativePointer, &containerFormat, null, &p)).CheckError();
        var encoder = new IWICBitmapEncoder(p);
        try { encoder.Initialize(stream, cacheOption); }
        catch { encoder.Dispose(); throw; }
        return encoder;
    }

    /// <summary>GENERIC_READ and/or GENERIC_WRITE.</summary>
    internal static uint Access(FileAccess access) =>
        ((access & FileAccess.Read) != 0 ? 0x80000000u : 0) | ((access & FileAccess.Write) != 0 ? 0x40000000u : 0);
}

[Guid("9edde9e7-8dee-47ea-99df-e6faf2ed44bf")]
public sealed unsafe class IWICBitmapDecoder : ComObject
{
    public IWICBitmapDecoder(nint nativePtr) : base(nativePtr) { }

    public IWICBitmapFrameDecode GetFrame(uint index)
    {
        nint frame;
        ((Result)((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Native.Slot(this, 13))(NativePointer, index, &frame)).CheckError();
        return new IWICBitmapFrameDecode(frame);
    }
}

/// <summary>Anything WIC can read pixels from: GetSize is slot 3 and CopyPixels slot 7 in each.</summary>
[Guid("00000120-a8f2-4877-ba0a-fd2b6645fb94")]
public unsafe class IWICBitmapSource : ComObject
{
    public IWICBitmapSource(nint nativePtr) : base(nativePtr) { }

    public SizeI Size
    {
        get
        {
            uint w, h;
            ((Result)((delegate* unmanaged[Stdcall]<nint, uint*, uint*, int>)Native.Slot(this, 3))(NativePointer, &w, &h)).CheckError();
            return new SizeI((int)w, (int)h);
        }
    }

    /// <summary>The whole picture, row after row <paramref name="stride"/> bytes apart.</summary>
    public void CopyPixels(uint stride, byte[] buffer)
    {
        fixed (byte* p = buffer)
            ((Result)((delegate* unmanaged[Stdcall]<nint, void*, uint, uint, byte*, int>)Native.Slot(this, 7))(
                NativePointer, null, stride, (uint)buffer.Length, p)).CheckError();
    }
}

[Guid("3b16811b-6a43-4ec9-a813-3d930c13b940")]
public sealed class IWICBitmapFrameDecode : IWICBitmapSource
{
    public IWICBitmapFrameDecode(nint nativePtr) : base(nativePtr) { }
}

[Guid("00000301-a8f2-4877-ba0a-fd2b6645fb94")]
public sealed unsafe class IWICFormatConverter : IWICBitmapSource
{
    public IWICFormatConverter(nint nativePtr) : base(nativePtr) { }

    /// <summary>Converts <paramref name="source"/> to <paramref name="format"/>, with no dithering and no palette.</summary>
    public void Initialize(IWICBitmapSource source, Guid format) =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, nint, Guid*, int, nint, double, int, int>)Native.Slot(this, 8))(
            NativePointer, source.NativePointer, &format, 0, 0, 0.0, 0)).CheckError();
}

[Guid("135ff860-22b7-4ddf-b0f6-218f4f299a43")]
public sealed unsafe class IWICStream : ComStream
{
    public IWICStream(nint nativePtr) : base(nativePtr) { }

    internal void InitializeFromFilename(string fileName, uint access)
    {
        fixed (char* name = fileName)
            ((Result)((delegate* unmanaged[Stdcall]<nint, char*, uint, int>)Native.Slot(this, 15))(NativePointer, name, access)).CheckError();
    }
}

[Guid("00000103-a8f2-4877-ba0a-fd2b6645fb94")]
public sealed unsafe class IWICBitmapEncoder : ComObject
{
    public IWICBitmapEncoder(nint nativePtr) : base(nativePtr) { }

    internal void Initialize(IWICStream stream, BitmapEncoderCacheOption cacheOption) =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, nint, int, int>)Native.Slot(this, 3))(NativePointer, stream.NativePointer, (int)cacheOption)).CheckError();

    /// <summary>A new frame, with the encoder's options for it.</summary>
    public IWICBitmapFrameEncode CreateNewFrame(out IPropertyBag2 encoderOptions)
    {
        nint frame, options;
        ((Result)((delegate* unmanaged[Stdcall]<nint, nint*, nint*, int>)Native.Slot(this, 10))(NativePointer, &frame, &options)).CheckError();
        encoderOptions = new IPropertyBag2(options);
        return new IWICBitmapFrameEncode(frame);
    }

    public void Commit() => ((Result)((delegate* unmanaged[Stdcall]<nint, int>)Native.Slot(this, 11))(NativePointer)).CheckError();
}

[Guid("00000105-a8f2-4877-ba0a-fd2b6645fb94")]
public sealed unsafe class IWICBitmapFrameEncode : ComObject
{
    public IWICBitmapFrameEncode(nint nativePtr) : base(nativePtr) { }

    public void Initialize(IPropertyBag2? encoderOptions) =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, nint, int>)Native.Slot(this, 3))(NativePointer, Native.Ptr(encoderOptions))).CheckError();

    public void SetSize(uint width, uint height) =>
        ((Result)((delegate* unmanaged[Stdcall]<nint, uint, uint, int>)Native.Slot(this, 4))(NativePointer, width, height)).CheckError();

    /// <summary>Asks for a pixel format; WIC writes back the nearest one it can encode.</summary>
    public void SetPixelFormat(ref Guid pixelFormat)
    {
        fixed (Guid* p = &pixelFormat)
            ((Result)((delegate* unmanaged[Stdcall]<nint, Guid*, int>)Native.Slot(this, 6))(NativePointer, p)).CheckError();
    }

    public void WritePixels(uint lineCount, uint stride, byte[] pixels)
    {
        fixed (byte* p = pixels)
            ((Result)((delegate* unmanaged[Stdcall]<nint, uint, uint, uint, byte*, int>)Native.Slot(this, 10))(
                NativePointer, lineCount, stride, (uint)pixels.Length, p)).CheckError();
    }

    public void Commit() => ((Result)((delegate* unmanaged[Stdcall]<nint, int>)Native.Slot(this, 12))(NativePointer)).CheckError();
}
