/*
SyncTest.cs

The lip-sync measurement: a flashing quad and a beep once a second, rendered through the
compositor, encoded the way a recording encodes, and then the written FILE is decoded again:
the time of each beep against the time of each flash.
*/

using LorsaLor.Audio;
using LorsaLor.Gpu;
using LorsaLor.Sources;
using LorsaLor.Streamlabs;
using SynoNia.Core.Studio;
using SynoNia.Core.Streaming;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace LorsaLor;

public static class SyncTest
{
   const int W = 1280, H = 720, Fps = 60, Seconds = 10;

   public static int Run(string ffmpeg, string outFile, bool gpuEncode = false)
   {
      // The picture either goes raw through the output pump and is encoded by ffmpeg, or arrives
      // hardware-encoded from the compositor's texture and is copied. The beep goes through the
      // mixer. What is measured is flash against beep in what ffmpeg wrote.
      using var gpu = GpuDevice.Create(true);
      var pid = Environment.ProcessId.ToString(CultureInfo.InvariantCulture);
      var track = new GpuEncodeTrack(W, H, Fps, 1, StreamCodec.H264, 6000, 6000, 6000, false, 2, 2, 5, 1, 4, 1,
         true, true, 2, @"\\.\pipe\melvitra-sync-v-" + pid);
      IEnumerable<string> pipeIn = gpuEncode ? GpuEncodePlan.InputArgs([track]) : ["-f", "rawvideo", "-pix_fmt", "nv12", "-video_size", $"{W}x{H}", "-framerate", Fps.ToString(CultureInfo.InvariantCulture), "-i", @"\\.\pipe\melvitra-sync-v-" + pid];
      string[] venc = gpuEncode ? ["-c:v", "copy"] : ["-c:v", "h264_nvenc", "-preset", "p5", "-rc", "cbr", "-b:v", "6000k", "-g", "120", "-bf", "0"];
      // The out buffer, 2764800 bytes, holds two 1280x720 NV12 frames at 1382400 bytes each.
      using var video = new NamedPipeServerStream("melvitra-sync-v-" + pid, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 2764800);
      using var audio = new NamedPipeServerStream("melvitra-sync-a-" + pid, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 1048576);
      var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false };
      foreach (var a in new[] { "-hide_banner", "-loglevel", "error" })
         psi.ArgumentList.Add(a);
      foreach (var a in pipeIn)
         psi.ArgumentList.Add(a);
      foreach (var a in new[] { "-f", "f32le", "-ar", "48000", "-ac", "2", "-thread_queue_size", "4096",
         "-i", @"\\.\pipe\melvitra-sync-a-" + pid, "-map", "0:v", "-map", "1:a" })
         psi.ArgumentList.Add(a);
      foreach (var a in venc)
         psi.ArgumentList.Add(a);
      // aresample with async lets ffmpeg stretch or pad audio to its timestamps instead of
      // drifting.
      foreach (var a in new[] { "-af", "aresample=async=1000", "-c:a", "aac", "-b:a", "160k", "-y", outFile })
         psi.ArgumentList.Add(a);
      var enc = Process.Start(psi)!;
      video.WaitForConnection();
      // The epoch is taken only after ffmpeg has connected to the video pipe. The pump, GPU
      // output, mixer and frame clock all share it as their time zero.
      var epoch = Stopwatch.GetTimestamp();
      using var comp = new Compositor(gpu, W, H);
      using var flash = new FlashSource(gpu, Fps);
      var scene = new Scene { Items = { new SceneItem { SourceId = "f", Width = W, Height = H } } };
      using var pump = gpuEncode ? null : new OutputPump(gpu, W, H, W, H, Fps, video, epoch);
      using var output = gpuEncode ? new GpuOutput(gpu, W, H, [track]) : null;
      output?.Start([new LatePipe(video)], epoch);
      using var mixer = new Mixer();
      mixer.SetChannels([new MixerChannel("beep", new BeepFeed(), 0, false, false)]);
      mixer.StartOutput(new LatePipe(audio), epoch);
      using var clock = new FrameClock(Fps, epoch);
      var last = clock.Frame;
      while (last < Seconds * Fps)
      {
         // The flash is keyed to the clock's frame number, not to a loop count, so skipped frames
         // keep the flash on the second.
         flash.Tick(last);
         comp.Render(scene, _ => flash);
         if (output is not null) output.Push(comp.Canvas);
         else pump!.Push(comp.Canvas);
         gpu.Context.Flush();
         clock.WaitNext();
         last = clock.Frame;
      }
      // Everything pushed has to reach the file before the encoder is waited for.
      if (output is not null) output.Dispose();
      else pump!.Finish();
      // The pipes are closed after the last push so ffmpeg sees end of input and finishes the
      // file.
      mixer.StopOutput();
      video.Dispose();
      audio.Dispose();
      // The wait is capped at 30 s, and the file is read afterwards whether or not ffmpeg has
      // exited.
      enc.WaitForExit(30000);
      // Where the signal actually is in the FILE: decode what came out.
      var flashes = FlashTimes(ffmpeg, outFile);
      var beeps = BeepTimes(ffmpeg, outFile);
      // Only flashes away from the start and the end of the recording count.
      var off = flashes.Where(t => t > 0.5 && t < Seconds - 0.5).Select(t => beeps.Count == 0 ? 9.9 : beeps.MinBy(b => Math.Abs(b - t)) - t).ToList();
      // At least Seconds - 1 flashes inside the window are required (9 for 10 s), each within 20
      // ms of its beep. A dropped flash fails the run just as a late beep does.
      bool tight = off.Count >= Seconds - 1 && off.All(o => Math.Abs(o) <= 0.020);
      Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"synctest: {flashes.Count} flashes, {beeps.Count} beeps, beep minus flash (ms): {string.Join(" ", off.Select(o => Math.Round(o * 1000)))}; {(gpuEncode ? "encoded on the GPU, " : "")}repeated frames {output?.Repeated ?? pump!.Repeated} => {(tight ? "PASS" : "FAIL")}"));
      // Exit code 0 means pass and 7 means fail.
      return tight ? 0 : 7;
   }

   // Mean brightness per decoded frame, scaled down to 16x9: the flash lands or it is gone.
   // ffmpeg does the decoding; what it gives back is pixels and samples.
   static List<double> FlashTimes(string ffmpeg, string file)
   {
      var pix = Decode(ffmpeg, ["-i", file, "-map", "0:v", "-vf", "scale=16:9,format=gray", "-f", "rawvideo", "-"]);
      var frames = new List<double>();
      // Only whole 144-byte frames are read; a short tail is ignored.
      for (int f = 0; (f + 1) * 144 <= pix.Length; f++)
      {
         double sum = 0;
         for (int i = 0; i < 144; i++) sum += pix[f * 144 + i];
         // The 16x9 gray frame has 144 bytes. A mean above 128 marks a flash frame, and its time
         // is f / Fps, so frame 120 gives 2.0 s.
         if (sum / 144 > 128) frames.Add(f / (double)Fps);
      }
      return frames;
   }

   // The first above-threshold sample of each beep, in seconds from the start of the FILE.
   static List<double> BeepTimes(string ffmpeg, string file)
   {
      var pcm = Decode(ffmpeg, ["-i", file, "-map", "0:a", "-ac", "1", "-ar", "48000", "-f", "f32le", "-"]);
      // The length is rounded down to a multiple of 4 so a trailing partial float from a cut-off
      // read is dropped.
      var s = MemoryMarshal.Cast<byte, float>(pcm.AsSpan(0, pcm.Length & ~3));
      var beeps = new List<double>();
      int gap = 48000;
      for (int i = 0; i < s.Length; i++)
         if (Math.Abs(s[i]) > 0.1f) { if (gap >= 24000) beeps.Add(i / 48000.0); gap = 0; }
         else gap++;
      return beeps;
   }

   static byte[] Decode(string ffmpeg, string[] args)
   {
      var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, RedirectStandardOutput = true };
      foreach (var a in new[] { "-hide_banner", "-loglevel", "error" }.Concat(args)) psi.ArgumentList.Add(a);
      using var p = Process.Start(psi)!;
      using var ms = new MemoryStream();
      p.StandardOutput.BaseStream.CopyTo(ms);
      p.WaitForExit(30000);
      return ms.ToArray();
   }

   // White every Fps-th push, black otherwise: one crisp transition a second, known exactly.
   internal sealed class FlashSource : IStudioSource, IDisposable
   {
      readonly GpuDevice _gpu;
      readonly int _fps;
      readonly ID3D11Texture2D _tex;
      readonly uint[] _px = new uint[16 * 16];
      public ID3D11ShaderResourceView View { get; }
      public int Width => 16;
      public int Height => 16;
      public FlashSource(GpuDevice gpu, int fps)
      {
         _gpu = gpu;
         _fps = fps;
         _tex = gpu.Device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, 16, 16, 1, 1, BindFlags.ShaderResource));
         View = gpu.Device.CreateShaderResourceView(_tex);
      }
      public unsafe void Tick(long frame)
      {
         // Frame numbers divisible by the frame rate are white, so at 60 fps frames 0, 60, 120 and
         // so on flash once a second.
         Array.Fill(_px, frame % _fps == 0 ? 0xFFFFFFFFu : 0xFF000000u);
         fixed (uint* p = _px)
            _gpu.Context.UpdateSubresource(_tex, 0, null, (nint)p, 16 * 4, 0);
      }
      public void Dispose() { View?.Dispose(); _tex.Dispose(); }
   }
}
