/*
 * Holds the player's bindable playback, display and tip state. Each property stores its value
 * through Prism's SetProperty, which raises PropertyChanged only when the new value differs from
 * the old one. IsBuffering and HasTip also raise their own parameterless events on every
 * assignment, even when the value is unchanged, so listeners can react without filtering
 * PropertyChanged by name. TipModel is the element type of the TipText list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using LibVLCSharp.Shared;
using DalroTia.Resources.Models;
using Prism.Mvvm;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels;

public class MediaPlayerSwitch : BindableBase
{
    private TimeSpan _mediaTime = new TimeSpan(0);

    private TimeSpan _mediaLength = new TimeSpan(0);

    private double _progress;
    
    private double _volume;

    private bool _mute;

    private bool _isPlaying;

    private bool _isBuffering;

    private bool _isStart;

    private bool _isEnd;

    private bool _isError;

    /// <summary>
    /// Starts at 1 rather than the type's default of 0.
    /// </summary>
    private float _brightness = 1f;

    private int _audioDelaySecond = 0;

    private uint _networkCachingSecond = 0;

    private WindowState _windowState;

    private bool _isFocusMode;

    private bool _isPosition;

    private TipType _hasTip;

    /// <summary>
    /// Starts as an empty list, so readers never see null until something assigns null.
    /// </summary>
    private List<TipModel> _tipText = new List<TipModel>();
    
    /// <summary>
    /// Parameterless, and shared by both IsBufferingChanged and HasTipChanged.
    /// </summary>
    public delegate void IsBufferingChangedHandler();

    public event IsBufferingChangedHandler IsBufferingChanged;

    public event IsBufferingChangedHandler HasTipChanged;

    public TimeSpan MediaTime
    {
        get => _mediaTime;
        set => SetProperty(ref _mediaTime, value);
    }

    public TimeSpan MediaLength
    {
        get => _mediaLength;
        set => SetProperty(ref _mediaLength, value);
    }

    public double Progress { get => _progress; set => SetProperty(ref _progress, value); }

    public double Volume { get => _volume; set => SetProperty(ref _volume, value); }

    public bool Mute { get => _mute; set => SetProperty(ref _mute, value); }

    public bool IsPlaying { get => _isPlaying; set => SetProperty(ref _isPlaying, value); }

    public bool IsBuffering { get => _isBuffering; set
    {
        // The event fires after SetProperty, so handlers already read the new value; it fires even
        // when SetProperty changed nothing.
        SetProperty(ref _isBuffering, value);
        IsBufferingChanged?.Invoke();
    } }

    public bool IsStart { get => _isStart; set => SetProperty(ref _isStart, value); }

    public bool IsEnd { get => _isEnd; set => SetProperty(ref _isEnd, value); }

    public bool IsError { get => _isError; set => SetProperty(ref _isError, value); }

    public float Brightness
    {
        get => _brightness;
        set => SetProperty(ref _brightness, value);
    }

    public int AudioDelaySecond
    {
        get => _audioDelaySecond;
        set => SetProperty(ref _audioDelaySecond, value);
    }

    public uint NetworkCachingSecond
    {
        get => _networkCachingSecond;
        set => SetProperty(ref _networkCachingSecond, value);
    }

    public WindowState WindowState
    {
        get => _windowState;
        set => SetProperty(ref _windowState, value);
    }

    public bool IsFocusMode
    {
        get => _isFocusMode;
        set => SetProperty(ref _isFocusMode, value);
    }

    public bool IsPosition
    {
        get => _isPosition;
        set => SetProperty(ref _isPosition, value);
    }

    public TipType HasTip
    {
        get => _hasTip;
        set {
            SetProperty(ref _hasTip, value);
            // As with IsBuffering, the event follows the store and is raised on every set,
            // including repeats of the same TipType.
            HasTipChanged?.Invoke();
        }
    }

    /// <summary>
    /// Only replacing the whole list raises PropertyChanged; adding to or removing from the current
    /// list notifies nobody.
    /// </summary>
    public List<TipModel> TipText
    {
        get => _tipText;
        set => SetProperty(ref _tipText, value);
    }
    
    /// <summary>
    /// A public field, not a property, so changes to it raise no PropertyChanged.
    /// </summary>
    public bool IsAudioLoaded = false;
}

public class TipModel
{
    /// <summary>
    /// Typed as object, so any value can be assigned.
    /// </summary>
    public object Text { get; set; }

    public int Type { get; set; }

    public string ImagePath { get; set; }
}
