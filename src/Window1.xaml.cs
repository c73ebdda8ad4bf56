/*
 * Runs the player window around one AudiobookList and one MyPlayer. At load it builds a list from
 * the command-line arguments, or else loads the saved one, then hands its files to the player at
 * the stored index and offset and leaves the player paused. A one-second dispatcher timer moves
 * the slider and position label while playing. The navigation images and end of media change
 * FileIndex, and dropping files builds and starts a new list. On closing, the player's offset is
 * copied into the list and saved, so the next start resumes there.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using AudiobookPlayer.Code;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using DragEventArgs = System.Windows.DragEventArgs;
using DragEventHandler = System.Windows.DragEventHandler;
using Image = System.Windows.Controls.Image;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;

namespace AudiobookPlayer
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        MyPlayer _MyPlayer;
        AudiobookList _List;
        /// <summary>
        /// Set whenever a new file is selected; the next timer tick then reads the player's
        /// Duration into the slider Maximum, which stays 1 until then.
        /// </summary>
        private bool _FlagUpdateSliderMaximum;
        private DispatcherTimer _BackgroundTask;
        /// <summary>
        /// True only between the start and end of a thumb drag, so slider changes made by the timer
        /// don't seek the player.
        /// </summary>
        private bool _FlagSliderMouseDown;

        public Window1()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Blanks the labels and dims the buttons first, so the window shows an empty state
                // even if the rest of startup fails.
                UiNewList(null);

                var timerInterval = new TimeSpan(0, 0, 1);
                // This constructor starts the timer at once; its ticks are dispatched on the UI
                // thread like other window events.
                _BackgroundTask = new DispatcherTimer(
                    timerInterval,
                    DispatcherPriority.Normal,
                    TimerTask,
                    Dispatcher
                );

                _MyPlayer = new MyPlayer();
                _MyPlayer.EndOfMediaEvent += _MyPlayer_EndOfMediaEvent;
                AudiobookList newList = CreateInitialList();
                StartNewAudiobookList(newList);

                // StartNewAudiobookList calls Play, so this pause makes startup wait at the
                // restored position instead of playing.
                _MyPlayer.Pause();
            } catch (Exception err)
            {
                // The timer stops first, since it reaches the player while the error box is shown.
                _BackgroundTask?.Stop();
                UiShowError("Fatal error during startup :" + err.Message + "\r\nApplication will be shutdown.");
                Close();
            }            
        }

        private void _MyPlayer_EndOfMediaEvent(object sender, EventArgs e)
        {
            // False leaves the player's position alone; only FileIndex, the slider and the labels
            // follow the file change.
            PlayerNext(false);
        }

        private AudiobookList CreateInitialList()
        {
            AudiobookList newList = null;

            if (Application.Current.Properties.Contains("Arguments"))
            {
                // The stored value must be a string array; a value of another type makes the cast
                // throw into Window_Loaded's catch.
                newList = LoadFromArguments((string[])Application.Current.Properties["Arguments"]);
            }

            if (newList == null)
            {
                // Reached when there were no arguments or they held no audio, and it may still
                // give null when no readable saved file exists.
                newList = AudiobookList.Load();
            }

            return newList;            
        }

        private AudiobookList LoadFromArguments(string[] arguments)
        {
            // The scan stops at the first audio file, and it runs first because BuildNewList also
            // writes its result over the saved audiobook.
            if (AudiobookList.ContainsAudioFiles(arguments))
            {
                AudiobookList newList = AudiobookList.BuildNewList(arguments);
                if (newList.FileList.Count>0)
                {
                    return newList;
                }
            }

            // Returning null makes CreateInitialList fall back to the saved list.
            UiShowError("Arguments don't contain audiofiles.\r\nApplication will continue with previous audiobook.");
            return null;
        }

        private void StartNewAudiobookList(AudiobookList newList)
        {
            _List = newList;
            UiNewList(_List);
            if (_List!=null)
            {
                FillPlayList();
                PlayerPlay();
            }
        }

        private void TimerTask(object sender, EventArgs e)
        {
            // Updates stop while paused, so a slider dragged during a pause keeps its value.
            if (_MyPlayer.IsPlaying)
            {
                UiUpdatePosition(_MyPlayer.CurrentPosition);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_List != null)
            {
                // FileIndex is already kept current by navigation, so only the offset within the
                // file needs copying before saving.
                _List.Position = _MyPlayer.CurrentPosition;
                AudiobookList.Save(_List);
            }
        }

        #region UI Update

        private void UiUpdatePosition(double newPosition)
        {
            TimeSlider.Value = newPosition;
            if (this._FlagUpdateSliderMaximum)
            {
                this._FlagUpdateSliderMaximum = false;
                TimeSlider.Maximum = _MyPlayer.Duration;
            }
            UiPrintPosition();
        }

        private void UiPrintPosition()
        {
            LabelPosition.Content = _MyPlayer.CurrentPositionString;
        }

        private void UiNewList(AudiobookList list)
        {
            if (list!=null)
            {
                LabelTitle.Content = list.Title;
                LabelAuthor.Content = list.Artist;
                UiPrintPart(list);
                LabelPosition.Content = "";
                UiSetCover(list.CoverArtFile);
                // Full opacity marks the navigation images as usable; ResetPosition may later dim
                // Prev and Next again, depending on FileIndex.
                ImgPause.Opacity = 1;
                ImgPlay.Opacity = 1;
                ImgPrev.Opacity = 1;
                ImgNext.Opacity = 1;
            } else
            {
                LabelTitle.Content = "";
                LabelAuthor.Content = "";
                UiPrintPart(list);
                LabelPosition.Content = "";
                UiSetCover(null);
                ImgPause.Opacity = 0.4;
                ImgPlay.Opacity = 0.4;
                ImgPrev.Opacity = 0.4;
                ImgNext.Opacity = 0.4;
            }
        }

        private void UiSetCover(string file)
        {
            if (!string.IsNullOrEmpty(file))
            {
                // A relative path makes this Uri constructor throw UriFormatException.
                var uri = new Uri(file, UriKind.Absolute);
                var image = new System.Windows.Media.Imaging.BitmapImage(uri);
                Cover.Source = image;
            } else
            {
                Cover.Source = null;
            }
        }

        private void UiPrintPart(AudiobookList list)
        {
            if (list != null && list.FileList.Count > 0)
            {
                // FileIndex is zero-based, so index 2 of a ten-file list shows "Part 3 of 10".
                LabelPart.Content = string.Format("Part {0} of {1}", list.FileIndex + 1, list.FileList.Count);
            } else
            {
                LabelPart.Content = string.Empty;
            }
        }

        private void UiShowError(string message)
        {
            MessageBox.Show("Error: " + message, "Error message", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        #endregion

        private void FillPlayList()
        {
            if (_List != null && _List.FileList.Count > 0)
            {
                _MyPlayer.FillPlayList(_List.FileList);
                // False keeps the restored Position, so SetPosition resumes inside the saved file
                // instead of at its start.
                ResetPosition(false);
                _MyPlayer.SetPosition(_List.FileIndex, _List.Position);
            }
            UiPrintPosition();
        }

        private void ResetPosition(bool flagResetPosition)
        {
            if (_List!=null)
            {
                if (flagResetPosition)
                {
                    _List.Position = 0;
                }

                // Example: with five files and FileIndex 4, Prev stays at full opacity and 4 + 1
                // >= 5 dims Next.
                ImgPrev.Opacity = _List.FileIndex == 0 ? 0.4 : 1;
                ImgNext.Opacity = _List.FileIndex + 1 >= _List.FileList.Count ? 0.4 : 1;
            }

            // A placeholder range of 0 to 1 holds until the flag below lets the next timer tick
            // set the real Maximum from the player's Duration.
            TimeSlider.Maximum = 1;                
            TimeSlider.Minimum = 0;
            TimeSlider.Value = 0;
            _FlagUpdateSliderMaximum = true;
            UiPrintPart(_List);            
        }

        #region Player Navigation Buttons

        private void ImgPrev_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PlayerPrevious();
        }

        private void ImgPause_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PlayerPause();
        }

        private void ImgPlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PlayerPlay();
        }

        private void ImgNext_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PlayerNext(true);
        }

        private void PlayerPrevious()
        {
            // At the first file this does nothing; otherwise it seeks the player to the start of
            // the previous file and plays.
            if (_List != null && _List.FileIndex>0)
            {
                _List.FileIndex--;
                ResetPosition(true);
                _MyPlayer.SetPosition(_List.FileIndex, _List.Position);
                PlayerPlay();
            }
        }

        private void PlayerNext(bool flagUpdatePosition)
        {
            // With Count files the last index is Count - 1, so at the last file the call does
            // nothing.
            if (_List != null && _List.FileIndex < (_List.FileList.Count-1))
            {
                _List.FileIndex ++;
                ResetPosition(true);
                UiPrintPosition();
                if (flagUpdatePosition)
                {
                    _MyPlayer.SetPosition(_List.FileIndex, _List.Position);
                }
            }
        }

        private void PlayerPause()
        {
            _MyPlayer.Pause();
        }

        private void PlayerPlay()
        {
            UiPrintPosition();
            _MyPlayer.Play();
        }

        #endregion

        #region Slider UI Updates

        private void TimeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged also fires when the timer sets Value, so seeking happens only during a
            // thumb drag, and only when the value differs from the player's position.
            if (_FlagSliderMouseDown && _MyPlayer.CurrentPosition != TimeSlider.Value)
            {
                _MyPlayer.CurrentPosition = TimeSlider.Value;                
                UiPrintPosition();                
            }
        }

        private void TimeSlider_DragStarted(object sender, DragStartedEventArgs e)
        {
            _FlagSliderMouseDown = true;
        }

        private void TimeSlider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            _FlagSliderMouseDown = false;
        }

        #endregion

        #region Header Panel

        private void ImageStop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void ImageMinimize_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void ImageConfig_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The current settings pre-fill the dialog; they are written back and saved per user
            // only when it returns true.
            ConfigWindow configWindow = new ConfigWindow();
            configWindow.WsLocation = Properties.Settings.Default.awsLocation;
            configWindow.AccessKey = Properties.Settings.Default.awsAccessKey;
            configWindow.SecretKey = Properties.Settings.Default.awsSecretKey;

            bool? result=configWindow.ShowDialog();
            
            if (result == true)
            {
                Properties.Settings.Default.awsLocation = configWindow.WsLocation;
                Properties.Settings.Default.awsAccessKey = configWindow.AccessKey;
                Properties.Settings.Default.awsSecretKey = configWindow.SecretKey;
                Properties.Settings.Default.Save();
            }
        }

        #endregion Header Panel

        #region Drag and Drop

        private void Window_PreviewDragOver(object sender, DragEventArgs args)
        {
            // Copy shows the drop as accepted only when the dragged files or folders contain
            // audio; Handled keeps child controls from changing the effect.
            args.Effects = ContainsAudioFiles(args) ? DragDropEffects.Copy : DragDropEffects.None;
            args.Handled = true;
        }

        private bool ContainsAudioFiles(DragEventArgs args)
        {
            if (args.Data.GetDataPresent(DataFormats.FileDrop, true))
            {
                string[] fileNames = args.Data.GetData(DataFormats.FileDrop, true) as string[];
                return AudiobookList.ContainsAudioFiles(fileNames);
            }

            return false;
        }

        private void Window_PreviewDrop(object sender, DragEventArgs args)
        {
            if (args.Data.GetDataPresent(DataFormats.FileDrop, true))
            {
                var lastCursor = this.Cursor;

                try
                {
                    // The wait cursor covers the folder scan and tag reading in BuildNewList;
                    // finally restores the previous cursor on both the normal and the error path.
                    this.Cursor = Cursors.Wait;

                    string[] fileNames = args.Data.GetData(DataFormats.FileDrop, true) as string[];
                
                    // BuildNewList saves its result even when it holds no audio; the running
                    // audiobook is replaced only when at least one audio file was found.
                    var newList = AudiobookList.BuildNewList(fileNames);
                    if (newList.FileList.Count>0)
                    {
                        // The current player is paused before StartNewAudiobookList replaces its
                        // play list.
                        PlayerPause();                    
                        StartNewAudiobookList(newList);
                    }
                } catch (Exception ex)
                {
                    this.Cursor = lastCursor;
                    UiShowError(ex.Message);
                }
                finally
                {
                    this.Cursor = lastCursor;
                }
            }
        }

        #endregion

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender == this)
            {
                this.DragMove();
            }
        }
    }
        
}
