/*
 * Tests the save system at the level of SaveFileManager and its locks. A world is written to a
 * slot and read back field by field, and a map is read from a folder under the program's base
 * directory. The tests also check slot status, that a failed write or a locked file reports false,
 * and that a lock pool resets. ReadySaves gives each test a manager whose storage device has been
 * selected, because without a device nothing is saved. Files go under the fixture's DataHome,
 * named savegameN.sav in GameSaves and mapN.map in MapSaves, after the slot.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Xunit;

namespace ProjectB.Tests
{
    [Collection("Game")]
    public class SaveTests
    {
        private readonly GameFixture F;
        public SaveTests(GameFixture fixture) { F = fixture; }

        /// <summary>
        /// Before selection the device is not ready. RequestSelector starts an active selection
        /// that a single Update completes, after which the device is ready and the selector is
        /// inactive.
        /// </summary>
        private SaveFileManager ReadySaves()
        {
            SaveFileManager saves = new SaveFileManager();
            Assert.False(saves.DeviceOK());
            Assert.True(saves.RequestSelector(F.Game, PlayerIndex.One));
            Assert.True(saves.Active());
            saves.Update();
            Assert.True(saves.DeviceOK());
            Assert.False(saves.Active());
            return saves;
        }

        /// <summary>
        /// Builds a world with a value in every saved section, including a negative height, an odd
        /// colour and two props, so a round trip that dropped or reordered any field would fail an
        /// equality check.
        /// </summary>
        private static WorldData SampleWorld()
        {
            WorldData data = new WorldData();
            data.TerrainData.Heights = new[] { 1.5f, -50f, 12f };
            data.TerrainData.Normals = new[] { Vector3.UnitZ, new Vector3(0.6f, 0, 0.8f), Vector3.UnitX };
            data.TerrainData.Colors = new[] { Color.Red, new Color(1, 2, 3, 4), Color.White };
            data.PropWorldData.PropEntities = new[]
            {
                new PropEntityData { PropID = new Handle<Prop>("prp_gate").ID, Position = new Vector3(1, 2, 3), Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 1), Scale = new Vector3(2), Intensity = 0.5f },
                new PropEntityData { PropID = 7, Position = new Vector3(-4, 5, 6), Rotation = Quaternion.Identity, Scale = Vector3.One, Intensity = 1 }
            };
            data.KiteData = new KiteData(new Vector3(10, 20, 30)) { Velocity = new Vector3(1, 2, 3), Anchored = true, AnchorIndex = 2, AnchorDistance = 4.5f, Mood = 3 };
            data.MetricData.TriggerDates = new[] { 100L, 0L };
            data.MetricData.TimePlayed = 12.5f;
            data.MetricData.FlyMeters = 99.25f;
            data.GateData.Cleansed = new[] { true, false, true };
            data.BirdData = new BirdData(new Vector3(7, 8, 9));
            return data;
        }

        [Fact]
        public void AGameSaveAndAMapAreReadBackEqual()
        {
            SaveFileManager saves = ReadySaves();
            WorldData written = SampleWorld();
            // The lock is passed in already held. With the flag set, slot 3 gets a map file as
            // well as a game save, and the map copy below relies on that.
            Assert.True(saves.SaveEvent(new LightSpinLock { Held = true }, 3, true, written));

            WorldData read = new WorldData();
            LightSpinLock loadLock = new LightSpinLock { Held = true };
            // Loading must release the held lock it was given.
            Assert.True(saves.LoadEvent(loadLock, 3, true, read));
            Assert.False(loadLock.Held);

            // Arrays are compared element by element, and the other values with Equals.
            Assert.Equal(written.TerrainData.Heights, read.TerrainData.Heights);
            Assert.Equal(written.TerrainData.Normals, read.TerrainData.Normals);
            Assert.Equal(written.TerrainData.Colors, read.TerrainData.Colors);
            Assert.Equal(written.PropWorldData.PropEntities, read.PropWorldData.PropEntities);
            Assert.Equal(written.KiteData, read.KiteData);
            Assert.Equal(written.MetricData.TriggerDates, read.MetricData.TriggerDates);
            Assert.Equal(written.MetricData.TimePlayed, read.MetricData.TimePlayed);
            Assert.Equal(written.MetricData.FlyMeters, read.MetricData.FlyMeters);
            Assert.Equal(written.GateData.Cleansed, read.GateData.Cleansed);
            Assert.Equal(written.BirdData.Position, read.BirdData.Position);

            // a map shipped with the content is read by ReadMapEvent: the same file, from the game's folder
            string mapFolder = "testmaps-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, mapFolder));
            File.Copy(Path.Combine(F.DataHome, "ProjectB", "MapSaves", "map3.map"), Path.Combine(AppContext.BaseDirectory, mapFolder, "map0.map"));
            WorldData shipped = new WorldData();
            Assert.True(saves.ReadMapEvent(null, 0, mapFolder, shipped));
            // The folder is removed right after reading, before the comparisons.
            Directory.Delete(Path.Combine(AppContext.BaseDirectory, mapFolder), true);
            Assert.Equal(written.TerrainData.Heights, shipped.TerrainData.Heights);
            Assert.Equal(written.PropWorldData.PropEntities, shipped.PropWorldData.PropEntities);
        }

        [Fact]
        public void SlotsWithoutAFileAreFreeAndCannotBeLoaded()
        {
            SaveFileManager saves = ReadySaves();
            // A null lock is accepted. Saving slot 5 marks it used, with a save date within the
            // last few minutes.
            Assert.True(saves.SaveEvent(null, 5, false, SampleWorld()));
            Assert.False(saves.SlotData[5].Free);
            Assert.True(saves.SlotData[5].SaveDate > DateTime.Now.AddMinutes(-5));
            // Slot 6 has no file, so it is free and loading it fails.
            Assert.True(saves.SlotData[6].Free);
            Assert.False(saves.LoadEvent(null, 6, false, new WorldData()));

            // Deleting the file frees the slot again.
            saves.DeleteSaveFile(5);
            Assert.True(saves.SlotData[5].Free);
        }

        [Fact]
        public void AWriteThatFailsIsReportedAndAFileInUseIsNotRead()
        {
            SaveFileManager saves = ReadySaves();
            string games = Path.Combine(F.DataHome, "ProjectB", "GameSaves"), maps = Path.Combine(F.DataHome, "ProjectB", "MapSaves");

            // a folder stands where the file would go, so it cannot be created
            Directory.CreateDirectory(Path.Combine(games, "savegame8.sav"));
            Directory.CreateDirectory(Path.Combine(maps, "map9.map"));
            // The game save of slot 8 and the map of slot 9 both report false instead of throwing.
            Assert.False(saves.SaveEvent(null, 8, false, SampleWorld()));
            Assert.False(saves.SaveEvent(null, 9, true, SampleWorld()));
            // The blocking folders are removed so later tests can use these slots.
            Directory.Delete(Path.Combine(games, "savegame8.sav"));
            Directory.Delete(Path.Combine(maps, "map9.map"));

            // another holds the file: the load fails, and still lets go of its lock
            Assert.True(saves.SaveEvent(null, 10, true, SampleWorld()));
            // Both files of slot 10 are opened in turn, sharing read access only. While either is
            // open the load must fail, and it must still release its lock.
            foreach (string held in new[] { Path.Combine(games, "savegame10.sav"), Path.Combine(maps, "map10.map") })
            {
                using (File.Open(held, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    LightSpinLock loadLock = new LightSpinLock { Held = true };
                    Assert.False(saves.LoadEvent(loadLock, 10, true, new WorldData()));
                    Assert.False(loadLock.Held);
                }
            }
        }

        [Fact]
        public void ResetFreesEveryLockOfThePool()
        {
            // Two acquisitions hand out distinct locks, and Reset must leave none of them held.
            LightSpinLockPool pool = new LightSpinLockPool();
            LightSpinLock first, second;
            pool.AquireLock(out first);
            pool.AquireLock(out second);
            Assert.NotSame(first, second);
            pool.Reset();
            Assert.False(pool.IsHeld());
        }

        [Fact]
        public void WithoutADeviceNothingIsWritten()
        {
            // A fresh manager has no device selected, so the save reports false and, after a
            // refresh, slot 2 is not marked valid.
            SaveFileManager saves = new SaveFileManager();
            Assert.False(saves.SaveEvent(null, 2, true, SampleWorld()));
            saves.UpdateSlotData();
            Assert.False(saves.SlotData[2].Valid);
        }
    }
}
