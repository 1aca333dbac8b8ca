/*
 * Writes an object to a file as JSON and reads a file back into a given type with Newtonsoft.Json,
 * and can turn read failures into a default value.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Quadabex.Library
{
    public static class SerializationHelper
    {
        public static void SerializeToJson(this object obj, string file)
        {
            // WriteAllText creates the file or overwrites it completely.
            File.WriteAllText(file, JsonConvert.SerializeObject(obj));
        }

        /// <summary>
        /// With throwException false a missing or unreadable file gives default(T).
        /// </summary>
        public static T DeSerializeFromJsonFile<T>(this string file, bool throwException = true)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(file));
            }
            catch (Exception)
            {
                // A parse error, including JSON that does not fit T, is also swallowed when
                // throwException is false.
                if (throwException) throw;
                return default;
            }
        }
    }
}
