using System.IO;
using SynoNia.Core.Frames;
using SynoNia.Core.Storage;

namespace SynoNia.Win32;

/// <summary>The helper's frame report, read from the fresher of its two
/// files, and the app's wish for one process's frames, written to a file
/// the helper reads.</summary>
public sealed class FramesFileSource
{
    readonly string _framesPath, _framesBefore, _wantPath;
    public FramesFileSource(string framesPath, string framesBefore, string wantPath)
    { _framesPath = framesPath; _framesBefore = framesBefore; _wantPath = wantPath; }

    public FrameReport? Read()
    {
        try
        {
            // Whichever of the helper's two files is fresher is the one read.
            var path = HelperOut.Fresher(_framesPath, _framesBefore);
            if (!File.Exists(path)) return null;
            // The share flags let the helper keep writing, replacing or deleting the file while it
            // is read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs);
            return FramesJson.Parse(sr.ReadToEnd());
        }
        catch { return null; }
    }

    public void Want(int pid)
    {
        try
        {
            // The temp name carries this process's id. The move with overwrite then swaps the file
            // in one step, so the helper never reads a half-written wish.
            var tmp = _wantPath + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(tmp, FramesJson.SerializeWant(new FramesWant(pid, DateTimeOffset.Now)));
            File.Move(tmp, _wantPath, overwrite: true);
        }
        catch { }
    }

    public void WantNothing()
    {
        // With no want file there is no wish.
        try { if (File.Exists(_wantPath)) File.Delete(_wantPath); } catch { }
    }
}
