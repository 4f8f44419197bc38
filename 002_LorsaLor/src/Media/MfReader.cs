using System.Runtime.InteropServices;
using LorsaLor.Gpu;
using SharpGen.Runtime;
using SynoNia.Core.Studio;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace LorsaLor.Media;

/// <summary>
/// One Media Foundation source reader over a camera or a media file. Pictures come out as 32-bit RGB,
/// decoded and converted on the studio's own GPU device where the decoder can work there (else in
/// memory), and sound as interleaved float samples at the file's own rate.
/// </summary>
public sealed class MfReader : IDisposable
{
    private const int AnyStream = (int)SourceReaderIndex.AnyStream;

    private readonly IMFSourceReader _reader;
    private readonly IMFMediaSource? _source;
    private readonly IMFDXGIDeviceManager _manager;
    private readonly int _videoStream = -1, _audioStream = -1;
    private bool _videoEnded, _audioEnded;

    public int Width { get; private set; }
    public int Height { get; private set; }
    /// <summary>True when pictures come as RGB32, whose fourth byte is not alpha; false for ARGB32.</summary>
    public bool IsRgb32 { get; }
    public bool HasVideo => _videoStream >= 0;
    /// <summary>The sound's rate and channels; both 0 when there is no sound.</summary>
    public int AudioRate { get; }
    public int AudioChannels { get; }
    /// <summary>The picture rate, 0 when the source does not say.</summary>
    public double Fps { get; private set; }
    /// <summary>The length of a file; zero for a camera.</summary>
    public TimeSpan Duration { get; }

    /// <summary>
    /// Opens a camera by its symbolic link in exactly the given mode. <paramref name="onSource"/> gets
    /// the device before anything can block, so another thread can shut it down.
    /// </summary>
    public static MfReader OpenCamera(GpuDevice gpu, string symbolicLink, CameraMode mode, Action<IMFMediaSource>? onSource = null)
    {
        Mf.Start();
        IMFMediaSource source;
        using (var attributes = MediaFactory.MFCreateAttributes(2))
        {
            attributes.Set(CaptureDeviceAttributeKeys.SourceType, CaptureDeviceAttributeKeys.SourceTypeVidcap).CheckError();
            attributes.Set(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink, symbolicLink).CheckError();
            source = MediaFactory.MFCreateDeviceSource(attributes);
        }
        onSource?.Invoke(source);
        IMFDXGIDeviceManager? manager = null;
        IMFSourceReader? reader = null;
        try
        {
            manager = Manager(gpu);
            using (var attributes = ReaderAttributes(manager))
                reader = MediaFactory.MFCreateSourceReaderFromMediaSource(source, attributes);
            // The camera's own type is set first, so the decoder and converter added for RGB32 start
            // from this mode rather than from whichever one the reader would pick.
            using (var native = FindMode(reader, mode)
                       ?? throw new NotSupportedException($"the camera does not offer {mode.Width}x{mode.Height} at {mode.Fps} fps in {mode.Format}"))
                reader.SetCurrentMediaType((int)SourceReaderIndex.FirstVideoStream, native);
            return new MfReader(reader, source, manager, withSound: false);
        }
        catch
        {
            reader?.Dispose();
            manager?.Dispose();
            try { source.Shutdown(); } catch { }
            source.Dispose();
            throw;
        }
    }

    /// <summary>Opens a media file, its first picture stream and its first sound stream.</summary>
    /// <exception cref="NotSupportedException">The file is of a kind Windows has no reader or decoder for.</exception>
    public static MfReader OpenFile(GpuDevice gpu, string path)
    {
        Mf.Start();
        IMFDXGIDeviceManager? manager = null;
        IMFSourceReader? reader = null;
        try
        {
            manager = Manager(gpu);
            using (var attributes = ReaderAttributes(manager))
                reader = MediaFactory.MFCreateSourceReaderFromURL(path, attributes);
            return new MfReader(reader, null, manager, withSound: true);
        }
        catch (Exception e)
        {
            reader?.Dispose();
            manager?.Dispose();
            // MF_E_UNSUPPORTED_BYTESTREAM_TYPE, MF_E_INVALIDMEDIATYPE, MF_E_TOPO_CODEC_NOT_FOUND.
            if (e is SharpGenException && (uint)e.HResult is 0xC00D36C4 or 0xC00D36B4 or 0xC00D5212)
                throw new NotSupportedException($"Windows cannot play {Path.GetFileName(path)}: no reader or decoder for this kind of file", e);
            throw;
        }
    }

