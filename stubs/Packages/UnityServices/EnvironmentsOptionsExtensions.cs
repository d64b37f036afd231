// Stand-in for Unity Services' Unity.Services.Core.Environments option extension: names the services environment.
using Unity.Services.Core;

namespace Unity.Services.Core.Environments
{
    public static class EnvironmentsOptionsExtensions
    {
        public static InitializationOptions SetEnvironmentName(this InitializationOptions self, string environmentName)
        {
            self.EnvironmentName = environmentName;
            return self;
        }
    }
}
