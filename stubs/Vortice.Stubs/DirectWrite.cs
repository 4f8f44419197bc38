// Stand-in for the unserved Vortice.DirectWrite package: only the members 002_LorsaLor calls (a text
// format, a text layout and its measured size), bound to DirectWrite's own COM interfaces through
// their vtables.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectWrite;

public enum FactoryType { Shared = 0 }

public enum FontWeight { Normal = 400 }

public enum FontStyle { Normal = 0 }

public enum FontStretch { Normal = 5 }

public enum TextAlignment { Leading = 0, Trailing = 1, Center = 2 }

public enum ParagraphAlignment { Center = 2 }

/// <summary>DWRITE_TEXT_METRICS: the measured size of a laid-out text.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct TextMetrics
{
    public float Left;
    public float Top;
    public float Width;
    public float WidthIncludingTrailingWhitespace;
    public float Height;
    public float LayoutWidth;
    public float LayoutHeight;
    public uint MaxBidiReorderingDepth;
    public uint LineCount;
}

public static unsafe class DWrite
{
    [DllImport("dwrite.dll")]
    private static extern int DWriteCreateFactory(FactoryType factoryType, Guid* iid, nint* factory);

    public static T DWriteCreateFactory<T>(FactoryType factoryType = FactoryType.Shared) where T : IDWriteFactory
    {
        var iid = typeof(T).GUID;
        nint factory;
        ((Result)DWriteCreateFactory(factoryType, &iid, &factory)).CheckError();
        return (T)Activator.CreateInstance(typeof(T), factory)!;
    }
}

[Guid("b859ee5a-d838-4b5b-a2e8-1adc7d93db48")]
public unsafe class IDWriteFactory : ComObject
{
    public IDWriteFactory(nint nativePtr) : base(nativePtr) { }

    public IDWriteTextFormat CreateTextFormat(string fontFamilyName, FontWeight fontWeight, FontStyle fontStyle,
        FontStretch fontStretch, float fontSize)
    {
        nint format;
        fixed (char* family = fontFamilyName)
        fixed (char* locale = "")
            ((Result)((delegate* unmanaged[Stdcall]<nint, char*, nint, FontWeight, FontStyle, FontStretch, float, char*, nint*, int>)Native.Slot(this, 15))(
                NativePointer, family, 0, fontWeight, fontStyle, fontStretch, fontSize, locale, &format)).CheckError();
        return new IDWriteTextFormat(format);
    }

    public IDWriteTextLayout CreateTextLayout(string text, IDWriteTextFormat textFormat, float maxWidth, float maxHeight)
    {
        nint layout;
        fixed (char* s = text)
            ((Result)((delegate* unmanaged[Stdcall]<nint, char*, uint, nint, float, float, nint*, int>)Native.Slot(this, 18))(
                NativePointer, s, (uint)text.Length, textFormat.NativePointer, maxWidth, maxHeight, &layout)).CheckError();
        return new IDWriteTextLayout(layout);
    }
}

[Guid("9c906818-31d7-4fd3-a151-7c5e225db55a")]
public unsafe class IDWriteTextFormat : ComObject
{
    public IDWriteTextFormat(nint nativePtr) : base(nativePtr) { }

    public TextAlignment TextAlignment
    {
        set => ((Result)((delegate* unmanaged[Stdcall]<nint, TextAlignment, int>)Native.Slot(this, 3))(NativePointer, value)).CheckError();
    }

    public ParagraphAlignment ParagraphAlignment
    {
        set => ((Result)((delegate* unmanaged[Stdcall]<nint, ParagraphAlignment, int>)Native.Slot(this, 4))(NativePointer, value)).CheckError();
    }
}

[Guid("53737037-6d14-410b-9bfe-0b182bb70961")]
public sealed unsafe class IDWriteTextLayout : IDWriteTextFormat
{
    public IDWriteTextLayout(nint nativePtr) : base(nativePtr) { }

    public TextMetrics Metrics
    {
        get
        {
            TextMetrics metrics;
            ((Result)((delegate* unmanaged[Stdcall]<nint, TextMetrics*, int>)Native.Slot(this, 60))(NativePointer, &metrics)).CheckError();
            return metrics;
        }
    }
}
