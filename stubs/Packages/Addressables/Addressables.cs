// Stand-in for Addressables' UnityEngine.AddressableAssets.Addressables: loads assets by key from the Resources folder
// (the key is the path there); a key with no such asset fails as the real load does.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) =>
            Load<TObject>(key?.ToString());

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(IResourceLocation location) =>
            Load<TObject>(location?.PrimaryKey);

        // The locations of the key's asset of that type: one when the Resources folder holds it, else none.
        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            string path = key?.ToString();
            var operation = new LoadOperation<IList<IResourceLocation>>(() =>
            {
                var found = new List<IResourceLocation>();
                if (path != null && Resources.Load(path, type ?? typeof(Object)) != null)
                    found.Add(new ResourcesLocation(path, type ?? typeof(Object)));
                return found;
            }, null);
            return new AsyncOperationHandle<IList<IResourceLocation>>(operation);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            if (handle.Operation != null) handle.Operation.Released = true;
        }

        static AsyncOperationHandle<TObject> Load<TObject>(string path)
        {
            var operation = new LoadOperation<TObject>(
                () => path != null && Resources.Load(path, typeof(TObject)) is TObject asset ? asset : default,
                "No asset of type " + typeof(TObject).Name + " for the key '" + path + "' in Resources");
            return new AsyncOperationHandle<TObject>(operation);
        }
    }
}
