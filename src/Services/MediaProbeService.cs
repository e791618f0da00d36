/*
 * Runs ffprobe on one media file and turns its JSON output into width, height, frame rate, codecs,
 * duration and a creation date. The tool path is resolved once at construction; when it is empty
 * or the file is absent, ProbeAsync returns empty metadata without starting a process.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace MediaCatalog.Services;

public sealed class MediaProbeService
{
    private readonly string _ffprobe;

    public MediaProbeService()
    {
        _ffprobe = ExternalToolLocator.Resolve(Path.Combine(AppContext.BaseDirectory, "Tools", "ffmpeg", "ffprobe.exe"), "ffprobe.exe");
    }

    public async Task<ExtractedMetadata> ProbeAsync(string path, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_ffprobe) || !File.Exists(_ffprobe)) return new ExtractedMetadata();
        using var p = new Process { StartInfo = new ProcessStartInfo { FileName = _ffprobe, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true } };
        p.StartInfo.ArgumentList.Add("-v");
        p.StartInfo.ArgumentList.Add("error");
        p.StartInfo.ArgumentList.Add("-show_entries");
        // Requests only the fields read below, and -v error limits stderr to errors.
        p.StartInfo.ArgumentList.Add("format=duration:format_tags=creation_time:stream=index,codec_type,codec_name,width,height,avg_frame_rate,channels");
        p.StartInfo.ArgumentList.Add("-of");
        p.StartInfo.ArgumentList.Add("json");
        // ArgumentList passes the path as a single argument, so spaces need no quoting.
        p.StartInfo.ArgumentList.Add(path);
        p.Start();
        // Both streams are drained concurrently before waiting, so a full stderr pipe cannot block
        // the process while stdout is read.
        var stdoutTask = p.StandardOutput.ReadToEndAsync(ct);
        var stderrTask = p.StandardError.ReadToEndAsync(ct);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A 30-second limit linked to the caller's token; on timeout or cancellation the process
        // tree is killed and the exception rethrown.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try { await p.WaitForExitAsync(timeout.Token); }
        catch { try { p.Kill(true); } catch { } throw; }
        string s = await stdoutTask;
        // Stderr is read only to drain the pipe; its text is discarded.
        await stderrTask;
        if (string.IsNullOrWhiteSpace(s)) return new ExtractedMetadata();
        using var doc = JsonDocument.Parse(s);
        var root = doc.RootElement;
        int? w = null, h = null;
        double? fps = null;
        string? vc = null, ac = null;
        if (root.TryGetProperty("streams", out var streams))
        {
            foreach (var st in streams.EnumerateArray())
            {
                var type = st.TryGetProperty("codec_type", out var t) ? t.GetString() : null;
                // With several video streams the last one's values win, since each overwrites the
                // previous.
                if (type == "video")
                {
                    if (st.TryGetProperty("width", out var pw)) w = pw.GetInt32();
                    if (st.TryGetProperty("height", out var ph)) h = ph.GetInt32();
                    if (st.TryGetProperty("codec_name", out var pc)) vc = pc.GetString();
                    if (st.TryGetProperty("avg_frame_rate", out var pf)) fps = ParseFraction(pf.GetString());
                }
                else if (type == "audio")
                {
                    if (st.TryGetProperty("codec_name", out var pc)) ac = pc.GetString();
                }
            }
        }
        double? duration = null;
        DateTime? dt = null;
        if (root.TryGetProperty("format", out var format))
        {
            // Duration arrives as a JSON string and is parsed with invariant culture, so a decimal
            // point works in any locale.
            if (format.TryGetProperty("duration", out var pd) && double.TryParse(pd.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) duration = d;
            // RoundtripKind keeps a trailing Z as UTC, so ToLocalTime shifts it into local time.
            if (format.TryGetProperty("tags", out var tags) && tags.TryGetProperty("creation_time", out var creationTime) && DateTime.TryParse(creationTime.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var cdt))
                dt = cdt.ToLocalTime();
        }
        return new ExtractedMetadata { Width = w, Height = h, DurationSeconds = duration, FrameRate = fps, VideoCodec = vc, AudioCodec = ac, MediaDateLocal = dt };
    }

    /// <summary>
    /// Turns "30000/1001" into about 29.97; "0/0", a value without a slash or an unparsable part
    /// gives null.
    /// </summary>
    private static double? ParseFraction(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var parts = s.Split('/');
        if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double n) && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double dnm) && dnm != 0)
            return n / dnm;
        return null;
    }
}
