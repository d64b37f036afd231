// Stand-in for Unity Services' Unity.Services.Core.InitializationOptions: settings for starting the services.
namespace Unity.Services.Core
{
    public class InitializationOptions
    {
        internal string EnvironmentName { get; set; }
    }
}
