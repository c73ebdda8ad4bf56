// Stand-in for the Windows Media Player COM interop (WMPLib) that MyPlayer drives. A player device
// can't be had here, so this holds only the members MyPlayer calls, under the interop's own names.
// It plays no sound: it keeps its playlist, current item, position and state in memory. On Windows
// a COM reference to Windows Media Player takes its place.
using System;
using System.Collections.Generic;

namespace WMPLib {
  public delegate void _WMPOCXEvents_PlayStateChangeEventHandler(int NewState);

  public enum WMPPlayState {
    wmppsUndefined, wmppsStopped, wmppsPaused, wmppsPlaying, wmppsScanForward, wmppsScanReverse,
    wmppsBuffering, wmppsWaiting, wmppsMediaEnded, wmppsTransitioning, wmppsReady, wmppsReconnecting
  }

  public interface IWMPMedia {
    double duration { get; }
  }

  class Media : IWMPMedia {
    public double duration { get; set; }
  }

  /// <summary>
  /// The player, its controls and its playlist are one object here: controls and currentPlaylist
  /// give the player itself.
  /// </summary>
  public class WindowsMediaPlayerClass {
    public event _WMPOCXEvents_PlayStateChangeEventHandler PlayStateChange = delegate {};
    readonly List<IWMPMedia> _Items = new List<IWMPMedia>();
    int _Current = -1;
    double _Position;

    public WMPPlayState playState { get; private set; }
    public WindowsMediaPlayerClass controls { get { return this; } }
    public WindowsMediaPlayerClass currentPlaylist { get { return this; } }
    public string currentPositionString { get { return string.Empty; } }

    public IWMPMedia currentMedia {
      get { return _Current >= 0 ? _Items[_Current] : null; }
    }

    /// <summary>
    /// The duration is read from the file's header; 0 where it can't be read.
    /// </summary>
    public IWMPMedia newMedia(string file) {
      var media = new Media();
      try {
        using (var tagFile = TagLib.File.Create(file)) {
          media.duration = tagFile.Properties.Duration.TotalSeconds;
        }
      } catch (Exception) {
      }
      return media;
    }

    /// <summary>
    /// A position at or past the current item's end ends it: the next item plays from 0, or after
    /// the last item the player stops.
    /// </summary>
    public double currentPosition {
      get { return _Position; }
      set {
        _Position = value;
        if (currentMedia != null && currentMedia.duration > 0 && value >= currentMedia.duration) {
          SetState(WMPPlayState.wmppsMediaEnded);
          _Position = 0;
          if (_Current + 1 < _Items.Count) {
            _Current++;
            SetState(WMPPlayState.wmppsPlaying);
          } else {
            SetState(WMPPlayState.wmppsStopped);
          }
        }
      }
    }

    public void clear() {
      _Items.Clear();
      _Current = -1;
    }

    public void appendItem(IWMPMedia item) {
      _Items.Add(item);
    }

    public IWMPMedia get_Item(int index) {
      return _Items[index];
    }

    public void playItem(IWMPMedia item) {
      _Current = _Items.IndexOf(item);
      _Position = 0;
      SetState(WMPPlayState.wmppsPlaying);
    }

    public void play() {
      if (_Current < 0 && _Items.Count > 0) {
        _Current = 0;
      }
      SetState(WMPPlayState.wmppsPlaying);
    }

    public void pause() {
      SetState(WMPPlayState.wmppsPaused);
    }

    public void next() {
      Move(1);
    }

    public void previous() {
      Move(-1);
    }

    void Move(int step) {
      if (_Current + step >= 0 && _Current + step < _Items.Count) {
        _Current += step;
        _Position = 0;
      }
    }

    void SetState(WMPPlayState state) {
      playState = state;
      PlayStateChange((int) state);
    }
  }
}
