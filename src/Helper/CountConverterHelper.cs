/*
 * Helpers that compare a bound value with an integer parameter. Enums go through an int cast,
 * while int, long and double are compared numerically.
 */
namespace DalroTia.Resources.Helper
{
    internal class CountConverterHelper
    {
        public static bool EqualConvert(object value, int parameter)
        {
            if (value?.GetType().IsEnum == true)
                return (int)value == parameter;

            // Other types fall back to text comparison: the string "7" equals parameter 7, and
            // null becomes an empty string that never matches.
            return value switch
            {
                int intValue => intValue == parameter,
                long longValue => longValue == parameter,
                double doubleValue => doubleValue == parameter,
                _ => $"{value}".Equals($"{parameter}")
            };
        }

        public static bool GreaterConvert(object value, int parameter)
        {
            if (value?.GetType().IsEnum == true)
                return (int)value > parameter;

            // Unlike equality, non-numeric values such as strings or null always give false.
            return value switch
            {
                int intValue => intValue > parameter,
                long longValue => longValue > parameter,
                double doubleValue => doubleValue > parameter,
                _ => false
            };
        }
    }
}
