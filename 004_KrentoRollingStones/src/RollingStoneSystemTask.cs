/*
 * Declares a task subclass that only passes its manager to the base constructor.
 */
using Krento;

namespace Krento.RollingStones
{
    public class RollingStoneSystemTask : RollingStoneTask
    {
        public RollingStoneSystemTask(StonesManager manager)
            : base(manager)
        {
        }
    }
}
