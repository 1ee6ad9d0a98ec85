using System.Threading;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Serialises the changes to the service's persisted files: what stands between
    /// <see cref="BeginTransaction"/> and <see cref="Commit"/> runs alone.
    /// </summary>
    public class FileVersioning
    {
        private static readonly FileVersioning _instance = new FileVersioning();
        private readonly SemaphoreSlim _transaction = new SemaphoreSlim(1, 1);

        public static FileVersioning Instance => _instance;

        public void BeginTransaction()
        {
            _transaction.Wait();
        }

        public void Commit()
        {
            _transaction.Release();
        }
    }
}
