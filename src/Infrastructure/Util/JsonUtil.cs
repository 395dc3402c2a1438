/*
 * Checks whether a string parses as JSON with Json.NET; a parse error yields false instead of an
 * exception.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudantService.Infrastructure.Util
{
    public static class JsonUtil
    {
        public static bool IsValidJson(string json)
        {
            try
            {
                JToken.Parse(json);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }
    }
}
