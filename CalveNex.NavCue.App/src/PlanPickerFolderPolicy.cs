/*
 * Suggests a starting folder for a plan picker and remembers where the last successful import came
 * from. After CompleteImport records a folder, that folder is offered while it stays readable;
 * before that, two application-data candidates are probed for top-level .pln files. File-system
 * failures become null or false instead of exceptions, and each check is an injectable delegate.
 */
using System.IO;

namespace CalveNex.NavCue.App;

/// <summary>Chooses and caches plan-picker directories.</summary>
public sealed class PlanPickerFolderPolicy
{
    private readonly Func<Environment.SpecialFolder, string?> _specialFolder;
    private readonly Func<string, bool> _hasTopLevelPln;
    private readonly Func<string, bool> _isAccessible;
    /// <summary>
    /// Null until CompleteImport records a directory, and never cleared afterwards.
    /// </summary>
    private string? _lastSuccessfulDirectory;

    public PlanPickerFolderPolicy(
        Func<Environment.SpecialFolder, string?>? specialFolder = null,
        Func<string, bool>? hasTopLevelPln = null,
        Func<string, bool>? isAccessible = null)
    {
        _specialFolder = specialFolder ?? Environment.GetFolderPath;
        _hasTopLevelPln = hasTopLevelPln ??
            ((string path) => Directory.EnumerateFiles(path, "*.pln", SearchOption.TopDirectoryOnly).Any());
        _isAccessible = isAccessible ?? IsDirectoryAccessible;
    }

    public string? GetInitialDirectory()
    {
        // Once a directory is remembered the candidates are no longer consulted, so an unreadable
        // remembered folder yields null rather than a fallback.
        if (_lastSuccessfulDirectory is not null)
            return Probe(_isAccessible, _lastSuccessfulDirectory) ? _lastSuccessfulDirectory : null;

        var store = Candidate(
            Environment.SpecialFolder.LocalApplicationData,
            "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalState");
        var legacy = Candidate(
            Environment.SpecialFolder.ApplicationData,
            "Microsoft Flight Simulator 2024", "LocalState");
        var storeHasPlans = store is not null && Probe(_hasTopLevelPln, store);
        var legacyHasPlans = legacy is not null && Probe(_hasTopLevelPln, legacy);

        // A folder is returned only when exactly one candidate has plans; if both or neither do,
        // the result is null.
        if (storeHasPlans != legacyHasPlans)
            return storeHasPlans ? store : legacy;
        return null;
    }

    public void CompleteImport(string? path, bool imported)
    {
        // Cancelled or failed imports keep the previous remembered directory.
        if (!imported || path is null)
            return;
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (directory is not null)
                _lastSuccessfulDirectory = directory;
        }
        catch (Exception exception) when (IsUnavailable(exception))
        {
        }
    }

    private string? Candidate(Environment.SpecialFolder folder, params string[] suffix)
    {
        try
        {
            var root = _specialFolder(folder);
            // A null or relative root gives no candidate, so nothing is resolved against the
            // current directory.
            return root is not null && Path.IsPathFullyQualified(root)
                ? Path.Combine([root, .. suffix])
                : null;
        }
        catch (Exception exception) when (IsUnavailable(exception))
        {
            return null;
        }
    }

    private static bool IsDirectoryAccessible(string path)
    {
        using var entries = Directory
            .EnumerateFileSystemEntries(path, "*", SearchOption.TopDirectoryOnly)
            .GetEnumerator();
        // Reading one entry makes the enumeration open the directory, so a missing or unreadable
        // folder throws here and Probe turns that into false.
        _ = entries.MoveNext();
        return true;
    }

    private static bool Probe(Func<string, bool> check, string path)
    {
        try { return check(path); }
        catch (Exception exception) when (IsUnavailable(exception)) { return false; }
    }

    /// <summary>
    /// Any other exception type propagates to the caller.
    /// </summary>
    private static bool IsUnavailable(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or
            System.Security.SecurityException or ArgumentException or NotSupportedException;
}
