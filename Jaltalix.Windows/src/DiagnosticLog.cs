/*
 * Appends small JSON diagnostic records, one per line, to a log under the user's local application
 * data and rotates the file once it grows past 512000 bytes.
 */
using System.IO;
using System.Text.Json;
using Jaltalix.Core;

namespace Jaltalix.Windows;

/// <summary>Bounded local diagnostics without subscription URLs, tokens, paths, or addresses.</summary>
internal static class DiagnosticLog
{
    private static readonly object Gate = new();
    internal static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALTALIX", "Desktop");

    public static void Record(string stage, int count = 0, long milliseconds = 0, int code = 0)
    {
        // Stage names longer than 60 characters, or with anything other than ASCII letters, digits
        // and underscores, are dropped silently, so only short identifiers are written.
        if (stage.Length > 60 || stage.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_')) return;
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var path = Path.Combine(Folder, "diagnostics.log");
                // Past 512000 bytes the current file replaces any earlier .previous copy, which
                // keeps at most two files. IO and access failures are swallowed so they never
                // reach the caller.
                if (File.Exists(path) && new FileInfo(path).Length > 512_000)
                    File.Move(path, path + ".previous", true);
                File.AppendAllText(path, Json.Write(new { at = DateTimeOffset.UtcNow, version = "0.1.7", stage, count, ms = milliseconds, code }) + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
