namespace LanmeLio.LifeTest
{
    /// <summary>
    /// The page the window shows. Lower-cased, the names match the --screen values: home, running,
    /// results, history, compare and nobattery.
    /// </summary>
    internal enum View
    {
        Home,
        Running,
        Results,
        History,
        Compare,
        NoBattery,
    }
}
