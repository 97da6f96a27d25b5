/*
 * Airport identifier and name pair, and the plan together with its departure and destination.
 */
using CalveNex.NavCue.Core;

namespace CalveNex.NavCue.FlightPlans;

public readonly record struct PlnAirport(string? Identifier, string? Name);

public sealed record PlnImportResult(
    FlightPlan FlightPlan,
    PlnAirport Departure,
    PlnAirport Destination);
