// Part of the stand-in for the unserved Vortice.WIC, Vortice.MediaFoundation, Vortice.Direct2D1 and
// Vortice.DirectWrite packages: the one helper their thin bindings share, reaching a method of a
// COM interface through its vtable, as the generated code of the real packages does.
using SharpGen.Runtime;

namespace Vortice;

internal static unsafe class Native
{
    /// <summary>The function pointer in slot <paramref name="index"/> of the object's vtable.</summary>
    public static void* Slot(CppObject obj, int index) => (*(void***)obj.NativePointer)[index];

    /// <summary>The object's pointer, or zero for a null object (an optional argument).</summary>
    public static nint Ptr(CppObject? obj) => obj?.NativePointer ?? 0;
}
