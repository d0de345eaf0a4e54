using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace SELRIVEX.Communication
{
    /// <summary>
    /// Settings read from the config.json file in the application's base directory.
    /// </summary>
    public static class DefaultConfig
    {
        /// <summary>
        /// The whole config.json file, or null when the file is not there.
        /// </summary>
        public static JObject Load()
        {
            string file = Path.Combine(AppContext.BaseDirectory, "config.json");
            return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : null;
        }

        /// <summary>
        /// Base URL of the geocoding service, from "google"."geoApiUrl".
        /// </summary>
        public static string GoogleGeoApiUrl()
        {
            return (string)Load()?["google"]?["geoApiUrl"];
        }

        /// <summary>
        /// Key of the geocoding service, from "google"."geoApiKey".
        /// </summary>
        public static string GoogleGeoApiKey()
        {
            return (string)Load()?["google"]?["geoApiKey"];
        }
    }
}
