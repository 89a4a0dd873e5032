using NAudio.Wave;

namespace LorlaLor.Companion.Tests;

public class ZoneAudioTests
{
    // A short tone of the given peak, 16-bit mono, as the microphone or a take would hold it.
    private static string Tone(string path, float peak, double seconds = 0.3)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(44100, 16, 1));
        var samples = new float[(int)(44100 * seconds)];
        for (var i = 0; i < samples.Length; i++) samples[i] = peak * (float)Math.Sin(i * 2 * Math.PI * 440 / 44100);
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    private static float Peak(string path)
    {
        using var reader = new WaveFileReader(path);
        var samples = reader.ToSampleProvider();
        var buf = new float[4096];
        var peak = 0f;
        for (int read; (read = samples.Read(buf, 0, buf.Length)) > 0;)
            for (var i = 0; i < read; i++) peak = Math.Max(peak, Math.Abs(buf[i]));
        return peak;
    }

    [Fact]
    public void QuietTakeIsBroughtUpToItsPeak()
    {
        var path = Tone(System.IO.Path.GetTempFileName() + ".wav", 0.2f);
        WavLoudness.PeakNormalizeFile(path);
        Assert.InRange(Peak(path), 0.91f, 0.93f);
    }

    [Fact]
    public async Task TakeFromTheMicIsSavedListedPlayedAndDeleted()
    {
        Environment.SetEnvironmentVariable("LORLALOR_MIC", Tone(System.IO.Path.GetTempFileName() + ".wav", 0.1f, 0.2));
        using var recorder = new VoiceRecorder();
        var stopped = new TaskCompletionSource<bool>();
        recorder.Start();
        await Task.Delay(300);
        recorder.StateChanged += (_, _) => { if (!recorder.IsRecording) stopped.TrySetResult(true); };
        recorder.Stop();
        await stopped.Task;
        // The mic's tone, boosted as it came in and brought up to the peak once stopped.
        Assert.InRange(Peak(recorder.Path), 0.91f, 0.93f);

        var take = PersonalRecordings.Save(recorder.Path, "Breathe slow");
        Assert.Equal(("Breathe slow", ZoneKind.Mine), (take.Title, take.Kind));
        Assert.Equal(take, PersonalRecordings.ListTracks().Single());
        using var player = new ZoneAudioPlayer();
        await player.PlayAsync(new AccountStore(), take);
        Assert.True(player.IsPlaying);
        player.Stop();
        PersonalRecordings.Delete(take.Id);
        Assert.Empty(PersonalRecordings.ListTracks());
    }
}
