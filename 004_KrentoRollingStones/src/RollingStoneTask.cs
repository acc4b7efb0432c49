namespace Krento.RollingStones
{
    /// <summary>
    /// The base of the stone tasks: it keeps the manager that it belongs to.
    /// </summary>
    public class RollingStoneTask
    {
        private StonesManager manager;

        public RollingStoneTask(StonesManager manager)
        {
            this.manager = manager;
        }

        public StonesManager Manager
        {
            get { return manager; }
        }
    }
}
