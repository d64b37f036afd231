// Stand-in for Addressables' UnityEngine.ResourceManagement.ResourceLocations.IResourceLocation: where an asset of a key lies.
using System;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string PrimaryKey { get; }
        Type ResourceType { get; }
    }
}
