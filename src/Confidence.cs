namespace LanmeLio.LifeTest
{
    /// <summary>
    /// How firm a projected runtime is. The names are shown to the user in lower case, for
    /// example "Confidence: rough".
    /// </summary>
    internal enum Confidence
    {
        Rough,
        Good,
        High,
    }
}
