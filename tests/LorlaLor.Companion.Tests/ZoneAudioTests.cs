using System.Diagnostics;
using System.Reflection;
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
        var path = Tone(Path.GetTempFileName() + ".wav", 0.2f);
        WavLoudness.PeakNormalizeFile(path);
        Assert.InRange(Peak(path), 0.91f, 0.93f);
    }

    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    private static T Find<T>(Control root, Func<T, bool> match) where T : Control => All(root).OfType<T>().FirstOrDefault(match);

    // What a user's click (or double-click) on the control raises.
    private static void Click(Control c, string what = "OnClick") =>
        typeof(Control).GetMethod(what, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { EventArgs.Empty });

    private static bool PumpUntil(Func<bool> done, int ms)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return done();
    }

    [Fact]
    public void TakeRecordedInTheStudioIsListedUnderMinePlayedAndDeleted()
    {
        Environment.SetEnvironmentVariable("LORLALOR_MIC", Tone(Path.GetTempFileName() + ".wav", 0.1f, 0.2));
        DeskEntitlement.Set(linked: true, isTrial: false, isZen: true);
        using var player = new ZoneAudioPlayer();
        using var desk = new Form();
        var zone = new ZonePanel(new AccountStore(), player) { Width = 204 };
        desk.Controls.Add(zone);
        desk.Show();
        zone.IsOpen = true;
        Click(Find<Label>(zone, l => l.Text == "MINE"));
        Click(Find<Label>(zone, l => l.Text == "RECORD NEW"));

        var studio = Application.OpenForms.OfType<RecordingStudioForm>().Single();
        // The capture reports its end on the thread it ran on: Mono's WinForms context would post it
        // to the first thread that used WinForms, which need not be this one.
        SynchronizationContext.SetSynchronizationContext(null);
        Click(Find<BrandButton>(studio, b => b.Label == "RECORD"));
        PumpUntil(() => false, 300);
        Click(Find<BrandButton>(studio, b => b.Label == "STOP"));
        Assert.True(PumpUntil(() => Find<BrandButton>(studio, b => b.Label == "RECORD AGAIN") != null, 2000));
        Find<TextBox>(studio, _ => true).Text = "Breathe";
        Click(Find<BrandButton>(studio, b => b.Label == "SAVE"));
        Assert.True(studio.IsDisposed);

        var list = Find<ListBox>(zone, _ => true);
        Assert.Equal(new object[] { "Breathe" }, list.Items.Cast<object>());
        Click(list, "OnDoubleClick");
        Assert.True(PumpUntil(() => player.IsPlaying, 2000));
        // The mic's quiet tone, boosted as it came in and brought up to the peak once stopped.
        Assert.InRange(Peak(player.Current!.Value.TrackKey), 0.91f, 0.93f);

        player.Stop();
        PersonalRecordings.Delete(PersonalRecordings.ListTracks().Single().Id);
        Click(Find<Label>(zone, l => l.Text == "MINE"));
        Assert.Empty(list.Items);
    }
}
