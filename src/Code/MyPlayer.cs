/*
 * Wraps a Windows Media Player COM instance as a playlist-based player. FillPlayList loads file
 * paths and SetPosition jumps to an item and offset. Play-state callbacks raise EndOfMediaEvent
 * when a track ends and start playback again whenever the player reaches the stopped state.
 */
using System;
using System.Collections.Generic;
using WMPLib;


namespace AudiobookPlayer.Code {
  class MyPlayer {
    /// <summary>
    /// Starts with an empty handler, so raising it needs no null check.
    /// </summary>
    public event EventHandler<EventArgs> EndOfMediaEvent = delegate {};
    WindowsMediaPlayerClass _Player;

    public MyPlayer() {
      _Player = new WindowsMediaPlayerClass();
      _Player.PlayStateChange += _Player_PlayStateChange;
    }

    public double Duration {
      get {
        if (_Player.currentMedia == null) {
          return 0;
        }
        // Duration of the current item in seconds, or 0 with nothing loaded.
        return _Player.currentMedia.duration;
      }
    }

    public double CurrentPosition {
      get { return _Player.controls.currentPosition; }
      set { _Player.controls.currentPosition = value; }
    }

    public string CurrentPositionString {
      get {
        if (string.IsNullOrEmpty(_Player.controls.currentPositionString)) {
          // Used when the player gives no formatted position. Example: 75.9 seconds truncates to
          // 75 and formats as "00:01:15"; being under an hour, it loses "00:" to give "01:15".
          var timeSpan = new TimeSpan(0, 0, (int) CurrentPosition);
          var timeString = timeSpan.ToString();
          if (CurrentPosition < 3600) {
            timeString = timeString.Substring(3);
          }
          return timeString;
        } else {
          return _Player.controls.currentPositionString;
        }
      }
    }

    public bool IsPlaying {
      get {
        // wmppsPlaying = 3
        return _Player.playState == WMPPlayState.wmppsPlaying;
      }
    }

    void _Player_PlayStateChange(int newState) {
      var state = (WMPPlayState) newState;

      if (state == WMPPlayState.wmppsMediaEnded) {
        EndOfMediaEvent(this, EventArgs.Empty);
      } else if (state == WMPPlayState.wmppsStopped) {
        // Any stop, even one not caused by the end of a track, is followed at once by play again.
        Play();
      }
    }

    public void FillPlayList(IEnumerable<string> filenames) {
      var playlist = _Player.currentPlaylist;
      playlist.clear();
      if (filenames != null) {
        foreach (var file in filenames) {
          IWMPMedia media = _Player.newMedia(file);
          playlist.appendItem(media);
        }
      }
      // A null list leaves the playlist empty; either way the position is reset to the start.
      _Player.controls.currentPosition = 0;
    }

    public void SetPosition(int fileIndex, double newPosition) {
      var item = _Player.currentPlaylist.get_Item(fileIndex);
      // The item is started first because the position below applies to whichever item is current.
      _Player.controls.playItem(item);
      _Player.controls.currentPosition = newPosition;
    }

    public void Previous() {
      _Player.controls.previous();
      _Player.controls.play();
    }

    public void Next() {
      _Player.controls.next();
      _Player.controls.play();
    }

    public void Play() {
      _Player.controls.play();
    }

    public void Pause() {
      _Player.controls.pause();
    }
  }
}
