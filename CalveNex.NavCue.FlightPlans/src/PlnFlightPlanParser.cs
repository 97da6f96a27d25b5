/*
 * Reads PLN XML into a FlightPlan of waypoints and, for imports, departure and destination airport
 * details. The public Parse overloads and ParseImport load an XDocument with restrictive reader
 * settings and then hand it to a document parser. XML and reader failures are rewrapped as
 * FlightPlanParseException, while that exception itself passes through unchanged. Waypoints are
 * all elements named ATCWaypoint anywhere in the tree, in document order, and each needs an
 * identifier and a degree-minute-second WorldPosition. Airport details are filled only when the
 * document has the expected root and container shape.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using CalveNex.NavCue.Core;

namespace CalveNex.NavCue.FlightPlans;

public sealed partial class PlnFlightPlanParser
{
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 characters; longer input makes the reader throw XmlException,
    /// which surfaces as the malformed-XML error.
    /// </summary>
    private const long MaximumDocumentCharacters = 10 * 1024 * 1024;

    public FlightPlan Parse(Stream stream)
    {
        return ParseStream(stream, ParseDocument);
    }

    public PlnImportResult ParseImport(Stream stream)
    {
        return ParseStream(stream, ParseImportDocument);
    }

    /// <summary>
    /// Shared loader for both stream entry points; the delegate decides whether a bare plan or an
    /// import result is built from the loaded document.
    /// </summary>
    private static T ParseStream<T>(Stream stream, Func<XDocument, T> parse)
    {
        ArgumentNullException.ThrowIfNull(stream);

        try
        {
            using var reader = XmlReader.Create(stream, CreateReaderSettings());

            var document = XDocument.Load(reader, LoadOptions.None);
            return parse(document);
        }
        catch (FlightPlanParseException)
        {
            // Listed first so that, whatever its base type, a parse error raised by the delegate
            // is rethrown as is instead of being wrapped by a later catch.
            throw;
        }
        catch (XmlException exception)
        {
            throw new FlightPlanParseException("The PLN file contains malformed XML.", exception);
        }
        catch (InvalidOperationException exception)
        {
            throw new FlightPlanParseException("The PLN document could not be read.", exception);
        }
    }

    /// <summary>
    /// Same load-and-wrap sequence as ParseStream, fed from a StringReader, and it always yields
    /// the bare plan.
    /// </summary>
    public FlightPlan Parse(string xml)
    {
        ArgumentNullException.ThrowIfNull(xml);

        using var text = new StringReader(xml);

        try
        {
            using var reader = XmlReader.Create(text, CreateReaderSettings());

            var document = XDocument.Load(reader, LoadOptions.None);
            return ParseDocument(document);
        }
        catch (FlightPlanParseException)
        {
            throw;
        }
        catch (XmlException exception)
        {
            throw new FlightPlanParseException("The PLN file contains malformed XML.", exception);
        }
        catch (InvalidOperationException exception)
        {
            throw new FlightPlanParseException("The PLN document could not be read.", exception);
        }
    }

    private static FlightPlan ParseDocument(XDocument document)
    {
        return ParseWaypoints(WaypointElements(document));
    }

    /// <summary>
    /// Matching on local name ignores namespaces, and Descendants finds waypoints at any depth, not
    /// just under the plan container.
    /// </summary>
    private static XElement[] WaypointElements(XDocument document)
    {
        return document
            .Descendants()
            .Where(element => element.Name.LocalName == "ATCWaypoint")
            .ToArray();
    }

    private static PlnImportResult ParseImportDocument(XDocument document)
    {
        var waypoints = WaypointElements(document);
        var plan = ParseWaypoints(waypoints);

        var container = SingleChild(document.Root, "FlightPlan.FlightPlan");

        // If the root or container is wrong, or any waypoint sits outside the container, the plan
        // is still returned but both airports are left default (null identifier and name).
        if (document.Root?.Name.LocalName != "SimBase.Document"
            || container is null
            || waypoints.Any(waypoint => !ReferenceEquals(waypoint.Parent, container)))
        {
            return new PlnImportResult(plan, default, default);
        }

        // ParseWaypoints has already thrown for fewer than two waypoints, so first and last are
        // distinct elements here.
        return new PlnImportResult(
            plan,
            ReadAirport(container, waypoints[0], "DepartureID", "DepartureName"),
            ReadAirport(container, waypoints[^1], "DestinationID", "DestinationName"));
    }

    private static PlnAirport ReadAirport(
        XElement container,
        XElement waypoint,
        string idField,
        string nameField)
    {
        // Taking two is enough to tell a single ID element from a duplicated one.
        var idElements = container.Elements()
            .Where(element => element.Name.LocalName == idField)
            .Take(2)
            .ToArray();

        // A duplicated or nested ID element makes the airport unknown rather than picking one.
        if (idElements.Length > 1
            || idElements.FirstOrDefault() is { HasElements: true })
        {
            return default;
        }

        var typeElement = SingleChild(waypoint, "ATCWaypointType");

        var identifierElement = SingleChild(waypoint, "ICAO") is { } icao
            ? SingleChild(icao, "ICAOIdent")
            : null;

        var hasAirportType = string.Equals(
            ScalarValue(typeElement),
            "Airport",
            StringComparison.OrdinalIgnoreCase);

        var containerIdentifier = ScalarValue(idElements.FirstOrDefault());
        var waypointIdentifier = hasAirportType ? ScalarValue(identifierElement) : null;
        // The container ID wins; the waypoint's ICAOIdent is used only when its ATCWaypointType is
        // Airport, compared case-insensitively.
        var identifier = containerIdentifier ?? waypointIdentifier;

        var name = ScalarValue(SingleChild(container, nameField));

        // The waypoint's Name is borrowed only when it describes the same airport, e.g. container
        // ID "ABCD" and waypoint ICAOIdent "abcd" of type Airport with no container name gives the
        // waypoint's Name.
        if (name is null && waypointIdentifier is not null
            && string.Equals(identifier, waypointIdentifier, StringComparison.OrdinalIgnoreCase))
        {
            name = ScalarValue(SingleChild(waypoint, "Name"));
        }

        return new PlnAirport(identifier, name);
    }

    /// <summary>
    /// Returns null when the parent is null or when there are zero or several matching children.
    /// </summary>
    private static XElement? SingleChild(XElement? parent, string localName)
    {
        var children = parent?.Elements()
            .Where(element => element.Name.LocalName == localName)
            .Take(2)
            .ToArray();

        return children is { Length: 1 } ? children[0] : null;
    }

    /// <summary>
    /// Missing, nested or blank elements give null; otherwise the text is trimmed.
    /// </summary>
    private static string? ScalarValue(XElement? element)
    {
        return element is null || element.HasElements || string.IsNullOrWhiteSpace(element.Value)
            ? null
            : element.Value.Trim();
    }

    private static FlightPlan ParseWaypoints(XElement[] waypointElements)
    {
        // Fewer than two waypoints cannot form a route, so the whole parse fails.
        if (waypointElements.Length < 2)
        {
            throw new FlightPlanParseException(
                "A usable PLN file must contain at least two ATCWaypoint elements.");
        }

        var waypoints = new FlightPlanWaypoint[waypointElements.Length];

        for (var index = 0; index < waypointElements.Length; index++)
        {
            waypoints[index] = ParseWaypoint(waypointElements[index], index);
        }

        return new FlightPlan(waypoints);
    }

    private static FlightPlanWaypoint ParseWaypoint(XElement element, int index)
    {
        // The id attribute is preferred; the ICAO/ICAOIdent fallback takes the first match at each
        // level, unlike SingleChild, and neither value is trimmed.
        var identifier = element.Attributes()
            .FirstOrDefault(attribute => attribute.Name.LocalName == "id")
            ?.Value;

        if (string.IsNullOrWhiteSpace(identifier))
        {
            identifier = element.Elements()
                .FirstOrDefault(child => child.Name.LocalName == "ICAO")
                ?.Elements()
                .FirstOrDefault(child => child.Name.LocalName == "ICAOIdent")
                ?.Value;
        }

        if (string.IsNullOrWhiteSpace(identifier))
        {
            throw new FlightPlanParseException(
                $"Waypoint at index {index} has no identifier.");
        }

        // First matching child only; Value joins all descendant text.
        var worldPosition = ChildValue(element, "WorldPosition");

        if (string.IsNullOrWhiteSpace(worldPosition))
        {
            throw new FlightPlanParseException(
                $"Waypoint '{identifier}' has no usable WorldPosition.");
        }

        if (!TryParseWorldPosition(worldPosition, out var coordinate, out var altitudeFeet))
        {
            throw new FlightPlanParseException(
                $"Waypoint '{identifier}' has an invalid WorldPosition.");
        }

        var type = ChildValue(element, "ATCWaypointType");
        var name = ChildValue(element, "Name");

        return new FlightPlanWaypoint(identifier, coordinate, altitudeFeet, type, name);
    }

    private static bool TryParseWorldPosition(
        string value,
        out GeoCoordinate coordinate,
        out double? altitudeFeet)
    {
        // Example: N47° 27' 0.00",W122° 18' 0.00",+433.00 gives latitude 47 + 27/60 = 47.45,
        // longitude -(122 + 18/60) = -122.3 and altitude 433.
        var match = WorldPositionPattern().Match(value);

        if (!match.Success
            || !TryParseCoordinate(match, "lat", "latMin", "latSec", "latHem", 90, out var latitude)
            || !TryParseCoordinate(match, "lon", "lonMin", "lonSec", "lonHem", 180, out var longitude))
        {
            coordinate = default;
            altitudeFeet = default;
            return false;
        }

        // The altitude group is optional, so an empty capture means no altitude rather than an
        // error.
        var altitudeText = match.Groups["alt"].Value;

        if (altitudeText.Length == 0)
        {
            altitudeFeet = null;
        }
        else if (!double.TryParse(
                     altitudeText,
                     NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                     CultureInfo.InvariantCulture,
                     out var altitude) || !double.IsFinite(altitude))
        {
            coordinate = default;
            altitudeFeet = default;
            return false;
        }
        else
        {
            altitudeFeet = altitude;
        }

        // GeoCoordinate may still reject the pair by throwing, which is reported as an invalid
        // position instead of escaping.
        try
        {
            coordinate = new GeoCoordinate(latitude, longitude);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            coordinate = default;
            altitudeFeet = default;
            return false;
        }
    }

    private static bool TryParseCoordinate(
        Match match,
        string degreesGroup,
        string minutesGroup,
        string secondsGroup,
        string hemisphereGroup,
        double maximumDegrees,
        out double coordinate)
    {
        coordinate = 0;

        // Degrees and minutes accept digits only and seconds also a decimal point; minutes and
        // seconds must be below 60, degrees at most the maximum, and at exactly the maximum both
        // minutes and seconds must be zero, so 90° 0' 0.5" fails.
        if (!double.TryParse(
                match.Groups[degreesGroup].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var degrees)
            || !double.TryParse(
                match.Groups[minutesGroup].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var minutes)
            || !double.TryParse(
                match.Groups[secondsGroup].Value,
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var seconds)
            || degrees > maximumDegrees
            || minutes >= 60
            || seconds >= 60
            || (Math.Abs(degrees - maximumDegrees) < double.Epsilon
                && (Math.Abs(minutes) > double.Epsilon || Math.Abs(seconds) > double.Epsilon)))
        {
            return false;
        }

        // Example: 12° 30' 36" gives 12 + 30/60 + 36/3600 = 12.51.
        coordinate = degrees + (minutes / 60.0) + (seconds / 3600.0);

        // The regex guarantees a one-letter hemisphere capture, but IgnoreCase lets lowercase
        // through, hence the upper-casing.
        var hemisphere = char.ToUpperInvariant(match.Groups[hemisphereGroup].Value[0]);

        if (hemisphere is 'S' or 'W')
        {
            coordinate = -coordinate;
        }

        return true;
    }

    private static string? ChildValue(XElement parent, string localName)
    {
        return parent.Elements()
            .FirstOrDefault(element => element.Name.LocalName == localName)
            ?.Value;
    }

    /// <summary>
    /// DTDs are refused, no external resolver is used, entity expansion is capped at zero
    /// characters, and comments and processing instructions are dropped while loading.
    /// </summary>
    private static XmlReaderSettings CreateReaderSettings()
    {
        return new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumDocumentCharacters,
            MaxCharactersFromEntities = 0,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true
        };
    }

    /// <summary>
    /// Expects hemisphere letter, degrees with °, minutes with ', seconds with " for latitude then
    /// longitude, comma-separated, plus an optional signed altitude; latitude degrees take 1–2
    /// digits and longitude 1–3.
    /// </summary>
    [GeneratedRegex(
        "^\\s*(?<latHem>[NS])\\s*(?<lat>\\d{1,2})°\\s*(?<latMin>\\d{1,2})'\\s*(?<latSec>\\d{1,2}(?:\\.\\d+)?)\\\"\\s*,\\s*(?<lonHem>[EW])\\s*(?<lon>\\d{1,3})°\\s*(?<lonMin>\\d{1,2})'\\s*(?<lonSec>\\d{1,2}(?:\\.\\d+)?)\\\"(?:\\s*,\\s*(?<alt>[+-]?\\d+(?:\\.\\d+)?))?\\s*$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex WorldPositionPattern();
}
