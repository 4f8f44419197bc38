// Stand-in for the unserved Vortice.Direct2D1 package: only the members 002_LorsaLor calls (a Direct2D
// device context drawing a DirectWrite text layout into a DXGI surface), bound to Direct2D's own COM
// interfaces through their vtables.
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

/// <summary>
/// Only the single-threaded factory exists in this stub; Direct2D also has a multi-threaded one
/// (1).
/// </summary>
public enum FactoryType { SingleThreaded = 0 }

public enum DeviceContextOptions { None = 0 }

[Flags]
public enum BitmapOptions { Target = 1, CannotDraw = 2 }

/// <summary>
/// Only Grayscale is defined here; Direct2D's enum also has Default (0), ClearType (1) and Aliased
/// (3).
/// </summary>
public enum TextAntialiasMode { Grayscale = 2 }

/// <summary>How a bitmap is made: its pixel format, dots per inch and use.</summary>
public sealed class BitmapProperties1
{
    public DCommon.PixelFormat PixelFormat;
    public float DpiX;
    public float DpiY;
    public BitmapOptions BitmapOptions;

    public BitmapProperties1(DCommon.PixelFormat pixelFormat, float dpiX, float dpiY, BitmapOptions bitmapOptions)
    {
        PixelFormat = pixelFormat;
        DpiX = dpiX;
        DpiY = dpiY;
        BitmapOptions = bitmapOptions;
    }

    /// <summary>D2D1_BITMAP_PROPERTIES1, with no colour context.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Native
    {
        public DCommon.PixelFormat PixelFormat;
        public float DpiX, DpiY;
        public BitmapOptions BitmapOptions;
        public nint ColorContext;
    }
}

public static unsafe class D2D1
{
    [DllImport("d2d1.dll")]
    private static extern int D2D1CreateFactory(FactoryType factoryType, Guid* riid, void* options, nint* factory);

    public static T D2D1CreateFactory<T>(FactoryType factoryType = FactoryType.SingleThreaded) where T : ID2D1Factory1
    {
        var iid = typeof(T).GUID;
        nint factory;
        ((Result)D2D1CreateFactory(factoryType, &iid, null, &factory)).CheckError();
        return (T)Activator.CreateInstance(typeof(T), factory)!;
    }
}

[Guid("bb12d362-daee-4b9a-aa1d-14ba401cfa1f")]
public unsafe class ID2D1Factory1 : ComObject
{
    public ID2D1Factory1(nint nativePtr) : base(nativePtr) { }

    public ID2D1Device CreateDevice(IDXGIDevice dxgiDevice)
    {
        nint device;
        ((Result)((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Vortice.Native.Slot(this, 17))(NativePointer, dxgiDevice.NativePointer, &device)).CheckError();
        return new ID2D1Device(device);
    }
}

[Guid("47dd575d-ac05-4cdd-8049-9b02cd16f44c")]
public sealed unsafe class ID2D1Device : ComObject
{
    public ID2D1Device(nint nativePtr) : base(nativePtr) { }

    public ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options)
    {
        nint context;
        ((Result)((delegate* unmanaged[Stdcall]<nint, DeviceContextOptions, nint*, int>)Vortice.Native.Slot(this, 4))(NativePointer, options, &context)).CheckError();
        return new ID2D1DeviceContext(context);
    }
}

[Guid("65019f75-8da2-497c-b32c-dfa34e48ede6")]
public class ID2D1Image : ComObject
{
    public ID2D1Image(nint nativePtr) : base(nativePtr) { }
}

[Guid("a898a84c-3873-4588-b08b-ebbf978df041")]
public sealed class ID2D1Bitmap1 : ID2D1Image
{
    public ID2D1Bitmap1(nint nativePtr) : base(nativePtr) { }
}

[Guid("2cd906a8-12e2-11dc-9fed-001143a055f9")]
public class ID2D1Brush : ComObject
{
    public ID2D1Brush(nint nativePtr) : base(nativePtr) { }
}

[Guid("2cd906a9-12e2-11dc-9fed-001143a055f9")]
public sealed class ID2D1SolidColorBrush : ID2D1Brush
{
    public ID2D1SolidColorBrush(nint nativePtr) : base(nativePtr) { }
}

/// <summary>ID2D1DeviceContext: its ID2D1RenderTarget slots first, then its own from 57 on.</summary>
[Guid("e8f7fe7a-191c-466d-ad95-975678bda998")]
public sealed unsafe class ID2D1DeviceContext : ComObject
{
    public ID2D1DeviceContext(nint nativePtr) : base(nativePtr) { }

    public ID2D1Bitmap1 CreateBitmapFromDxgiSurface(IDXGISurface surface, BitmapProperties1 properties)
    {
        var native = new BitmapProperties1.Native
        {
            PixelFormat = properties.PixelFormat, DpiX = properties.DpiX, DpiY = properties.DpiY,
            BitmapOptions = properties.BitmapOptions,
        };
        nint bitmap;
        ((Result)((delegate* unmanaged[Stdcall]<nint, nint, BitmapProperties1.Native*, nint*, int>)Vortice.Native.Slot(this, 62))(
            NativePointer, surface.NativePointer, &native, &bitmap)).CheckError();
        return new ID2D1Bitmap1(bitmap);
    }

    public ID2D1SolidColorBrush CreateSolidColorBrush(Color4 color)
    {
        nint brush;
        ((Result)((delegate* unmanaged[Stdcall]<nint, Color4*, void*, nint*, int>)Vortice.Native.Slot(this, 8))(NativePointer, &color, null, &brush)).CheckError();
        return new ID2D1SolidColorBrush(brush);
    }

    /// <summary>What is drawn into; null lets the last target go.</summary>
    public ID2D1Image? Target
    {
        // Write-only in this stub, unlike Direct2D, whose GetTarget reads the target back.
        set => ((delegate* unmanaged[Stdcall]<nint, nint, void>)Vortice.Native.Slot(this, 74))(NativePointer, Vortice.Native.Ptr(value));
    }

    public TextAntialiasMode TextAntialiasMode
    {
        set => ((delegate* unmanaged[Stdcall]<nint, TextAntialiasMode, void>)Vortice.Native.Slot(this, 34))(NativePointer, value);
    }

    public void BeginDraw() => ((delegate* unmanaged[Stdcall]<nint, void>)Vortice.Native.Slot(this, 48))(NativePointer);

    /// <summary>Fills the whole target with one colour; null is transparent black.</summary>
    public void Clear(Color4? clearColor)
    {
        var color = clearColor.GetValueOrDefault();
        ((delegate* unmanaged[Stdcall]<nint, Color4*, void>)Vortice.Native.Slot(this, 47))(NativePointer, clearColor.HasValue ? &color : null);
    }

    public void DrawTextLayout(Vector2 origin, IDWriteTextLayout textLayout, ID2D1Brush defaultForegroundBrush) =>
        ((delegate* unmanaged[Stdcall]<nint, Vector2, nint, nint, int, void>)Vortice.Native.Slot(this, 28))(
            NativePointer, origin, textLayout.NativePointer, defaultForegroundBrush.NativePointer, 0);

    /// <summary>Ends drawing; a failure of anything drawn since BeginDraw shows here.</summary>
    public Result EndDraw() => ((delegate* unmanaged[Stdcall]<nint, ulong*, ulong*, int>)Vortice.Native.Slot(this, 49))(NativePointer, null, null);
}
