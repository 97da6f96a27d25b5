/*
 * Stores flight-strip display preferences as a small JSON object with Mode,
 * BackgroundOpacityPercent and ScalePercent, by default under the user's local application data
 * folder. Load reads and validates that object and falls back to the defaults on missing or
 * wrong-typed fields, unparsable JSON or storage errors. Save normalizes, writes to a uniquely
 * named temp file beside the target and moves it over the destination, ignoring storage errors.
 * Both paths go through FlightStripPreferences.Normalize, so values that fail its range checks are
 * never returned or written.
 */
using System;
using System.IO;
using System.Security;
using System.Text.Json;

namespace CalveNex.NavCue.App;

public sealed class FlightStripPreferenceStore
{
    private readonly string _filePath;

    public FlightStripPreferenceStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "CalveNex", "NavCue", "flight-strip.json");
    }

    public FlightStripPreferences Load()
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(_filePath));
            var root = document.RootElement;
            // Mode and opacity are required. If either is absent or the wrong JSON kind, or the
            // opacity doesn't fit an int (for example 80.5 or 1e12), the whole file is discarded.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("Mode", out var mode)
                || mode.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("BackgroundOpacityPercent", out var opacity)
                || opacity.ValueKind != JsonValueKind.Number
                || !opacity.TryGetInt32(out var percent))
            {
                return FlightStripPreferences.Default;
            }

            // Only these exact, case-sensitive names are accepted. Something like "compact" maps
            // to null and later yields Default.
            var parsedMode = mode.GetString() switch
            {
                "Compact" => FlightStripMode.Compact,
                "UltraMinimal" => FlightStripMode.UltraMinimal,
                _ => (FlightStripMode?)null
            };
            // ScalePercent is optional. If it is missing or not an int it becomes 75, while the
            // mode and opacity that were read are kept.
            var scale = root.TryGetProperty("ScalePercent", out var scaleProperty)
                && scaleProperty.ValueKind == JsonValueKind.Number
                && scaleProperty.TryGetInt32(out var parsedScale)
                ? parsedScale
                : FlightStripPreferences.Default.ScalePercent;
            // Example: Mode "UltraMinimal", opacity 35, scale 90 passes Normalize unchanged.
            // Opacity 33 replaces everything with Default.
            return parsedMode is null
                ? FlightStripPreferences.Default
                : new FlightStripPreferences(parsedMode.Value, percent, scale).Normalize();
        }
        catch (JsonException)
        {
            return FlightStripPreferences.Default;
        }
        catch (Exception exception) when (IsStorageFailure(exception))
        {
            // FileNotFoundException and DirectoryNotFoundException are IOExceptions, so a first
            // run with no file lands here. Exception types outside IsStorageFailure propagate.
            return FlightStripPreferences.Default;
        }
    }

    public void Save(FlightStripPreferences preferences)
    {
        string? tempPath = null;
        try
        {
            var normalized = preferences.Normalize();
            // The path is resolved to a full path first, so a bare relative file name still has a
            // directory to create.
            var destination = Path.GetFullPath(_filePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            // The temp file sits in the same directory and gets a random name. The Move with
            // overwrite replaces the destination only after the full JSON has been written.
            tempPath = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var json = JsonSerializer.Serialize(new
            {
                Mode = normalized.Mode.ToString(),
                normalized.BackgroundOpacityPercent,
                normalized.ScalePercent
            });
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, destination, overwrite: true);
        }
        catch (Exception exception) when (IsStorageFailure(exception))
        {
        }
        finally
        {
            // After a successful Move the temp path no longer exists, and File.Delete does not
            // throw for a missing file. This cleanup only matters when the write or the move
            // failed.
            if (tempPath is not null)
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch (Exception cleanupException) when (IsStorageFailure(cleanupException))
                {
                }
            }
        }
    }

    /// <summary>
    /// ArgumentException and NotSupportedException cover malformed or unsupported paths, which are
    /// treated like I/O failures.
    /// </summary>
    private static bool IsStorageFailure(Exception exception) =>
        exception is IOException
            or UnauthorizedAccessException
            or SecurityException
            or ArgumentException
            or NotSupportedException;
}
