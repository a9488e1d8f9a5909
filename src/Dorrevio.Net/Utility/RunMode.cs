namespace Dorrevio.Net.Utility
{
    /// <summary>
    /// How a run treats its work: Prompt asks before it starts, Dryrun only logs, Force just runs.
    /// Prompt is 0, the default.
    /// </summary>
    public enum RunMode
    {
        Prompt,
        Dryrun,
        Force
    }
}
