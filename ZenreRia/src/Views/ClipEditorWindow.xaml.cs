/*
 * A WPF window for choosing the part of a song to play (a start and end time at least one second
 * apart) and its pitch offset. The selection and pitch can be previewed, and the selection is
 * stored in the library on save. Times start from the song's stored duration and are corrected
 * once the waveform has been sampled in the background. Every edit path (handle drags, step
 * buttons, reset) clamps the times, calls OnEdit, redraws the canvas and refreshes the labels.
 * Preview builds its own NAudio chain and a timer loops it between two times; StopPreview tears
 * the chain down and runs before any edit, on save and on close.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using EvteNor.Models;
using EvteNor.Services;
using ZenreRia.Helpers;
using ZenreRia.Services;

namespace ZenreRia.Views
{
    public partial class ClipEditorWindow : Window
    {
        /// <summary>
        /// Selection bounds in seconds. The code that changes them keeps _end at least one second
        /// after _start, when the file is long enough.
        /// </summary>
        private readonly Song _song;
        private double _fileDuration;
        private double _start;
        private double _end;
        private float[]? _peaks;
        /// <summary>
        /// Set by any user edit; once set, a newly measured duration no longer moves the end handle
        /// to the file's end.
        /// </summary>
        private bool _edited;
        /// <summary>
        /// True only after sampling succeeds, and only then does save pass the measured duration
        /// on.
        /// </summary>
        private bool _waveformLoaded;
        private CancellationTokenSource? _loadCts;
        private int _pitch;
        /// <summary>
        /// Which handle the mouse is dragging; the default None means no drag is in progress.
        /// </summary>
        private DragHandle _drag;
        private MediaFoundationReader? _previewReader;
        private SmbPitchShiftingSampleProvider? _previewPitch;
        private WasapiOut? _previewOut;
        /// <summary>
        /// Loop bounds for the running preview, read by TickPreview.
        /// </summary>
        private double _previewFrom;
        private double _previewUntil;
        private bool _previewPlaying;
        private readonly Brush _accent;
        private readonly Brush _inactiveBar;
        private readonly Brush _selectionFill;
        /// <summary>
        /// Recreated hidden by every DrawWave, because the redraw clears the canvas children.
        /// </summary>
        private Rectangle? _playhead;

        /// <summary>
        /// Opens a modeless editor owned by the main window; a null song opens nothing.
        /// </summary>
        public static void ShowFor(Song song)
        {
            if (song is null)
            {
                return;
            }
            new ClipEditorWindow(song) { Owner = Application.Current?.MainWindow }.Show();
        }

        /// <summary>
        /// Fires every 80 ms while a preview plays, to move the playhead and loop the playback.
        /// </summary>
        private readonly DispatcherTimer _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };

        private ClipEditorWindow(Song song)
        {
            _song = song;
            InitializeComponent();
            _accent = (Brush)TryFindResource("AccentBrush");
            _inactiveBar = new SolidColorBrush(Color.FromArgb(0x47, 0xFF, 0xFF, 0xFF));
            _selectionFill = new SolidColorBrush(Color.FromArgb(0x28, 0x42, 0x9E, 0xF5));
            // Starting duration from the song's metadata; the sampled length may replace it later
            // in ApplyMeasuredDuration.
            _fileDuration = Math.Max(0, song.DurationMs / 1000.0);
            var window = song.GetPlaybackWindow(_fileDuration);
            // An untrimmed song starts with the whole file selected.
            _start = window.IsTrimmed ? window.Start : 0;
            _end = window.IsTrimmed ? window.End : Math.Max(0, _fileDuration);
            TitleText.Text = song.ShownTitle;
            _pitch = AppServices.Initialized ? AppServices.Player.GetPitch(song.Id) : 0;
            UpdatePitchUi();
            UpdateHeader();
            Refresh();
            // Sampling waits for Loaded, so the canvas has been laid out and has a size when the
            // peaks are drawn.
            Loaded += async (_, _) => await LoadWaveformAsync();
            Closed += (_, _) => Cleanup();
            _previewTimer.Tick += (_, _) => TickPreview();
        }

        private async Task LoadWaveformAsync()
        {
            LoadingOverlay.Visibility = Visibility.Visible;
            LoadingBar.Value = 0;
            var cts = new CancellationTokenSource();
            // Kept so Cleanup can cancel sampling when the window closes before it ends.
            _loadCts = cts;
            try
            {
                // Progress is created on the UI thread, so the reports that update the bar run
                // there.
                var progress = new Progress<double>(p => LoadingBar.Value = Math.Clamp(p, 0, 1));
                var sample = await WaveformSampler.LoadAsync(_song.FilePath, progress, cts.Token);
                // If the window closed during the await, its controls are left untouched.
                if (cts.IsCancellationRequested)
                {
                    return;
                }
                ApplyMeasuredDuration(sample.Duration);
                _peaks = sample.Peaks;
                _waveformLoaded = true;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                LoadingBar.Visibility = Visibility.Collapsed;
                DrawWave();
                Refresh();
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                if (cts.IsCancellationRequested)
                {
                    return;
                }
                // On failure the step buttons stay usable, because they work from the metadata
                // duration alone.
                WaveErrorText.Text = "读不出波形，仍可以用时间调整";
                WaveErrorText.Visibility = Visibility.Visible;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                LoadingBar.Visibility = Visibility.Collapsed;
            }
        }

        private void ApplyMeasuredDuration(double measured)
        {
            // Non-finite values and values under one second are ignored, and the metadata duration
            // stays in use.
            if (!double.IsFinite(measured) || measured < 1)
            {
                return;
            }
            var oldDuration = _fileDuration;
            _fileDuration = measured;
            // An unedited end within 0.25 s of the old length is taken to mean "to the end" and
            // follows the new length. For example, with metadata 200.0 and a measured 201.3, the
            // end becomes 201.3. Otherwise the end is only clamped into the new length.
            if (!_edited && Math.Abs(_end - oldDuration) < 0.25)
            {
                _end = measured;
            }
            else
            {
                _end = Math.Min(_end, measured);
            }
            // Pulls the start back so it stays a second before the end. For example, an end
            // clamped to 50 moves a start of 49.5 to 49.
            _start = Math.Min(_start, Math.Max(0, _end - 1));
            if (_end - _start < 1)
            {
                _start = Math.Max(0, _end - 1);
            }
            UpdateHeader();
        }

        private void WaveCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            DrawWave();
        }

        private void DrawWave()
        {
            // Drawing needs the laid-out size; before layout it is zero and nothing is drawn.
            var width = WaveCanvas.ActualWidth;
            var height = WaveCanvas.ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return;
            }
            // Each call rebuilds the whole canvas: the selection box, the bars, both handles and a
            // new playhead.
            WaveCanvas.Children.Clear();
            var left = TimeToX(_start, width);
            var right = TimeToX(_end, width);
            var box = new Rectangle
            {
                Fill = _selectionFill,
                RadiusX = 6,
                RadiusY = 6,
                Width = Math.Max(2, right - left),
                Height = height
            };
            Canvas.SetLeft(box, left);
            Canvas.SetTop(box, 0);
            WaveCanvas.Children.Add(box);
            var peaks = _peaks;
            if (peaks is not null && peaks.Length > 0)
            {
                // One column per peak across the full width. Each bar is 70% of its column and
                // starts 15% in, which centres it.
                var columnWidth = width / peaks.Length;
                for (var i = 0; i < peaks.Length; i++)
                {
                    var peak = Math.Clamp(peaks[i], 0f, 1f);
                    // Peaks are scaled to the height less a 16 px margin, with at least 2 px so
                    // silence stays visible.
                    var barHeight = Math.Max(2, peak * (height - 16));
                    // The time at the middle of a column decides its colour. For example, with 100
                    // peaks over 200 s, bar 10 stands for 21 s and is highlighted if 21 lies
                    // within the selection.
                    var time = _fileDuration * (i + 0.5) / peaks.Length;
                    var inside = time >= _start && time <= _end;
                    var bar = new Rectangle
                    {
                        Width = Math.Max(1, columnWidth * 0.7),
                        Height = barHeight,
                        Fill = inside ? _accent : _inactiveBar,
                        RadiusX = 1,
                        RadiusY = 1
                    };
                    Canvas.SetLeft(bar, i * columnWidth + columnWidth * 0.15);
                    Canvas.SetTop(bar, (height - barHeight) / 2);
                    WaveCanvas.Children.Add(bar);
                }
            }
            DrawHandle(left, height);
            DrawHandle(right, height);
            _playhead = new Rectangle { Fill = Brushes.White, Width = 1.5, Height = height, Visibility = Visibility.Collapsed };
            WaveCanvas.Children.Add(_playhead);
        }

        private void DrawHandle(double x, double h)
        {
            // A 2 px white line centred on x, with a 12 px accent dot near its top.
            var line = new Rectangle { Fill = Brushes.White, Width = 2, Height = h };
            Canvas.SetLeft(line, x - 1);
            Canvas.SetTop(line, 0);
            WaveCanvas.Children.Add(line);
            var dot = new Ellipse { Fill = _accent, Width = 12, Height = 12 };
            Canvas.SetLeft(dot, x - 6);
            Canvas.SetTop(dot, 4);
            WaveCanvas.Children.Add(dot);
        }

        private void UpdatePlayhead(double? seconds)
        {
            if (_playhead is null)
            {
                return;
            }
            if (seconds.HasValue)
            {
                _playhead.Visibility = Visibility.Visible;
                // Offset by half the 1.5 px width, so the line is centred on the time.
                Canvas.SetLeft(_playhead, TimeToX(seconds.Value) - 0.75);
            }
            else
            {
                _playhead.Visibility = Visibility.Collapsed;
            }
        }

        private double TimeToX(double t, double? width = null)
        {
            // DrawWave passes the width it already read; the other callers use the canvas's
            // current width.
            var w = width ?? WaveCanvas.ActualWidth;
            if (_fileDuration <= 0 || w <= 0)
            {
                return 0;
            }
            // A zero duration or width maps to 0, and times outside the file are pinned to the
            // edges.
            return Math.Clamp(t / _fileDuration, 0, 1) * w;
        }

        /// <summary>
        /// Rounds to tenths of a second (12.34 becomes 12.3). Non-finite input gives 0.
        /// </summary>
        private static double Snap(double value)
        {
            if (!double.IsFinite(value))
            {
                return 0;
            }
            return Math.Round(value * 10) / 10;
        }

        private void WaveCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging is turned off until a usable duration of at least one second is known.
            if (_fileDuration < 1)
            {
                return;
            }
            var x = e.GetPosition(WaveCanvas).X;
            var left = TimeToX(_start);
            var right = TimeToX(_end);
            var distLeft = Math.Abs(x - left);
            var distRight = Math.Abs(x - right);
            // Only grab handles, never the middle, so a stroke over the clip never trims it by accident.
            if (Math.Min(distLeft, distRight) > 16)
            {
                return;
            }
            // The nearer handle wins, and an exact tie goes to the start handle.
            _drag = distLeft <= distRight ? DragHandle.Start : DragHandle.End;
            OnEdit();
            ApplyDragX(x);
            // Capturing the mouse keeps move and up events coming when the pointer leaves the
            // canvas mid-drag.
            WaveCanvas.CaptureMouse();
        }

        private void WaveCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (_drag == DragHandle.None)
            {
                return;
            }
            ApplyDragX(e.GetPosition(WaveCanvas).X);
        }

        private void WaveCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_drag == DragHandle.None)
            {
                return;
            }
            _drag = DragHandle.None;
            WaveCanvas.ReleaseMouseCapture();
        }

        private void ApplyDragX(double x)
        {
            var width = WaveCanvas.ActualWidth;
            // Maps x across the width onto the file. For example, with a width of 500 and a
            // duration of 200, x=125 gives 50.0 s.
            var t = width <= 0 ? 0 : Math.Clamp(x / width, 0, 1) * _fileDuration;
            t = Snap(t);
            if (_drag == DragHandle.Start)
            {
                // The start stays between 0 and one second before the end.
                _start = Math.Min(Math.Max(0, t), Math.Max(0, _end - 1));
            }
            else if (_drag == DragHandle.End)
            {
                // The end stays within the file and at least one second after the start, but never
                // past the file length.
                _end = Math.Max(Math.Min(_fileDuration, t), Math.Min(_fileDuration, _start + 1));
            }
            DrawWave();
            Refresh();
        }

        /// <summary>
        /// The eight step buttons move one bound by 1 s or 0.1 s, with the same clamping as
        /// dragging.
        /// </summary>
        private void Start_Minus1_Click(object sender, RoutedEventArgs e) => ChangeStart(_start - 1);

        private void Start_Minus01_Click(object sender, RoutedEventArgs e) => ChangeStart(_start - 0.1);

        private void Start_Plus01_Click(object sender, RoutedEventArgs e) => ChangeStart(_start + 0.1);

        private void Start_Plus1_Click(object sender, RoutedEventArgs e) => ChangeStart(_start + 1);

        private void End_Minus1_Click(object sender, RoutedEventArgs e) => ChangeEnd(_end - 1);

        private void End_Minus01_Click(object sender, RoutedEventArgs e) => ChangeEnd(_end - 0.1);

        private void End_Plus01_Click(object sender, RoutedEventArgs e) => ChangeEnd(_end + 0.1);

        private void End_Plus1_Click(object sender, RoutedEventArgs e) => ChangeEnd(_end + 1);

        private void ChangeStart(double value)
        {
            OnEdit();
            // The snapped value is clamped the same way as in ApplyDragX.
            _start = Math.Min(Math.Max(0, Snap(value)), Math.Max(0, _end - 1));
            DrawWave();
            Refresh();
        }

        private void ChangeEnd(double value)
        {
            OnEdit();
            _end = Math.Max(Math.Min(_fileDuration, Snap(value)), Math.Min(_fileDuration, _start + 1));
            DrawWave();
            Refresh();
        }

        private void Head_Click(object sender, RoutedEventArgs e)
        {
            // Plays at most the first 8 s of the selection. For example, a selection from 10 to 14
            // plays 10 to 14.
            BeginPreview(_start, Math.Min(_end, _start + 8));
        }

        private void Tail_Click(object sender, RoutedEventArgs e)
        {
            // Plays at most the last 8 s, and never from before the start.
            BeginPreview(Math.Max(_start, _end - 8), _end);
        }

        private void BeginPreview(double from, double until)
        {
            // Spans under 0.2 s and unknown durations do nothing.
            if (until - from < 0.2 || _fileDuration < 1)
            {
                return;
            }
            MediaFoundationReader? reader = null;
            WasapiOut? output = null;
            try
            {
                if (AppServices.Initialized)
                {
                    // The main player is paused so the two outputs do not play at once.
                    AppServices.Player.Pause();
                }
                StopPreview();
                reader = new MediaFoundationReader(System.IO.Path.GetFullPath(_song.FilePath));
                ISampleProvider source = reader.ToSampleProvider();
                // The chain is reader, then float samples, then pitch shift at the current pitch,
                // then volume, then the shared-mode WASAPI output with 100 ms latency.
                _previewPitch = new SmbPitchShiftingSampleProvider(source, 4096, 16, (float)PitchMath.Factor(_pitch));
                var volume = new VolumeSampleProvider(_previewPitch)
                {
                    Volume = AppServices.Initialized ? (float)Math.Clamp(AppServices.Player.Volume, 0, 1) : 0.8f
                };
                output = new WasapiOut(AudioClientShareMode.Shared, true, 100);
                output.Init(volume);
                // The seek comes after Init and before Play, so playback begins at the preview
                // start.
                reader.CurrentTime = TimeSpan.FromSeconds(from);
                // The fields take the reader and output only after every step above has succeeded.
                _previewReader = reader;
                _previewOut = output;
                _previewFrom = from;
                _previewUntil = until;
                output.Play();
                _previewPlaying = true;
                _previewTimer.Start();
                Refresh();
            }
            catch
            {
                // Before the fields take them, the reader and output are released here.
                if (_previewReader is null) { output?.Dispose(); reader?.Dispose(); }
                StopPreview();
            }
        }

        private void TickPreview()
        {
            if (_previewReader is null)
            {
                return;
            }
            // The reader's position drives the label, the playhead and the loop.
            var current = _previewReader.CurrentTime.TotalSeconds;
            PreviewTimeText.Text = FormatSeconds(current);
            UpdatePlayhead(current);
            // Within 50 ms of the end, playback seeks back to the start, so the span loops until
            // it is stopped.
            if (current >= _previewUntil - 0.05)
            {
                _previewReader.CurrentTime = TimeSpan.FromSeconds(_previewFrom);
            }
        }

        private void StopPreview_Click(object sender, RoutedEventArgs e) => StopPreview();

        /// <summary>
        /// Can be called when nothing is playing. Clearing _previewPitch keeps ChangePitch from
        /// touching a provider whose chain is gone. The output is stopped before it is disposed,
        /// and then the reader is disposed.
        /// </summary>
        private void StopPreview()
        {
            _previewTimer.Stop();
            var output = _previewOut;
            _previewOut = null;
            _previewPitch = null;
            if (output is not null)
            {
                output.Stop();
                output.Dispose();
            }
            _previewReader?.Dispose();
            _previewReader = null;
            _previewPlaying = false;
            PreviewTimeText.Text = string.Empty;
            UpdatePlayhead(null);
            Refresh();
        }

        private void Cleanup()
        {
            // Closing cancels sampling and stops any preview audio.
            _loadCts?.Cancel();
            StopPreview();
        }

        private void PitchDown_Click(object sender, RoutedEventArgs e) => ChangePitch(_pitch - 1);

        private void PitchUp_Click(object sender, RoutedEventArgs e) => ChangePitch(_pitch + 1);

        private void PitchReset_Click(object sender, RoutedEventArgs e) => ChangePitch(0);

        private void ChangePitch(int semitones)
        {
            // PitchMath bounds the value; an unchanged result does nothing.
            var clamped = PitchMath.Clamp(semitones);
            if (clamped == _pitch)
            {
                return;
            }
            _pitch = clamped;
            if (AppServices.Initialized)
            {
                // Pitch goes to the player right away for this song, without waiting for save.
                AppServices.Player.SetPitch(_song.Id, _pitch);
            }
            if (_previewPitch is not null)
            {
                // A running preview changes pitch in place, with no restart.
                _previewPitch.PitchFactor = (float)PitchMath.Factor(_pitch);
            }
            UpdatePitchUi();
        }

        private void UpdatePitchUi()
        {
            PitchValueText.Text = PitchMath.Display(_pitch);
            PitchResetButton.IsEnabled = _pitch != 0;
            // Each step button is disabled at its limit.
            PitchDownButton.IsEnabled = _pitch > -PitchMath.MaxSemitones;
            PitchUpButton.IsEnabled = _pitch < PitchMath.MaxSemitones;
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Counts as an edit, so a later measured duration keeps the end at the file's end only
            // through the clamp.
            OnEdit();
            _start = 0;
            _end = _fileDuration;
            DrawWave();
            Refresh();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            await SaveAsync();
        }

        private async Task SaveAsync()
        {
            StopPreview();
            // Times are stored as whole milliseconds, so 12.34 s becomes 12340.
            var trimStart = (int)Math.Round(_start * 1000);
            var trimEnd = (int)Math.Round(_end * 1000);
            // A measured duration is passed only when sampling succeeded; otherwise null is
            // passed.
            var duration = _waveformLoaded ? (int?)Math.Round(_fileDuration * 1000) : null;
            if (AppServices.Initialized)
            {
                AppServices.Library.SetPlaybackClip(_song.Id, trimStart, trimEnd, duration);
                var current = AppServices.Player.CurrentSong;
                // If this song is the one playing, it is reloaded from position 0 so the new clip
                // applies now, and playback resumes if it was playing.
                if (current?.Id == _song.Id)
                {
                    var wasPlaying = AppServices.Player.IsPlaying;
                    await AppServices.Audio.LoadAndShowAsync(current, 0);
                    if (wasPlaying)
                    {
                        AppServices.Player.Resume();
                    }
                }
            }
            Close();
        }

        /// <summary>
        /// Every change to the bounds goes through here first, so preview never runs against stale
        /// times.
        /// </summary>
        private void OnEdit()
        {
            StopPreview();
            _edited = true;
        }

        private void Refresh()
        {
            StartLabel.Text = "从 " + FormatTenths(_start);
            EndLabel.Text = "到 " + FormatTenths(_end);
            LengthLabel.Text = $"播放 {Math.Max(0, _end - _start):0.0} 秒";
            StartValueText.Text = FormatTenths(_start);
            EndValueText.Text = FormatTenths(_end);
            // Steps and preview need a known duration of at least one second, and save also needs
            // a selection at least a second long.
            var ready = _fileDuration >= 1;
            Start_Minus1.IsEnabled = ready;
            Start_Minus01.IsEnabled = ready;
            Start_Plus01.IsEnabled = ready;
            Start_Plus1.IsEnabled = ready;
            End_Minus1.IsEnabled = ready;
            End_Minus01.IsEnabled = ready;
            End_Plus01.IsEnabled = ready;
            End_Plus1.IsEnabled = ready;
            HeadButton.IsEnabled = ready;
            TailButton.IsEnabled = ready;
            StopPreviewButton.IsEnabled = _previewPlaying;
            ResetButton.IsEnabled = Trimmed;
            SaveButton.IsEnabled = ready && _end - _start >= 1;
        }

        private void UpdateHeader()
        {
            DurationText.Text = $"整首 {FormatSeconds(_fileDuration)}";
        }

        /// <summary>
        /// A bound counts as trimmed only when it is more than 0.05 s from the file's edge.
        /// </summary>
        private bool Trimmed => _fileDuration > 0 && (_start > 0.05 || _fileDuration - _end > 0.05);

        private static string FormatSeconds(double seconds)
        {
            if (!double.IsFinite(seconds) || seconds < 0)
            {
                seconds = 0;
            }
            // Drops fractions, so 3725.9 gives 1:02:05 and 65 gives 1:05. Hours appear only when
            // nonzero.
            var total = (int)Math.Floor(seconds);
            var h = total / 3600;
            var m = (total % 3600) / 60;
            var s = total % 60;
            return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m}:{s:00}";
        }

        private static string FormatTenths(double seconds)
        {
            if (!double.IsFinite(seconds) || seconds < 0)
            {
                seconds = 0;
            }
            // Rounding to tenths first means 59.96 gives 60.0, shown as 1:00.0.
            var rounded = Math.Round(seconds * 10) / 10;
            var whole = (int)Math.Floor(rounded);
            var tenth = (int)Math.Round((rounded - whole) * 10);
            // Carries into the whole seconds if the subtraction's float error turns the tenth into
            // 10.
            if (tenth >= 10)
            {
                tenth = 0;
                whole++;
            }
            var h = whole / 3600;
            var m = (whole % 3600) / 60;
            var s = whole % 60;
            return h > 0 ? $"{h}:{m:00}:{s:00}.{tenth}" : $"{m}:{s:00}.{tenth}";
        }

        private enum DragHandle
        {
            /// <summary>
            /// None is 0, so a new window starts with no drag in progress.
            /// </summary>
            None = 0,
            Start = 1,
            End = 2
        }
    }
}
