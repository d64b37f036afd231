// Part of the Addressables stand-in (not an outside API): an asset's location in the Resources folder.
using System;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets
{
    internal sealed class ResourcesLocation : IResourceLocation
    {
        public ResourcesLocation(string primaryKey, Type resourceType)
        {
            PrimaryKey = primaryKey;
            ResourceType = resourceType;
        }

        public string PrimaryKey { get; }
        public Type ResourceType { get; }
    }
}
