namespace LanmeLio.Kit
{
    /// <summary>
    /// The colour of a status. None is no tone at all (the default); Neutral is a grey tone.
    /// </summary>
    internal enum Tone
    {
        None = 0,
        Neutral = 1,
        Info = 2,
        Good = 3,
        Warn = 4,
        Bad = 5,
    }
}
