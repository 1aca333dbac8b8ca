using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Quadabex.Library
{
    public static class ObjectEx
    {
        public static PropertyInfo GetProperty(this object obj, string propertyName) => obj.GetType().GetProperty(propertyName);

        /// <summary>
        /// The property's value as T; as string it is the value's text.
        /// </summary>
        public static T GetPropertyValue<T>(this object obj, string propertyName)
        {
            var value = GetProperty(obj, propertyName).GetValue(obj);
            if (typeof(T) == typeof(string)) return (T)(object)value?.ToString();
            return (T)value;
        }

        /// <summary>
        /// Name to value of every public instance property.
        /// </summary>
        public static Dictionary<string, object> GetPropertyValuesV2(this object obj)
        {
            return obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).ToDictionary(p => p.Name, p => p.GetValue(obj));
        }
    }
}
