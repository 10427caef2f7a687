// Stand-in for OSGeo.GDAL (the GDAL C# bindings), written for this project: there is no GDAL here,
// so config options are only kept in a dictionary and AllRegister does nothing.
using System.Collections.Concurrent;

namespace OSGeo.GDAL
{
    public static class Gdal
    {
        private static readonly ConcurrentDictionary<string, string> Options = new ConcurrentDictionary<string, string>();

        public static void SetConfigOption(string key, string value)
        {
            if (value == null) Options.TryRemove(key, out _);
            else Options[key] = value;
        }

        public static string GetConfigOption(string key, string defaultValue) =>
            key != null && Options.TryGetValue(key, out string value) ? value : defaultValue;

        public static void AllRegister() { }
    }
}
