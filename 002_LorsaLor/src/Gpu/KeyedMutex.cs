using SharpGen.Runtime;
using Vortice.DXGI;

namespace LorsaLor.Gpu;

public static class KeyedMutex
{
    /// <summary>
    /// 258 matches the Win32 WAIT_TIMEOUT return code.
    /// </summary>
    public const int WaitTimeout = 258;

    /// <summary>
    /// Acquires the mutex on <paramref name="key"/> within <paramref name="ms"/> milliseconds; false
    /// when it is still held elsewhere. Called through the vtable, because the binding's AcquireSync
    /// does not say that it timed out.
    /// </summary>
    public static unsafe bool TryAcquire(IDXGIKeyedMutex mutex, ulong key, uint ms)
    {
        // IDXGIKeyedMutex::AcquireSync is slot 8, after IUnknown, IDXGIObject and IDXGIDeviceSubObject.
        var hr = ((delegate* unmanaged[Stdcall]<nint, ulong, uint, int>)(*(void***)mutex.NativePointer)[8])(mutex.NativePointer, key, ms);
        if (hr == WaitTimeout) return false;
        new Result(hr).CheckError();
        return true;
    }
}
