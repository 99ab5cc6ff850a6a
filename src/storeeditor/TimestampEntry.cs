/*
 * Pairs an OLE Automation date number with display text, formatting it as "yyyy-MM-dd HH:mm" when
 * no text is passed.
 */
namespace storeeditor;

public class TimestampEntry
{
    public TimestampEntry(double aTimestamp, string? aTimestampText = null)
    {
        Timestamp = aTimestamp;
        TimestampText = aTimestampText ?? DateTime.FromOADate(Timestamp).ToString("yyyy-MM-dd HH:mm");
    }

    public double Timestamp { get; }
    public string TimestampText { get; }
}
