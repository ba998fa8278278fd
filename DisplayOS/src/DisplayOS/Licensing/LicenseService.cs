/*
 * Manages the application's license against a remote server: activating with a code, renewing the
 * stored signed token, asking per action for short-lived grants, requesting AI explanations and
 * checking for updates. Each token or grant the server sends is checked locally through T032
 * methods against the embedded public key, this machine's id and a time before it is stored or
 * cached. Tokens are persisted through DataStore, while grants live only in an in-memory
 * dictionary. Time comes from TrustedNow, which never goes below the stored last-seen clock that
 * MarkSeen advances, or from ServerNow, shifted by the server's reported time. RenewAsync,
 * AuthorizeAsync and ActivateAsync return null on success and a user-facing message otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;

using OblaLin;
using DisplayOS.Core;

namespace DisplayOS.Licensing;
#nullable disable
internal sealed class LicenseService
{
    /// <summary>
    /// Passed to every T032 verification call in this class, so server tokens and grants are
    /// checked against it.
    /// </summary>
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE1ivnmklYRDRVO/ZXpQuWfwun8D7txmUUaZ00289Xkoukssfe5UNkyTJyttcUIW5vf13n+bMhylTXrMqaMhmguw==";
    /// <summary>Read once: the DISPLAYOS_LICENSE_SERVER environment variable, else the official address.</summary>
    public static readonly string Server =
        Environment.GetEnvironmentVariable("DISPLAYOS_LICENSE_SERVER") is { Length: > 0 } address
            ? address.TrimEnd('/')
            : "https://license-server.example";

    private readonly DataStore _store;
    private readonly AppLog _log;
    private string _build;
    /// <summary>
    /// Grant strings keyed "action|normalizedTarget"; every access locks on the dictionary itself,
    /// and revocation or Deactivate clears it.
    /// </summary>
    private readonly Dictionary<string, string> _grants = new();

    /// <summary>
    /// Offset from local UTC to the server's clock, learned from the "agora" field in
    /// AuthorizeAsync; it stays zero until a reply carries that field.
    /// </summary>
    private TimeSpan _skew = TimeSpan.Zero;

    public string Machine { get; }
    public T030 Current { get; private set; }
    public bool Active => Current != null;
    /// <summary>
    /// True only when the saved token was rejected with reason "vencida"; Current is then null, so
    /// Active is false.
    /// </summary>
    public bool Expired { get; private set; }

    /// <summary>
    /// Takes 60 minus what M0051 gives for the current license at TrustedNow, floors it and clamps
    /// at zero; e.g. 12.7 gives 47.3, floored to 47, and 75 gives -15, clamped to 0.
    /// </summary>
    public int DaysLeft => Current == null ? 0 : (int)Math.Max(0, Math.Floor(60d - T032.M0051(Current, TrustedNow())));

    /// <summary>
    /// Computed on first read and then kept; WarmUpBuild triggers that first read on a worker
    /// thread.
    /// </summary>
    public string Build => _build ??= ComputeBuild();
    private DateTimeOffset ServerNow => DateTimeOffset.UtcNow + _skew;

    public LicenseService(DataStore store, AppLog log)
    {
        _store = store;
        _log = log;
        // The raw id is passed through T032.M0050, and that result is what every request and
        // verification uses.
        Machine = T032.M0050(ReadMachineId());
        // Must run after Machine is set, because the saved token is verified against it.
        LoadSaved();
    }

    /// <summary>
    /// Returns the later of the system clock and the stored last-seen second; e.g. stored 5000 with
    /// the system at 4000 gives 5000, so setting the clock back does not move license time back.
    /// </summary>
    private DateTimeOffset TrustedNow()
    {
        var now = DateTimeOffset.UtcNow;
        var lastSeen = _store.ReadClock();
        if (lastSeen <= now.ToUnixTimeSeconds()) return now;
        return DateTimeOffset.FromUnixTimeSeconds(lastSeen);
    }

    private void LoadSaved()
    {
        // The tuple is (valid, license, reason); only a valid result becomes Current.
        var (ok, license, reason) = T032.M0052(_store.ReadLicense(), PublicKey, Machine, TrustedNow());
        Expired = !ok && reason == "vencida";
        Current = ok ? license : null;
        // A missing license, reason "sem licença", is the normal unlicensed case and is not
        // logged.
        if (!ok && reason != "sem licença")
            _log.Info("Licença salva não vale: " + reason);
    }

    public async Task<string> RenewAsync(bool force = false)
    {
        var token = _store.ReadLicense();
        if (string.IsNullOrEmpty(token)) return "Sem licença para confirmar.";
        // Only the license object is used here; null means the stored token could not be read at
        // all.
        var saved = T032.M0052(token, PublicKey, Machine, default).Item2;
        if (saved == null) return "Comprovante ilegível. Ative de novo.";
        // Returns null without a network call unless forced, expired, or M0051 for the saved
        // license is at least 3; e.g. 2.5 skips, 3.0 renews.
        if (!force && !Expired && T032.M0051(saved, TrustedNow()) < 3d) return null;
        try
        {
            // An HttpClient timeout surfaces as TaskCanceledException and a non-JSON body as
            // JsonException, each mapped to its own message below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var response = await http.PostAsJsonAsync(Server + "/v1/renovar",
                new RenewReq(token, Machine, Application.ProductVersion, Build));
            // The body is read even for error statuses, so a server "msg" is shown instead of the
            // generic status text.
            var result = await response.Content.ReadFromJsonAsync<RenewRes>();
            // Revocation is checked before the status code: the stored token is erased and the
            // service returns to the unlicensed, not-expired state.
            if (result?.Revogada == true)
            {
                _log.Info("Licença revogada pelo servidor: " + result.Msg);
                _store.WriteLicense(null);
                Current = null;
                Expired = false;
                return result.Msg ?? "Esta licença não vale mais neste computador.";
            }
            if (!response.IsSuccessStatusCode || result?.Token == null)
                return result?.Msg ?? $"O servidor respondeu com erro ({(int)response.StatusCode}).";
            // The new token must verify before it replaces the stored one, so a bad reply leaves
            // the old token in place.
            var (ok, license, reason) = T032.M0052(result.Token, PublicKey, Machine, TrustedNow());
            if (!ok) return "O comprovante recebido não confere (" + reason + ").";
            _store.WriteLicense(result.Token);
            Current = license;
            Expired = false;
            MarkSeen();
            _log.Info("Licença confirmada pela internet");
            return null;
        }
        catch (HttpRequestException) { return "Sem internet agora."; }
        catch (TaskCanceledException) { return "O servidor demorou para responder."; }
        catch (JsonException) { return "O servidor está instável agora."; }
    }

    public void MarkSeen()
    {
        // Only ever raises the stored clock; if the system clock is behind the stored value
        // nothing is written, which keeps TrustedNow from going backwards.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (now > _store.ReadClock()) _store.WriteClock(now);
    }

    private static string ComputeBuild()
    {
        try
        {
            // Hashes the running executable; any failure, such as a null process path or an
            // unreadable file, yields "desconhecida" instead of throwing.
            using var file = File.OpenRead(Environment.ProcessPath);
            return Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
        }
        catch { return "desconhecida"; }
    }

    public void WarmUpBuild()
    {
        _ = Task.Run(() => Build);
    }

    public async Task<string> AuthorizeAsync(string action, string target = null)
    {
        // A null target becomes an empty string, so the cache key and the request carry the same
        // form.
        var normalizedTarget = target == null ? "" : T032.M0054(target);
        // A cached grant is reused only if M0053 still accepts it at ServerNow plus 45 seconds.
        if (HasGrant(action, target, TimeSpan.FromSeconds(45))) return null;
        var token = _store.ReadLicense();
        // Without an active license no request is made; the message depends on whether the saved
        // token had expired.
        if (!Active || string.IsNullOrEmpty(token))
            return Expired ? "Confirme a licença pela internet em Configurações."
                           : "Esta função faz parte da licença. Ative em Configurações.";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var r = await http.PostAsJsonAsync(Server + "/v1/autorizar",
                new AuthReq(token, Machine, Application.ProductVersion, Build, action, normalizedTarget));
            var result = await r.Content.ReadFromJsonAsync<AuthRes>();
            if (result?.Revogada == true)
            {
                _log.Info("Licença revogada ao autorizar: " + result.Msg);
                _store.WriteLicense(null);
                Current = null;
                Expired = false;
                // Unlike RenewAsync, revocation here also drops every cached grant.
                lock (_grants) _grants.Clear();
                return result.Msg ?? "Esta licença não vale mais neste computador.";
            }
            if (!r.IsSuccessStatusCode || string.IsNullOrEmpty(result?.Grant))
                return result?.Msg ?? $"O servidor da licença respondeu com erro ({(int)r.StatusCode}).";
            // Skew is set before verification and stays set even if verification then fails; e.g.
            // agora 1000 while local time is 990 gives +10 s.
            if (result.Agora > 0)
                _skew = DateTimeOffset.FromUnixTimeSeconds(result.Agora) - DateTimeOffset.UtcNow;
            // The grant must verify for this exact action and normalized target at server time
            // before it is cached.
            if (!T032.M0053(result.Grant, PublicKey, Machine, action, normalizedTarget, ServerNow))
                return "A autorização recebida não confere. Baixe o DisplayOS de novo no site oficial.";
            lock (_grants) _grants[action + "|" + normalizedTarget] = result.Grant;
            MarkSeen();
            return null;
        }
        catch (HttpRequestException)
        {
            return "Sem internet agora. As funções da licença precisam de internet para confirmar.";
        }
        catch (TaskCanceledException)
        {
            return "O servidor da licença demorou para responder. Tente de novo.";
        }
        catch (JsonException)
        {
            return "O servidor da licença está instável agora. Tente de novo em instantes.";
        }
    }

    /// <summary>Drops the cached grants before the periodic confirmation, so every licensed action asks again.</summary>
    public void InvalidateCacheForConfirmation()
    {
        lock (_grants) _grants.Clear();
    }

    public bool HasGrant(string action, string target = null, TimeSpan? margin = null)
    {
        // Returns false without an active license even if a grant is cached; margin moves the
        // check time forward and is zero when omitted.
        var normalizedTarget = target == null ? "" : T032.M0054(target);
        string grant;
        lock (_grants) _grants.TryGetValue(action + "|" + normalizedTarget, out grant);
        if (grant == null || !Active) return false;
        return T032.M0053(grant, PublicKey, Machine, action, normalizedTarget, ServerNow + (margin ?? TimeSpan.Zero));
    }

    private static string ReadMachineId()
    {
        try
        {
            // The 64-bit registry view is used so a 32-bit process reads the same MachineGuid.
            using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                                                                     Microsoft.Win32.RegistryView.Registry64)
                                                         .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                var guid = key?.GetValue("MachineGuid") as string;
                // Values of 8 characters or fewer are ignored, and any registry error falls
                // through to the fallback below.
                if (guid is { Length: > 8 }) return guid;
            }
        }
        catch { }
        return Environment.MachineName + "|" + Environment.UserName;
    }

    public async Task<(string Answer, string Error, int? Left)> ExplainAsync(string diagnostic)
    {
        var token = _store.ReadLicense();
        // Needs an active license and a stored token; otherwise no request is sent.
        if (!Active || string.IsNullOrEmpty(token))
            return (null, "Ative a licença para usar a explicação por IA.", null);
        try
        {
            // On success the tuple holds Answer and the "restantes" count with Error null; on
            // failure only Error is set.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
            using var response = await http.PostAsJsonAsync(Server + "/v1/explicar",
                new ExplainReq(token, Machine, diagnostic, Build));
            var result = await response.Content.ReadFromJsonAsync<ExplainRes>();
            if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(result?.Texto))
                return (null, result?.Msg ?? $"O servidor respondeu com erro ({(int)response.StatusCode}).", null);
            return (result.Texto, null, result.Restantes);
        }
        catch (TaskCanceledException)
        {
            return (null, "A IA demorou demais para responder. Tente de novo.", null);
        }
        catch (HttpRequestException)
        {
            return (null, "Sem internet agora. O diagnóstico continua funcionando sem a IA.", null);
        }
        catch (JsonException)
        {
            return (null, "O servidor da IA está instável agora. Tente de novo em alguns minutos.", null);
        }
    }

    public async Task<string> ActivateAsync(string code)
    {
        // M0047 returns null for a code it rejects, which is reported before any network call.
        var normalizedCode = T032.M0047(code);
        if (normalizedCode == null)
            return "Esse código não está completo ou tem um erro de digitação. Confira e cole de novo (formato DSOS-XXXX-XXXX-XXXX).";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            using var r = await http.PostAsJsonAsync(Server + "/v1/ativar",
                new Req(normalizedCode, Machine, "displayos", Application.ProductVersion, Build));
            var result = await r.Content.ReadFromJsonAsync<Res>();
            if (!r.IsSuccessStatusCode || result?.Token == null)
                return result?.Msg ?? $"O servidor de ativação respondeu com erro ({(int)r.StatusCode}).";
            // The activation token is checked against this machine before storing; a failed check
            // stores nothing.
            var (ok, license, reason) = T032.M0052(result.Token, PublicKey, Machine, default);
            if (!ok) return "O comprovante recebido não confere (" + reason + "). Fale com o suporte.";
            _store.WriteLicense(result.Token);
            Current = license;
            Expired = false;
            MarkSeen();
            _log.Info("Licença ativada");
            return null;
        }
        catch (HttpRequestException) { return "Sem conexão com a internet. A ativação precisa de internet."; }
        catch (TaskCanceledException) { return "O servidor de ativação demorou para responder. Tente de novo."; }
        catch (Exception x)
        {
            // Any other failure, JsonException included, is logged and its message shown to the
            // user.
            _log.Error("Ativação", x);
            return "Não deu para ativar: " + x.Message;
        }
    }

    /// <summary>
    /// Local only: no server call is made; the token, license state and grants are all cleared.
    /// </summary>
    public void Deactivate()
    {
        _store.WriteLicense(null);
        Current = null;
        Expired = false;
        lock (_grants) _grants.Clear();
    }

    public async Task<UpdateInfo> CheckUpdateAsync(string currentVersion)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // Any failure here, network errors included, is logged by exception type name only and
            // yields null.
            var info = await http.GetFromJsonAsync<VersionRes>(Server + "/v1/versao");
            string latest = info?.Versao;
            Version latestVersion;
            Version installedVersion;
            // Returns null when the server version is missing or either version string fails to
            // parse.
            if ((latest?.Length ?? 0) <= 0
                || !Version.TryParse(latest, out latestVersion)
                || !Version.TryParse(currentVersion, out installedVersion))
                return null;

            // Only absolute https links are kept; any other link leaves Url null while the version
            // info is still returned.
            string url =
                (!Uri.TryCreate(info.Url, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps)
                    ? null
                    : uri.ToString();
            string notes = info.Notas;
            // Empty notes become null and notes longer than 600 characters are cut to the first
            // 600.
            if (notes?.Length is not > 0) notes = null;
            else if (notes.Length > 600) notes = notes[..600];
            // Version compares part by part numerically, so 1.10.0 counts as newer than 1.9.2; the
            // info is returned even when Newer is false.
            return new UpdateInfo(latest, url, notes, latestVersion > installedVersion);
        }
        catch (Exception x)
        {
            _log.Info("Verificar versão: " + x.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Request records are serialized by PostAsJsonAsync, so their lowercase parameter names become
    /// the JSON field names.
    /// </summary>
    private sealed record RenewReq(
        string token,
        string machine,
        string version,
        string build);

    /// <summary>
    /// Missing fields deserialize as null or false, so a reply without "revogada" is not treated as
    /// a revocation.
    /// </summary>
    private sealed class RenewRes
    {
        [JsonPropertyName("token")] public string Token { get; set; }
        [JsonPropertyName("msg")] public string Msg { get; set; }
        [JsonPropertyName("revogada")] public bool Revogada { get; set; }
    }

    private sealed record AuthReq(
        string token,
        string machine,
        string version,
        string build,
        string acao,
        string alvo);

    private sealed class AuthRes
    {
        [JsonPropertyName("grant")] public string Grant { get; set; }
        /// <summary>
        /// Unix seconds of the server clock; 0 when absent, which leaves the skew unchanged.
        /// </summary>
        [JsonPropertyName("agora")] public long Agora { get; set; }
        [JsonPropertyName("msg")] public string Msg { get; set; }
        [JsonPropertyName("revogada")] public bool Revogada { get; set; }
    }

    private sealed record Req(
        string code,
        string machine,
        string app,
        string version,
        string build);

    private sealed record ExplainReq(
        string token,
        string machine,
        string diagnostico,
        string build);

    private sealed class ExplainRes
    {
        [JsonPropertyName("texto")] public string Texto { get; set; }
        [JsonPropertyName("msg")] public string Msg { get; set; }
        [JsonPropertyName("restantes")] public int? Restantes { get; set; }
    }

    private sealed class Res
    {
        [JsonPropertyName("token")] public string Token { get; set; }
        [JsonPropertyName("msg")] public string Msg { get; set; }
    }

    private sealed class VersionRes
    {
        [JsonPropertyName("versao")] public string Versao { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; }
        [JsonPropertyName("notas")] public string Notas { get; set; }
    }

    public sealed record UpdateInfo(
        string Latest,
        string Url,
        string Notes,
        bool Newer);
}
