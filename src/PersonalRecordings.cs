using System.Globalization;

namespace LorlaLor.Companion;

// The user's own saved takes, listed under MINE. Kept as WAV files in
// %AppData%\LorlaLor\Companion\recordings, beside VoiceRecorder's drafts folder. A take's file is
// named "{saved UTC stamp} {title}.wav", so the list runs newest first and keeps the title.
internal static class PersonalRecordings
{
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorlaLor", "Companion", "recordings");

    public static IReadOnlyList<ZoneTrack> ListTracks()
    {
        if (!Directory.Exists(Dir))
            return Array.Empty<ZoneTrack>();
        return Directory.GetFiles(Dir, "*.wav")
            .Select(Path.GetFileNameWithoutExtension)
            .OrderByDescending(id => id, StringComparer.Ordinal)
            .Select(TrackFor)
            .ToList();
    }

    /// <summary>
    /// Moves a finished draft in under the title; characters a file name can't hold become '_',
    /// and a blank title saves as "My cue".
    /// </summary>
    public static ZoneTrack Save(string draftPath, string title)
    {
        Directory.CreateDirectory(Dir);
        var bad = Path.GetInvalidFileNameChars();
        var name = new string((title ?? "").Trim().Select(ch => bad.Contains(ch) ? '_' : ch).ToArray());
        if (name.Length == 0) name = "My cue";
        if (name.Length > 60) name = name[..60].TrimEnd();
        var id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + " " + name;
        File.Move(draftPath, PathFor(id));
        return TrackFor(id);
    }

    public static void Delete(string id)
    {
        try
        {
            var path = PathFor(id);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static string PathFor(string id) => Path.Combine(Dir, id + ".wav");

    private static ZoneTrack TrackFor(string id)
    {
        var space = id.IndexOf(' ');
        return new ZoneTrack(ZoneKind.Mine, id, space >= 0 ? id[(space + 1)..] : id, "", "", PathFor(id));
    }
}
