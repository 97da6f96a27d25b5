/*
 * Opens a PLN path, parses it with PlnFlightPlanParser and wraps the result in a PlanPreview
 * carrying the bare file name. Success sets Preview and clears ImportError. A handled failure sets
 * only ImportError and leaves any earlier Preview in place, while a null path changes neither.
 */
using System.IO;
using System.Xml;
using CalveNex.NavCue.FlightPlans;

namespace CalveNex.NavCue.App;

public sealed class PlanPreviewLoader
{
    public PlanPreview? Preview { get; private set; }
    public string? ImportError { get; private set; }

    /// <summary>Returns false with a user-facing error when the file cannot be opened, read or parsed.</summary>
    public bool Import(string? path)
    {
        if (path == null)
        {
            return false;
        }

        // Only the listed exception kinds are caught; any others propagate to the caller.
        try
        {
            using var stream = File.OpenRead(path);
            Preview = new PlanPreview(new PlnFlightPlanParser().ParseImport(stream), Path.GetFileName(path));
            ImportError = null;
            return true;
        }
        catch (FlightPlanParseException exception)
        {
            ImportError = FriendlyParseError(exception);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // The filter for missing files sits above the IOException filter, since both of these
            // types derive from IOException.
            ImportError = "The PLN file could not be found. Choose an existing file with Open PLN.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            ImportError = "The PLN file could not be read. Check access permissions, close any app locking the file, then try Open PLN again.";
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
        {
            ImportError = "The file location is not usable. Choose a local PLN file with Open PLN.";
        }

        return false;
    }

    private static string FriendlyParseError(FlightPlanParseException exception)
    {
        // An inner XmlException takes precedence over the message checks below.
        if (exception.InnerException is XmlException)
        {
            return "The PLN contains malformed XML or a prohibited DTD. Export a fresh XML PLN without a DTD from your flight planner, then open it again.";
        }

        // Message matching is ordinal and case-sensitive, so it depends on the parser's exact
        // wording; unmatched messages get the generic text.
        if (exception.Message.Contains("WorldPosition", StringComparison.Ordinal))
        {
            return "A waypoint is missing usable coordinates. Check that every waypoint has a valid position, export the PLN again, then retry.";
        }

        if (exception.Message.Contains("at least two", StringComparison.Ordinal))
        {
            return "The PLN needs at least two waypoints to form a route. Add a start and an end in your flight planner, export, then retry.";
        }

        return "This PLN could not be interpreted safely. Check waypoint identifiers and positions, export a fresh PLN, then retry.";
    }
}
