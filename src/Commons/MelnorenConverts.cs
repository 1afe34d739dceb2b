namespace Melnoren.Commons;

public static class MelnorenConverts
{
    /// <summary>
    /// Reads a stored time such as HttpContext.Items["StartTime"]; an unset or unreadable value
    /// gives the current time, so durations measured from it come out as zero.
    /// </summary>
    public static DateTime GetDateTime(object? value) => value switch
    {
        DateTime time => time,
        string text when DateTime.TryParse(text, out var time) => time,
        _ => DateTime.Now
    };
}
