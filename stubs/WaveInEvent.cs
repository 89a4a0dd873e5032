// Stands in for NAudio.WinMM's WaveInEvent, the microphone, off Windows. It hears the WAV file
// named by the environment variable LORLALOR_MIC, turned into the asked 16-bit WaveFormat, and
// silence after it (or throughout, when the variable is unset). Like the device, it hands over
// one BufferMilliseconds chunk at a time, in real time, through DataAvailable on its own
// thread, and raises RecordingStopped on its creator's SynchronizationContext once stopped.
using System.Diagnostics;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

internal sealed class WaveInEvent : IDisposable
{
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly ManualResetEvent _stop = new(false);
    private Thread? _thread;

    public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        var (file, sound) = OpenMic(WaveFormat);
        _stop.Reset();
        _thread = new Thread(() => Capture(file, sound)) { IsBackground = true, Name = "Microphone" };
        _thread.Start();
    }

    public void StopRecording() => _stop.Set();

    public void Dispose()
    {
        StopRecording();
        if (_thread != null && _thread != Thread.CurrentThread) _thread.Join();
    }

    private static (WaveFileReader? File, IWaveProvider? Sound) OpenMic(WaveFormat format)
    {
        var path = Environment.GetEnvironmentVariable("LORLALOR_MIC");
        if (string.IsNullOrWhiteSpace(path)) return (null, null);
        var file = new WaveFileReader(path);
        var samples = file.ToSampleProvider();
        if (samples.WaveFormat.Channels == 2 && format.Channels == 1) samples = new StereoToMonoSampleProvider(samples);
        else if (samples.WaveFormat.Channels == 1 && format.Channels == 2) samples = new MonoToStereoSampleProvider(samples);
        if (samples.WaveFormat.SampleRate != format.SampleRate) samples = new WdlResamplingSampleProvider(samples, format.SampleRate);
        return (file, samples.ToWaveProvider16());
    }

    private void Capture(WaveFileReader? file, IWaveProvider? sound)
    {
        Exception? fault = null;
        try
        {
            var bytes = WaveFormat.ConvertLatencyToByteSize(BufferMilliseconds);
            var clock = Stopwatch.StartNew();
            // Chunk n is handed over once n buffers' worth of time has passed since the start.
            for (long n = 1; !_stop.WaitOne((int)Math.Max(0, n * BufferMilliseconds - clock.ElapsedMilliseconds)); n++)
            {
                var buffer = new byte[bytes];
                for (int got = 0, read; sound != null && got < bytes; got += read)
                    if ((read = sound.Read(buffer, got, bytes - got)) <= 0) sound = null;
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, bytes));
            }
        }
        catch (Exception ex)
        {
            fault = ex;
        }
        finally
        {
            file?.Dispose();
        }
        var stopped = new StoppedEventArgs(fault);
        if (_context != null) _context.Post(_ => RecordingStopped?.Invoke(this, stopped), null);
        else RecordingStopped?.Invoke(this, stopped);
    }
}
