/*
 * Turns a postal address into latitude and longitude by sending it to a geocoding web service and
 * reading the first match from the JSON reply. The service URL and key come from DefaultConfig,
 * the request goes through WebClient, and the coordinates are read from
 * results[0].geometry.location.
 */
using SELRIVEX.Communication;
using SELRIVEX.Communication.Web;
using Newtonsoft.Json.Linq;
using System;

namespace SELRIVEX.Utilities
{
    /// <summary>
    /// Geo methods.
    /// </summary>
    public class Geo
    {
        /// <summary>
        /// Get longitude and latitude by address.
        /// </summary>
        /// <param name="address">Address.</param>
        /// <param name="city">City.</param>
        /// <param name="state">State.</param>
        /// <param name="zip">Zip Code.</param>
        /// <returns>Latitude and Longitude.</returns>
        public static Tuple<decimal?, decimal?> GetLatLng(string address, string city, string state, string zip)
        {
            decimal? lat = null;
            decimal? lng = null;

            // Null is returned only when all four parts are blank. Any other input yields a tuple,
            // which holds two nulls when nothing is found.
            if (string.IsNullOrWhiteSpace(address) && string.IsNullOrWhiteSpace(city) && string.IsNullOrWhiteSpace(state) && string.IsNullOrWhiteSpace(zip))
            {
                return null;
            }

            // For example, "1 Main St", "Springfield", "IL", "62701" becomes "1 Main
            // St,Springfield,IL 62701".
            string fullAddress = string.Format("{0},{1},{2} {3}", address, city, state, zip);

            // Escaping keeps commas and spaces from breaking the query string.
            string path = string.Format("/json?address={0}&key={1}", Uri.EscapeDataString(fullAddress), DefaultConfig.GoogleGeoApiKey());

            string rawObj = WebClient.Call(DefaultConfig.GoogleGeoApiUrl(), path, "GET", null);

            // Parse errors are swallowed, so a malformed reply leaves both values null.
            try
            {
                JArray results = JObject.Parse(rawObj)["results"] as JArray;

                if (results != null && results.Count > 0)
                {
                    // Only the first match is used.
                    JObject geometryObject = results[0]["geometry"] as JObject;

                    if (geometryObject != null)
                    {
                        JObject locationObject = geometryObject["location"] as JObject;

                        if (locationObject != null)
                        {
                            lat = Convert.ToDecimal(locationObject.Value<double>("lat"));
                            lng = Convert.ToDecimal(locationObject.Value<double>("lng"));
                        }
                    }
                }
            }
            catch
            {
            }

            return new Tuple<decimal?, decimal?>(lat, lng);
        }
    }
}
