// Stand-in for the maker's Dornerel.SDK.Utility.BillCenterHelper (no registry serves it): one HTTP request
// to the back office, answered with its XML.
using System;
using System.Linq;
using System.Net.Http;

namespace Dornerel.SDK.Utility
{
    public static class BillCenterHelper
    {
        static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// GET url?system=..&amp;function=..&amp;p=..&amp;p=.. with the parameters in their order.
        /// An unreachable server throws.
        /// </summary>
        public static string GetBillData(string url, string system, string function, string[] parameters)
        {
            string query = $"system={Uri.EscapeDataString(system)}&function={Uri.EscapeDataString(function)}"
                + string.Concat(parameters.Select(p => "&p=" + Uri.EscapeDataString(p ?? "")));
            using (var response = Client.Send(new HttpRequestMessage(HttpMethod.Get, url + "?" + query)))
            {
                response.EnsureSuccessStatusCode();
                using (var reader = new System.IO.StreamReader(response.Content.ReadAsStream()))
                    return reader.ReadToEnd();
            }
        }
    }
}
