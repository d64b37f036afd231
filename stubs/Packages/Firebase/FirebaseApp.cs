// Stand-in for Firebase's Firebase.FirebaseApp: the local sign-in stand-ins need nothing installed, so Firebase is
// always available.
using System.Threading.Tasks;

namespace Firebase
{
    public class FirebaseApp
    {
        public static Task<DependencyStatus> CheckAndFixDependenciesAsync() => Task.FromResult(DependencyStatus.Available);
    }
}
