/*
 * Converts objects to JSON text and back with default System.Text.Json options.
 */
using System.Text.Json;

namespace UploadService.Business
{
    /// <summary>
    /// JSON 序列化
    /// </summary>
    public static class Serializer
    {
        public static string ToJson(this object value)
        {
            // Serialises by runtime type, so a subclass keeps its own fields; a null value throws
            // at GetType.
            return JsonSerializer.Serialize(value, value.GetType());
        }

        public static T ToObject<T>(this string json)
        {
            return JsonSerializer.Deserialize<T>(json);
        }
    }
}
