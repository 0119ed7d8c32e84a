namespace GalteTix.Models.DerivedOutput
{
    /// <summary>
    /// Formats of a derived output
    /// </summary>
    public enum DerivedOutputFormat
    {
        /// <summary>
        /// No explicit values are given, so STEP is 0 and a zero-initialized field reads as STEP.
        /// </summary>
        STEP,
        THUMBNAIL,
    }
}
