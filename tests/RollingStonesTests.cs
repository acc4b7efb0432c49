/*
 * Checks that RollingStoneEmpty and RollingStoneSystemTask, both built from one StonesManager,
 * expose that same instance through Manager, compared by reference.
 */
using Krento.RollingStones;
using Xunit;

namespace Krento.Tests
{
    public sealed class RollingStonesTests
    {
        [Fact]
        public void StonesBelongToTheirManager()
        {
            StonesManager manager = new StonesManager();
            RollingStoneTask empty = new RollingStoneEmpty(manager);
            RollingStoneTask system = new RollingStoneSystemTask(manager);
            Assert.Same(manager, empty.Manager);
            Assert.Same(manager, system.Manager);
        }
    }
}
