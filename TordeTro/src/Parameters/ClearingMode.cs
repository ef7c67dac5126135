namespace TordeTro.Parameters
{
    /// <summary>
    /// Clearing strategy of a ClearingOptions value; the editor casts its Mode input 0, 1, 2 to it.
    /// </summary>
    public enum ClearingMode
    {
        Trochoidal = 0,
        ConstEngagement = 1,
        Peck = 2
    }
}
