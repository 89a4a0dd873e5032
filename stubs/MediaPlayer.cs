// Stands in for WPF's System.Windows.Media.MediaPlayer (PresentationCore), the speakers, off
// Windows. It reads the opened file's length with NAudio.Core and keeps a play clock over it:
// MediaEnded once that length has played, MediaFailed when the file can't be read. Like WPF's,
// the events arrive on the context that opened the media (the UI thread), else on a pool thread.
using System.Diagnostics;
using NAudio.Wave;

namespace System.Windows.Media;

internal sealed class MediaPlayer
{
    private readonly object _gate = new();
    private readonly Stopwatch _clock = new();
    private SynchronizationContext? _context;
    private System.Threading.Timer? _end;
    private TimeSpan? _length;
    private TimeSpan _at;
    // Bumped by every change of the clock, so an end timer set before it does nothing.
    private int _generation;

    public event EventHandler? MediaEnded;
    public event EventHandler<ExceptionEventArgs>? MediaFailed;

    public double Volume { get; set; } = 0.5;

    public TimeSpan Position
    {
        get { lock (_gate) return Now(); }
        set
        {
            lock (_gate)
            {
                _at = value < TimeSpan.Zero ? TimeSpan.Zero : value;
                if (_clock.IsRunning) _clock.Restart();
                Schedule();
            }
        }
    }

    public void Open(Uri source)
    {
        lock (_gate)
        {
            Halt();
            _at = TimeSpan.Zero;
            _length = null;
            _context = SynchronizationContext.Current;
        }
        try
        {
            var length = ReadLength(source.LocalPath);
            lock (_gate) _length = length;
        }
        catch (Exception ex)
        {
            Raise(() => MediaFailed?.Invoke(this, new ExceptionEventArgs(ex)));
        }
    }

    public void Play()
    {
        lock (_gate)
        {
            // As with WPF, nothing plays without readable media, nor from its end until rewound.
            if (_length is not { } length || _clock.IsRunning || _at >= length) return;
            _clock.Restart();
            Schedule();
        }
    }

    public void Pause()
    {
        lock (_gate)
        {
            _at = Now();
            Halt();
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            Halt();
            _at = TimeSpan.Zero;
        }
    }

    public void Close()
    {
        lock (_gate)
        {
            Halt();
            _at = TimeSpan.Zero;
            _length = null;
        }
    }

    private TimeSpan Now()
    {
        var at = _at + (_clock.IsRunning ? _clock.Elapsed : TimeSpan.Zero);
        return _length is { } length && at > length ? length : at;
    }

    private void Halt()
    {
        _clock.Reset();
        Schedule();
    }

    private void Schedule()
    {
        var generation = ++_generation;
        _end?.Dispose();
        _end = null;
        if (!_clock.IsRunning || _length is not { } length) return;
        var left = length - _at;
        _end = new System.Threading.Timer(_ => Raise(() =>
        {
            lock (_gate)
            {
                if (generation != _generation) return;
                _at = length;
                Halt();
            }
            MediaEnded?.Invoke(this, EventArgs.Empty);
        }), null, left < TimeSpan.Zero ? TimeSpan.Zero : left, Timeout.InfiniteTimeSpan);
    }

    private void Raise(Action raise)
    {
        var context = _context;
        if (context != null) context.Post(_ => raise(), null);
        else ThreadPool.QueueUserWorkItem(_ => raise());
    }

    private static TimeSpan ReadLength(string path)
    {
        using var file = File.OpenRead(path);
        var head = new byte[4];
        var riff = file.Read(head, 0, 4) == 4 && System.Text.Encoding.ASCII.GetString(head) == "RIFF";
        file.Position = 0;
        if (riff)
        {
            using var wave = new WaveFileReader(file);
            return wave.TotalTime;
        }
        // Anything else is read as MPEG audio (the zone cache's .mp3): the length of all its frames.
        var seconds = 0.0;
        Mp3Frame? frame;
        while ((frame = Mp3Frame.LoadFromStream(file, false)) != null)
            seconds += (double)frame.SampleCount / frame.SampleRate;
        if (seconds <= 0) throw new InvalidDataException("Not an audio file.");
        return TimeSpan.FromSeconds(seconds);
    }
}

internal sealed class ExceptionEventArgs : EventArgs
{
    public ExceptionEventArgs(Exception errorException) => ErrorException = errorException;

    public Exception ErrorException { get; }
}
