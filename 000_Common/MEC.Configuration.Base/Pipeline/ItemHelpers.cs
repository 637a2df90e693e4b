using System;
using System.Globalization;

namespace MEC
{
    public static class ItemHelpers
    {
        /// <summary>An item property converted to T (numbers of any width, enums by number), or the default when it is missing.</summary>
        public static T GetValue<T>(Item item, string name, T defaultValue)
        {
            var value = item.Properties[name];
            if (value == null)
                return defaultValue;
            if (value is T)
                return (T)value;
            if (typeof(T).IsEnum)
                return (T)Enum.ToObject(typeof(T), Convert.ToInt64(value, CultureInfo.InvariantCulture));
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
