/*
 * One speaker's text for a span between Start and End on a track.
 */
namespace QUAVARIO;

public sealed class SpeakerTurn
{
    public Guid TrackId { get; set; }
    public int Speaker { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    public string Text { get; set; } = "";
}
