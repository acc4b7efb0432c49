/*
 * Declares a task subclass that adds nothing to its base class.
 */
namespace Krento.RollingStones
{
    public class RollingStoneEmpty : RollingStoneTask
    {
        public RollingStoneEmpty(StonesManager manager)
            : base(manager)
        {
        }
    }
}
