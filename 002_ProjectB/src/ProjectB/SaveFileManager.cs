/*
 * Finds a storage device for a player, lists the save slots on it, and reads and writes save and
 * map files. RequestSelector starts the asynchronous device selector, and Update polls it; once it
 * completes, Update stores the device and refreshes SlotData. The public event methods do blocking
 * container I/O and then release an optional lock, so another thread can wait on the result. Save
 * files live as savegame{N}.sav in the GameSaves container and saved maps as map{N}.map in
 * MapSaves, while stock maps come from title content. Every file starts with an int32 count, a
 * version and zero padding, then the save time in ticks.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Storage;
using System;
using System.IO;
using System.Linq;

namespace ProjectB
{
    public class SaveFileManager
    {
        /// <summary>
        /// One entry per slot as last seen by UpdateSlotData. Free means no file exists, Valid goes
        /// false when probing the slot threw, SaveDate is read from the file header, and SlotNumber
        /// is the index plus one.
        /// </summary>
        public struct SlotFile
        {
            public bool Valid;
            public int SlotNumber;
            public bool Free;
            public string Name;
            public DateTime SaveDate;
        }

        /// <summary>
        /// Sizes SlotData and the refresh loop, so slots 0 to 15 map to savegame0.sav through
        /// savegame15.sav.
        /// </summary>
        public const int MaxSaveSlots = 16;

        private EventPool m_events;

        /// <summary>
        /// Non-null while a selector request is pending. While it is set, RequestSelector refuses
        /// to start another and Active reports busy until Update clears it.
        /// </summary>
        private IAsyncResult m_selectorResult;
        private bool m_processing;
        /// <summary>
        /// Player the current device was chosen for. A request from a different player discards the
        /// device and shows a new selector.
        /// </summary>
        private PlayerIndex m_currentPlayerIndex;
        /// <summary>
        /// Null until a selector completes with a connected device; the device-backed file
        /// operations in this class all go through it.
        /// </summary>
        private StorageDevice m_currentDevice;

        /// <summary>
        /// Public so menus can show the slots. UpdateSlotData rewrites it in place after the device
        /// changes and after each save or delete.
        /// </summary>
        public SlotFile[] SlotData;

        public SaveFileManager()
        {
            m_events = new EventPool();

            m_selectorResult = null;
            m_processing = false;
            m_currentPlayerIndex = PlayerIndex.One;
            SlotData = new SlotFile[MaxSaveSlots];
            // Every slot starts with Valid and Free false until a device is chosen.
            for (int i = 0; i < MaxSaveSlots; ++i)
            {
                SlotData[i] = new SlotFile();
            }
        }
        public bool Active()
        {
            return (m_selectorResult != null) || m_processing;
        }
        /// <summary>
        /// Returns true only when a selector was actually started. Nothing happens while the guide
        /// is visible or a request is pending. A connected device already chosen for the same
        /// player is kept, which also returns false.
        /// </summary>
        public bool RequestSelector(GameManager game, PlayerIndex index)
        {
            if (!game.GuideIsVisible && m_selectorResult == null)
            {
                if (!DeviceOK() || (m_currentPlayerIndex != index))
                {
                    m_currentPlayerIndex = index;
                    // The old device is dropped before the selector opens, so DeviceOK stays false
                    // until Update accepts a new one.
                    m_currentDevice = null;
                    try
                    {
                        m_selectorResult = StorageDevice.BeginShowSelector(index, null, null);
                        return m_selectorResult != null;
                    }
                    catch
                    {
                        // If BeginShowSelector throws, the request is abandoned and false is
                        // returned, with the device left cleared.
                        m_selectorResult = null;
                    }
                }
            }
            return false;
        }
        public bool DeviceOK()
        {
            // IsConnected is checked on each call because the device may have been disconnected
            // since it was chosen.
            return m_currentDevice != null && m_currentDevice.IsConnected;
        }

        /// <summary>
        /// Meant to be polled. EndShowSelector is only called once IsCompleted is true, so this
        /// call does not wait on the selector.
        /// </summary>
        public void Update()
        {
            if (m_selectorResult != null && m_selectorResult.IsCompleted)
            {
                try
                {
                    StorageDevice device = StorageDevice.EndShowSelector(m_selectorResult);
                    // Only a connected device ends the request here; an exception from
                    // EndShowSelector clears both the device and the pending result.
                    if (device != null && device.IsConnected)
                    {
                        m_currentDevice = device;
                        m_selectorResult = null;
                    }
                }
                catch
                {
                    m_currentDevice = null;
                    m_selectorResult = null;
                }

                // Slot data is refreshed once per completed selector, whether or not a device was
                // accepted.
                UpdateSlotData();
            }
        }

        /// <summary>
        /// Opens GameSaves on the current device and, for each slot, records whether its save file
        /// exists and the date stored in it. With no usable device all slots are reset. If the
        /// container cannot be opened, SlotData is left as it was.
        /// </summary>
        public void UpdateSlotData()
        {
            if (!DeviceOK())
            {
                // Either no selector was processed or no device was chosen
                for (int i = 0; i < MaxSaveSlots; ++i)
                {
                    SlotData[i] = new SlotFile();
                }
                return;
            }

            StorageContainer container = null;

            IAsyncResult result = null;
            try
            {
                result = m_currentDevice.BeginOpenContainer("GameSaves", null, null);
                if (result != null)
                {
                    // WaitOne blocks the calling thread until the container is open, so this whole
                    // refresh runs synchronously.
                    result.AsyncWaitHandle.WaitOne();
                    container = m_currentDevice.EndOpenContainer(result);
                }
            }
            catch
            {
                return;
            }

            if (container != null)
            {
                try
                {
                    // If closing the wait handle throws, the container is disposed and SlotData
                    // keeps its previous contents.
                    result.AsyncWaitHandle.Close();
                }
                catch
                {
                    container.Dispose();
                    return;
                }

                for (int i = 0; i < MaxSaveSlots; ++i)
                {
                    // Each slot is reset before probing so nothing from an earlier device or save
                    // survives; Free is set only by the existence check below.
                    SlotData[i].Valid = true;
                    SlotData[i].SlotNumber = i + 1;
                    SlotData[i].Name = null;
                    SlotData[i].SaveDate = new DateTime();
                    // Slot index 3, for example, gives savegame3.sav and SlotNumber 4.
                    string filename = "savegame" + i + ".sav";
                    try
                    {
                        if (container.FileExists(filename))
                        {
                            Stream stream = container.OpenFile(filename, System.IO.FileMode.Open);
                            // ReadSaveDate closes the stream, and if the header cannot be read it
                            // returns the current time rather than throwing.
                            SlotData[i].SaveDate = ReadSaveDate(stream);
                            SlotData[i].Free = false;
                        }
                        else
                        {
                            SlotData[i].Free = true;
                        }
                    }
                    catch
                    {
                        // Any exception while probing marks just this slot invalid, and the loop
                        // goes on with the next slot.
                        SlotData[i].Valid = false;
                    }
                }

                container.Dispose();
            }
        }

        /// <summary>
        /// Writes the save file, then the map file when mapFile is set; because of the
        /// short-circuit, the map is not written if the save failed. The lock is released after all
        /// work, whatever the result, so a thread waiting on it sees the finished outcome. A null
        /// lock suits synchronous callers.
        /// </summary>
        public bool SaveEvent(LightSpinLock lightLock, int saveSlot, bool mapFile, WorldData data)
        {
            bool result = SaveFile(saveSlot, data);
            if (mapFile)
            {
                result = result && SaveMapFile(saveSlot, data);
            }
            if (lightLock != null)
            {
                lightLock.Release();
            }
            return result;
        }
        /// <summary>
        /// Reads a stock map from title content rather than from the storage device, then releases
        /// the lock.
        /// </summary>
        public bool ReadMapEvent(LightSpinLock lightLock, int mapSlot, string contentDir, WorldData data)
        {
            bool result = ReadMapFile(mapSlot, contentDir, data);
            if (lightLock != null)
            {
                lightLock.Release();
            }
            return result;
        }
        /// <summary>
        /// With releaseMap, the stock map in slot 0 of the content directory is read; otherwise the
        /// map saved for saveSlot is read. The save file is read only if the map read succeeded,
        /// and the lock is released either way.
        /// </summary>
        public bool ReadMapLoadSaveEvent(LightSpinLock lightLock, int saveSlot, bool releaseMap, string contentDir, WorldData data)
        {
            bool result = true;
            if (releaseMap)
            {
                result = ReadMapFile(0, contentDir, data);
            }
            else
            {
                result = LoadMapFile(saveSlot, data);
            }
            result = result && LoadSaveFile(saveSlot, data);
            if (lightLock != null)
            {
                lightLock.Release();
            }
            return result;
        }
        /// <summary>
        /// Reads the saved map first when mapFile is set, then the save file, which is skipped if
        /// the map read failed.
        /// </summary>
        public bool LoadEvent(LightSpinLock lightLock, int saveSlot, bool mapFile, WorldData data)
        {
            bool result = true;
            if (mapFile)
            {
                result = LoadMapFile(saveSlot, data);
            }
            result = result && LoadSaveFile(saveSlot, data);
            if (lightLock != null)
            {
                lightLock.Release();
            }
            return result;
        }

        /// <summary>
        /// Replaces map{saveSlot}.map in the MapSaves container with the current terrain and prop
        /// data and returns whether the write finished. It deletes any old file first, removes a
        /// partly written file if writing throws, and refreshes SlotData afterwards.
        /// </summary>
        private bool SaveMapFile(int saveSlot, WorldData data)
        {
            if (!DeviceOK() && (saveSlot < MaxSaveSlots))
                return false;

            StorageContainer container = null;

            IAsyncResult result = null;
            try
            {
                result = m_currentDevice.BeginOpenContainer("MapSaves", null, null);
                if (result != null)
                {
                    // Blocks until the container opens, as in UpdateSlotData.
                    result.AsyncWaitHandle.WaitOne();
                    container = m_currentDevice.EndOpenContainer(result);
                }
            }
            catch
            {
                if (container != null)
                {
                    container.Dispose();
                }
                return false;
            }

            if (container != null)
            {
                try
                {
                    result.AsyncWaitHandle.Close();

                    string filename = "map" + saveSlot + ".map";
                    if (container.FileExists(filename))
                    {
                        // The old file is removed first so the new one is created fresh rather
                        // than on top of it.
                        container.DeleteFile(filename);
                    }

                    bool written = false;
                    try
                    {
                        Stream stream = container.CreateFile(filename);
                        written = WriteMapStream(stream, data);
                    }
                    catch
                    {
                        // When writing throws, the partial file is deleted so the slot does not
                        // keep a truncated map. Failures of that delete are ignored, and written
                        // stays false.
                        try
                        {
                            if (container.FileExists(filename))
                            {
                                container.DeleteFile(filename);
                            }
                        }
                        catch
                        {
                        }
                    }

                    container.Dispose();
                    // SlotData is refreshed from the GameSaves container before the result is
                    // returned.
                    UpdateSlotData();
                    return written;
                }
                catch
                {
                    // Any other failure, such as deleting the old file, disposes the container and
                    // reports false.
                    try
                    {
                        if (container != null)
                        {
                            container.Dispose();
                        }
                    }
                    catch
                    {
                    }
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Same steps as SaveMapFile, but for savegame{saveSlot}.sav in the GameSaves container,
        /// written by WriteSaveStream.
        /// </summary>
        private bool SaveFile(int saveSlot, WorldData data)
        {
            if (!DeviceOK() && (saveSlot < MaxSaveSlots))
                return false;

            StorageContainer container = null;

            IAsyncResult result = null;
            try
            {
                result = m_currentDevice.BeginOpenContainer("GameSaves", null, null);
                if (result != null)
                {
                    result.AsyncWaitHandle.WaitOne();
                    container = m_currentDevice.EndOpenContainer(result);
                }
            }
            catch
            {
                if (container != null)
                {
                    container.Dispose();
                }
                return false;
            }

            if (container != null)
            {
                try
                {
                    result.AsyncWaitHandle.Close();

                    string filename = "savegame" + saveSlot + ".sav";
                    if (container.FileExists(filename))
                    {
                        container.DeleteFile(filename);
                    }

                    bool written = false;
                    try
                    {
                        Stream stream = container.CreateFile(filename);
                        written = WriteSaveStream(stream, data);
                    }
                    catch
                    {
                        try
                        {
                            if (container.FileExists(filename))
                            {
                                container.DeleteFile(filename);
                            }
                        }
                        catch
                        {
                        }
                    }

                    container.Dispose();
                    // The refresh picks up the new save date for this slot.
                    UpdateSlotData();
                    return written;
                }
                catch
                {
                    try
                    {
                        if (container != null)
                        {
                            container.Dispose();
                        }
                    }
                    catch
                    {
                    }
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes savegame{saveSlot}.sav from GameSaves and leaves the slot's saved map in
        /// MapSaves in place. SlotData is refreshed only when the delete path completes without an
        /// exception.
        /// </summary>
        public void DeleteSaveFile(int saveSlot)
        {
            if (!DeviceOK() && (saveSlot < MaxSaveSlots))
                return;

            StorageContainer container = null;

            IAsyncResult result = null;
            try
            {
                result = m_currentDevice.BeginOpenContainer("GameSaves", null, null);
                if (result != null)
                {
                    result.AsyncWaitHandle.WaitOne();
                    container = m_currentDevice.EndOpenContainer(result);
                }
            }
            catch
            {
                try
                {
                    if (container != null)
                    {
                        container.Dispose();
                    }
                }
                catch
                {
                }
                return;
            }

            if (container != null)
            {
                try
                {
                    result.AsyncWaitHandle.Close();
                    string filename = "savegame" + saveSlot + ".sav";
                    if (container.FileExists(filename))
                    {
                        container.DeleteFile(filename);
                    }
                }
                catch
                {
                    try
                    {
                        if (container != null)
                        {
                            container.Dispose();
                        }
                    }
                    catch
                    {
                    }
                    return;
                }

                container.Dispose();
                UpdateSlotData();
            }
        }

        /// <summary>
        /// Opens map{mapSlot}.map under contentDir through TitleContainer, the read-only title
        /// storage, so no device is needed. A missing or unopenable file is swallowed and gives
        /// false.
        /// </summary>
        private bool ReadMapFile(int mapSlot, string contentDir, WorldData data)
        {
            Stream stream = null;
            try
            {
                string filename = "map" + mapSlot + ".map";
                // For example, mapSlot 0 and contentDir Maps give Maps/map0.map, joined with the
                // platform's path separator.
                stream = TitleContainer.OpenStream(System.IO.Path.Combine(contentDir, filename));
            }
            catch
            {
            }

            if (stream != null)
            {
                bool result = ReadMapStream(stream, data);
                stream.Close();
                return result;
            }
            return false;
        }
        /// <summary>
        /// Reads map{saveSlot}.map from the MapSaves container into data. A missing file returns
        /// false. If OpenFile throws, the null stream makes ReadMapStream return false, and the
        /// container is disposed either way.
        /// </summary>
        private bool LoadMapFile(int saveSlot, WorldData data)
        {
            if (!DeviceOK() && (saveSlot < MaxSaveSlots))
                return false;

            StorageContainer container = null;

            IAsyncResult result = null;
            try
            {
                result = m_currentDevice.BeginOpenContainer("MapSaves", null, null);
                if (result != null)
                {
                    result.AsyncWaitHandle.WaitOne();
                    container = m_currentDevice.EndOpenContainer(result);
                }
            }
            catch
            {
            }

            if (container != null)
            {
                result.AsyncWaitHandle.Close();

                string filename = "map" + saveSlot + ".map";
                if (!container.FileExists(filename))
                {
                    container.Dispose();
                    return false;
                }

                Stream stream = null;
                try
                {
                    stream = container.OpenFile(filename, FileMode.Open);
                }
                catch
                {
                }
                bool success = ReadMapStream(stream, data);

                container.Dispose();
                return success;
            }
            return false;
        }
        /// <summary>
        /// Counterpart of LoadMapFile for savegame{saveSlot}.sav in GameSaves, read through
        /// ReadSaveStream.
        /// </summary>
        private bool LoadSaveFile(int saveSlot, WorldData data)
        {
            if (!DeviceOK() && (saveSlot < MaxSaveSlots))
                return false;

            StorageContainer container = null;

            IAsyncResult result = null;
            try
            {
                result = m_currentDevice.BeginOpenContainer("GameSaves", null, null);
                if (result != null)
                {
                    result.AsyncWaitHandle.WaitOne();
                    container = m_currentDevice.EndOpenContainer(result);
                }
            }
            catch
            {
            }

            if (container != null)
            {
                result.AsyncWaitHandle.Close();

                string filename = "savegame" + saveSlot + ".sav";
                // Checking existence first turns an empty slot into a plain false instead of an
                // exception.
                if (!container.FileExists(filename))
                {
                    container.Dispose();
                    return false;
                }

                Stream stream = null;
                try
                {
                    stream = container.OpenFile(filename, FileMode.Open);
                }
                catch
                {
                }
                bool success = ReadSaveStream(stream, data);

                container.Dispose();
                return success;
            }
            return false;
        }

        /// <summary>
        /// Writes the map layout that ReadMapStream expects, with no field tags, so the two must
        /// change together. After the header and save ticks come three length-prefixed terrain
        /// arrays: heights as floats, normals as three floats each, and colors as packed uints. The
        /// prop list follows. The stream is closed here on success or failure.
        /// </summary>
        private bool WriteMapStream(Stream stream, WorldData data)
        {
            if (stream != null)
            {
                try
                {
                    // This data is saved into the stream from WorldManager
                    BinaryWriter writer = new BinaryWriter(stream);
                    // The header is an int32 count of 1025 followed by 1025 int32s, namely the
                    // version and then 1024 zeros, for 4104 bytes in all.
                    writer.Write(1025);   // Header of 1025 int32 for backwards compat
                    writer.Write(1);    // Version 1
                    for (int i = 1; i < 1025; ++i)
                    {
                        writer.Write(0);
                    }

                    // Save date
                    long lastSave = DateTime.Now.Ticks;
                    // Stored as an Int64; ReadSaveDate and ReadMapStream read it right after the
                    // header.
                    writer.Write(lastSave);

                    // A 2-element heights array, for example, writes 4 bytes of count and then 8
                    // bytes of floats.
                    int count = data.TerrainData.Heights.Length;
                    writer.Write(count);
                    for (int i = 0; i < count; ++i)
                    {
                        writer.Write(data.TerrainData.Heights[i]);
                    }
                    count = data.TerrainData.Normals.Length;
                    writer.Write(count);
                    for (int i = 0; i < count; ++i)
                    {
                        writer.Write(data.TerrainData.Normals[i].X);
                        writer.Write(data.TerrainData.Normals[i].Y);
                        writer.Write(data.TerrainData.Normals[i].Z);
                    }
                    count = data.TerrainData.Colors.Length;
                    writer.Write(count);
                    for (int i = 0; i < count; ++i)
                    {
                        writer.Write(data.TerrainData.Colors[i].PackedValue);
                    }

                    // This data is saved into the stream from WorldPropManager
                    count = data.PropWorldData.PropEntities.Length;
                    writer.Write(count);
                    for (int i = 0; i < count; ++i)
                    {
                        PropEntityData instance = data.PropWorldData.PropEntities[i];

                        // Each prop record takes 48 bytes: the ID in 4 bytes, read back as UInt32,
                        // then position, rotation quaternion, scale and intensity as 11 floats.
                        writer.Write(instance.PropID);
                        writer.Write(instance.Position.X);
                        writer.Write(instance.Position.Y);
                        writer.Write(instance.Position.Z);
                        writer.Write(instance.Rotation.X);
                        writer.Write(instance.Rotation.Y);
                        writer.Write(instance.Rotation.Z);
                        writer.Write(instance.Rotation.W);
                        writer.Write(instance.Scale.X);
                        writer.Write(instance.Scale.Y);
                        writer.Write(instance.Scale.Z);
                        writer.Write(instance.Intensity);
                    }

                    // Five zero int32s end the file; ReadMapStream stops before them.
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);

                    // Guard this as the last line so we can be sure we got it all
                    stream.Close();
                    return true;
                }
                catch
                {
                    stream.Close();
                }
            }
            return false;
        }
        /// <summary>
        /// Writes save-format version 2, matched field for field by ReadSaveStream. After the
        /// shared header and save ticks come the kite position, acceleration and velocity, its
        /// three rotation quaternions, mood, anchor state and tautness. Next are the trigger dates
        /// as a count plus Int64s, then time played and distance flown. The gate flags follow as a
        /// count plus bools, and the file ends its data with the bird position.
        /// </summary>
        private bool WriteSaveStream(Stream stream, WorldData data)
        {
            if (stream != null)
            {
                try
                {
                    // This data is saved into the stream from ProfileManager
                    BinaryWriter writer = new BinaryWriter(stream);
                    writer.Write(1025);   // Header of 1025 int32 for backwards compat
                    // Per ReadSaveStream, files below version 2 load without the bird position,
                    // and version 0 files load without the kite block.
                    writer.Write(2);    // Version 2
                    for (int i = 1; i < 1025; ++i)
                    {
                        writer.Write(0);
                    }

                    long lastSave = DateTime.Now.Ticks;
                    writer.Write(lastSave);

                    // This data is saved into the stream from WorldManager
                    writer.Write(data.KiteData.Position.X);
                    writer.Write(data.KiteData.Position.Y);
                    writer.Write(data.KiteData.Position.Z);

                    writer.Write(data.KiteData.Acceleration.X);
                    writer.Write(data.KiteData.Acceleration.Y);
                    writer.Write(data.KiteData.Acceleration.Z);
                    writer.Write(data.KiteData.Velocity.X);
                    writer.Write(data.KiteData.Velocity.Y);
                    writer.Write(data.KiteData.Velocity.Z);

                    writer.Write(data.KiteData.RotX.X);
                    writer.Write(data.KiteData.RotX.Y);
                    writer.Write(data.KiteData.RotX.Z);
                    writer.Write(data.KiteData.RotX.W);
                    writer.Write(data.KiteData.RotY.X);
                    writer.Write(data.KiteData.RotY.Y);
                    writer.Write(data.KiteData.RotY.Z);
                    writer.Write(data.KiteData.RotY.W);
                    writer.Write(data.KiteData.RotZ.X);
                    writer.Write(data.KiteData.RotZ.Y);
                    writer.Write(data.KiteData.RotZ.Z);
                    writer.Write(data.KiteData.RotZ.W);

                    writer.Write(data.KiteData.Mood);
                    // Booleans take one byte each, so the kite block is 21 floats, two int32s, one
                    // more float and two bools: 98 bytes.
                    writer.Write(data.KiteData.Anchored);
                    writer.Write(data.KiteData.AnchorIndex);
                    writer.Write(data.KiteData.AnchorDistance);
                    writer.Write(data.KiteData.Taut);

                    // Trigger dates go out as Int64 values and are read back with ReadInt64.
                    int count = data.MetricData.TriggerDates.Length;
                    writer.Write(count);
                    for (int i = 0; i < count; ++i)
                    {
                        writer.Write(data.MetricData.TriggerDates[i]);
                    }
                    GameMetricData metricData = data.MetricData;
                    writer.Write(metricData.TimePlayed);
                    writer.Write(metricData.FlyMeters);

                    count = data.GateData.Cleansed.Length;
                    writer.Write(count);
                    for (int i = 0; i < count; ++i)
                    {
                        writer.Write(data.GateData.Cleansed[i]);
                    }

                    writer.Write(data.BirdData.Position.X);
                    writer.Write(data.BirdData.Position.Y);
                    writer.Write(data.BirdData.Position.Z);

                    // Five zero int32s pad the end; ReadSaveStream does not read them.
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);

                    // Guard this as the last line so we can be sure we got it all
                    stream.Close();
                    return true;
                }
                catch
                {
                    stream.Close();
                }
            }
            return false;
        }
        
        /// <summary>
        /// Reads only the header and save ticks. It skips as many int32s as the leading count says,
        /// which is 1025 (version plus padding) for files written here, then reads the Int64. On
        /// any failure or a null stream it returns DateTime.Now, closing the stream if there is
        /// one.
        /// </summary>
        private DateTime ReadSaveDate(Stream stream)
        {
            if (stream != null)
            {
                try
                {
                    BinaryReader reader = new BinaryReader(stream);
                    int count = reader.ReadInt32();
                    for (int i = 0; i < count; ++i)
                    {
                        reader.ReadInt32();
                    }

                    long lastSave = reader.ReadInt64();
                    stream.Close();

                    return new DateTime(lastSave);
                }
                catch
                {
                    stream.Close();
                }
            }
            return DateTime.Now;
        }
        /// <summary>
        /// Fills data from the map layout written by WriteMapStream. On an exception the stream is
        /// closed and false is returned, but fields read before the failure are already
        /// overwritten.
        /// </summary>
        private bool ReadMapStream(Stream stream, WorldData data)
        {
            if (stream != null)
            {
                try
                {
                    // This data is loaded from the stream into WorldManager
                    BinaryReader reader = new BinaryReader(stream);
                    int count = reader.ReadInt32();
                    int version = reader.ReadInt32();
                    // Starting at 1 skips count - 1 more ints after the version, 1024 for files
                    // written here, which lands on the save ticks.
                    for (int i = 1; i < count; ++i)
                    {
                        reader.ReadInt32();
                    }

                    long lastSave = reader.ReadInt64();
                    data.LastSaveDate = new DateTime(lastSave);
                    count = reader.ReadInt32();
                    // An array is reused when its length matches the stored count. For example,
                    // 4096 stored heights against 1024 in memory allocate a new 4096-element
                    // array, while an equal length is overwritten in place.
                    if ((data.TerrainData.Heights == null) || (data.TerrainData.Heights.Length != count))
                    {
                        data.TerrainData.Heights = new float[count];
                    }
                    for (int i = 0; i < count; ++i)
                    {
                        data.TerrainData.Heights[i] = reader.ReadSingle();
                    }
                    count = reader.ReadInt32();
                    if ((data.TerrainData.Normals == null) || (data.TerrainData.Normals.Length != count))
                    {
                        data.TerrainData.Normals = new Vector3[count];
                    }
                    for (int i = 0; i < count; ++i)
                    {
                        data.TerrainData.Normals[i].X = reader.ReadSingle();
                        data.TerrainData.Normals[i].Y = reader.ReadSingle();
                        data.TerrainData.Normals[i].Z = reader.ReadSingle();
                    }
                    count = reader.ReadInt32();
                    if ((data.TerrainData.Colors == null) || (data.TerrainData.Colors.Length != count))
                    {
                        data.TerrainData.Colors = new Color[count];
                    }
                    for (int i = 0; i < count; ++i)
                    {
                        data.TerrainData.Colors[i].PackedValue = reader.ReadUInt32();
                    }

                    // This data is loaded from the stream into WorldPropManager
                    count = reader.ReadInt32();
                    // Same reuse rule for the prop array; each record's fields are assigned into
                    // the existing element.
                    if ((data.PropWorldData.PropEntities == null) || (data.PropWorldData.PropEntities.Length != count))
                    {
                        data.PropWorldData.PropEntities = new PropEntityData[count];
                    }
                    for (int i = 0; i < count; ++i)
                    {
                        data.PropWorldData.PropEntities[i].PropID = reader.ReadUInt32();
                        Vector3 pos = new Vector3();
                        pos.X = reader.ReadSingle();
                        pos.Y = reader.ReadSingle();
                        pos.Z = reader.ReadSingle();
                        data.PropWorldData.PropEntities[i].Position = pos;
                        Quaternion rot = new Quaternion();
                        rot.X = reader.ReadSingle();
                        rot.Y = reader.ReadSingle();
                        rot.Z = reader.ReadSingle();
                        rot.W = reader.ReadSingle();
                        data.PropWorldData.PropEntities[i].Rotation = rot;
                        pos = new Vector3();
                        pos.X = reader.ReadSingle();
                        pos.Y = reader.ReadSingle();
                        pos.Z = reader.ReadSingle();
                        data.PropWorldData.PropEntities[i].Scale = pos;
                        data.PropWorldData.PropEntities[i].Intensity = reader.ReadSingle();
                    }

                    // Guard this as the last line so we can be sure we got it all
                    stream.Close();
                    return true;
                }
                catch
                {
                    stream.Close();
                }
            }
            return false;
        }
        private bool ReadSaveStream(Stream stream, WorldData data)
        {
            if (stream != null)
            {
                try
                {
                    BinaryReader reader = new BinaryReader(stream);
                    int count = reader.ReadInt32();
                    // The version picks which optional blocks follow: 1 or more adds the kite
                    // block, and 2 or more adds the bird position. A version 0 file goes straight
                    // to the trigger dates.
                    int version = reader.ReadInt32();
                    for (int i = 1; i < count; ++i)
                    {
                        reader.ReadInt32();
                    }

                    long lastSave = reader.ReadInt64();
                    data.LastSaveDate = new DateTime(lastSave);

                    if (version >= 1)
                    {
                        Vector3 v = new Vector3();
                        v.X = reader.ReadSingle();
                        v.Y = reader.ReadSingle();
                        v.Z = reader.ReadSingle();
                        data.KiteData.Position = v;
                        v = new Vector3();
                        v.X = reader.ReadSingle();
                        v.Y = reader.ReadSingle();
                        v.Z = reader.ReadSingle();
                        data.KiteData.Acceleration = v;
                        v = new Vector3();
                        v.X = reader.ReadSingle();
                        v.Y = reader.ReadSingle();
                        v.Z = reader.ReadSingle();
                        data.KiteData.Velocity = v;
                        Quaternion q = new Quaternion();
                        q.X = reader.ReadSingle();
                        q.Y = reader.ReadSingle();
                        q.Z = reader.ReadSingle();
                        q.W = reader.ReadSingle();
                        data.KiteData.RotX = q;
                        // The same Quaternion local is refilled for RotY and RotZ. Because
                        // Quaternion is a value type, each assignment stores a copy.
                        q.X = reader.ReadSingle();
                        q.Y = reader.ReadSingle();
                        q.Z = reader.ReadSingle();
                        q.W = reader.ReadSingle();
                        data.KiteData.RotY = q;
                        q.X = reader.ReadSingle();
                        q.Y = reader.ReadSingle();
                        q.Z = reader.ReadSingle();
                        q.W = reader.ReadSingle();
                        data.KiteData.RotZ = q;
                        data.KiteData.Mood = reader.ReadInt32();
                        data.KiteData.Anchored = reader.ReadBoolean();
                        data.KiteData.AnchorIndex = reader.ReadInt32();
                        data.KiteData.AnchorDistance = reader.ReadSingle();
                        data.KiteData.Taut = reader.ReadBoolean();
                        // Set records that kite state came from the file; for version 0 files it
                        // is left untouched.
                        data.KiteData.Set = true;
                    }

                    // Same length check as the map arrays: a TriggerDates array of matching length
                    // is overwritten in place.
                    count = reader.ReadInt32();
                    if ((data.MetricData.TriggerDates == null) || (data.MetricData.TriggerDates.Length != count))
                    {
                        data.MetricData.TriggerDates = new long[count];
                    }
                    for (int i = 0; i < count; ++i)
                    {
                        data.MetricData.TriggerDates[i] = reader.ReadInt64();
                    }
                    GameMetricData metricData = data.MetricData;
                    metricData.TimePlayed = reader.ReadSingle();
                    metricData.FlyMeters = reader.ReadSingle();

                    count = reader.ReadInt32();
                    if ((data.GateData.Cleansed == null) || (data.GateData.Cleansed.Length != count))
                    {
                        data.GateData.Cleansed = new bool[count];
                    }
                    for (int i = 0; i < count; ++i)
                    {
                        data.GateData.Cleansed[i] = reader.ReadBoolean();
                    }

                    // A version 1 file leaves BirdData.Position as it was before the load.
                    if (version >= 2)
                    {
                        Vector3 v = new Vector3();
                        v.X = reader.ReadSingle();
                        v.Y = reader.ReadSingle();
                        v.Z = reader.ReadSingle();
                        data.BirdData.Position = v;
                    }

                    // Guard this as the last line so we can be sure we got it all
                    stream.Close();
                    return true;
                }
                catch
                {
                    stream.Close();
                }
            }
            return false;
        }
    }
}
