namespace CalveNex.NavCue.FlightPlans;

/// <summary>A PLN file that cannot be read as a usable flight plan.</summary>
public sealed class FlightPlanParseException : Exception
{
    public FlightPlanParseException(string message) : base(message)
    {
    }

    public FlightPlanParseException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
