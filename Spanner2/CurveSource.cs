namespace Spanner2
{
    /// <summary>
    /// Where a coverage segment's curve came from: its own fit, the overall fit of all segments,
    /// or neither because the segment had too little data.
    /// </summary>
    public enum CurveSource
    {
        TooLittleData,
        Segment,
        Overall
    }
}
