using System.Text.Json;

namespace Sellerix.ByteParser.DataTypes
{
    /// <summary>
    /// Преобразование значений в байты и обратно
    /// </summary>
    public static class DataTypeExtensions
    {
        #region ========================================   ПРЕОБРАЗОВАНИЕ   ========================================
        /// <summary>
        /// Преобразовать значение в байты
        /// </summary>
        /// <typeparam name="TValue">Тип данных значения</typeparam>
        /// <param name="value">Преобразуемое значение</param>
        /// <returns>Байты значения (JSON в UTF-8)</returns>
        public static byte[] ToBytes<TValue>(this TValue value)
            => JsonSerializer.SerializeToUtf8Bytes(value);

        /// <summary>
        /// Преобразовать байты в значение
        /// </summary>
        /// <typeparam name="TValue">Тип данных значения</typeparam>
        /// <param name="bytes">Байты значения (JSON в UTF-8)</param>
        /// <returns>Значение</returns>
        public static TValue ToDataType<TValue>(this byte[] bytes)
            => JsonSerializer.Deserialize<TValue>(bytes);
        #endregion
    }
}
