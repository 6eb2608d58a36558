namespace Tachyon
{
    /// <summary>
    /// What a comparison says about one metric.
    /// </summary>
    public enum Verdict
    {
        Improved,
        Regressed,
        /// <summary>
        /// Given when the difference stays inside the noise band.
        /// </summary>
        NoChange,
        // The name the pages read for Regressed.
        Worse = Regressed,
    }
}
