using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace StopList
{
    /// <summary>
    /// Result of asking the licence server. IsValid holds only for a Valid outcome.
    /// </summary>
    public class LicenseCheckResult
    {
        public LicenseCheckOutcome Outcome { get; set; }
        public bool IsValid => Outcome == LicenseCheckOutcome.Valid;
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Клиент сервера лицензий: GET {BackendUrl}/plugin/license по UID организации (IikoUid) и адресу
    /// сервера, с тем же X-Api-Key, что и ретранслятор.
    /// </summary>
    public class LicenseApiClient
    {
        private static readonly HttpClient httpClient = new HttpClient(new HttpClientHandler { UseProxy = false });

        /// <summary>
        /// A network error, a timeout, a 5xx, an unreadable answer or an unknown UID give Unavailable,
        /// so the caller can fall back to the local licence; the server's own answer gives Valid or
        /// Invalid with its message.
        /// </summary>
        public async Task<LicenseCheckResult> CheckLicenseDetailedAsync()
        {
            var iikoUid = TelegramRelayRouting.ResolveIikoUid();
            if (string.IsNullOrWhiteSpace(iikoUid))
            {
                return Unavailable("Не удалось определить UID организации для проверки лицензии.");
            }

            TelegramRelayConfigManager.Reload();
            var config = TelegramRelayConfigManager.GetConfig();
            var requestUrl = config.BackendUrl.TrimEnd('/') + "/plugin/license?iikoUid=" + Uri.EscapeDataString(iikoUid)
                + "&serverAddress=" + Uri.EscapeDataString(config.ServerAddress ?? "");

            try
            {
                using (var timeout = new CancellationTokenSource(config.TimeoutMs))
                using (var request = new HttpRequestMessage(HttpMethod.Get, requestUrl))
                {
                    request.Headers.Add("X-Api-Key", TelegramRelayConfigManager.GetEffectiveApiKey(config));
                    using (var response = await httpClient.SendAsync(request, timeout.Token).ConfigureAwait(false))
                    {
                        if ((int)response.StatusCode >= 500)
                        {
                            return Unavailable($"Сервер лицензий недоступен (HTTP {(int)response.StatusCode}).");
                        }

                        var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var answer = JsonConvert.DeserializeObject<LicenseServerAnswer>(content);
                        if (answer == null)
                        {
                            return Unavailable("Сервер лицензий вернул пустой ответ.");
                        }

                        return new LicenseCheckResult
                        {
                            Outcome = answer.valid ? LicenseCheckOutcome.Valid : LicenseCheckOutcome.Invalid,
                            Message = answer.message ?? ""
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                return Unavailable("Сервер лицензий недоступен: " + ex.Message);
            }
        }

        private static LicenseCheckResult Unavailable(string message)
        {
            return new LicenseCheckResult { Outcome = LicenseCheckOutcome.Unavailable, Message = message };
        }

        private sealed class LicenseServerAnswer
        {
            public bool valid { get; set; }
            public string message { get; set; }
        }
    }
}
