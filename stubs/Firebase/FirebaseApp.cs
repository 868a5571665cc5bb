// Stand-in for Firebase's app core (Firebase): a server that can't be reached from here; the local replacement has no dependencies to fix, so it is always Available.
using System.Threading.Tasks;

namespace Firebase
{
    /// <summary>Result of the dependency check. The local stand-in needs nothing, so it only ever reports Available.</summary>
    public enum DependencyStatus
    {
        Available
    }

    public sealed class FirebaseApp
    {
        FirebaseApp() { }

        /// <summary>Completes at once with Available: nothing to download, update or enable on this machine.</summary>
        public static Task<DependencyStatus> CheckAndFixDependenciesAsync()
        {
            return Task.FromResult(DependencyStatus.Available);
        }
    }
}
