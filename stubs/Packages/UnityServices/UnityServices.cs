// Stand-in for Unity Services' Unity.Services.Core.UnityServices: starts the services. None is reached from here, so
// starting completes at once.
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        public static Task InitializeAsync(InitializationOptions options) => Task.CompletedTask;
    }
}
