// Stand-in for Unity Addressables and ResourceManager, written from this plugin's calls.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    // An operation that is already complete: the result was produced when the handle was made.
    public struct AsyncOperationHandle<TObject>
    {
        internal AsyncOperationHandle(TObject result, Exception error)
        {
            Result = result;
            OperationException = error;
            Status = error == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        }
        public TObject Result { get; }
        public AsyncOperationStatus Status { get; }
        public Exception OperationException { get; }
        public bool IsDone => Status != AsyncOperationStatus.None;
        public TObject WaitForCompletion() => Result;
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string PrimaryKey { get; }
    }
}

namespace UnityEngine.AddressableAssets
{
    // Loads through StandIn.AssetTable: one live asset per address; an address the table builds has a location.
    public static class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            if (key is AssetReference reference) key = reference.RuntimeKey;
            try
            {
                object asset = StandIn.AssetTable.Load(key?.ToString(), typeof(TObject));
                return asset is TObject t
                    ? new AsyncOperationHandle<TObject>(t, null)
                    : new AsyncOperationHandle<TObject>(default, new Exception("Unable to load asset of type " + typeof(TObject).Name + " at key " + key + "."));
            }
            catch (Exception e)
            {
                return new AsyncOperationHandle<TObject>(default, e);
            }
        }
        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            var locations = new List<IResourceLocation>();
            string address = key?.ToString();
            if (StandIn.AssetTable.Locates(address, type)) locations.Add(new Location(address));
            return new AsyncOperationHandle<IList<IResourceLocation>>(locations, null);
        }

        private sealed class Location : IResourceLocation
        {
            public Location(string address) { InternalId = PrimaryKey = address; }
            public string InternalId { get; }
            public string PrimaryKey { get; }
        }
        /// <summary>
        /// Empty here. In Unity, Release decrements the handle's reference count and can unload the
        /// asset when that count reaches zero.
        /// </summary>
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { }
    }

    [Serializable]
    public class AssetReference
    {
        [SerializeField] private string m_AssetGUID = "";
        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }
        public virtual string AssetGUID => m_AssetGUID;
        public virtual object RuntimeKey => m_AssetGUID ?? "";
        /// <summary>
        /// Any non-empty GUID counts as valid here, while Unity also requires the key to parse as a
        /// GUID.
        /// </summary>
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);
        public override string ToString() => "[" + m_AssetGUID + "]";
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }

    [Serializable]
    public class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }
}
