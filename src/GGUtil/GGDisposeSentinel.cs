namespace GGUtil
{
    /// <summary>
    /// Marker a pool can attach to a pooled object to find objects that are never given back.
    /// </summary>
    public sealed class GGDisposeSentinel
    {
    }
}
