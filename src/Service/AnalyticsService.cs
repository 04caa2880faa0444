/*
 * Posts a small JSON event to the analytics endpoint when an install or uninstall is tracked.
 * TrackInstall and TrackUninstall pass a fixed event name to FireAndForget, which starts SendAsync
 * without awaiting it, so the caller returns at once and never sees the outcome. SendAsync builds
 * the body with BuildJson, which reads the registry machine GUID plus the user and machine names,
 * escapes them and adds a UTC timestamp. Any exception, including a network failure or the
 * client's 8-second timeout, is swallowed.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SeltaFen.Service
{
    /// <summary>
    /// Отправка событий об установке и удалении плагина на сервер аналитики.
    /// </summary>
    public static class AnalyticsService
    {
        /// <summary>
        /// One client is shared by every event so connections are reused, and its 8-second timeout
        /// bounds how long a pending send can linger.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        /// <summary>
        /// Recomputed on every access, so a change to the server environment variable applies to
        /// the next event.
        /// </summary>
        private static string AnalyticsUrl => CompanyParams.ServerBaseUrl + "/api/events";

        public static void TrackInstall()
        {
            FireAndForget("install");
        }

        public static void TrackUninstall()
        {
            FireAndForget("uninstall");
        }

        private static void FireAndForget(string eventType)
        {
            // The returned task is discarded; SendAsync catches everything inside its own try, so
            // no exception reaches the caller or goes unobserved.
            SendAsync(eventType);
        }

        private static async Task SendAsync(string eventType)
        {
            try
            {
                var content = new StringContent(BuildJson(eventType), Encoding.UTF8, "application/json");
                // The response status is not inspected, so only thrown exceptions reach the catch
                // below.
                await _client.PostAsync(AnalyticsUrl, content).ConfigureAwait(false);
            }
            catch
            {
                // Аналитика должна оставаться прозрачной для пользователя.
            }
        }

        private static string BuildJson(string eventType)
        {
            string guid = Escape(GetMachineGuid());
            string user = Escape(Environment.UserName);
            string machine = Escape(Environment.MachineName);
            // Round-trip "o" format gives ISO 8601 text ending in the UTC marker.
            string timestamp = DateTime.UtcNow.ToString("o");

            // The JSON is assembled by hand, so eventType goes in unescaped; the only values
            // passed to it are the literals install and uninstall from the two Track methods.
            return
                $"{{\"device_id\":\"{guid}\"," +
                $"\"user_name\":\"{user}\"," +
                $"\"machine_name\":\"{machine}\"," +
                $"\"event_type\":\"{eventType}\"," +
                $"\"timestamp\":\"{timestamp}\"}}";
        }

        private static string Escape(string s)
        {
            // Backslashes are escaped before quotes so the backslash added for a quote is not
            // doubled again; for example a"b becomes a\"b. Null yields an empty string.
            return s?.Replace("\\", "\\\\").Replace("\"", "\\\"") ?? "";
        }

        private static string GetMachineGuid()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography"))
                {
                    // A missing key or value, or any registry error caught below, gives the
                    // literal unknown, so every device without a readable GUID reports the same
                    // id.
                    return key?.GetValue("MachineGuid")?.ToString() ?? "unknown";
                }
            }
            catch { return "unknown"; }
        }
    }
}
