/*
 * Tests for PlnFlightPlanParser: reading a real sample plan, turning degree-minute-second
 * positions into signed decimal degrees, rejecting malformed XML or a DTD, and requiring two
 * waypoints with valid positions. Waypoint and Plan build minimal PLN XML, and AppLogicTests
 * reuses them.
 */
using CalveNex.NavCue.FlightPlans;

namespace CalveNex.NavCue.Tests;

public class FlightPlanParserTests
{
    private static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "Data", "sample.pln");

    [Fact]
    public void ParseImport_reads_waypoints_and_airports_of_a_real_plan()
    {
        using var stream = File.OpenRead(SamplePath);
        var result = new PlnFlightPlanParser().ParseImport(stream);

        Assert.Equal(["EDDF", "ANEKI", "EDDM"], result.FlightPlan.Waypoints.Select(waypoint => waypoint.Identifier));
        var aneki = result.FlightPlan.Waypoints[1];
        // Worked value: 49°10'21" gives 49 + 0.166667 + 0.005833, which is about 49.1725.
        Assert.Equal(49 + 10 / 60.0 + 21 / 3600.0, aneki.Coordinate.Latitude, 9);
        Assert.Equal(10 + 0 / 60.0 + 30.5 / 3600.0, aneki.Coordinate.Longitude, 9);
        Assert.Equal(5500, aneki.AltitudeFeet);
        Assert.Equal("Intersection", aneki.Type);
        Assert.Equal(2, result.FlightPlan.Legs.Count);
        Assert.Equal(new PlnAirport("EDDF", "Frankfurt/Main"), result.Departure);
        // No DestinationName: the airport waypoint's own Name fills in.
        Assert.Equal(new PlnAirport("EDDM", "Munich"), result.Destination);
    }

    [Fact]
    public void Parse_accepts_south_and_west_and_reads_the_same_route_from_text()
    {
        // Uses the string overload of Parse. A's position carries a third, altitude part.
        var plan = new PlnFlightPlanParser().Parse(Plan(
            Waypoint("A", "S33° 56' 46.00\",W118° 24' 29.00\",+000125.00") + Waypoint("B", "N0° 0' 0.00\",E0° 0' 0.00\"")));

        // S and W make the values negative.
        Assert.Equal(-(33 + 56 / 60.0 + 46 / 3600.0), plan.Departure.Coordinate.Latitude, 9);
        Assert.Equal(-(118 + 24 / 60.0 + 29 / 3600.0), plan.Departure.Coordinate.Longitude, 9);
        // B's position has no altitude part, so its altitude is null.
        Assert.Null(plan.Destination.AltitudeFeet);
    }

    [Theory]
    [InlineData("<SimBase.Document><ATCWaypoint")]
    [InlineData("<!DOCTYPE x [<!ENTITY e \"x\">]><x/>")]
    public void Malformed_xml_or_a_dtd_is_a_parse_error_with_the_xml_cause(string xml)
    {
        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml));
        var error = Assert.Throws<FlightPlanParseException>(() => new PlnFlightPlanParser().Parse(stream));
        Assert.IsType<System.Xml.XmlException>(error.InnerException);
        Assert.Contains("malformed XML", error.Message);
    }

    [Fact]
    public void A_plan_needs_two_waypoints_with_valid_positions()
    {
        var parser = new PlnFlightPlanParser();
        Assert.Contains("at least two", Assert.Throws<FlightPlanParseException>(() =>
            parser.Parse(Plan(Waypoint("A", "N1° 0' 0.00\",E1° 0' 0.00\"")))).Message);
        // 60 minutes is out of range, and 91 degrees of latitude does not exist.
        foreach (var position in new[] { "N1° 60' 0.00\",E1° 0' 0.00\"", "N91° 0' 0.00\",E1° 0' 0.00\"", "somewhere" })
            Assert.Contains("invalid WorldPosition", Assert.Throws<FlightPlanParseException>(() =>
                parser.Parse(Plan(Waypoint("A", position) + Waypoint("B", "N1° 0' 0.00\",E1° 0' 0.00\"")))).Message);
        // A blank position gives a separate message from a malformed one.
        Assert.Contains("no usable WorldPosition", Assert.Throws<FlightPlanParseException>(() =>
            parser.Parse(Plan(Waypoint("A", " ") + Waypoint("B", "N1° 0' 0.00\",E1° 0' 0.00\"")))).Message);
    }

    /// <summary>
    /// The id and position are inserted without escaping, so callers pass plain text.
    /// </summary>
    internal static string Waypoint(string id, string position) =>
        $"<ATCWaypoint id=\"{id}\"><WorldPosition>{position}</WorldPosition></ATCWaypoint>";

    internal static string Plan(string waypoints) =>
        $"<SimBase.Document><FlightPlan.FlightPlan>{waypoints}</FlightPlan.FlightPlan></SimBase.Document>";
}
