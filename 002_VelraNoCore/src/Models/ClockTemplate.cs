/*
 * Models a daily clock as category-tagged time ranges and finds the range covering a given time.
 */
namespace VelraNo.Core.Models;

public sealed record ClockSegment(TimeSpan Start, TimeSpan End, string Category);

public sealed record ClockTemplate(string Id, string Name, IReadOnlyList<ClockSegment> Segments)
{
    /// <summary>
    /// The first match in list order wins, and End is exclusive, so equal Start and End never
    /// match. Start 22:00 with End 02:00 matches 23:00.
    /// </summary>
    public ClockSegment? ActiveAt(TimeSpan time)
    {
        foreach (var seg in Segments)
        {
            if (seg.Start <= seg.End)
            {
                if (time >= seg.Start && time < seg.End)
                    return seg;
            }
            else
            {
                // wraps around midnight
                if (time >= seg.Start || time < seg.End)
                    return seg;
            }
        }
        return null;
    }
}
