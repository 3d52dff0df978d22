// Stand-in for Prism.Common's ParametersExtensions (package not served here): typed look-up in a
// list of key/value pairs such as Dictionary<string, object> or navigation/dialog parameters.
using System.Globalization;

namespace Prism.Common
{
    public static class ParametersExtensions
    {
        /// <summary>
        /// Finds <paramref name="key"/> and converts its value to <typeparamref name="T"/>: the value
        /// itself when it already is one, else a conversion of a convertible value (numbers, text,
        /// enum names). False when the key is missing or the value cannot become a T.
        /// </summary>
        public static bool TryGetValue<T>(this IEnumerable<KeyValuePair<string, object>> parameters, string key, out T value)
        {
            foreach (var pair in parameters)
            {
                if (string.Equals(pair.Key, key, StringComparison.Ordinal))
                    return TryConvert(pair.Value, out value);
            }
            value = default!;
            return false;
        }

        private static bool TryConvert<T>(object? raw, out T value)
        {
            value = default!;
            if (raw is T typed)
            {
                value = typed;
                return true;
            }
            if (raw is null)
                return default(T) is null;

            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                object? converted = null;
                if (target.IsEnum)
                    converted = raw is string text ? Enum.Parse(target, text, true) : Enum.ToObject(target, raw);
                else if (raw is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                    converted = Convert.ChangeType(raw, target, CultureInfo.InvariantCulture);

                if (converted is not null)
                {
                    value = (T)converted;
                    return true;
                }
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException)
            {
            }
            return false;
        }
    }
}
