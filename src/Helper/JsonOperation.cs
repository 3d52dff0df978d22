/*
 * Extension helper that turns JSON text into a typed object and returns default for null text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace DalroTia.Resources.Helper
{
    public static class JsonOperation
    {
        public static T? DeserializeObject<T>(this string value)
        {
            if (value == null)
            {
                return default;
            }

            return JsonConvert.DeserializeObject<T>(value, new JsonSerializerSettings()
            {
                Error = HandleDeserializationError
            });
        }

        /// <summary>
        /// Marking each error as handled makes Newtonsoft skip the failing member and continue, so
        /// callers may get a partly filled object or default.
        /// </summary>
        private static void HandleDeserializationError(object sender, ErrorEventArgs errorArgs)
        {
            errorArgs.ErrorContext.Handled = true;
        }
    }

}
