/*
 * Tests the zone audio features: peak normalising of WAV files, recording a personal take in the
 * studio, and the player's loop, stop and resume behaviour. It also covers dropping stale
 * downloads and the upsell on locked tabs. Tone writes a 440 Hz sine WAV at a chosen peak, and
 * Peak reads any WAV back to its largest absolute sample, so loudness checks compare plain
 * numbers. UI tests open a ZonePanel on a plain form on the UI thread and drive it with clicks and
 * raised events. The player test counts StateChanged signals on a semaphore to see each track end.
 */
using System.Diagnostics;
using NAudio.Wave;
using static LorlaLor.Companion.Tests.Ui;

namespace LorlaLor.Companion.Tests;

public class ZoneAudioTests
{
    // A short tone of the given peak, 16-bit mono, as the microphone or a take would hold it.
    private static string Tone(string path, float peak, double seconds = 0.3)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(44100, 16, 1));
        // For example, 0.3 seconds at 44100 Hz gives 13,230 samples.
        var samples = new float[(int)(44100 * seconds)];
        // A 440 Hz sine scaled by peak, so the file's largest sample sits close to peak.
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
        // Read returns 0 at the end of the file, which ends the loop.
        for (int read; (read = samples.Read(buf, 0, buf.Length)) > 0;)
            for (var i = 0; i < read; i++) peak = Math.Max(peak, Math.Abs(buf[i]));
        return peak;
    }

    [Fact]
    public void QuietTakeIsBroughtUpToItsPeak()
    {
        var path = Tone(Path.GetTempFileName() + ".wav", 0.2f);
        WavLoudness.PeakNormalizeFile(path);
        // A take at 0.2 is raised into this narrow range, which leaves room for 16-bit rounding.
        Assert.InRange(Peak(path), 0.91f, 0.93f);
    }

    private static void DoubleClick(Control c) => Raise(c, "OnDoubleClick", EventArgs.Empty);

    /// <summary>The zone panel, open on a desk shown on the UI thread.</summary>
    private static ZonePanel OpenZone(AccountStore account, ZoneAudioPlayer player)
    {
        var desk = new Form();
        var zone = new ZonePanel(account, player) { Width = 204 };
        desk.Controls.Add(zone);
        desk.Show();
        // The panel is opened only after its form is shown.
        zone.IsOpen = true;
        return zone;
    }

    [Fact]
    public void TakeRecordedInTheStudioIsListedUnderMinePlayedAndDeleted() => On(() =>
    {
        // LORLALOR_MIC points recording at a 0.2-second tone at peak 0.1.
        Environment.SetEnvironmentVariable("LORLALOR_MIC", Tone(Path.GetTempFileName() + ".wav", 0.1f, 0.2));
        DeskEntitlement.Set(linked: true, isTrial: false, isZen: true);
        using var player = new ZoneAudioPlayer();
        var zone = OpenZone(new AccountStore(), player);
        using var desk = zone.FindForm();
        Click(Find<Label>(zone, l => l.Text == "MINE"));
        Click(Find<Label>(zone, l => l.Text == "RECORD NEW"));

        var studio = Application.OpenForms.OfType<RecordingStudioForm>().Single();
        Click(Find<BrandButton>(studio, b => b.Label == "RECORD"));
        // About 300 ms of recording before STOP.
        PumpUntil(() => false, 300);
        Click(Find<BrandButton>(studio, b => b.Label == "STOP"));
        // RECORD AGAIN appears once the take is finished; this waits up to two seconds.
        Assert.True(PumpUntil(() => Find<BrandButton>(studio, b => b.Label == "RECORD AGAIN") != null, 2000));
        Find<TextBox>(studio, _ => true).Text = "Breathe";
        Click(Find<BrandButton>(studio, b => b.Label == "SAVE"));
        Assert.True(studio.IsDisposed);

        var list = Find<ListBox>(zone, _ => true);
        Assert.Equal(new object[] { "Breathe" }, list.Items.Cast<object>());
        // DoubleClick raises the protected OnDoubleClick on the list, which plays the selected
        // take.
        DoubleClick(list);
        Assert.True(PumpUntil(() => player.IsPlaying, 2000));
        // The mic's quiet tone, boosted as it came in and brought up to the peak once stopped.
        Assert.InRange(Peak(player.Current!.Value.TrackKey), 0.91f, 0.93f);

        var take = player.Current!.Value;
        player.Stop();
        PersonalRecordings.Delete(take.Id);
        // Clicking MINE again reloads the list, which is now empty after the delete.
        Click(Find<Label>(zone, l => l.Text == "MINE"));
        Assert.Empty(list.Items);
    });

    [Fact]
    public async Task CatalogTrackPlaysLoopsAtItsEndThenStopsAndPlaysAgainFromTheStart()
    {
        var account = (await StubApi.NewAccountAsync()).Store;
        var track = (await TzApi.FetchBeatsAsync(account))[0];
        using var player = new ZoneAudioPlayer();
        await player.PlayAsync(account, track);
        Assert.True(File.Exists(await TzApi.CacheZoneAudioAsync(account, track)));
        Assert.True(player.IsPlaying);

        // The stand-in's tone lasts two seconds; looping, its end starts it again.
        var clock = Stopwatch.StartNew();
        var turns = new SemaphoreSlim(0);
        // Every state change releases the semaphore, and each wait consumes one signal.
        player.StateChanged += (_, _) => turns.Release();
        Assert.True(await turns.WaitAsync(5000));
        // Still playing after more than 1.5 seconds shows the track's end restarted it rather than
        // stopping it.
        Assert.True(player.IsPlaying && clock.Elapsed > TimeSpan.FromSeconds(1.5));

        player.Loop = false;
        // WaitAsync(0) consumes any signal already pending, so the next wait sees only the coming
        // end.
        await turns.WaitAsync(0);
        Assert.True(await turns.WaitAsync(5000));
        // With looping off, the end stops playback but keeps the track as Current.
        Assert.Equal((false, track), (player.IsPlaying, player.Current));
        // Stopped at its end, Play starts it again from the start and it ends once more.
        player.Resume();
        await turns.WaitAsync(0);
        clock.Restart();
        Assert.True(await turns.WaitAsync(5000));
        // Not playing after more than 1.5 seconds shows Resume played from the start through to
        // the end again.
        Assert.True(!player.IsPlaying && clock.Elapsed > TimeSpan.FromSeconds(1.5));
        player.Stop();
        // Stop clears Current.
        Assert.Null(player.Current);
    }

    [Fact]
    public void ATrackStillDownloadingWhenAnotherStartsOrThePlayerClosesIsNotPlayed() => On(() =>
    {
        var account = Wait(StubApi.NewAccountAsync()).Store;
        var tracks = Wait(TzApi.FetchBeatsAsync(account));
        // The second track is cached first so it plays at once from disk.
        var newer = Wait(TzApi.CacheZoneAudioAsync(account, tracks[1]));
        // The private _path field shows which file the player actually opened.
        var path = typeof(ZoneAudioPlayer).GetField("_path", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;

        // The first track's download ends after the second, already on this PC, is playing.
        File.Delete(Wait(TzApi.CacheZoneAudioAsync(account, tracks[0])));
        using var player = new ZoneAudioPlayer();
        var stale = player.PlayAsync(account, tracks[0]);
        Wait(player.PlayAsync(account, tracks[1]));
        Wait(stale);
        // The late first download must not replace the newer track or its file path.
        Assert.Equal((tracks[1], newer), (player.Current!.Value, (string)path.GetValue(player)));

        File.Delete(Wait(TzApi.CacheZoneAudioAsync(account, tracks[0])));
        var closed = new ZoneAudioPlayer();
        stale = closed.PlayAsync(account, tracks[0]);
        // The player is disposed while the download is still running; once the download finishes,
        // nothing plays.
        closed.Dispose();
        Wait(stale);
        Assert.False(closed.IsPlaying);
    });

    [Fact]
    public void LockedTrackOrTabRaisesTheUpsellInsteadOfPlaying() => On(() =>
    {
        // Task.Run keeps these calls off the UI thread while Result and Wait block for them.
        var stub = Task.Run(() => StubApi.NewAccountAsync(missionDay: 2)).Result;
        Task.Run(() => TzApi.FetchBrandAsync(stub.Store)).Wait();
        // A fresh trial week: REWIRE is still locked.
        TrialWeekStore.Save(new TrialWeekState());
        using var player = new ZoneAudioPlayer();
        var zone = OpenZone(stub.Store, player);
        using var desk = zone.FindForm();
        var upsells = 0;
        zone.UpsellRequested += (_, _) => upsells++;
        Click(Find<Label>(zone, l => l.Text.StartsWith("REWIRE")));
        var list = Find<ListBox>(zone, _ => true);
        // The list fills asynchronously after the tab is clicked.
        Assert.True(PumpUntil(() => list.Items.Count > 0, 5000));
        DoubleClick(list);
        // Pumps for 300 ms to give any playback time to start; the returned value is ignored.
        PumpUntil(() => player.IsPlaying, 300);
        Assert.Equal((1, false), (upsells, player.IsPlaying));

        // Once the trial week is over, every tab is.
        Task.Run(() => StubApi.SetMissionDayAsync(stub.Email, 9)).Wait();
        Task.Run(() => TzApi.FetchBrandAsync(stub.Store)).Wait();
        Click(Find<Label>(zone, l => l.Text.StartsWith("ZONE")));
        Assert.Equal(2, upsells);
    });
}
