/*
 * Tests BaseCache through ItemCache against a live Redis on localhost. Each test picks its own Key
 * byte, and Fresh first deletes every Redis entry under that byte, so tests don't see each other's
 * data. The asserted names show the layout the cache is expected to use: "test.{Key}:{innerKey}"
 * holds records, "test.{Key}:Keys" holds the key list, and "test.v:{Key}" holds the version.
 * ItemCache can be told to refuse one key, which lets a test make a bulk load fail partway
 * through.
 */
using StackExchange.Redis;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Sellerix.Redis.Cache.Tests
{
    /// <summary>
    /// Запись кэша
    /// </summary>
    public record Item
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>
    /// Кэш записей с заданной точкой в зависимости
    /// </summary>
    public class ItemCache(byte key, int failingKey = -1) : BaseCache<int, Item>
    {
        protected override byte Key => key;

        /// <summary>
        /// A test uses the "default" name to tell Get's fallback for a missing key apart from
        /// TryGet's null.
        /// </summary>
        protected override Item GetDefaultValue()
            => new() { Name = "default" };

        /// <summary>
        /// Запись по ключу failingKey не удаётся
        /// </summary>
        public override bool TryUpdate(int innerKey, Item value, IDatabase redisDb)
            => innerKey != failingKey && base.TryUpdate(innerKey, value, redisDb);
    }

    /// <summary>
    /// Тесты кэша на настоящем Redis (localhost); у каждого теста своя точка Key
    /// </summary>
    public class BaseCacheTests
    {
        /// <summary>
        /// The connection is static, so every test instance shares it, and each instance takes its
        /// own database handle from it.
        /// </summary>
        private static readonly ConnectionMultiplexer Redis = ConnectionMultiplexer.Connect("localhost");
        private readonly IDatabase db = Redis.GetDatabase();

        /// <summary>
        /// Item is a record, so equality compares Name and Price. ItemOf(2) always equals another
        /// ItemOf(2): "item 2" at 3.0.
        /// </summary>
        private static Item ItemOf(int i) => new() { Name = $"item {i}", Price = i * 1.5m };

        private static Dictionary<int, Item> ItemsOf(params int[] keys) => keys.ToDictionary(k => k, ItemOf);

        /// <summary>
        /// Кэш с точкой key, у которой в Redis ещё ничего нет
        /// </summary>
        private ItemCache Fresh(byte key, int failingKey = -1)
        {
            var server = Redis.GetServer(Redis.GetEndPoints()[0]);
            // For key 4 this deletes test.4:Keys, every test.4:{n} record and test.v:4, leaving an
            // empty starting state.
            db.KeyDelete(server.Keys(pattern: $"test.{key}:*").Append($"test.v:{key}").ToArray());
            return new ItemCache(key, failingKey);
        }

        [Fact]
        public void Version_IsZeroUntilSet_ThenValidOnlyForItself()
        {
            var cache = Fresh(1);
            // An unset version reads as 0, and 0 counts as valid.
            Assert.Equal(0, cache.Version(db));
            Assert.True(cache.IsValidVersion(0, db));

            Assert.True(cache.SetVersion(db, 7));
            Assert.Equal(7, cache.Version(db));
            Assert.True(cache.IsValidVersion(7, db));
            Assert.False(cache.IsValidVersion(8, db));
        }

        [Fact]
        public void KeyNames_ComeFromPrefixSettingAndKey()
        {
            var cache = Fresh(2);
            Assert.True(cache.TryUpdate(ItemsOf(42), db, 3, out _));

            // The version is stored as an integer string under test.v:2.
            Assert.Equal(3, (int)db.StringGet("test.v:2"));
            Assert.True(db.KeyExists("test.2:Keys"));
            Assert.True(db.KeyExists("test.2:42"));
        }

        [Fact]
        public void OneRecord_RoundTrips_WithoutTouchingKeyList()
        {
            var cache = Fresh(3);
            Assert.True(cache.TryUpdate(7, ItemOf(7), db));

            Assert.True(cache.TryGet(7, out var value, db));
            Assert.Equal(ItemOf(7), value);
            Assert.Equal(ItemOf(7), cache.Get(7, db));
            // A single-record update writes the record only and never adds it to the key list.
            Assert.Empty(cache.GetInnerKeys(db));
        }

        [Fact]
        public void BulkLoad_ReplacesKeysAndVersion_AndDeletesDroppedRecords()
        {
            var cache = Fresh(4);
            Assert.True(cache.TryUpdate(ItemsOf(1, 2, 3), db, 1, out _));

            // The second load replaces the key list with exactly 2 and 4. Records 1 and 3 are
            // deleted, and record 2 is overwritten with ItemOf(20).
            Assert.True(cache.TryUpdate(new Dictionary<int, Item> { [2] = ItemOf(20), [4] = ItemOf(4) }, db, 2, out var count));
            Assert.Equal(2, count);
            Assert.Equal([2, 4], cache.GetInnerKeys(db));
            Assert.Equal(2, cache.Version(db));
            Assert.False(cache.TryGet(1, out _, db));
            Assert.False(cache.TryGet(3, out _, db));
            Assert.Equal(ItemOf(20), cache.Get(2, db));
        }

        [Fact]
        public void BulkLoad_StopsAtFailedWrite_LeavingKeyListAndVersion()
        {
            // This seeds key list [1] at version 1. The second cache uses the same Key without
            // Fresh, so the seed stays.
            Fresh(5).TryUpdate(ItemsOf(1), db, 1, out _);
            var cache = new ItemCache(5, failingKey: 3);

            // The test expects key 2 to be written (count 1) and key 3 to fail. Key 4 is then
            // never written, while record 2 stays stored.
            Assert.False(cache.TryUpdate(ItemsOf(2, 3, 4), db, 2, out var count));
            Assert.Equal(1, count);
            Assert.Equal([1], cache.GetInnerKeys(db));
            Assert.Equal(1, cache.Version(db));
            Assert.True(cache.TryGet(2, out _, db));
            Assert.False(cache.TryGet(4, out _, db));
        }

        [Fact]
        public void KeyList_IsEmptyWhenNotStored_ElseHoldsLoadedKeys()
        {
            var cache = Fresh(6);
            Assert.Empty(cache.GetInnerKeys(db));
            Assert.False(cache.ContainsKey(1, db));

            cache.TryUpdate(ItemsOf(1, 2), db, 1, out _);
            Assert.Equal([1, 2], cache.GetInnerKeys(db));
            Assert.True(cache.ContainsKey(1, db));
            Assert.False(cache.ContainsKey(3, db));
        }

        [Fact]
        public void Reading_AllChosenOrExcluded_AndMissGivesDefault()
        {
            var cache = Fresh(7);
            cache.TryUpdate(ItemsOf(1, 2, 3), db, 1, out _);

            Assert.Equal([ItemOf(1), ItemOf(2), ItemOf(3)], cache.Get(db));
            // Chosen keys come back in the order they were asked for, not in list order.
            Assert.Equal([ItemOf(3), ItemOf(1)], cache.Get([3, 1], db));
            Assert.Equal([ItemOf(1), ItemOf(3)], cache.GetExclude([2], db));

            Assert.False(cache.TryGet(9, out var missing, db));
            // A miss makes TryGet return false with a null value, while Get returns
            // GetDefaultValue.
            Assert.Null(missing);
            Assert.Equal("default", cache.Get(9, db).Name);
        }

        [Fact]
        public void RemoveOne_DeletesRecordAndDropsItFromList_MissingLeavesList()
        {
            var cache = Fresh(8);
            cache.TryUpdate(ItemsOf(1, 2), db, 1, out _);

            Assert.True(cache.Remove(1, db));
            Assert.False(cache.TryGet(1, out _, db));
            Assert.Equal([2], cache.GetInnerKeys(db));

            // Removing a key that is already gone returns false and leaves the list as it is.
            Assert.False(cache.Remove(1, db));
            Assert.Equal([2], cache.GetInnerKeys(db));
        }

        [Fact]
        public void RemoveMany_DeletesRecordsAndDropsThemFromList_RemoveKeysOnlyTheList()
        {
            var cache = Fresh(9);
            cache.TryUpdate(ItemsOf(1, 2, 3), db, 1, out _);

            cache.Remove([1, 2], db);
            Assert.False(cache.TryGet(1, out _, db));
            Assert.False(cache.TryGet(2, out _, db));
            Assert.Equal([3], cache.GetInnerKeys(db));
            // Get with no keys reads through the key list, so only record 3 comes back.
            Assert.Equal([ItemOf(3)], cache.Get(db));

            cache.TryUpdate(ItemsOf(3), db, 2, out _);
            // RemoveKeys deletes only the key list, so record 3 stays readable. A second call has
            // no list to delete and returns false.
            Assert.True(cache.RemoveKeys(db));
            Assert.Empty(cache.GetInnerKeys(db));
            Assert.True(cache.TryGet(3, out _, db));
            Assert.False(cache.RemoveKeys(db));
        }
    }
}
