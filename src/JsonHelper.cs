using LitJson;

namespace LormeLix
{
    /// <summary>
    /// Reads optional values of a received message: a missing key gives the default.
    /// </summary>
    public static class JsonHelper
    {
        public static int GetJsonInt(JsonData json, string key, int defaultValue)
        {
            return json.ContainsKey(key) ? (int)json[key] : defaultValue;
        }

        public static bool GetJsonBool(JsonData json, string key, bool defaultValue)
        {
            return json.ContainsKey(key) ? (bool)json[key] : defaultValue;
        }
    }
}
