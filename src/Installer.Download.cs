using System.Net;
using System.Net.Http.Headers;

namespace Zalrato.Launcher;

public sealed partial class Installer
{
    /// <summary>
    /// Lädt eine Datei in ihre .part-Datei: setzt an deren Länge fort, drosselt auf
    /// MaxBytesPerSecond, hält bei MaxBytes an (wie eine Pause) und versucht es bei
    /// Netzfehlern bis zu Retries-mal erneut. Ein Abbruch wird nie wiederholt.
    /// </summary>
    private async Task Download(string url, string part, long size, Action<long> onBytes, CancellationToken ct)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                await DownloadOnce(url, part, size, onBytes, ct);
                return;
            }
            catch (Exception ex) when (attempt < Retries && !ct.IsCancellationRequested
                                       && ex is HttpRequestException or IOException or TaskCanceledException)
            {
                RetryCount++;
                await Task.Delay(RetryDelayMs, ct);
            }
        }
    }

    private async Task DownloadOnce(string url, string part, long size, Action<long> onBytes, CancellationToken ct)
    {
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (have >= size) return;                                   // schon ganz da
        if (_session >= MaxBytes) throw new OperationCanceledException("Obergrenze dieses Laufs erreicht");

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // Without a 206 the server sends the whole file, so the part is rewritten from the start.
        if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
        { onBytes(-have); have = 0; }
        using var src = await resp.Content.ReadAsStreamAsync(ct);
        using var dst = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 65536);
        var buffer = new byte[65536];
        int n;
        while ((n = await src.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, MaxBytes - _session), ct)) > 0)
        {
            await dst.WriteAsync(buffer, 0, n, ct);
            _session += n;
            onBytes(n);
            // Im Mittel nicht schneller als erlaubt: vorauseilende Bytes abwarten.
            if (MaxBytesPerSecond > 0)
            {
                var ahead = TimeSpan.FromSeconds((double)_session / MaxBytesPerSecond) - _clock.Elapsed;
                if (ahead > TimeSpan.Zero) await Task.Delay(ahead, ct);
            }
            if (_session >= MaxBytes)
            {
                await dst.FlushAsync(ct);
                throw new OperationCanceledException("Obergrenze dieses Laufs erreicht");
            }
        }
        // Eine vorzeitig geschlossene Verbindung ist ein Netzfehler: ab der Länge weiter.
        if (dst.Length < size) throw new IOException("Verbindung vorzeitig beendet: " + Path.GetFileName(part));
    }
}
