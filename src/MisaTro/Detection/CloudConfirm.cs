/*
 * Asks a configured web service whether an MD5 is malicious and returns its verdict and family, or
 * null whenever the check is disabled, unreachable or answers badly. The constructor reads an
 * optional JSON config once. Confirm first checks a five-minute in-memory cache under a lock, then
 * makes a blocking GET and caches the parsed answer. Only successfully parsed answers are cached,
 * so failures are retried on the next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace MisaTro.Detection
{
    /// <summary>
    /// Optional online confirmation for MD5 hits. Fail-open (offline).
    /// </summary>
    public sealed class CloudConfirm
    {
        public sealed class Config
        {
            public bool Enabled { get; set; }
            public string BaseUrl { get; set; } = "";
            public string Token { get; set; } = "";
            public string PathTemplate { get; set; } = "/v1/check/hash/{md5}";
        }

        private readonly Config _cfg;
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(4) };
        private readonly Dictionary<string, (bool mal, string fam, DateTime exp)> _cache
            = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new();

        /// <summary>
        /// Off unless the config both enables it and supplies a base URL.
        /// </summary>
        public bool Enabled => _cfg.Enabled && _cfg.BaseUrl.Length > 0;

        public CloudConfirm(string cfgPath)
        {
            // Defaults stay in place when the path is empty, the file is missing, the JSON is bad
            // or it deserializes to null.
            _cfg = new Config();
            try
            {
                if (!string.IsNullOrEmpty(cfgPath) && File.Exists(cfgPath))
                {
                    var json = File.ReadAllText(cfgPath);
                    _cfg = JsonSerializer.Deserialize<Config>(json, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    }) ?? new Config();
                }
            }
            catch { }
        }

        public (bool Malware, string Family)? Confirm(string md5Hex)
        {
            if (!Enabled) return null;
            lock (_lock)
            {
                if (_cache.TryGetValue(md5Hex, out var c) && c.exp > DateTime.UtcNow)
                    return (c.mal, c.fam);
            }
            try
            {
                // A base URL ending in a slash loses it, so the template's leading slash is not
                // doubled.
                var url = _cfg.BaseUrl.TrimEnd('/') + _cfg.PathTemplate.Replace("{md5}", md5Hex);
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                if (_cfg.Token.Length > 0) req.Headers.Add("Authorization", "Bearer " + _cfg.Token);
                using var resp = _http.Send(req);
                if (!resp.IsSuccessStatusCode) return null;
                var text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                // Only "malicious" or "bad", in any case, count as malware; a missing or other
                // verdict yields false but is still cached.
                var verdict = root.TryGetProperty("verdict", out var v) ? (v.GetString() ?? "") : "";
                var mal = verdict.Equals("malicious", StringComparison.OrdinalIgnoreCase)
                       || verdict.Equals("bad", StringComparison.OrdinalIgnoreCase);
                var fam = root.TryGetProperty("family", out var f) ? (f.GetString() ?? "Generic") : "Generic";
                lock (_lock) _cache[md5Hex] = (mal, fam, DateTime.UtcNow.AddMinutes(5));
                return (mal, fam);
            }
            catch { return null; }
        }
    }
}
