using System.Runtime.InteropServices;

namespace SynoNia.Streaming;

/// <summary>
/// The COM marker that says an object may be called from any thread, so Windows calls it
/// directly instead of through a proxy (audio activation completes on a thread of its own).
/// </summary>
[ComImport]
[Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IAgileObject
{
}
