namespace LorsaLor.Gpu;

public static class KeyedMutex
{
    /// <summary>
    /// 258 matches the Win32 WAIT_TIMEOUT return code.
    /// </summary>
    public const int WaitTimeout = 258;
}
