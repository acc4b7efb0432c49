namespace Krento.RollingStones
{
    /// <summary>
    /// Manages the stones; each RollingStoneTask belongs to one manager.
    /// </summary>
    public class StonesManager
    {
    }
}
