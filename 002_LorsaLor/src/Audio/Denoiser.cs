using System;
using System.Runtime.InteropServices;

namespace LorsaLor.Audio;

/// <summary>
/// Takes steady noise — a fan, a hum, a keyboard — out of a voice with RNNoise, one state per channel.
/// RNNoise works on 480 frames at 48 kHz and hands each one back a frame late; the block it gives out
/// is one more frame late, so a block of any length can be served: 960 frames in all. The amount mixes
/// the denoised sound with the untouched one delayed the same, and at 0 it is that untouched sound.
/// The library is native and comes beside the program; without it <see cref="Available"/> is false
/// and <see cref="Why"/> says so.
/// </summary>
public sealed unsafe class Denoiser : IDisposable
{
    private const int Frame = 480;

    private static readonly nint Library = Load(out _why);
    private static readonly string _why;
    private static readonly delegate* unmanaged[Cdecl]<nint, nint> Create;
    private static readonly delegate* unmanaged[Cdecl]<nint, void> Destroy;
    private static readonly delegate* unmanaged[Cdecl]<nint, float*, float*, float> ProcessFrame;

    static Denoiser()
    {
        if (Library == 0) return;
        Create = (delegate* unmanaged[Cdecl]<nint, nint>)NativeLibrary.GetExport(Library, "rnnoise_create");
        Destroy = (delegate* unmanaged[Cdecl]<nint, void>)NativeLibrary.GetExport(Library, "rnnoise_destroy");
        ProcessFrame = (delegate* unmanaged[Cdecl]<nint, float*, float*, float>)NativeLibrary.GetExport(Library, "rnnoise_process_frame");
    }

    private static nint Load(out string why)
    {
        why = "";
        if (NativeLibrary.TryLoad("rnnoise", typeof(Denoiser).Assembly, null, out var lib)
            && NativeLibrary.TryGetExport(lib, "rnnoise_create", out _)
            && NativeLibrary.TryGetExport(lib, "rnnoise_destroy", out _)
            && NativeLibrary.TryGetExport(lib, "rnnoise_process_frame", out _))
            return lib;
        why = "noise removal is off: the RNNoise library (rnnoise) is not beside the program";
        return 0;
    }

    /// <summary>Whether the RNNoise library was found and loaded.</summary>
    public static bool Available => Library != 0;
    /// <summary>Why it is not available; empty when it is.</summary>
    public static string Why => _why;

    private readonly int _channels;
    private readonly nint[] _states;
    private readonly float[][] _in, _dry;
    private readonly float[] _wet = new float[Frame], _out;
    private int _fill;

    public Denoiser(int channels)
    {
        if (!Available) throw new InvalidOperationException(Why);
        _channels = channels;
        _states = new nint[channels];
        _in = new float[channels][];
        _dry = new float[channels][];
        for (int c = 0; c < channels; c++)
        {
            _in[c] = new float[Frame];
            _dry[c] = new float[Frame];
            _states[c] = Create(0);   // the model built into the library
        }
        _out = new float[Frame * channels];
    }

    /// <summary>Denoises interleaved samples in place.</summary>
    /// <param name="amount">0 gives the untouched sound, 1 the fully denoised one.</param>
    public void Process(Span<float> block, double amount)
    {
        for (int f = 0; f + _channels <= block.Length; f += _channels)
        {
            for (int c = 0; c < _channels; c++)
            {
                _in[c][_fill] = block[f + c];
                block[f + c] = _out[_fill * _channels + c];
            }
            if (++_fill == Frame) { Run((float)amount); _fill = 0; }
        }
    }

    private void Run(float amount)
    {
        for (int c = 0; c < _channels; c++)
        {
            var input = _in[c];
            // RNNoise takes samples on the scale of 16-bit audio.
            for (int i = 0; i < Frame; i++) input[i] *= 32768f;
            fixed (float* i = input, o = _wet) ProcessFrame(_states[c], o, i);
            // The untouched sound is held back the frame RNNoise holds its own.
            var dry = _dry[c];
            for (int i = 0; i < Frame; i++)
            {
                float d = dry[i];
                _out[i * _channels + c] = amount <= 0 ? d : d + (_wet[i] / 32768f - d) * amount;
                dry[i] = input[i] / 32768f;
            }
        }
    }

    public void Dispose()
    {
        for (int c = 0; c < _states.Length; c++)
            if (_states[c] != 0) { Destroy(_states[c]); _states[c] = 0; }
    }
}
