/*
 * Runs the part of the Start Streaming page that picks the encoder and CPU cores, answers
 * co-stream requests, signs in, starts and stops the stream, and turns service state into page
 * text. User edits are written into the shared _svc.Profile by SaveProfile, and changes saved
 * elsewhere come back through OnSettingsChanged. The _loading flag is raised whenever values are
 * set by code, so handlers that check it do not treat them as edits or save them back. ToggleLive
 * builds a StreamSettings from the current choices and hands it to one of the service's go-live
 * calls. Refresh then rebuilds every label from the engine and service, and Tick keeps the game
 * name, live list and uptime current.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Streaming;
using SynoNia.Core.Studio;
using SynoNia.Win32;
using SynoNia.Storage;
using SynoNia.Streaming;

namespace SynoNia.ViewModels;

/// <summary>The Start Streaming page: sign in, pick a game and a screen, go live.</summary>
public partial class StreamViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Rebuilds the encoder list from the GPU found and what FFmpeg reports, and keeps the current
    /// or saved encoder if it is still offered. With no FFmpeg info, NVENC is still offered on an
    /// NVIDIA card (the "?? true"), but AMF is not (the "== true"). x264 is always added, so
    /// Encoders[0] always exists for the fallback.
    /// </summary>
    private void BuildEncoders(FfmpegInfo? info)
    {
        // The current selection wins. The saved encoder counts only if the user picked it
        // explicitly (EncoderChosen). A null here makes the first entry the choice.
        var keep = SelectedEncoder?.Value ?? (_svc.Profile.EncoderChosen ? _svc.Profile.Encoder : null);
        // NVENC is offered whenever an NVIDIA card is found, whatever its model name.
        var nvidia = _s.Gpu.Read() is not null;
        Encoders.Clear();
        if (nvidia && (info?.Nvenc ?? true))
            Encoders.Add(new EncoderOption(StreamEncoder.Nvenc, "NVIDIA NVENC · on the GPU, next to no CPU"));
        // AMF is offered only when no NVIDIA card is found, so a machine with both shows NVENC and
        // x264 only.
        if (!nvidia && info?.Amf == true)
            Encoders.Add(new EncoderOption(StreamEncoder.Amf, "AMD AMF · on the GPU"));
        Encoders.Add(new EncoderOption(StreamEncoder.X264, "CPU · x264, only on the cores you tick"));

        // The previous flag value is restored rather than cleared, so a call made inside an outer
        // load stays a load. Handlers that check _loading, such as SaveProfile, do nothing during
        // this assignment.
        var wasLoading = _loading;
        _loading = true;
        SelectedEncoder = Encoders.FirstOrDefault(e => e.Value == keep) ?? Encoders[0];
        _loading = wasLoading;
        IsCpuMode = SelectedEncoder.Value == StreamEncoder.X264;
        // Advice is skipped inside an outer load; that caller is expected to finish the page
        // setup.
        if (!_loading) UpdateAdvice();
    }

    // ---- Co-streaming · asked by a broadcaster already live ----

    [RelayCommand]
    private void CancelCoStream() => _coStreamWait?.Cancel();

    /// <summary>The broadcasters waiting for an answer: small, so observable whole.</summary>
    public ObservableCollection<CoStreamRequest> CoStreamRequests { get; } = [];

    [RelayCommand]
    private async Task AllowCoStream(CoStreamRequest r) => await CoStreamCall(r, x => _svc.AnswerCoStreamAsync(x, true));

    [RelayCommand]
    private async Task DenyCoStream(CoStreamRequest r) => await CoStreamCall(r, x => _svc.AnswerCoStreamAsync(x, false));

    [RelayCommand]
    private async Task RemoveCoStreamer(CoStreamRequest r) => await CoStreamCall(r, _svc.RemoveCoStreamerAsync);

    /// <summary>
    /// Shared body of the allow, deny and remove commands. A null request does nothing. The old
    /// error is cleared first, so only a failure of this call is left showing.
    /// </summary>
    private async Task CoStreamCall(CoStreamRequest? r, Func<CoStreamRequest, Task> call)
    {
        if (r is null) return;
        ErrorText = "";
        try { await call(r); }
        catch (Exception ex) { ErrorText = ex.Message; }
    }

    /// <summary>
    /// Freezes a copy of the given requests. From then on RefreshCoStreamRequests shows this list
    /// instead of the service's.
    /// </summary>
    internal void PretendCoStreamRequests(IEnumerable<CoStreamRequest> list)
    {
        _pretendRequests = [.. list];
        RefreshCoStreamRequests();
    }

    private void RefreshCoStreamRequests()
    {
        var now = _pretendRequests ?? _svc.CoStreamRequests;
        // The collection is rebuilt only when the contents differ (same items, same order, default
        // equality), so a refresh with nothing new does not clear and refill the bound list.
        if (!now.SequenceEqual(CoStreamRequests))
        {
            CoStreamRequests.Clear();
            foreach (var r in now) CoStreamRequests.Add(r);
        }
        HasCoStreamRequests = CoStreamRequests.Count > 0;
        var waiting = _svc.CoStreamWaitingFor;
        CoStreamWaitText = waiting is null ? "" : $"Waiting for {waiting} to accept…";
    }

    // ---- Co-stream button on a channel page ----

    /// <summary>The button on their page: straight into the choice of who to co-stream with. The list is refreshed now because the button may follow a later search.</summary>
    public async Task PreselectCoStreamAsync(string slug)
    {
        if (IsLive)
        {
            LinkHint = "You are live already: stop first to co-stream somewhere else.";
            return;
        }
        if (!IsSignedIn)
        {
            ErrorText = "Sign in first, then press the co-stream button on the site again.";
            return;
        }
        // Resetting the timestamp defeats the 15-second throttle in RefreshLiveListAsync, so the
        // list is read now and includes a channel that went live moments ago.
        _liveListAt = DateTime.MinValue;
        await RefreshLiveListAsync();

        // Slugs are compared ignoring case. Entries without a Channel never match.
        var choice = Destinations.FirstOrDefault(d => d.Channel?.Slug.Equals(slug, StringComparison.OrdinalIgnoreCase) == true);
        if (choice is null)
        {
            ErrorText = $"\"{slug}\" is not live right now, so there is nothing to co-stream with.";
            return;
        }

        SelectedDestination = choice;
        // A co-stream goes into their channel on the site, whatever destination was saved.
        GoLiveTo = Destination.Site;
        // A channel with an empty owner name is named by its slug instead.
        var who = choice.Channel.Owner.Length > 0 ? choice.Channel.Owner : choice.Channel.Slug;
        LinkHint = $"Ready to co-stream with {who}: check the settings below and press Go live. {who} is asked first and has to say yes.";
    }

    /// <summary>Everyone live right now, to pick from: re-read at most every so often. When called again, what was picked before stays picked if it is still live.</summary>
    private async Task RefreshLiveListAsync()
    {
        // Throttle: within 15 seconds of the last read, nothing changes. The time is stamped
        // before the await, so calls made while the fetch is running also return. A failed read
        // still waits the full 15 seconds before the next try.
        if ((DateTime.UtcNow - _liveListAt).TotalSeconds < 15) return;
        _liveListAt = DateTime.UtcNow;
        IReadOnlyList<LiveChannel> live;
        try { live = await _svc.LiveChannelsAsync(); }
        catch { return; } // list unreadable, nothing to change
        var keep = SelectedDestination?.Channel?.Slug;
        var wasLoading = _loading;
        _loading = true;
        while (Destinations.Count > 1) Destinations.RemoveAt(1);
        foreach (var c in live) Destinations.Add(new DestinationChoice(c));
        // The earlier pick is found again by slug. If that channel is no longer live, the first
        // entry is selected.
        SelectedDestination = Destinations.FirstOrDefault(d => d.Channel?.Slug == keep) ?? Destinations[0];
        _loading = wasLoading;
    }

    private void OnCoresChanged()
    {
        if (_loading) return;
        // n counts the ticked logical CPUs through the mask; k counts the ticked ones on the
        // game's die. Example: CPUs 8–15 ticked with pinning available and none on the game die
        // gives "x264 may use 8 logical CPUs; none on the games' die, so the game keeps its
        // cores." Without pinning, the text reads "of 16" when 16 cores are listed.
        var n = CoreMask.Count(CoreMask.FromIndices(Cores.Where(c => c.IsOn).Select(c => c.Cpu)));
        var k = Cores.Count(c => c.IsOn && c.OnGameDie);
        CoreSummary = n == 0
            ? "Tick at least one CPU."
            : $"x264 may use {n} logical CPU{(n == 1 ? "" : "s")}"
              + (!_s.Topology.CanPin ? $" of {Cores.Count}; the game shares them with the encoder."
                 : k > 0 ? $"; {k} of them on the die your games are pinned to."
                 : "; none on the games' die, so the game keeps its cores.");
        // The mask is saved even when empty; ToggleLive refuses an empty mask for x264.
        SaveProfile();
    }

    /// <summary>
    /// Writes the page's values into the shared profile. Nothing is written while values are being
    /// loaded by code.
    /// </summary>
    private void SaveProfile()
    {
        if (_loading) return;
        var p = _svc.Profile;
        p.Title = Title;
        p.Audio = Audio;
        p.Cursor = Cursor;
        p.KeepVoiceOut = KeepVoiceOut;
        // Audience index 1 means private; every other index means public.
        p.Private = AudienceIndex == 1;
        p.X264Preset = SelectedPreset;
        p.CaptureGame = SelectedScreen?.IsGame ?? false;
        // The screen device is only updated when a real screen is chosen, so picking the game
        // window keeps the last screen.
        if (SelectedScreen?.Screen is { } chosen) p.ScreenDevice = chosen.DeviceName;
        p.Encoder = SelectedEncoder?.Value ?? p.Encoder;
        p.CpuMask = CoreMask.FromIndices(Cores.Where(c => c.IsOn).Select(c => c.Cpu));
        // Passing this as the sender lets OnSettingsChanged ignore the echo of this page's own
        // save.
        _svc.SettingsSaved(this);
    }

    /// <summary>The studio saved its collection: anything settings-shaped follows, field by field, no window re-build behind the player.</summary>
    private void OnSettingsChanged(object? from)
    {
        // Skip our own save; its values are already on the page.
        if (ReferenceEquals(from, this)) return;
        // Queued onto the UI thread, since the save may come from elsewhere. With no running
        // Application, nothing is applied.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            var p = _svc.Profile;
            var wasLoading = _loading;
            _loading = true;
            Title = p.Title;
            Audio = p.Audio;
            Cursor = p.Cursor;
            KeepVoiceOut = p.KeepVoiceOut;
            SelectedPreset = p.X264Preset;
            // An encoder saved elsewhere is applied only if it was chosen explicitly and this
            // machine's list offers it.
            if (p.EncoderChosen && Encoders.FirstOrDefault(e => e.Value == p.Encoder) is { } enc)
            {
                SelectedEncoder = enc;
                IsCpuMode = enc.Value == StreamEncoder.X264;
            }
            // Bit c.Cpu of the mask decides each toggle: CPU 3 is on when bit 3 (value 8) is set.
            foreach (var c in Cores) c.IsOn = (p.CpuMask & (1UL << c.Cpu)) != 0;
            // Talkie falls back to the site while its destination is hidden.
            GoLiveTo = p.Destination == Destination.Talkie && !ShowTalkieDestination ? Destination.Site : p.Destination;
            // The flag is restored before the loads below, so they run as they would on their own.
            _loading = wasLoading;
            LoadOutput();
            LoadCanvas();
            RefreshPlatforms();
        });
    }

    [RelayCommand]
    private void CoresOtherDie()
    {
        // The topology's default encoding mask ticks exactly the CPUs whose bits it sets.
        var pick = CoreMask.DefaultForEncoding(_s.Topology);
        SetCores(c => (pick & (1UL << c.Cpu)) != 0);
    }

    [RelayCommand]
    private void CoresAll() => SetCores(_ => true);

    [RelayCommand]
    private void CoresNone() => SetCores(_ => false);

    /// <summary>
    /// Sets every toggle under _loading, so any OnCoresChanged a single toggle triggers returns
    /// early. One summary and one save follow at the end.
    /// </summary>
    private void SetCores(Func<CoreToggle, bool> pick)
    {
        var wasLoading = _loading;
        _loading = true;
        foreach (var c in Cores) c.IsOn = pick(c);
        _loading = wasLoading;
        OnCoresChanged();
    }

    // ---- Account ----

    public async Task SignInAsync(string password)
    {
        // The username is only trimmed for the emptiness check; it is sent as typed. The password
        // is not trimmed at all.
        SignInError = "";
        if (Username.Trim().Length == 0 || password.Length == 0)
        {
            SignInError = "Fill in both fields.";
            return;
        }

        // IsBusy covers the whole call, and the finally clears it even when sign-in throws.
        IsBusy = true;
        try { await _svc.SignInAsync(Username, password); }
        catch (Exception ex) { SignInError = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SignOut() => await _svc.SignOutAsync();

    /// <summary>Where a viewer goes: the watch page while live, the channel page otherwise.</summary>
    [RelayCommand]
    private void OpenChannel()
    {
        // While live the watch URL is preferred, falling back to the channel URL when there is
        // none.
        var url = !IsLive ? _svc.ChannelUrl
                : _svc.WatchUrl is { } watch ? watch
                : _svc.ChannelUrl;
        // Only https links are handed to the shell, so nothing else can be launched from here.
        if (url is not null && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    [RelayCommand]
    private void CopyChannel()
    {
        if (_svc.ChannelUrl is not { } url) return;
        // Clipboard failures are ignored; the copy simply does not happen.
        try { Clipboard.SetText(url); } catch { }
    }

    // ---- Going live ----

    [RelayCommand]
    private async Task ToggleLive()
    {
        // One button both starts and stops. Every exit, early or failed, passes through the
        // finally, which clears busy and refreshes the labels.
        ErrorText = "";
        IsBusy = true;
        try
        {
            // While the engine runs or the service is retrying, the button stops instead of
            // starting.
            if (_svc.Engine.IsBusy || _svc.IsRetrying) { await _svc.StopAsync(); return; }

            var source = BypassStudio ? DirectSource : _svc.StudioSource;
            // A source with a window handle needs FFmpeg window capture. When no FFmpeg info
            // exists, the pattern fails and the check passes.
            if (source is not null && source.WindowHandle != 0
                && _svc.Ffmpeg is { WindowCapture: false })
            {
                ErrorText = "This FFmpeg cannot capture a single window (needs FFmpeg 8 or newer). Pick a screen instead.";
                return;
            }
            if (source is null)
            {
                if (SelectedScreen is null) { ErrorText = "No screen found to capture."; return; }
                source = SelectedScreen.Screen;
                // The game choice captures the game's window, which again needs window capture.
                if (SelectedScreen.IsGame)
                {
                    if (_svc.Ffmpeg is { WindowCapture: false })
                    {
                        ErrorText = "This FFmpeg cannot capture a single window (needs FFmpeg 8 or newer). Pick a screen instead.";
                        return;
                    }
                    source = _svc.FindGameWindow();
                    if (source is null)
                    {
                        ErrorText = "No window of a game from your list was found. Start the game first, or pick a screen.";
                        return;
                    }
                }
            }
            // Also covers a chosen screen entry that has no Screen.
            if (source is null) { ErrorText = "No screen found to capture."; return; }

            var encoder = EncoderFor(GoLiveTo);
            var cpuMask = CoreMask.FromIndices(Cores.Where(c => c.IsOn).Select(c => c.Cpu));
            // An empty core mask only blocks x264; other encoders get mask 0 below.
            if (encoder == StreamEncoder.X264 && cpuMask == 0)
            {
                ErrorText = "Tick at least one CPU for the encoder.";
                return;
            }

            // When a voice go-live request exists, its cursor and output choices override the
            // page's settings.
            var go = VoiceGoLive?.Clean();
            var settings = new StreamSettings
            {
                Encoder = encoder,
                OutputIndex = Math.Max(0, source.OutputIndex),
                CpuMask = encoder == StreamEncoder.X264 ? cpuMask : 0,
                X264Preset = SelectedPreset,
                CaptureCursor = go?.Cursor ?? Cursor,
                Audio = Audio,
                KeepAppSoundOut = KeepVoiceOut,
                AudioKbps = 160,
                // The codec depends on what FFmpeg has and what the destination takes.
                Codec = PlatformRules.Codec(GoLiveTo, encoder, _svc.Ffmpeg?.Av1 == true, _svc.Ffmpeg?.Hevc == true),
            }.With(go?.Output() ?? _svc.Profile.OutputFor(GoLiveTo));
            if (go is not null)
            {
                // A sound plan replaces the plain audio settings. Audio is on only when the plan
                // has at least one entry.
                var sound = SoundPlan.For(go, source.IsStudio, ProgramProcessId(source), Environment.ProcessId);
                if (sound is not null) settings = settings with { Sound = sound, Audio = sound.Count > 0 };
            }
            // Kept for Refresh: ChosenKbps and the live summary read these while streaming.
            _liveSettings = settings;
            _liveSize = FrameText(settings);
            LinkHint = "";

            // Twitch, YouTube and custom destinations go out directly. Only the site path below
            // checks rooms, Talkie and co-streaming.
            if (GoLiveTo == Destination.Twitch)
            {
                await _svc.GoLiveTwitchAsync(settings, source, Title, Game);
                return;
            }
            if (GoLiveTo == Destination.YouTube) { await _svc.GoLiveYouTubeAsync(settings, source); return; }
            if (GoLiveTo == Destination.Custom) { await _svc.GoLiveCustomAsync(settings, source); return; }

            var channel = SelectedDestination?.Channel;
            if (channel?.IsFull == true)
            {
                ErrorText = "That room already has four streams.";
                return;
            }
            if (TalkieMode)
            {
                await _svc.GoLiveTalkieAsync(settings, source);
                return;
            }
            // A cancellation source exists only when streaming into someone's channel, where the
            // owner must accept first. CancelCoStream cancels it, ending the wait.
            _coStreamWait = channel is null ? null : new CancellationTokenSource();
            await _svc.GoLiveAsync(settings, source, Title, Game, channel!, _svc.Profile.Private, _coStreamWait?.Token ?? default);
        }
        catch (OperationCanceledException) when (_coStreamWait?.IsCancellationRequested == true)
        {
            // Reached only when our own wait was cancelled; any other cancellation falls through
            // to the general handler.
            ErrorText = "You stopped waiting: no co-stream.";
        }
        catch (Exception ex) { ErrorText = ex.Message; }
        finally
        {
            // The source is disposed and cleared here, so CancelCoStream after this point does
            // nothing.
            _coStreamWait?.Dispose();
            _coStreamWait = null;
            IsBusy = false;
            Refresh();
        }
    }

    /// <summary>The process behind the captured window, or behind the running game's window when the source has none; 0 when there is no window.</summary>
    private int ProgramProcessId(CaptureSource source)
    {
        // A source without its own window uses the running game's window; 0 means neither exists.
        var handle = source.WindowHandle != 0 ? source.WindowHandle : _svc.FindGameWindow()?.WindowHandle ?? 0;
        if (handle == 0) return 0;
        // The Win32 call returns the id of the process that created the window.
        NativeMethods.GetWindowThreadProcessId((nint)handle, out uint pid);
        return (int)pid;
    }

    // ---- FFmpeg setup ----

    [RelayCommand]
    private async Task DownloadFfmpeg()
    {
        ErrorText = "";
        IsDownloading = true;
        DownloadProgress = 0;
        try
        {
            // Progress comes in as 0–1 and is shown as a percentage. Progress<T> reports on the
            // context it was created on.
            var progress = new Progress<double>(v => DownloadProgress = v * 100);
            await _svc.InstallFfmpegAsync(progress);
            // FFmpeg is detected again, so the page picks up the new install.
            await FindFfmpegAsync();
        }
        catch (Exception ex)
        {
            ErrorText = "FFmpeg download failed: " + ex.Message;
        }
        finally
        {
            IsDownloading = false;
        }
    }

    // ---- Columns ----

    private void OnServiceChanged() =>
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // The service can raise this off the UI thread, so the work is queued onto the
            // dispatcher.
            Refresh();
            // Sign-in reported FFmpeg, a background install finished: look again.
            if (FfmpegMissing && _svc.Ffmpeg is { CanStream: true }) _ = FindFfmpegAsync();
        });

    /// <summary>
    /// Example: 4500 kb/s shows "4.5 Mb/s", 800 shows "800 kb/s", and 0 shows the configured rate
    /// followed by "set".
    /// </summary>
    private void OnStats(StreamStats s) =>
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            BitrateText = s.BitrateKbps >= 1000 ? $"{s.BitrateKbps / 1000.0:F1} Mb/s"
                : s.BitrateKbps > 0 ? $"{s.BitrateKbps:F0} kb/s"
                : $"{ChosenKbps / 1000.0:F1} Mb/s set";
            FpsText = $"{s.Fps:F0} fps";
            DropText = s.DropFrames == 0 ? "none" : s.DropFrames.ToString();
        });

    // ---- Refresh ----

    /// <summary>The frame size the stream leaves with: the studio's framing of its canvas, or the settings' size otherwise.</summary>
    private string FrameText(StreamSettings s)
    {
        // Without the studio, the frame is the settings' size unchanged.
        if (!UsesStudio) return $"{s.Width}×{s.Height}";
        var canvas = _s.Studio.Collection.Canvas;
        // The last argument is true when the codec is H.264 or the encoder is x264.
        var (width, height) = StreamSizes.Frame(canvas.Width, canvas.Height, s.Width, s.Height,
                                                s.Codec == StreamCodec.H264 || s.Encoder == StreamEncoder.X264);
        return $"{width}×{height}";
    }

    /// <summary>What the video encoder encodes right now: the live settings once streaming, otherwise the chosen destination's row.</summary>
    private int ChosenKbps => StreamRates.Clean(_liveSettings?.VideoKbps ?? _svc.Profile.OutputFor(GoLiveTo).VideoKbps);

    /// <summary>
    /// Rebuilds every label from the profile, the engine state and the service; ToggleLive,
    /// OnServiceChanged and OnSettingsChanged call it.
    /// </summary>
    private void Refresh()
    {
        var p = _svc.Profile;
        IsSignedIn = p.SignedIn;
        RefreshPlatforms();
        RefreshCoStreamRequests();
        SignedInText = p.SignedIn ? $"Signed in as {p.Username}" : "";
        ChannelText = (_svc.ChannelUrl ?? "").Replace("https://", "");

        var state = _svc.Engine.State;
        // While backing off between attempts, the engine may be idle, but the page still shows a
        // stream starting.
        if (_svc.IsRetrying) state = StreamState.Starting; // Backing off and trying again: still streaming as far as the page knows.
        IsLive = state is StreamState.Starting or StreamState.Live or StreamState.Stopping;
        CanEdit = !IsLive;
        // While live, the test flag comes from what the service is streaming to; otherwise it
        // comes from the page's own test setting.
        var test = IsLive ? _svc.IsTest && _svc.LiveOn == Destination.Twitch : IsTwitchTest;
        GoLiveLabel = state switch
        {
            StreamState.Starting => "Starting… (stop)",
            StreamState.Live => test ? "Stop test stream" : "Stop stream",
            StreamState.Stopping => "Stopping…",
            _ => test ? "Start test stream" : "Go live",
        };
        LiveIsTest = IsLive && test;
        // Reads as PretendTwitchLive OR (live on Twitch and not a test).
        ShowTwitchPlayer = PretendTwitchLive || IsLive && _svc.LiveOn == Destination.Twitch && !test;

        var health = _svc.HealthNow;
        HealthLevel = health.Level.ToString();
        HealthHeadline = health.Level == SynoNia.Core.Streaming.HealthLevel.Waiting
            ? "Measuring… (the first 10 seconds)"
            : health.Headline;
        // Each problem becomes a bullet line with its first letter capitalised.
        HealthDetail = health.Problems.Count == 0
            ? (health.Level == SynoNia.Core.Streaming.HealthLevel.Good ? "Every frame made it in time." : "")
            : string.Join(Environment.NewLine, health.Problems.Select(x => "• " + char.ToUpper(x[0]) + x.Substring(1)));
        // Studio figures are prefixed only when the health data comes from the studio.
        HealthNumbers = health.Level == SynoNia.Core.Streaming.HealthLevel.Waiting
            ? ""
            : (_svc.Health?.FromStudio == true ? $"Studio {health.StudioFps:F0} fps · {health.RepeatedPct:F1} % missed · draw {health.RenderMs:F1} ms · " : "")
              + $"Encoder {health.EncoderFps:F0} fps · speed {health.Speed:F2}x · {health.Kbps / 1000.0:F1} Mb/s";

        var report = _svc.LastReport;
        LastReport = IsLive ? "" : report is null ? "" : report.Replace("stream report: ", "Last stream: ");

        StatusText = state switch
        {
            StreamState.Starting => _svc.Attempt > 1 ? $"Connecting to the site… (attempt {_svc.Attempt} of 3)" : "Connecting to the site…",
            StreamState.Live => "You are live." + (_svc.Engine.AudioDevice is { } a ? " Sound from: " + a : " No sound is being sent."),
            StreamState.Stopping => "Stopping…",
            _ => "",
        };

        if (IsLive)
        {
            // The Twitch Enhanced description is used only for Twitch with that option on.
            var enhanced = GoLiveTo == Destination.Twitch && _svc.Profile.TwitchEnhanced ? _svc.LastEnhanced : null;
            // Enhanced text first, then the live settings (size, fps, rate, VBR or CBR), then the
            // preset text.
            var effective = enhanced is { Length: > 0 } ? "Twitch Enhanced: " + enhanced
                : _liveSettings is { } s ? $"{_liveSize} · {s.Fps} fps · {ChosenKbps} kb/s {(s.RateControl == RateControl.Vbr ? "VBR" : "CBR")}"
                : PresetText;
            LiveSummary = $"{(test ? "TEST STREAM (not visible on Twitch) · " : "")}"
                + (_svc.CoStreamingWith is { } with ? $"Co-streaming with {with} · " : "")
                + $"{(Game.Length > 0 ? Game : "Stream")} · {effective}";
        }
        else
        {
            // Start from scratch next time, not with the last stream's numbers.
            DropText = FpsText = BitrateText = EncoderLoadText = "–";
            // Uptime restarts at 0:00 for the next stream.
            UptimeText = "0:00";
        }
    }

    /// <summary>The list label, named for the game running now.</summary>
    private void UpdateGameChoice()
    {
        // With no listed game running, the label says so instead of naming one.
        var running = _svc.RunningGameName();
        _gameChoice.Label = running is null ? "Game window only · no game from your list is running" : $"Game window only · {running}";
    }

    /// <summary>
    /// Following the game runs even while the window is hidden; the rest waits until the window is
    /// on screen.
    /// </summary>
    private void Tick()
    {
        // Follow the running game until the stream starts.
        if (!IsLive && FollowGame)
        {
            var running = _svc.RunningGameName();
            if (running is not null && running != Game) Game = running;
        }
        // Nothing else to update while the window is not on screen.
        if (!App.Services.WindowOnScreen) return;
        if (!IsLive) UpdateGameChoice();
        // Keep the list fresh: re-reads at most every 15 s (see RefreshLiveListAsync),
        // skipped before the first sign-in and while live.
        if (!IsLive && IsSignedIn) _ = RefreshLiveListAsync();
        if (_svc.Engine.LiveSince is { } since)
        {
            var span = DateTimeOffset.Now - since;
            // Hours appear only after the first hour: 1 h 5 min 7 s shows "1:05:07", and 4 min 7 s
            // shows "4:07".
            UptimeText = span.TotalHours >= 1
                ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
                : $"{span.Minutes}:{span.Seconds:00}";
        }
        // Encoder load is read only while an FFmpeg process id is known.
        if (_svc.Engine.FfmpegPid is { } pid)
            EncoderLoadText = EncoderLoad(pid);
    }
}
