using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Titan.Core;

public static class DiagnosticMeasure
{
    /// <summary>Reports the elapsed milliseconds through Timing when the result is disposed.</summary>
    public static IDisposable Measure(IAppDiagnostics? diagnostics, string operation) => new Measurement(diagnostics, operation);

    private sealed class Measurement(IAppDiagnostics? diagnostics, string operation) : IDisposable
    {
        private readonly Stopwatch watch = Stopwatch.StartNew();
        public void Dispose() => diagnostics?.Timing(operation, watch.ElapsedMilliseconds);
    }
}

/// <summary>
/// Appends timestamped lines to titan.log in its folder. Only operation names, exception types,
/// HTTP status codes and timings are written: never messages, tokens or session content. When the
/// file passes MaxFileBytes it becomes titan.old.log, so at most two files exist.
/// </summary>
public sealed class DiagnosticLog(string folder, TimeProvider? clock)
{
    public const int MaxFileBytes = 512 * 1024, MaxReadChars = 64 * 1024;
    private readonly object sync = new();
    private readonly TimeProvider time = clock ?? TimeProvider.System;
    private string Current => Path.Combine(folder, "titan.log");
    private string Previous => Path.Combine(folder, "titan.old.log");

    public void Event(string operation) => Write("EVENT", operation, "");

    public void Failure(string operation) => Write("FAIL", operation, "");

    public void Timing(string operation, long milliseconds, int? status = null) =>
        Write("TIME", operation, FormattableString.Invariant($"{milliseconds} ms") + (status is { } code ? FormattableString.Invariant($" status {code}") : ""));

    public void Record(string operation, Exception exception)
    {
        var chain = new List<string>();
        for (var current = exception; current is not null && chain.Count < 8; current = current.InnerException)
            chain.Add(current is HttpRequestException { StatusCode: { } status }
                ? FormattableString.Invariant($"{current.GetType().Name}({(int)status})") : current.GetType().Name);
        Write("ERROR", operation, string.Join(" <- ", chain));
    }

    /// <summary>The newest MaxReadChars characters of both files, oldest first.</summary>
    public string Read()
    {
        lock (sync)
        {
            try
            {
                var text = new StringBuilder();
                foreach (var file in new[] { Previous, Current })
                    if (File.Exists(file)) text.Append(File.ReadAllText(file));
                return text.Length > MaxReadChars ? text.ToString(text.Length - MaxReadChars, MaxReadChars) : text.ToString();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return "";
            }
        }
    }

    private void Write(string kind, string operation, string detail)
    {
        // Control characters are dropped so one call always stays one line.
        var name = new string(operation.Where(c => !char.IsControl(c)).Take(200).ToArray());
        var line = $"{time.GetUtcNow().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)} {kind} {name} {detail}".TrimEnd() + "\n";
        lock (sync)
        {
            try
            {
                Directory.CreateDirectory(folder);
                if (File.Exists(Current) && new FileInfo(Current).Length + line.Length > MaxFileBytes) File.Move(Current, Previous, true);
                File.AppendAllText(Current, line);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // Logging never breaks the caller.
            }
        }
    }
}
