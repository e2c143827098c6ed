/*
 * Keeps a JSON array of error entries in an Errors folder beside the application. Each Log call
 * reads the whole array, appends one entry and rewrites the file, all under one static lock so
 * concurrent calls in this process don't overwrite each other. Every failure is swallowed.
 */
using System.Text.Json;

namespace Patcher.Services;

public sealed class ErrorLogEntry
{
    public DateTime Timestamp { get; set; }
    public string Message { get; set; } = "";
    public string? Details { get; set; }
}

// Persistent error log.
public static class ErrorLogger
{
    private static readonly string ErrorsDirectory = Path.Combine(AppContext.BaseDirectory, "Errors");
    private static readonly string ErrorsFile = Path.Combine(ErrorsDirectory, "error_log.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly object Lock = new();

    public static void Log(string message, Exception? ex = null)
    {
        lock (Lock)
        {
            try
            {
                Directory.CreateDirectory(ErrorsDirectory);
                // Starts empty so a missing file or a null result still leaves a list holding just
                // the new entry.
                List<ErrorLogEntry> entries = new();
                if (File.Exists(ErrorsFile))
                {
                    // A file left malformed (a write cut short) is started afresh; otherwise every
                    // later entry would be dropped with it.
                    try { entries = JsonSerializer.Deserialize<List<ErrorLogEntry>>(File.ReadAllText(ErrorsFile), JsonOptions) ?? new(); }
                    catch (JsonException) { }
                }
                // Local time; Details is ex.ToString() with stack trace and inner exceptions, or
                // null without an exception.
                entries.Add(new ErrorLogEntry { Timestamp = DateTime.Now, Message = message, Details = ex?.ToString() });
                // The whole file is rewritten each call, so the cost grows with the log's length.
                File.WriteAllText(ErrorsFile, JsonSerializer.Serialize(entries, JsonOptions));
            }
            catch
            {
                // Logging must never throw.
            }
        }
    }
}
