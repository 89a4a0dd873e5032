/*
 * Plays Zone audio tracks through a WPF MediaPlayer and reports state changes through
 * StateChanged. PlayAsync resolves a track to a local file: the recording path for Mine tracks, or
 * a download cached by TzApi for the rest. It then checks the file and opens it. Pause, Resume and
 * Stop act on what was last opened, and the end of media either loops or stops. Listeners read
 * Current, IsPlaying and Fault after each StateChanged.
 */
namespace LorlaLor.Companion
{
    /// <summary>
    /// Record struct equality compares every field, and PlayAsync relies on it to tell whether a
    /// finished download still belongs to the current track.
    /// </summary>
    internal readonly record struct ZoneTrack(ZoneKind Kind, string Id, string Title, string Subtitle, string AudioVersion, string TrackKey, bool? IsAudible = null, bool Locked = false);

    internal sealed class ZoneAudioPlayer : IDisposable
    {
        private string _path;
        private bool _disposed;
        private readonly System.Windows.Media.MediaPlayer _player = new System.Windows.Media.MediaPlayer();
        /// <summary>
        /// Loop starts on, and setting it raises StateChanged even when the value does not change.
        /// </summary>
        private bool _loop = true;

        public ZoneAudioPlayer()
        {
            _player.Volume = 1;
            _player.MediaEnded += OnMediaEnded;
            // A media failure sets Fault and leaves the track stopped.
            _player.MediaFailed += (_, e) =>
            {
                Fault = e.ErrorException?.Message ?? "Playback failed.";
                IsPlaying = false;
                StateChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        public event EventHandler StateChanged;
        public ZoneTrack? Current { get; private set; }
        public bool IsPlaying { get; private set; }
        public bool Loop { get => _loop; set { _loop = value; StateChanged?.Invoke(this, EventArgs.Empty); } }
        public string Fault { get; private set; }

        public async System.Threading.Tasks.Task PlayAsync(AccountStore account, ZoneTrack track, System.Threading.CancellationToken ct = default)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            Fault = null;
            // The previous track is stopped but Current is kept, since it is replaced on the next
            // line.
            StopInternal(clearCurrent: false);
            Current = track;
            StateChanged?.Invoke(this, EventArgs.Empty);

            string path;
            if (track.Kind == ZoneKind.Mine)
            {
                path = track.TrackKey ?? "";
                if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
                {
                    // Fault is set and announced before the throw, so listeners see the reason
                    // whatever the caller does with the exception.
                    Fault = "Recording file missing.";
                    IsPlaying = false;
                    StateChanged?.Invoke(this, EventArgs.Empty);
                    throw new InvalidOperationException(Fault);
                }
            }
            else
            {
                try
                {
                    // ConfigureAwait(true) resumes on the caller's context, which MediaPlayer
                    // needs because it belongs to the thread that created it.
                    path = await TzApi.CacheZoneAudioAsync(account, track, ct).ConfigureAwait(true);
                }
                catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException or InvalidOperationException or System.IO.IOException)
                {
                    Fault = ex.Message;
                    IsPlaying = false;
                    StateChanged?.Invoke(this, EventArgs.Empty);
                    throw;
                }

                // A download that ends after another play, a stop or Dispose leaves that one alone.
                if (_disposed || Current != track)
                    return;
            }

            _path = path;
            var full = System.IO.Path.GetFullPath(path);
            // A file under 256 bytes is treated as missing.
            if (!System.IO.File.Exists(full) || new System.IO.FileInfo(full).Length < 256)
            {
                Fault = "Audio cache missing. Try again.";
                IsPlaying = false;
                StateChanged?.Invoke(this, EventArgs.Empty);
                throw new InvalidOperationException(Fault);
            }

            if (track.Kind == ZoneKind.Mine)
                WavLoudness.PeakNormalizeFile(full, WavLoudness.NormalizePeak);

            _player.Open(new Uri(full, UriKind.Absolute));
            _player.Volume = 1;
            _player.Play();
            IsPlaying = true;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Pause()
        {
            if (_disposed || !IsPlaying)
            {
                return;
            }

            _player.Pause();
            IsPlaying = false;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Resume()
        {
            if (_disposed || Current is null || IsPlaying)
            {
                return;
            }

            _player.Play();
            IsPlaying = true;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            StopInternal(clearCurrent: true);
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // MediaEnded is unhooked first, so a track that ends during teardown cannot restart
            // playback.
            _player.MediaEnded -= OnMediaEnded;
            StopInternal(clearCurrent: true);
            _player.Close();
        }

        private void OnMediaEnded(object sender, EventArgs e)
        {
            if (_disposed)
            {
                return;
            }

            // Looping rewinds and plays the same opened media again, without reopening the file.
            // If loop is off, or nothing is current, playback ends in the stopped state, back at
            // the start, so Play starts the track again.
            if (_loop && Current is not null && !string.IsNullOrWhiteSpace(_path))
            {
                _player.Position = TimeSpan.Zero;
                _player.Play();
                IsPlaying = true;
            }
            else
            {
                _player.Stop();
                IsPlaying = false;
            }

            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void StopInternal(bool clearCurrent)
        {
            // Errors from Stop or Close are ignored, so IsPlaying is reset regardless.
            try
            {
                _player.Stop();
                _player.Close();
            }
            catch
            {
            }

            IsPlaying = false;
            // PlayAsync passes false, which keeps Current and Fault; Stop and Dispose pass true
            // and clear both.
            if (clearCurrent)
            {
                Current = null;
                Fault = null;
            }
        }
    }
}
