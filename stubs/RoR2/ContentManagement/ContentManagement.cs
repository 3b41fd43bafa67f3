// Stand-in for the game (RoR2.ContentManagement), written from this plugin's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class ContentLoadArgs
    {
        public float progress { get; private set; }

        public void ReportProgress(float newProgress) { progress = newProgress; }
    }

    public class LoadStaticContentAsyncArgs : ContentLoadArgs { }

    public class GetContentPackAsyncArgs : ContentLoadArgs
    {
        public ContentPack output = new ContentPack();
    }

    public class FinalizeAsyncArgs : ContentLoadArgs { }

    // A named list of assets of one kind.
    public class NamedAssetCollection<TAsset> : IEnumerable<TAsset>
    {
        private readonly List<TAsset> assets = new List<TAsset>();

        public int Count => assets.Count;

        public TAsset this[int index] => assets[index];

        public void Add(TAsset[] newAssets) { if (newAssets != null) assets.AddRange(newAssets); }

        public void Clear() => assets.Clear();

        public void CopyFrom(NamedAssetCollection<TAsset> other)
        {
            assets.Clear();
            if (other != null) assets.AddRange(other.assets);
        }

        public IEnumerator<TAsset> GetEnumerator() => assets.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier { get; internal set; }
        public NamedAssetCollection<CraftableDef> craftableDefs = new NamedAssetCollection<CraftableDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            if (src == null || dest == null) return;
            dest.identifier = src.identifier;
            dest.craftableDefs.CopyFrom(src.craftableDefs);
        }
    }

    // The game's content load: the collected providers run their three steps in order, and the
    // packs they generate are what the catalogs are built from.
    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);

        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        internal static List<ContentPack> LoadContentPacks()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (IContentPackProvider provider in providers) Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            var packs = new List<ContentPack>();
            foreach (IContentPackProvider provider in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Run(provider.GenerateContentPackAsync(args));
                packs.Add(args.output);
            }
            foreach (IContentPackProvider provider in providers) Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            return packs;
        }

        /// <summary>
        /// The game steps these enumerators over several frames while its loading screen shows
        /// progress. Here every step, along with any enumerator it yields, runs to completion at
        /// once, and reported progress is never read.
        /// </summary>
        private static void Run(IEnumerator step)
        {
            while (step != null && step.MoveNext())
                if (step.Current is IEnumerator inner) Run(inner);
        }
    }
}
