/*
 * Records mono 16-bit 44.1 kHz microphone audio into a timestamped WAV draft under application
 * data. Start opens the capture device and writer, OnData boosts each buffer before writing it,
 * and Stop only requests the end. OnStopped then tears down and peak-normalizes the finished file.
 * CleanupCapture is the shared teardown, and its flag decides whether the draft file is deleted or
 * kept. StateChanged is raised on every state change, including each captured buffer.
 */
using System.IO;
using NAudio.Wave;

namespace LorlaLor.Companion;

internal sealed class VoiceRecorder : IDisposable
{
    private WaveInEvent? _waveIn;
    private WaveFileWriter? _writer;
    private string? _path;
    private bool _disposed;

    /// <summary>
    /// Recording lasts as long as the capture device exists; CleanupCapture nulls it.
    /// </summary>
    public bool IsRecording => _waveIn != null;
    /// <summary>
    /// Path stays set after a normal stop so the finished take can be used; DiscardDraft and a
    /// failed Start clear it.
    /// </summary>
    public string? Path => _path;
    public TimeSpan Elapsed { get; private set; }
    public event EventHandler? StateChanged;

    /// <summary>
    /// Holds the last error message, and Start clears it.
    /// </summary>
    public string? Fault { get; private set; }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsRecording) return;
        Fault = null;
        Elapsed = TimeSpan.Zero;
        // Each Start deletes the previous draft, so only one take is kept at a time.
        DiscardDraft();
        var dir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LorlaLor", "Companion", "recordings", "drafts");
        Directory.CreateDirectory(dir);
        _path = System.IO.Path.Combine(dir, "take-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".wav");
        try
        {
            var fmt = new WaveFormat(44100, 16, 1);
            // 50 ms buffers carry 44100 x 2 x 0.05 = 4410 bytes each, so Elapsed and StateChanged
            // update about 20 times a second.
            _waveIn = new WaveInEvent { WaveFormat = fmt, BufferMilliseconds = 50 };
            _writer = new WaveFileWriter(_path, fmt);
            _waveIn.DataAvailable += OnData;
            _waveIn.RecordingStopped += OnStopped;
            _waveIn.StartRecording();
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Fault = ex.Message;
            // On failure the partial file is deleted and the state event is raised before the
            // exception is rethrown.
            CleanupCapture(deleteFile: true);
            StateChanged?.Invoke(this, EventArgs.Empty);
            throw;
        }
    }

    public void Stop()
    {
        if (!IsRecording) return;
        try
        {
            // Teardown and normalization happen in OnStopped once RecordingStopped fires, not
            // here.
            _waveIn?.StopRecording();
        }
        catch (Exception ex)
        {
            Fault = ex.Message;
            // If stopping throws, teardown happens here instead and the file is kept.
            CleanupCapture(deleteFile: false);
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void DiscardDraft()
    {
        CleanupCapture(deleteFile: true);
        _path = null;
        Elapsed = TimeSpan.Zero;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Dispose keeps the draft file on disk.
        CleanupCapture(deleteFile: false);
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        if (_writer == null || e.BytesRecorded <= 0) return;
        // The gain is applied in place before writing, so the file holds the boosted samples.
        WavLoudness.ApplyCaptureGain(e.Buffer, e.BytesRecorded);
        _writer.Write(e.Buffer, 0, e.BytesRecorded);
        Elapsed = _writer.TotalTime;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception != null) Fault = e.Exception.Message;
        var path = _path;
        CleanupCapture(deleteFile: false);
        // This runs after the writer is disposed and the WAV header is finalized, so the reader
        // can open the complete file.
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) WavLoudness.PeakNormalizeFile(path);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void CleanupCapture(bool deleteFile)
    {
        if (_waveIn != null)
        {
            // Handlers are detached first so no further callback reaches this instance after
            // teardown.
            _waveIn.DataAvailable -= OnData;
            _waveIn.RecordingStopped -= OnStopped;
            try { _waveIn.Dispose(); } catch { }
            _waveIn = null;
        }
        if (_writer != null)
        {
            try { _writer.Dispose(); } catch { }
            _writer = null;
        }
        if (deleteFile && !string.IsNullOrWhiteSpace(_path))
        {
            try
            {
                if (File.Exists(_path)) File.Delete(_path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            _path = null;
        }
    }
}

internal static class WavLoudness
{
    /// <summary>
    /// A 3.2x capture boost, with normalization aiming for a peak of 0.92 of full scale.
    /// </summary>
    public const float CaptureGain = 3.2f;
    public const float NormalizePeak = 0.92f;

    public static void ApplyCaptureGain(byte[] buffer, int bytesRecorded, float gain = CaptureGain)
    {
        // The pass is skipped when gain is within 0.01 of 1, since it would barely change the
        // samples.
        if (buffer == null || bytesRecorded < 2 || Math.Abs(gain - 1f) < 0.01f) return;
        // Steps over 16-bit samples; an odd trailing byte is left untouched.
        for (var i = 0; i + 1 < bytesRecorded; i += 2)
        {
            // Reads a little-endian signed sample; for example, 12000 x 3.2 = 38400 is clamped to
            // 32767, and -5000 becomes -16000.
            var s = (short)(buffer[i] | (buffer[i + 1] << 8));
            var scaled = (int)Math.Round(s * gain);
            if (scaled > short.MaxValue) scaled = short.MaxValue;
            else if (scaled < short.MinValue) scaled = short.MinValue;
            buffer[i] = (byte)(scaled & 0xff);
            buffer[i + 1] = (byte)((scaled >> 8) & 0xff);
        }
    }

    public static void PeakNormalizeFile(string path, float targetPeak = NormalizePeak)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        // The target is kept between 0.1 and 0.99.
        targetPeak = Math.Clamp(targetPeak, 0.1f, 0.99f);
        float peak = 0f;
        WaveFormat? format = null;
        try
        {
            using var reader = new AudioFileReader(path);
            format = reader.WaveFormat;
            // The buffer holds one second of samples across all channels, so 44100 floats for
            // mono.
            var buf = new float[reader.WaveFormat.SampleRate * reader.WaveFormat.Channels];
            int read;
            while ((read = reader.Read(buf, 0, buf.Length)) > 0)
            {
                for (var i = 0; i < read; i++)
                {
                    var a = Math.Abs(buf[i]);
                    if (a > peak) peak = a;
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or FormatException)
        {
            return;
        }
        // Near-silent takes are skipped so noise is not blown up, as are takes already within 2%
        // of the target (peak at least 0.9016 for 0.92). A peak of 0.46 gives a gain of 2.
        if (peak < 0.0005f || peak >= targetPeak * 0.98f || format == null) return;
        var gain = targetPeak / peak;
        // The output goes to a temporary file and is copied over the original only after a full
        // write, so a failed pass leaves the original intact; the finally block removes the
        // temporary file.
        var tmp = path + ".norm.wav";
        try
        {
            using (var reader = new AudioFileReader(path))
            // The reader yields float samples; the file is written back as 16-bit PCM, like the draft.
            using (var writer = new WaveFileWriter(tmp, new WaveFormat(reader.WaveFormat.SampleRate, 16, reader.WaveFormat.Channels)))
            {
                var buf = new float[reader.WaveFormat.SampleRate * reader.WaveFormat.Channels];
                int read;
                while ((read = reader.Read(buf, 0, buf.Length)) > 0)
                {
                    for (var i = 0; i < read; i++)
                    {
                        var s = buf[i] * gain;
                        // With gain = target / peak, samples should stay in range, and the clamp
                        // keeps any rounding within -1 to 1.
                        if (s > 1f) s = 1f;
                        else if (s < -1f) s = -1f;
                        buf[i] = s;
                    }
                    writer.WriteSamples(buf, 0, read);
                }
            }
            File.Copy(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }
}
