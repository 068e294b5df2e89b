namespace ZendeRio
{
    /// <summary>
    /// Set by the console's Ctrl+C handler; the terminal tools poll it between steps so that
    /// they stop cleanly and close their files instead of being killed mid-write.
    /// </summary>
    public static class ConsoleStop
    {
        public static volatile bool Asked;
    }
}
