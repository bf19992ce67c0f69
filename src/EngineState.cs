namespace LanmeLio.LifeTest
{
    /// <summary>
    /// Where a test engine stands. Idle is the default: nothing started, or aborted.
    /// </summary>
    internal enum EngineState
    {
        Idle,
        Running,
        Paused,
        Finished,
    }
}
