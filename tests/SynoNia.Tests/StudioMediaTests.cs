using System.Text;
using LorsaLor.Media;
using SynoNia.Core.Studio;

namespace SynoNia.Tests;

public class StudioMediaTests
{
    [Fact]
    public void CameraFormatsAreNamedAsCameraModesRankThem()
    {
        // The camera list names each mode's format by Mf.SubtypeName; CameraModes ranks and sets aside formats by those names.
        static Guid Fourcc(string f) => new(BitConverter.ToInt32(Encoding.ASCII.GetBytes(f)), 0, 0x10, 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71);

        Assert.Equal([0, 1, 2], new[] { "NV12", "YUY2", "MJPG" }.Select(f => CameraModes.FormatRank(Mf.SubtypeName(Fourcc(f)))));
        Assert.True(CameraModes.IsCameraCodec(Mf.SubtypeName(Fourcc("H264"))));
    }
}
