using Sellerix.ByteParser.DataTypes;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Sellerix.Redis.Cache
{
    /// <summary>
    /// Базовый класс кэша
    /// </summary>
    /// <typeparam name="T">Тип данных вложенного ключа</typeparam>
    /// <typeparam name="TR">Тип данных значения</typeparam>
    public abstract class BaseCache<T, TR>
        where T : struct
        where TR : class, new()
    {
        #region ===================================   ПОЛЯ / СВОЙСТВА   ====================================
        /// <summary>
        /// Префикс ключа
        /// </summary>
        private static string KeyPrefix => ConfigurationManager.AppSettings["CacheKeyPrefix"];

        /// <summary>
        /// Точка в зависимости
        /// </summary>
        protected abstract byte Key { get; }
        #endregion
        #region ========================================   ВЕРСИЯ   ========================================
        /// <summary>
        /// Получить версию кэша
        /// </summary>
        /// <param name="redisDb">Подключение к Redis</param>
        /// <returns>Версия кэша</returns>
        public int Version(IDatabase redisDb)
        {
            // Keys are built from the CacheKeyPrefix setting and Key. With prefix "app" and Key 5,
            // the version key is "app.v:5", the list key is "app.5:Keys" and the record for inner
            // key 42 is "app.5:42".
            var result = redisDb.StringGet(GetVersionKey());
            // A missing version reads as 0, so IsValidVersion(0, ...) is true before any version
            // has been set.
            if (!result.HasValue)
                return 0;

            return (int)result;
        }

        /// <summary>
        /// Установить новую версию кэша
        /// </summary>
        /// <param name="redisDb">Подключение к Redis</param>
        /// <param name="newVersion">Новая версия кэша</param>
        /// <returns>Статус установки</returns>
        public bool SetVersion(IDatabase redisDb, int newVersion)
            => redisDb.StringSet(GetVersionKey(), newVersion);

        /// <summary>
        /// Проверить актуальность версии кэша
        /// </summary>
        /// <param name="lastVersion">Версия, которую необходимо проверить</param>
        /// <param name="redisDb">Подключение к Redis</param>
        /// <returns>Актуальность</returns>
        public bool IsValidVersion(int lastVersion, IDatabase redisDb)
            => lastVersion == Version(redisDb);
        #endregion
        #region ====================================   ЗНАЧЕНИЕ ПО УМОЛЧАНИЮ   =======================================
        /// <summary>
        /// Получить значение по умолчаниб
        /// </summary>
        /// <returns>Экземпляр с дефолтными значениями</returns>
        protected virtual TR GetDefaultValue()
            => new TR();
        #endregion
        #region =======================================   РАБОТА С ЗАПИСЬЮ   ===========================================
        /// <summary>
        /// Обновить значение в кэше
        /// </summary>
        /// <param name="value">Обновляемое значение</param>
        /// <param name="redisDb">Подключение к Redis</param>
        /// <returns>Статус обновления</returns>
        public virtual bool TryUpdate(T innerKey, TR value, IDatabase redisDb)
            => redisDb.StringSet(GetKey(innerKey), value.ToBytes());

        /// <summary>
        /// Обновить значения в кэше
        /// </summary>
        /// <param name="dictionary">Обновляемый набор значений</param>
        /// <param name="redisDb">Подключение к Redis</param>
        /// <param name="newVersion">Новая версия кэша</param>
        /// <param name="count">Количество обновленных записей</param>
        /// <returns></returns>
        public virtual bool TryUpdate(IDictionary<T, TR> dictionary, IDatabase redisDb, int newVersion, out int count)
        {
            // On an early false return, count holds the number of records written before the
            // failure. Those records stay in the cache.
            count = 0;
            foreach (var pair in dictionary)
            {
                // обновить одну запись и проверить статус
                if (!TryUpdate(pair.Key, pair.Value, redisDb))
                    return false;

                // Counted only after the write has reported success.
                count++;
            }

            // обновить внутренний ключ
            UpdateInnerKeys(dictionary.Keys.ToList(), redisDb);
            // The version is written only after every record and the key list have been written.
            // If any record write fails, the method returns early and the list and version stay
            // unchanged.
            SetVersion(redisDb, newVersion);
            return true;
        }
        #endregion
        #region =======================================   РАБОТА С КЛЮЧАМИ   ==========================================
        /// <summary>
        /// Проверить наличие внутреннего ключа в кэше
        /// </summary>
        /// <param name="innerKey">Проверяемый ключ</param>
        /// <param name="redisDb">Подключение к Redis</param>
        /// <returns>Наличие</returns>
        public bool ContainsKey(T innerKey, IDatabase redisDb)
            => GetInnerKeys(redisDb).Contains(innerKey);

        /// <summary>
        /// Обновить внутренние ключи
        /// </summary>
        /// <param name="keys">Новые ключи</param>
        /// <param name="redisDb">Подключение к Redis</param>
        /// <returns>Статус обновления</returns>
        private bool UpdateInnerKeys(List<T> keys, IDatabase redisDb)
        {
            // A failure while reading or removing the old keys is swallowed, so the new key
            // list is still written.
            try
            {
                //  проверка на удаление значений
                var oldKeys = GetInnerKeys(redisDb);
                if (oldKeys != null)
                {
                    // Inner keys that were listed before but are not in the new set have their
                    // records deleted. Except compares the T values and drops duplicates.
                    var removeKeys = oldKeys.Except(keys);
                    // Remove also writes the key list without them; the StringSet below then
                    // writes the new list.
                    Remove(removeKeys, redisDb);
                }
            }
            catch (Exception)
            {
            }

            //  обновление списка внутренних ключей
            return redisDb.StringSet(GetInnerKey(), keys.ToBytes());
        }

        /// <summary>
        /// Получить внутренние ключи
        /// </summary>
        /// <param name="redisDb">Подключение к Redis</param>
        /// <returns>Внутренние ключи</returns>
        public IEnumerable<T> GetInnerKeys(IDatabase redisDb)
        {
            // A missing list reads as empty, so ContainsKey returns false and Get with no keys
            // returns no values.
            var result = redisDb.StringGet(GetInnerKey());
            return result.HasValue
                ? ((byte[])result).ToDataType<List<T>>()
                : new List<T>();
        }
        #endregion
        #region ==========================================   ПОЛУЧИТЬ   ===========================================
        /// <summary>
        /// Получить значения из кэша
        /// </summary>
        /// <param name="redisDb">Подключение к Redis</param>
        /// <returns>Значения</returns>
        public IEnumerable<TR> Get(IDatabase redisDb)
            => GetInnerKeys(redisDb).Select(innerKey => Get(innerKey, redisDb));

        /// <summary>
        /// Получить значения из кэша с псключениями
        /// </summary>
        /// <param name="excludeInnerKeys">Исключаемые ключи при получении</param>
        /// <param name="redisDb">Подключение к Redis</param>
        public IEnumerable<TR> GetExclude(IEnumerable<T> excludeInnerKeys, IDatabase redisDb)
            => GetInnerKeys(redisDb).Except(excludeInnerKeys).Select(innerKey => Get(innerKey, redisDb));

        /// <summary>
        /// Получить значения из кэша
        /// </summary>
        /// <param name="innerKeys">Вложенные значения ключей</param>
        /// <param name="redisDb">Подключение к Redis</param>
        /// <returns>Значения</returns>
        public IEnumerable<TR> Get(IEnumerable<T> innerKeys, IDatabase redisDb)
            => innerKeys.Select(innerKey => Get(innerKey, redisDb));

        /// <summary>
        /// Получить значение из кэша
        /// </summary>
        /// <param name="innerKey">Значение внутреннего ключа</param>
        /// <param name="redisDb">Подключение к Redis</param>
        /// <returns>Значение</returns>
        public TR Get(T innerKey, IDatabase redisDb)
            => TryGet(innerKey, out TR value, redisDb) ? value : GetDefaultValue();

        /// <summary>
        /// Получить значение из кэша
        /// </summary>
        /// <param name="innerKey">Значение внутреннего ключа</param>
        /// <param name="value">Полученное значение</param>
        /// <param name="redisDb">Подключение к Redis</param>
        /// <returns>Статус получения</returns>
        public bool TryGet(T innerKey, out TR value, IDatabase redisDb)
        {
            // A record whose key is missing is reported as absent even if its inner key is still
            // in the list.
            var result = redisDb.StringGet(GetKey(innerKey));
            if (result.HasValue)
            {
                value = ((byte[])result).ToDataType<TR>();
                return true;
            }

            // The out value is null on a miss. Get replaces it with GetDefaultValue, so callers of
            // Get never see the miss.
            value = null;
            return false;
        }
        #endregion
        #region =============================================   УДАЛИТЬ   =============================================
        /// <summary>
        /// Удалить значения кэша
        /// </summary>
        /// <param name="innerKeys">Вененние ключи</param>
        /// <param name="redisDb">Подключение к Redis</param>
        public void Remove(IEnumerable<T> innerKeys, IDatabase redisDb)
        {
            foreach (T key in innerKeys)
                Remove(key, redisDb, false);

            // The list of inner keys is written once, without the removed keys.
            redisDb.StringSet(GetInnerKey(), GetInnerKeys(redisDb).Except(innerKeys).ToList().ToBytes());
        }

        /// <summary>
        /// Удалить значения кэша
        /// </summary>
        /// <param name="innerKey">Внутренний ключ</param>
        /// <param name="redisDb">Подключение к Redis</param>
        /// <param name="withInnerKey">Обновлть внутренние ключы?</param>
        /// <returns>Статус удаления</returns>
        public bool Remove(T innerKey, IDatabase redisDb, bool withInnerKey = true)
        {
            // The key list is changed only when a record was actually deleted. A missing record
            // returns false and leaves the list as it is.
            if (redisDb.KeyDelete(GetKey(innerKey)))
            {
                // The bulk Remove passes false here and rewrites the list once at the end,
                // instead of rewriting it for every key.
                if (withInnerKey)
                    UpdateInnerKeys(GetInnerKeys(redisDb).Where(x => !x.Equals(innerKey)).ToList(), redisDb);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Очистить все значения кэша на БД
        /// </summary>
        /// <param name="redisDb"></param>
        public bool RemoveKeys(IDatabase redisDb)
            => redisDb.KeyDelete(GetInnerKey());
        #endregion
        #region ===========================================   ВСПОМОГАТЕЛЬНОЕ   =========================================
        /// <summary>
        /// Получить имя ключа
        /// </summary>
        /// <param name="key">Ключ</param>
        /// <returns>Имя ключа</returns>
        private static string GetKey(byte key)
            => string.Format("{0}.{1}", KeyPrefix, key);

        /// <summary>
        /// Получить имя ключа конкретной записи кэша
        /// </summary>
        /// <param name="innerkey">Внутренний ключ записи кэша</param>
        /// <returns>Имя ключа</returns>
        private string GetKey(T innerkey)
            => string.Format("{0}:{1}", GetKey(Key), innerkey);

        /// <summary>
        /// Получить имя ключа версии кэша
        /// </summary>
        /// <returns>Имя ключа версии</returns>
        private string GetVersionKey()
            => string.Format("{0}.v:{1}", KeyPrefix, Key);

        /// <summary>
        /// Получить имя ключа перечня вложенных ключей
        /// </summary>
        /// <returns>Имя ключа</returns>
        private string GetInnerKey()
            => $"{GetKey(Key)}:Keys";
        #endregion
    }
}
