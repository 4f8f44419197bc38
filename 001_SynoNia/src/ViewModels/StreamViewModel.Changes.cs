/*
 * Reacts to property changes on the Stream tab and pushes each edit into persistence: general
 * choices go through SaveProfile, and output settings for the destination being edited go through
 * SaveOutput. While _loading is set, the output and destination handlers skip saving, so filling
 * in values does not write them back. Some handlers also refresh derived flags and raise
 * notifications for computed properties. TalkieMode and GoLiveTo mirror each other, and each
 * handler assigns the other only when they disagree, which keeps the two updates from looping.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SynoNia.Core.Streaming;

namespace SynoNia.ViewModels;

/// <summary>
/// The Stream tab.
/// </summary>
public partial class StreamViewModel : ObservableObject, IDisposable
{
    partial void OnFollowGameChanged(bool value)
    {
        // Turning following on runs Tick immediately. Turning it off does nothing here.
        if (value)
            Tick();
    }

    partial void OnTitleChanged(string value) => SaveProfile();

    partial void OnSelectedDestinationChanged(DestinationChoice value)
    {
        // A destination with a channel counts as a co-stream. A null choice clears both flags.
        IsCoStream = value?.Channel != null;
        IsPrivateCoStream = value?.Channel?.IsPrivate ?? false;
    }

    partial void OnSelectedScreenChanged(CaptureChoice value)
    {
        IsGameCapture = value?.IsGame ?? false;
        OnPropertyChanged("ShowGameCaptureNote");
        SaveProfile();
    }

    partial void OnEditForChanged(Destination value)
    {
        // Switching the edited destination reloads its output values first, so the notified
        // properties read the new destination's settings.
        LoadOutput();
        OnPropertyChanged("OutputEditable");
        OnPropertyChanged("EnhancedDecides");
    }

    partial void OnSelectedSizeChanged(SizeChoice value)
    {
        if (_loading || value == null)
            return;

        // A choice without a Size leaves the custom fields untouched. Otherwise 1280x720 becomes
        // "1280" and "720", and those fields' handlers save only when IsCustomSize holds.
        var size = value.Size;
        if (size != null)
        {
            CustomWidth = size.Width.ToString();
            CustomHeight = size.Height.ToString();
        }
        SaveOutput();
    }

    partial void OnCustomWidthChanged(string value)
    {
        if (!_loading && IsCustomSize)
            SaveOutput();
    }

    partial void OnCustomHeightChanged(string value)
    {
        if (!_loading && IsCustomSize)
            SaveOutput();
    }

    partial void OnSelectedFpsChanged(int value) => SaveOutput();

    partial void OnSelectedBitrateChanged(BitrateChoice value)
    {
        if (_loading || value == null)
            return;

        // A preset copies its Kbps into CustomKbps, so the custom box shows the preset value. A
        // custom choice keeps whatever was typed.
        if (!value.IsCustom)
            CustomKbps = value.Kbps.ToString();
        SaveOutput();
    }

    partial void OnCustomKbpsChanged(string value)
    {
        if (!_loading && IsCustomBitrate)
            SaveOutput();
    }

    partial void OnIsVbrChanged(bool value)
    {
        OnPropertyChanged("IsCbr");
        SaveOutput();
    }

    partial void OnSelectedCanvasChanged(SizeChoice value)
    {
        if (_loading)
            return;

        var size = value?.Size;
        if (size == null)
            return;

        CanvasWidth = size.Width.ToString();
        CanvasHeight = size.Height.ToString();
    }

    partial void OnSelectedEncoderChanged(EncoderOption value)
    {
        IsCpuMode = value != null && value.Value == StreamEncoder.X264;
        if (!_loading && value != null)
        {
            // Only a change made outside loading marks the encoder as chosen.
            _svc.Profile.EncoderChosen = true;
            SaveProfile();
            UpdateAdvice();
        }
    }

    partial void OnSelectedPresetChanged(string value) => SaveProfile();

    partial void OnAudioChanged(bool value) => SaveProfile();

    partial void OnCursorChanged(bool value) => SaveProfile();

    partial void OnKeepVoiceOutChanged(bool value) => SaveProfile();

    partial void OnTalkieModeChanged(bool value)
    {
        // After GoLiveTo is set, OnGoLiveToChanged handles the rest. Turning Talkie off falls back
        // to Twitch only if Talkie was the destination.
        if (value && GoLiveTo != Destination.Talkie)
        {
            GoLiveTo = Destination.Talkie;
            return;
        }
        if (!value && GoLiveTo == Destination.Talkie)
            GoLiveTo = Destination.Twitch;
    }

    partial void OnGoLiveToChanged(Destination value)
    {
        bool isTalkie = value == Destination.Talkie;
        if (TalkieMode != isTalkie)
            TalkieMode = isTalkie;

        if (_loading)
            return;

        // Only while the go-live panel is shown does the edited destination follow the chosen one.
        if (IsGoLivePanel)
            EditFor = value;
        _svc.Profile.Destination = value;
        _svc.SettingsSaved(this);
    }

    partial void OnAudienceIndexChanged(int value) => SaveProfile();
}
