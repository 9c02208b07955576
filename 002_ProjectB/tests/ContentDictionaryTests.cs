/*
 * Checks ContentDictionary<string> through Handle keys: lookups with handles built from
 * differently cased names or from another handle's ID, the order of the key list, the count, a
 * null for a missing key, and unloading one entry or all of them. Owner overrides Unload so that
 * it only counts its calls, which lets each test see which entry's manager was unloaded.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Xunit;

namespace ProjectB.Tests
{
    public class ContentDictionaryTests
    {
        private sealed class Owner : ContentManager
        {
            public int Unloads;
            public Owner() : base(new GameServiceContainer()) { }
            public override void Unload() { Unloads++; }
        }

        [Fact]
        public void KeysCompareByIdAndKeepTheirOrder()
        {
            ContentDictionary<string> data = new ContentDictionary<string>();
            data.Add(new Handle<string>("B_Name"), "B_Name", "b", new Owner());
            data.Add(new Handle<string>("a"), "a", "a", new Owner());
            Assert.True(data.Contains(new Handle<string>("b_name")));
            Assert.True(data.Exists(new Handle<string>(new Handle<string>("a").ID)));
            Assert.Equal("b", data.Get(new Handle<string>("B_NAME")));
            // The list keeps Add order, so the "B_Name" key comes before "a" even though "a" would
            // sort first.
            Assert.Equal(new[] { new Handle<string>("b_name").ID, new Handle<string>("a").ID }, data.GetList().ConvertAll(h => h.ID));
            Assert.Equal(2, data.Count);
            Assert.Null(data.Get(new Handle<string>("missing")));
        }

        [Fact]
        public void UnloadingOneEntryUnloadsOnlyItsOwnContentManager()
        {
            ContentDictionary<string> data = new ContentDictionary<string>();
            Owner first = new Owner(), second = new Owner();
            data.Add(new Handle<string>("first"), "first", "1", first);
            data.Add(new Handle<string>("second"), "second", "2", second);

            data.Unload(new Handle<string>("first"));
            Assert.Equal(1, first.Unloads);
            Assert.Equal(0, second.Unloads);
            Assert.False(data.Contains(new Handle<string>("first")));
            Assert.Single(data.GetList());

            // A key that was already unloaded must not reach its manager again, so the count stays
            // at 1.
            data.Unload(new Handle<string>("first"));
            Assert.Equal(1, first.Unloads);

            data.Unload();
            Assert.Equal(1, second.Unloads);
            Assert.Equal(0, data.Count);
        }
    }
}
