// Stand-in for Amib.Threading.SmartThreadPool (stubs/SmartThreadPool), which no package registry
// serves: the service only creates the pool, with the constructor below, and queues nothing on it.
namespace Amib.Threading
{
    public class SmartThreadPool
    {
        public SmartThreadPool(int idleTimeout, int maxWorkerThreads)
        {
        }
    }
}