    private MfReader(IMFSourceReader reader, IMFMediaSource? source, IMFDXGIDeviceManager manager, bool withSound)
    {
        _reader = reader;
        _source = source;
        _manager = manager;
        // The first picture stream and, where asked for, the first sound stream are read; the rest
        // are left off. Past the last stream GetCurrentMediaType fails.
        for (var i = 0; ; i++)
        {
            Guid major;
            try { using var type = reader.GetCurrentMediaType(i); major = type.GetGUID(MediaTypeAttributeKeys.MajorType); }
            catch (SharpGenException) { break; }
            var video = major == MediaTypeGuids.Video && _videoStream < 0;
            var sound = withSound && major == MediaTypeGuids.Audio && _audioStream < 0;
            reader.SetStreamSelection(i, video || sound);
            if (video) _videoStream = i;
            if (sound) _audioStream = i;
        }
        if (_videoStream < 0 && _audioStream < 0) throw new NotSupportedException("there is neither a picture nor sound in it");

        if (_videoStream >= 0)
        {
            ulong size;
            using (var native = reader.GetCurrentMediaType(_videoStream))
            {
                size = native.GetUInt64(MediaTypeAttributeKeys.FrameSize);
                IsRgb32 = native.GetGUID(MediaTypeAttributeKeys.Subtype) != VideoFormatGuids.Argb32;
            }
            using var output = MediaFactory.MFCreateMediaType();
            output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
            output.Set(MediaTypeAttributeKeys.Subtype, IsRgb32 ? VideoFormatGuids.Rgb32 : VideoFormatGuids.Argb32).CheckError();
            output.Set(MediaTypeAttributeKeys.FrameSize, size).CheckError();
            // A positive stride asks for the rows top first, as the texture takes them, when a
            // picture comes in memory (RGB is bottom first otherwise).
            output.Set(MediaTypeAttributeKeys.DefaultStride, (uint)(size >> 32) * 4).CheckError();
            reader.SetCurrentMediaType(_videoStream, output);
            ReadVideoType();
        }
        if (_audioStream >= 0)
        {
            using (var output = MediaFactory.MFCreateMediaType())
            {
                output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio).CheckError();
                output.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Float).CheckError();
                reader.SetCurrentMediaType(_audioStream, output);
            }
            using var type = reader.GetCurrentMediaType(_audioStream);
            AudioRate = (int)type.GetUInt32(MediaTypeAttributeKeys.AudioSamplesPerSecond);
            AudioChannels = (int)type.GetUInt32(MediaTypeAttributeKeys.AudioNumChannels);
        }
        _videoEnded = _videoStream < 0;
        _audioEnded = _audioStream < 0;
        // A camera has no duration, and keeps zero.
        try { Duration = TimeSpan.FromTicks((long)reader.GetPresentationAttribute((int)SourceReaderIndex.MediaSource, PresentationDescriptionAttributeKeys.Duration)); }
        catch (SharpGenException) { }
    }

    /// <summary>Back to <paramref name="position"/>; the streams that had ended run again.</summary>
    public void Seek(TimeSpan position)
    {
        _reader.SetCurrentPosition(position.Ticks);
        _videoEnded = _videoStream < 0;
        _audioEnded = _audioStream < 0;
    }

    /// <summary>
    /// The next picture or piece of sound, whichever stream has it first. Blocks until there is one.
    /// End comes once every stream read has ended; Nothing stands for a read that brought no sample.
    /// </summary>
    public MfPacket Read()
    {
        var sample = _reader.ReadSample(AnyStream, 0, out var stream, out var flags, out var time);
        if ((flags & SourceReaderFlag.Error) != 0)
        {
            sample?.Dispose();
            throw new IOException("the media source stopped with an error");
        }
        if (stream == _videoStream && (flags & SourceReaderFlag.CurrentMediaTypeChanged) != 0) ReadVideoType();
        if ((flags & SourceReaderFlag.EndOfStream) != 0)
        {
            if (stream == _videoStream) _videoEnded = true;
            if (stream == _audioStream) _audioEnded = true;
        }
        if (sample is null) return new MfPacket { Kind = _videoEnded && _audioEnded ? MfPacketKind.End : MfPacketKind.Nothing };
        if (stream == _videoStream) return Picture(sample, time);
        if (stream == _audioStream) return Sound(sample, time);
        sample.Dispose();
        return new MfPacket { Kind = MfPacketKind.Nothing };
    }

    private static MfPacket Picture(IMFSample sample, long time)
    {
        var buffer = sample.GetBufferByIndex(0);
        using (var dxgi = buffer.QueryInterfaceOrNull<IMFDXGIBuffer>())
        {
            if (dxgi is not null)
                return new MfPacket
                {
                    Kind = MfPacketKind.Video, Time100ns = time, Sample = sample, Buffer = buffer,
                    Texture = dxgi.GetResource<ID3D11Texture2D>(), Subresource = dxgi.SubresourceIndex,
                };
        }
        var picture = buffer.QueryInterfaceOrNull<IMF2DBuffer>();
        if (picture is not null)
        {
            picture.Lock2D(out var scan0, out var pitch);
            return new MfPacket { Kind = MfPacketKind.Video, Time100ns = time, Sample = sample, Buffer = buffer, Locked2D = picture, Data = scan0, Pitch = pitch };
        }
        buffer.Lock(out var data, out _, out _);
        return new MfPacket { Kind = MfPacketKind.Video, Time100ns = time, Sample = sample, Buffer = buffer, Locked = true, Data = data };
    }

    private static MfPacket Sound(IMFSample sample, long time)
    {
        using (sample)
        using (var buffer = sample.ConvertToContiguousBuffer())
        {
            buffer.Lock(out var data, out _, out var length);
            try
            {
                var audio = new float[length / sizeof(float)];
                Marshal.Copy(data, audio, 0, audio.Length);
                return new MfPacket { Kind = MfPacketKind.Audio, Time100ns = time, Audio = audio };
            }
            finally { buffer.Unlock(); }
        }
    }

    /// <summary>The picture's size and rate as the reader now gives it.</summary>
    private void ReadVideoType()
    {
        using var type = _reader.GetCurrentMediaType(_videoStream);
        var size = type.GetUInt64(MediaTypeAttributeKeys.FrameSize);
        Width = (int)(size >> 32);
        Height = (int)(size & 0xFFFFFFFF);
        // The rate is packed like the size, numerator high and denominator low.
        try
        {
            var rate = type.GetUInt64(MediaTypeAttributeKeys.FrameRate);
            var den = (uint)(rate & 0xFFFFFFFF);
            Fps = den > 0 ? (double)(rate >> 32) / den : 0;
        }
        catch (SharpGenException) { Fps = 0; }
    }

    /// <summary>The camera's native type with the mode's size, rounded rate and format, or null.</summary>
    private static IMFMediaType? FindMode(IMFSourceReader reader, CameraMode mode)
    {
        for (var i = 0; ; i++)
        {
            IMFMediaType type;
            try { type = reader.GetNativeMediaType((int)SourceReaderIndex.FirstVideoStream, i); }
            catch (SharpGenException) { return null; }
            var size = type.GetUInt64(MediaTypeAttributeKeys.FrameSize);
            ulong rate = 0;
            try { rate = type.GetUInt64(MediaTypeAttributeKeys.FrameRate); } catch (SharpGenException) { }
            var den = (uint)(rate & 0xFFFFFFFF);
            var fps = den > 0 ? (int)Math.Round((double)(rate >> 32) / den) : 0;
            if ((int)(size >> 32) == mode.Width && (int)(size & 0xFFFFFFFF) == mode.Height && fps == mode.Fps &&
                (mode.Format.Length == 0 || Mf.SubtypeName(type.GetGUID(MediaTypeAttributeKeys.Subtype)).Equals(mode.Format, StringComparison.OrdinalIgnoreCase)))
                return type;
            type.Dispose();
        }
    }

    /// <summary>A device manager holding the studio's device, so decoding and converting run on it.</summary>
    private static IMFDXGIDeviceManager Manager(GpuDevice gpu)
    {
        var manager = MediaFactory.MFCreateDXGIDeviceManager(out var token);
        try { manager.ResetDevice(gpu.Device, token); }
        catch { manager.Dispose(); throw; }
        return manager;
    }

    /// <summary>The reader works on the studio's device, and adds the decoder and converter that RGB32 and float sound need.</summary>
    private static IMFAttributes ReaderAttributes(IMFDXGIDeviceManager manager)
    {
        var attributes = MediaFactory.MFCreateAttributes(3);
        attributes.Set(SourceReaderAttributeKeys.D3DManager, manager).CheckError();
        attributes.Set(SourceReaderAttributeKeys.EnableAdvancedVideoProcessing, 1u).CheckError();
        attributes.Set(SourceReaderAttributeKeys.ReadwriteEnableHardwareTransforms, 1u).CheckError();
        return attributes;
    }

    public void Dispose()
    {
        _reader.Dispose();
        // A camera is shut down as well, so the device is free for the next one to open it.
        if (_source is not null)
        {
            try { _source.Shutdown(); } catch { }
            _source.Dispose();
        }
        _manager.Dispose();
    }
}
