/*
 * Plays the first working URL from a list in a native child window placed over a parent HWND,
 * using LibVLC. StartAsync and StopAsync take a one-slot semaphore in turn. A generation counter,
 * raised by each start, stop and hide, makes event handlers and source loops from older runs stand
 * down. Each start tears down the previous player, builds a new LibVLC, player and host, and tries
 * the sources in order, giving each one a timeout. Teardown clears the fields at once and disposes
 * the native objects on a pool thread, so callers don't wait on LibVLC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LibVLCSharp.Shared;

namespace ValsaRix.Player
{
    /// <summary>
    /// Inline preview for a real Windows HWND.
    /// </summary>
    public sealed class WindowsLivePreview : IAsyncDisposable
    {
        /// <summary>
        /// How long one source may take to reach Playing before the next one is tried.
        /// </summary>
        private static readonly TimeSpan SourceTimeout = TimeSpan.FromMilliseconds(4500);
        private readonly nint _parentHwnd;
        private readonly SemaphoreSlim _gate = new(1, 1);
        private LibVLC? _libVlc;
        private MediaPlayer? _player;
        private Media? _media;
        private VlcVideoHost? _host;
        /// <summary>
        /// Read and written with Interlocked because LibVLC events and HideImmediately touch it
        /// outside the semaphore.
        /// </summary>
        private long _generation;
        private bool _disposed;

        public WindowsLivePreview(nint parentHwnd)
        {
            if (parentHwnd == nint.Zero) throw new ArgumentException("HWND principal inválido.", nameof(parentHwnd));
            _parentHwnd = parentHwnd;
            Core.Initialize();
        }

        public bool IsPlaying { get; private set; }

        public async Task<bool> StartAsync(IEnumerable<string> urls, double x, double y, double width, double height, double scale, CancellationToken ct)
        {
            var sources = urls.Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => u.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Returns false without taking the semaphore when there are no sources or the area is
            // smaller than 80 by 60.
            if (sources.Length == 0 || width < 80 || height < 60) return false;
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                ThrowIfDisposed();
                await StopCoreAsync().ConfigureAwait(false); ct.ThrowIfCancellationRequested();
                var generation = Interlocked.Increment(ref _generation);
                _host = new VlcVideoHost(_parentHwnd);
                _host.SetBounds(x, y, width, height, scale); _host.Show();
                _libVlc = new LibVLC("--no-video-title-show", "--network-caching=600", "--live-caching=600", "--no-sub-autodetect-file");
                _player = new MediaPlayer(_libVlc) { Hwnd = _host.Handle, Mute = false, Volume = 100 };
                foreach (var url in sources)
                {
                    ct.ThrowIfCancellationRequested();
                    // HideImmediately doesn't take the semaphore, so it can raise the generation
                    // mid-start; the loop then gives up.
                    if (generation != Interlocked.Read(ref _generation)) return false;
                    if (await TrySourceAsync(url, generation, ct).ConfigureAwait(false)) { IsPlaying = true; return true; }
                }
                await StopCoreAsync().ConfigureAwait(false);
                return false;
            }
            // A cancelled start tears down what it began, like a start whose sources all failed.
            catch (OperationCanceledException) { await StopCoreAsync().ConfigureAwait(false); throw; }
            finally { _gate.Release(); }
        }

        private async Task<bool> TrySourceAsync(string url, long generation, CancellationToken ct)
        {
            var player = _player; var lib = _libVlc;
            if (player is null || lib is null) return false;
            // Running continuations asynchronously keeps the awaiting code off the LibVLC event
            // thread that completes this source.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<EventArgs> ok = (_, __) => { if (generation != Interlocked.Read(ref _generation)) return; try { player.Mute = false; player.Volume = 100; } catch { } completion.TrySetResult(true); };
            // An error or end of stream before Playing fails only this source.
            EventHandler<EventArgs> bad = (_, __) => { if (generation == Interlocked.Read(ref _generation)) completion.TrySetResult(false); };
            player.Playing += ok; player.EncounteredError += bad; player.EndReached += bad;
            try
            {
                try { _media?.Dispose(); } catch { }
                _media = new Media(lib, new Uri(url), Array.Empty<string>());
                player.Media = _media; player.Mute = false; player.Volume = 100;
                if (!player.Play()) return false;
                // Cancelling ct also ends the delay, so a timeout win is checked for cancellation
                // before it is treated as a plain failure.
                var timeout = Task.Delay(SourceTimeout, ct);
                var winner = await Task.WhenAny(completion.Task, timeout).ConfigureAwait(false);
                if (winner != completion.Task) { ct.ThrowIfCancellationRequested(); return false; }
                return await completion.Task.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
            finally
            {
                // Detaching the handlers on every attempt keeps events of the next source from
                // reaching this completion.
                player.Playing -= ok; player.EncounteredError -= bad; player.EndReached -= bad;
                // Any outcome other than a confirmed true mutes the player and stops it, waiting
                // at most 600 ms for Stop.
                if (!(completion.Task.IsCompletedSuccessfully && completion.Task.Result))
                {
                    try { player.Mute = true; player.Volume = 0; } catch { }
                    if (!ct.IsCancellationRequested)
                        await Task.WhenAny(Task.Run(() => { try { player.Stop(); } catch { } }), Task.Delay(TimeSpan.FromMilliseconds(600))).ConfigureAwait(false);
                }
            }
        }

        public void HideImmediately()
        {
            // Only mutes and hides; the native objects stay alive until StopAsync or the next
            // start.
            Interlocked.Increment(ref _generation); IsPlaying = false;
            try { if (_player is not null) { _player.Mute = true; _player.Volume = 0; } } catch { }
            try { _host?.Hide(); } catch { }
        }
        public void Move(double x, double y, double width, double height, double scale)
        {
            try { _host?.SetBounds(x, y, width, height, scale); } catch { }
        }
        public async Task StopAsync()
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try { Interlocked.Increment(ref _generation); await StopCoreAsync().ConfigureAwait(false); }
            finally { _gate.Release(); }
        }
        private Task StopCoreAsync()
        {
            IsPlaying = false;
            // The fields are cleared before any slow call, so later code sees no player while the
            // old objects are disposed on the pool thread.
            var player = _player; var media = _media; var lib = _libVlc; var host = _host;
            _player = null; _media = null; _libVlc = null; _host = null;
            if (player is not null)
            {
                try { player.Mute = true; player.Volume = 0; } catch { }
                try { player.Hwnd = nint.Zero; } catch { }
            }
            try { host?.Hide(); } catch { }
            // Not awaited; the returned task completes before disposal has finished.
            _ = Task.Run(() =>
            {
                try { player?.Stop(); } catch { }
                try { player?.Dispose(); } catch { }
                try { media?.Dispose(); } catch { }
                try { lib?.Dispose(); } catch { }
                try { host?.Dispose(); } catch { }
            });
            return Task.CompletedTask;
        }
        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(WindowsLivePreview));
        }
        public async ValueTask DisposeAsync()
        {
            // The flag is set before stopping, so a repeated dispose returns at once and a later
            // StartAsync throws ObjectDisposedException.
            if (_disposed) return; _disposed = true;
            await StopAsync().ConfigureAwait(false); _gate.Dispose();
        }
    }
}
