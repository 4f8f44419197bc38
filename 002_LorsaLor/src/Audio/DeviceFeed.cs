using System;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace LorsaLor.Audio;

/// <summary>A recording device — a microphone, a line in — through WASAPI in shared mode, asked for
/// the desk's own format so Windows converts whatever the device gives.</summary>
public sealed class DeviceFeed : RingFeed
{
    public override string Name { get; }

    private readonly WasapiCapture _capture;
    private float[] _frames = new float[AudioFormat.Rate / 10 * AudioFormat.Channels];

    /// <param name="deviceId">The endpoint id; null or empty is the default recording device.</param>
    public DeviceFeed(string? deviceId)
    {
        using var devices = new MMDeviceEnumerator();
        var device = string.IsNullOrEmpty(deviceId)
            ? devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
            : devices.GetDevice(deviceId);
        Name = device.FriendlyName;
        _capture = new WasapiCapture(device, true, 20)
        {
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(AudioFormat.Rate, AudioFormat.Channels),
        };
        _capture.DataAvailable += Arrived;
        _capture.StartRecording();
    }

    private void Arrived(object? sender, WaveInEventArgs e)
    {
        // Float samples, interleaved at the device's width: mono goes to both sides, anything past
        // the second channel is left out.
        var samples = MemoryMarshal.Cast<byte, float>(e.Buffer.AsSpan(0, e.BytesRecorded & ~3));
        int channels = Math.Max(1, _capture.WaveFormat.Channels);
        int frames = samples.Length / channels;
        if (_frames.Length < frames * 2) _frames = new float[frames * 2];
        for (int i = 0; i < frames; i++)
        {
            float l = samples[i * channels];
            _frames[2 * i] = l;
            _frames[2 * i + 1] = channels > 1 ? samples[i * channels + 1] : l;
        }
        Ring.Write(_frames.AsSpan(0, frames * 2));
    }

    public override void Dispose()
    {
        try { _capture.StopRecording(); } catch { }
        _capture.Dispose();
    }
}
