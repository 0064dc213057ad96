/*
 * Asks a licence server over HTTP whether a product may run on this machine and returns the answer
 * as a CheckResult. The response body is deserialized straight into CheckResult. Any exception,
 * including timeouts and non-success status codes, leads to the same refusal result.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;

namespace PluginUtils
{
    public class CheckResult
    {
        public bool Ok { get; set; }
        public string FeedBack { get; set; }
        public int LicenseType { get; set; }
    }

    public class Check
    {
        private readonly string product;

        public Check(string product)
        {
            this.product = product;
        }

        // Only the licence server's answer can make Ok true; any failure to get one is a refusal.
        public CheckResult CheckLicense(int timeoutSeconds)
        {
            // The address comes from an environment variable and falls back to a built-in default.
            var endpoint = Environment.GetEnvironmentVariable("LICENSE_ENDPOINT") ?? "https://layout-licenses.example/check";
            try
            {
                // A timeoutSeconds of zero or less makes HttpClient reject the timeout; that
                // exception is caught here and also leads to the refusal.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
                var body = JsonConvert.SerializeObject(new { product, machine = Environment.MachineName });
                // The async calls are blocked on, so the caller's thread waits for the reply.
                using var response = client.PostAsync(endpoint, new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                var result = JsonConvert.DeserializeObject<CheckResult>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                // A body that deserializes to null, such as the text null, falls through to the
                // refusal.
                if (result != null)
                {
                    return result;
                }
            }
            catch (Exception)
            {
            }

            return new CheckResult { Ok = false, FeedBack = "The licence server could not be reached, so the licence could not be checked." };
        }
    }
}
