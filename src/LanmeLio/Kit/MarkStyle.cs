namespace LanmeLio.Kit
{
    /// <summary>
    /// Which app's mark the header and the result cards draw.
    /// </summary>
    internal enum MarkStyle
    {
        LifeTest = 0,
    }
}
