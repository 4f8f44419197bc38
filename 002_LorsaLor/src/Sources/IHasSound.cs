using System;
using LorsaLor.Audio;

namespace LorsaLor.Sources;

// A source that has sound of its own, as an audio feed.
public interface IHasSound { IAudioFeed? Sound { get; } }

// A source that raises named events.
public interface IRaisesEvents { event Action<string> Event; }
