/*
 * Connects to Redis at the address given as the first argument, or at localhost, and loads three
 * products into a ProductCache at version 1. It then prints what the cache returns when it reads,
 * checks and excludes keys, and again after it removes a key.
 */
using Sellerix.Redis.Cache;
using StackExchange.Redis;
using System;
using System.Collections.Generic;

namespace Example
{
    /// <summary>
    /// Товар
    /// </summary>
    public class Product
    {
        public string Name { get; set; }
        public decimal Price { get; set; }

        public override string ToString()
            => $"{Name} ({Price})";
    }

    /// <summary>
    /// Кэш товаров
    /// </summary>
    public class ProductCache : BaseCache<int, Product>
    {
        /// <summary>
        /// The byte goes into the cache's Redis key names, as the tests' key names show. Two caches
        /// with the same Key would read and write the same entries.
        /// </summary>
        protected override byte Key => 1;
    }

    public static class Program
    {
        /// <summary>
        /// Загрузить товары в кэш и прочитать их (адрес Redis — первый аргумент, иначе localhost)
        /// </summary>
        public static void Main(string[] args)
        {
            // The using declaration disposes the connection when Main returns.
            using var redis = ConnectionMultiplexer.Connect(args.Length > 0 ? args[0] : "localhost");
            var db = redis.GetDatabase();
            var cache = new ProductCache();

            var products = new Dictionary<int, Product>
            {
                [1] = new() { Name = "Tea", Price = 3.5m },
                [2] = new() { Name = "Coffee", Price = 4.2m },
                [3] = new() { Name = "Milk", Price = 1.1m },
            };
            // The bool result is ignored. Count receives the number of records written, which is 3
            // here when every write succeeds.
            cache.TryUpdate(products, db, 1, out int count);
            Console.WriteLine($"Loaded: {count}");
            // After the load this should print version 1 and true.
            Console.WriteLine($"Version: {cache.Version(db)}, valid 1: {cache.IsValidVersion(1, db)}");
            Console.WriteLine($"Keys: {string.Join(", ", cache.GetInnerKeys(db))}");
            Console.WriteLine($"All: {string.Join(", ", cache.Get(db))}");
            Console.WriteLine($"Product 2: {cache.Get(2, db)}");
            Console.WriteLine($"Contains 3: {cache.ContainsKey(3, db)}, contains 9: {cache.ContainsKey(9, db)}");
            // Excluding key 1 leaves Coffee and Milk.
            Console.WriteLine($"All but 1: {string.Join(", ", cache.GetExclude([1], db))}");
            // Key 2 was loaded, so this prints true, and the next line lists only 1 and 3.
            Console.WriteLine($"Removed 2: {cache.Remove(2, db)}");
            Console.WriteLine($"Keys: {string.Join(", ", cache.GetInnerKeys(db))}");
        }
    }
}
