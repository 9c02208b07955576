/*
 * Loads named asset sets, each an array of AssetData entries read through the content pipeline,
 * and reference-counts their members so an asset listed by several sets is loaded once and
 * unloaded when its last set goes. Each entry is keyed by its name and type string. LoadAsset,
 * UnloadAsset and ReloadAsset hand an entry to the matching per-type manager on GameManager, and
 * the "assetset" type goes to m_game.Assets, so sets can list other sets. Update polls a folder on
 * a game-time interval, and when the folder's write time changes ReloadOldFiles reloads tracked
 * assets whose file changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.IO;

namespace ProjectB
{
    public class AssetManager
    {
        /// <summary>
        /// Root content manager; its service provider and root directory seed the separate
        /// ContentManager created for each loaded set.
        /// </summary>
        private ContentManager m_contentMaster;
        private GameManager m_game;
        /// <summary>
        /// Loaded sets by handle, each stored together with the ContentManager that read it.
        /// </summary>
        private ContentDictionary<AssetSet> m_dataSet;
        /// <summary>
        /// Reference count per (name, type) key: one per loaded set listing that asset, plus one
        /// for each first sighting in ReloadOldFiles. A key exists only while its count is at least
        /// 1.
        /// </summary>
        private Dictionary<DoubleHandle<AssetData>, int> m_assetCount;
        /// <summary>
        /// Entries that LoadAsset has handed to a type manager, keyed like m_assetCount;
        /// UnloadAsset removes them and ReloadOldFiles scans them.
        /// </summary>
        private Dictionary<DoubleHandle<AssetData>, AssetData> m_assetData;
        /// <summary>
        /// Game time of the last folder check in Update; because it starts at 0, the first check
        /// runs once GameTime exceeds updateGap.
        /// </summary>
        private float m_lastTime;
        /// <summary>
        /// Folder write time seen at the last check; it starts as default(DateTime), so the first
        /// check compares against that value.
        /// </summary>
        private DateTime m_lastDirWriteTime;
        /// <summary>
        /// Write time of each asset's matching file as last seen by ReloadOldFiles; an asset with
        /// no entry has not yet been matched to a file.
        /// </summary>
        private Dictionary<DoubleHandle<AssetData>, DateTime> m_assetWriteTime;

        public AssetManager(GameManager game, ContentManager contentManager)
        {
            m_contentMaster = contentManager;
            m_game = game;
            m_dataSet = new ContentDictionary<AssetSet>();
            m_assetCount = new Dictionary<DoubleHandle<AssetData>, int>();
            m_assetData = new Dictionary<DoubleHandle<AssetData>, AssetData>();
            m_lastTime = 0.0f;
            m_assetWriteTime = new Dictionary<DoubleHandle<AssetData>, DateTime>();

        }

        public bool IsLoaded(Handle<AssetSet> handle)
        {
            return m_dataSet.Contains(handle);
        }

        /// <summary>
        /// Returns null rather than throwing when the set is not loaded.
        /// </summary>
        public AssetSet Get(Handle<AssetSet> handle)
        {
            AssetSet data = null;
            if (m_dataSet.Contains(handle))
            {
                data = m_dataSet.Get(handle);
            }
            return data;
        }

        /// <summary>
        /// Returns the handle whether or not loading succeeded, so callers check IsLoaded. A name
        /// that is already loaded returns at once without touching any reference count.
        /// </summary>
        public Handle<AssetSet> Load(string name)
        {
            Handle<AssetSet> handle = new Handle<AssetSet>(name);

            if (!m_dataSet.Contains(handle))
            {
                // Each set gets its own ContentManager sharing the root's services and directory;
                // m_dataSet takes it on success, otherwise it is disposed below.
                ContentManager subManager = new ContentManager(m_contentMaster.ServiceProvider, m_contentMaster.RootDirectory);
                int attempt;
                // Up to 10 attempts with a 1000 ms sleep after each failure, so a missing or
                // unreadable set blocks the calling thread for about 10 seconds before giving up.
                for (attempt = 0; attempt < 10; attempt++)
                {
                    try
                    {
                        //read asset data array
                        AssetData[] assets = subManager.Load<AssetData[]>(name);
                        AssetSet data = new AssetSet(assets);

                        // Every listed asset is counted before the set is registered; a first
                        // reference loads it through LoadAsset.
                        foreach (AssetData assetData in data.AssetList)
                        {
                            AddLoad(assetData);
                        }

                        m_dataSet.Add(handle, name, data, subManager);
                        break;
                    }
                    catch
                    {
                        // Any exception in the try, including one raised from AddLoad or
                        // LoadAsset, leads to another attempt after the pause.
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                // If every attempt failed, nothing holds the sub-manager, so it is disposed here.
                if (!m_dataSet.Contains(handle))
                {
                    subManager.Dispose();
                }
            }
            return handle;
        }

        /// <summary>
        /// Unloading first drops one reference for each member, so assets used only by this set are
        /// unloaded and then loaded again by Load. The returned handle is built from the same name
        /// as Load's.
        /// </summary>
        public Handle<AssetSet> Reload(string name)
        {
            Handle<AssetSet> handle = new Handle<AssetSet>(name);
            if(m_dataSet.Contains(handle))
            {
                Unload(handle);
            }
            Load(name);
            return handle;
        }

        /// <summary>
        /// Releases one reference per listed asset before dropping the set itself; an asset whose
        /// count reaches zero is unloaded through its type manager. Handles that are not present
        /// are ignored.
        /// </summary>
        public void Unload(Handle<AssetSet> handle)
        {
            if (m_dataSet.Exists(handle))
            {
                AssetSet data = m_dataSet.Get(handle);
                foreach (AssetData assetData in data.AssetList)
                {
                    DoubleHandle<AssetData> assetDataHandle = new DoubleHandle<AssetData>(assetData.AssetName, assetData.AssetType);
                    DecrementUsage(assetDataHandle);
                }
                m_dataSet.Unload(handle);
            }
        }

        /// <summary>
        /// Drops every set from m_dataSet in one call; reference counts and m_assetData are not
        /// changed here.
        /// </summary>
        public void Unload()
        {
            m_dataSet.Unload();
        }

        /// <summary>
        /// Counts one more reference to the asset and loads it only on the first one. Example: two
        /// sets listing the same texture give a count of 2 and a single texture load.
        /// </summary>
        public void AddLoad(AssetData assetData)
        {
            DoubleHandle<AssetData> assetDataHandle = new DoubleHandle<AssetData>(assetData.AssetName, assetData.AssetType);
            if (m_assetCount.ContainsKey(assetDataHandle))
            {
                m_assetCount[assetDataHandle]++;
            }
            else
            {
                m_assetCount.Add(assetDataHandle, 1);
                LoadAsset(assetData);
            }
        }

        /// <summary>
        /// Releases one reference: a count of 2 becomes 1, and a count of 1 unloads the asset and
        /// removes its key. A missing key or a stored count of 0 or less throws.
        /// </summary>
        public void DecrementUsage(DoubleHandle<AssetData> dhAssetData)
        {
            if (m_assetCount.ContainsKey(dhAssetData))
            {
                //decrement
                int count = m_assetCount[dhAssetData];
                if (m_assetCount[dhAssetData] > 1)
                {
                    m_assetCount[dhAssetData] = count - 1;
                }
                else if(m_assetCount[dhAssetData] > 0)
                {
                    UnloadAsset(dhAssetData);
                    m_assetCount.Remove(dhAssetData);
                }
                else
                {
                    throw new Exception("count is screwed up");
                }

            }
            else
            {
                throw new Exception("count is screwed up");
            }
        }

        /// <summary>
        /// Records the entry, then loads it through the manager for its type. Type strings are
        /// compared with case-sensitive Equals, so only the exact lowercase names below are
        /// recognised. An entry already in m_assetData, or an unrecognised type, throws.
        /// </summary>
        public void LoadAsset(AssetData assetData)
        {
            DoubleHandle<AssetData> assetDataHandle = new DoubleHandle<AssetData>(assetData.AssetName, assetData.AssetType);
            if (!m_assetData.ContainsKey(assetDataHandle))
            {
                m_assetData.Add(assetDataHandle, assetData);
                if (assetData.AssetType.Equals("model"))
                {
                    m_game.Models.Load(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("texture"))
                {
                    m_game.Textures.Load(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("effect"))
                {
                    m_game.Shaders.Load(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("font"))
                {
                    m_game.Fonts.Load(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("prop"))
                {
                    m_game.Props.Load(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("material"))
                {
                    m_game.Materials.Load(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("particle"))
                {
                    m_game.Particles.Load(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("polytrail"))
                {
                    m_game.Polytrails.Load(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("assetset"))
                {
                    m_game.Assets.Load(assetData.AssetName);
                }
                else
                {
                    throw new Exception("loading unknown asset type");
                }
            }
            else
            {
                throw new Exception("attempting to load already loaded asset");
            }
        }

        /// <summary>
        /// Uses the same dispatch as LoadAsset, except that the "assetset" branch unloads by handle
        /// rather than by name. Keys that are not present and unrecognised types throw.
        /// </summary>
        public void UnloadAsset(DoubleHandle<AssetData> assetDataHandle)
        {
            if (m_assetData.ContainsKey(assetDataHandle))
            {
                AssetData assetData = m_assetData[assetDataHandle];
                if (assetData.AssetType.Equals("model"))
                {
                    m_game.Models.Unload(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("texture"))
                {
                    m_game.Textures.Unload(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("effect"))
                {
                    m_game.Shaders.Unload(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("font"))
                {
                    m_game.Fonts.Unload(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("prop"))
                {
                    m_game.Props.Unload(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("material"))
                {
                    m_game.Materials.Unload(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("particle"))
                {
                    m_game.Particles.Unload(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("polytrail"))
                {
                    m_game.Polytrails.Unload(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("assetset"))
                {
                    m_game.Assets.Unload(new Handle<AssetSet>(assetData.AssetName));
                }
                else
                {
                    throw new Exception("unloading unknown asset type");
                }
                // Reached only after the type manager's Unload returned, so a throw above leaves
                // the entry in place.
                m_assetData.Remove(assetDataHandle);
            }
            else
            {
                throw new Exception("attempting to unload unadded asset");
            }
        }

        /// <summary>
        /// Re-reads the asset through its type manager without changing its reference count or its
        /// m_assetData entry; keys that are not present and unrecognised types throw.
        /// </summary>
        public void ReloadAsset(DoubleHandle<AssetData> assetDataHandle)
        {
            if (m_assetData.ContainsKey(assetDataHandle))
            {
                AssetData assetData = m_assetData[assetDataHandle];
                if (assetData.AssetType.Equals("model"))
                {
                    m_game.Models.Reload(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("texture"))
                {
                    m_game.Textures.Reload(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("effect"))
                {
                    m_game.Shaders.Reload(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("font"))
                {
                    m_game.Fonts.Reload(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("prop"))
                {
                    m_game.Props.Reload(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("material"))
                {
                    m_game.Materials.Reload(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("particle"))
                {
                    m_game.Particles.Reload(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("polytrail"))
                {
                    m_game.Polytrails.Reload(assetData.AssetName);
                }
                else if (assetData.AssetType.Equals("assetset"))
                {
                    m_game.Assets.Reload(assetData.AssetName);
                }
                else
                {
                    throw new Exception("unloading unknown asset type");
                }
            }
            else
            {
                throw new Exception("attempting to reload unadded asset");
            }
        }

        /// <summary>
        /// Throttled poll. Example: with updateGap 2 and a last check at GameTime 10, nothing
        /// happens until GameTime passes 12, and even then only a change in the folder's own write
        /// time starts a file scan.
        /// </summary>
        public void Update(string folder, RunTime runTime, float updateGap)
        {
            if (runTime.GameTime > updateGap + m_lastTime)
            {
                m_lastTime = runTime.GameTime;
                DateTime dateTime = Directory.GetLastWriteTime(folder);
                if (dateTime.CompareTo(m_lastDirWriteTime) != 0)
                {
                    m_lastDirWriteTime = dateTime;
                    ReloadOldFiles(folder);
                }
            }
        }

        /// <summary>
        /// Matches each file directly in the folder, not in subfolders, to tracked assets by its
        /// lowercased name without extension. The comparison with AssetName is case-sensitive, so
        /// only lowercase asset names can match. The first time a file is matched to an asset, one
        /// reference is added through AddLoad and the file's write time is recorded. After that, a
        /// differing write time reloads the asset.
        /// </summary>
        public void ReloadOldFiles(string folder)
        {

            //reload any changed asset set
            string[] files = Directory.GetFiles(folder);

            foreach (string file in files)
            {
                string filename = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                bool reload = false;
                // After any reload or AddLoad the foreach is left and the scan of m_assetData
                // starts over. ReloadAsset and AddLoad can change m_assetData, directly or through
                // an assetset reload, and a Dictionary being enumerated must not change. The loop
                // ends on a pass where every matching asset already has the file's current write
                // time.
                do
                {
                    reload = false;
                    foreach (KeyValuePair<DoubleHandle<AssetData>, AssetData> data in m_assetData)
                    {
                        DoubleHandle<AssetData> dhAssetHandle = data.Key;
                        AssetData assetData = data.Value;
                        // One file name can match several entries that share a name but differ in
                        // type; each is handled on its own pass.
                        if (filename.Equals(assetData.AssetName))
                        {
                            DateTime dateTime = File.GetLastWriteTime(file);
                            if (m_assetWriteTime.ContainsKey(dhAssetHandle))
                            {
                                if (m_assetWriteTime[dhAssetHandle].CompareTo(dateTime) != 0)
                                {
                                    ReloadAsset(dhAssetHandle);
                                    m_assetWriteTime[dhAssetHandle] = dateTime;
                                    reload = true;
                                    break;
                                }
                            }
                            else
                            {
                                AddLoad(assetData);
                                m_assetWriteTime.Add(dhAssetHandle, dateTime);
                                reload = true;
                                break;
                            }
                        }
                    }
                }
                while (reload == true);
            }
        }
    }
}
