/*
 * Runs a Windows full-tunnel connection in two parts: a local proxy core (CoreProcess), and a
 * separate tunnel executable that captures system traffic and forwards it to the core's SOCKS
 * port. FullTunnelProcess checks both binaries' SHA-256, looks for other VPNs, address clashes and
 * administrator rights, and holds a machine-wide mutex. It then starts the core, launches the
 * tunnel, passes it a JSON config built by FullTunnelConfig over a private named pipe, and polls
 * until the tunnel adapter is ready. A health timer and Dispose share one lock and one
 * cancellation token, so any failure or exit tears everything down. RoutingSelection, persisted as
 * JSON, decides whether all traffic or only catalog services' domains go through the proxy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Lansavel {
/// <summary>
/// One instance runs one start attempt: any failure in Start calls Dispose, and a disposed instance
/// cannot be started again.
/// </summary>
public sealed class FullTunnelProcess : IProxyCore, IDisposable {
    /// <summary>
    /// Guards disposed, bridge, singleton and the timer, which Start, Running, the health timer
    /// thread and Dispose all touch.
    /// </summary>
    readonly object lifecycle = new object();
    readonly CoreProcess inner = new CoreProcess();
    readonly RoutingSelection routing;
    /// <summary>
    /// Cancelled by Dispose so that pending awaits in Start stop early.
    /// </summary>
    readonly CancellationTokenSource stopped = new CancellationTokenSource();
    Process bridge;
    ChildJob bridgeJob;
    Mutex singleton;
    Timer healthTimer;
    bool disposed;
    bool starting;
    public const string ExpectedTunnelHash = "7bbef1dea9189ee12799ae834ea4b4658355da25c47a21ad8804904c0ccd9410";
    public FullTunnelProcess() : this(new RoutingSelection()) {}
    /// <summary>
    /// Keeps a copy, so later changes to the caller's selection do not affect a running tunnel.
    /// </summary>
    public FullTunnelProcess(RoutingSelection routing) { this.routing = routing.Copy(); }
    public string InterfaceName { get; private set; }
    public int Port { get { return inner.Port; } }
    public bool Running {
        // True only while both processes are alive; the health timer and the readiness loop both
        // rely on it.
        get { lock (lifecycle) return !disposed && bridge != null && !bridge.HasExited && inner.Running; }
    }
    public static string TunnelExecutable(string xrayExecutable) {
        // Goes up two levels from the core's path, so for C:\App\core\core.exe it gives
        // C:\App\tun\sing-box.exe.
        return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(xrayExecutable))), "tun", "sing-box.exe");
    }
    public static void VerifyInstallation(string xrayExecutable) {
        VerifyHash(xrayExecutable, CoreProcess.ExpectedHash);
        VerifyHash(TunnelExecutable(xrayExecutable), ExpectedTunnelHash);
    }
    /// <summary>
    /// Protection is turned on and inherited rules are dropped, so the only rule is full control
    /// for the current user. The server allows one instance and only writes.
    /// </summary>
    internal static NamedPipeServerStream CreateConfigPipe(out string path) {
        string name = "lansavel-tun-" + Guid.NewGuid().ToString("N");
        path = @"\\.\pipe\" + name;
        PipeSecurity security = new PipeSecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(
            WindowsIdentity.GetCurrent().User,
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        return new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 4096, 4096, security);
    }
    /// <summary>
    /// The child connects to the pipe and reads its config from it, so this code writes no config
    /// file.
    /// </summary>
    internal static async Task SendConfig(NamedPipeServerStream pipe, string config, CancellationToken token) {
        Task connected = pipe.WaitForConnectionAsync();
        // Waits at most 5 s for the tunnel to connect. If the delay finishes first because Dispose
        // cancelled the token, a cancellation is thrown instead of the timeout error.
        Task first = await Task.WhenAny(connected, Task.Delay(5000, token));
        if (first != connected) { token.ThrowIfCancellationRequested(); throw new SafeError("Сетевой компонент не принимает конфигурацию.", "tun_config_timeout"); }
        await connected;
        token.ThrowIfCancellationRequested();
        // UTF-8 is written without a BOM, so the JSON starts at the first byte.
        byte[] data = new UTF8Encoding(false).GetBytes(config);
        using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
            // The write gets its own 5 s limit, linked to the stop token, so a reader that stalls
            // cannot hang Start.
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            await pipe.WriteAsync(data, 0, data.Length, timeout.Token);
        }
    }
    /// <summary>
    /// Matches up adapters by name or description text. A match blocks the start if it has a
    /// gateway or is of type Tunnel; a name containing the two adapter names checked here blocks it
    /// even without either.
    /// </summary>
    public static void CheckOtherTunnels() {
        foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()) {
            if (n.OperationalStatus != OperationalStatus.Up) continue;
            string name = (n.Name + " " + n.Description).ToLowerInvariant();
            bool candidate = name.Contains("wintun") || name.Contains("sing-tun") || name.Contains("wireguard") ||
                name.Contains("tap-windows") || name.Contains("tunnel");
            if (candidate && (n.GetIPProperties().GatewayAddresses.Count > 0 || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel || name.Contains("sing-tun") || name.Contains("wintun")))
                throw new SafeError("Сначала отключите другой VPN или туннель, затем подключите «Нырни».", "tun_other_vpn_active");
        }
    }
    static void VerifyHash(string path, string expected) {
        try {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path)) {
            // Hex of the digest with dashes removed and in lower case, to match the form of the
            // expected constants.
            string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            if (actual != expected) throw new SafeError("Хеш сетевого компонента не совпадает с проверенным выпуском.", "tun_hash_mismatch");
            }
        } catch (IOException) {
            throw new SafeError("Не найден компонент полного туннеля. Распакуйте весь архив приложения.", "tun_component_missing");
        }
    }
    public async Task Start(string executable, Node node) {
        // The check and the flag are set under the lock, so two overlapping Start calls cannot
        // both get past this point.
        lock (lifecycle) { if (disposed) throw new ObjectDisposedException("FullTunnelProcess"); if (starting || bridge != null) throw new SafeError("Полный туннель уже запускается."); starting = true; }
        try {
            VerifyInstallation(executable);
            CheckOtherTunnels();
            bool elevated = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            if (!elevated) throw new SafeError("Для полного туннеля подтвердите запуск от имени администратора.", "tun_elevation_required");
            // Builds a config and discards it, only so that an empty routing selection fails
            // before any process or mutex is created.
            FullTunnelConfig.Create(node, 23456, "Lansavel-000000000000", routing);
            // A Global mutex spans all sessions. If it already existed, this handle is closed and
            // not kept, so Dispose will not release another instance's claim.
            lock (lifecycle) { ThrowIfStopped(); bool created; singleton = new Mutex(false, @"Global\LansavelFullTunnelV1", out created); if (!created) { singleton.Dispose(); singleton = null; throw new SafeError("Другой полный туннель «Нырни» уже запущен.", "tun_already_running"); } }
            NetworkInterface[] existing = NetworkInterface.GetAllNetworkInterfaces();
            IEnumerable<UnicastIPAddressInformation> existingAddresses = existing.SelectMany(n => n.GetIPProperties().UnicastAddresses);
            if (existingAddresses.Any(a => ConflictsWithTunnel(a))) throw new SafeError("Адреса туннеля пересекаются с вашей сетью. Подключение остановлено.", "tun_address_conflict");
            // The core must be running first, because the config needs its Port for the SOCKS
            // outbound.
            await inner.Start(executable, node);
            string pipePath, config;
            // The pipe server exists before the tunnel is launched, so the pipe path given on the
            // command line can already be opened.
            using (NamedPipeServerStream pipe = CreateConfigPipe(out pipePath)) {
            // Creating and recording the process under the lock means Dispose either sees no
            // bridge or one it can kill, never a half-started one.
            lock (lifecycle) {
                ThrowIfStopped();
                // A random 12-hex-digit suffix gives each run its own adapter name, which the
                // readiness loop then looks for.
                InterfaceName = "Lansavel-" + Guid.NewGuid().ToString("N").Substring(0, 12);
                config = FullTunnelConfig.Create(node, inner.Port, InterfaceName, routing);
                string tunnelExecutable = TunnelExecutable(executable);
                bridge = new Process();
                bridge.StartInfo = new ProcessStartInfo(tunnelExecutable,
                    "run -c " + pipePath) {
                    UseShellExecute=false, CreateNoWindow=true,
                    RedirectStandardOutput=true, RedirectStandardError=true,
                    WorkingDirectory=Path.GetDirectoryName(tunnelExecutable)
                };
                bridge.Start(); bridgeJob = new ChildJob(bridge);
                // The output is discarded but still read, so the child cannot block on a full
                // redirected pipe.
                bridge.OutputDataReceived += delegate { };
                bridge.ErrorDataReceived += delegate { };
                bridge.BeginOutputReadLine(); bridge.BeginErrorReadLine();
                // Every 500 ms it checks whether the tunnel or the core has died and, if so, tears
                // down the rest. Dispose runs outside the lock, which Dispose takes itself.
                healthTimer = new Timer(delegate {
                    bool exited;
                    lock (lifecycle) exited = !disposed && bridge != null && (bridge.HasExited || !inner.Running);
                    if (exited) Dispose();
                }, null, 500, 500);
            }
            // Awaited outside the lock, because C# does not allow await inside a lock body.
            await SendConfig(pipe, config, stopped.Token);
            }
            // 150 rounds of at least 100 ms give the adapter roughly 15 s or more to come up.
            const int iterations = 150;
            for (int i = 0; i < iterations; i++) {
                stopped.Token.ThrowIfCancellationRequested();
                if (!Running) throw new SafeError("Не удалось запустить полный туннель.", "tun_start_failed");
                NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.Name == InterfaceName);
                // Ready means our adapter is Up and has been given the tunnel's DNS address, the
                // peer host in the /30. It is then checked for liveness once more after 250 ms.
                if (adapter != null && adapter.OperationalStatus == OperationalStatus.Up &&
                    adapter.GetIPProperties().DnsAddresses.Any(ip => ip.ToString() == "172.31.253.2")) {
                    await Task.Delay(250, stopped.Token);
                    if (Running) return;
                }
                await Task.Delay(100, stopped.Token);
            }
            throw new SafeError("Сетевой интерфейс полного туннеля не готов.", "tun_start_timeout");
        } catch { Dispose(); throw; }
    }
    static bool ConflictsWithTunnel(UnicastIPAddressInformation address) {
        if (address.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || address.IPv4Mask == null) return false;
        byte[] local = address.Address.GetAddressBytes();
        byte[] mask = address.IPv4Mask.GetAddressBytes();
        byte[] tunnel = new byte[] {172,31,253,1};
        for (int i=0;i<4;i++) if ((local[i] & mask[i]) != (tunnel[i] & mask[i])) return false;
        return true;
    }
    void ThrowIfStopped() { if (disposed) throw new ObjectDisposedException("FullTunnelProcess"); }
    /// <summary>
    /// Safe to call more than once and from the timer thread; the disposed flag makes later calls
    /// return at once.
    /// </summary>
    public void Dispose() {
        lock (lifecycle) {
            if (disposed) return;
            disposed = true;
            // Cancels first, so a Start waiting on the pipe or the readiness delays stops before
            // its processes are killed.
            stopped.Cancel();
            if (healthTimer != null) { healthTimer.Dispose(); healthTimer=null; }
            if (bridgeJob != null) { bridgeJob.Dispose(); bridgeJob = null; }
            if (bridge != null) {
                // Waits up to 3 s for the tunnel to exit. An InvalidOperationException, raised
                // when the process state cannot be queried, is ignored so that the rest of the
                // cleanup still runs.
                try { if (!bridge.HasExited) bridge.Kill(); bridge.WaitForExit(3000); }
                catch (InvalidOperationException) {}
                bridge.Dispose(); bridge=null;
            }
            inner.Dispose();
            // The mutex is released last, so another instance cannot claim it while this one's
            // processes are still being torn down.
            if (singleton != null) { singleton.Dispose(); singleton=null; }
        }
    }
    // The strongest concrete evidence available for a fail-closed route: an
    // independent service says this PC is exiting through the selected server.
    public static async Task<string> SystemExitAddress(CancellationToken cancellation) {
        // The services are tried in order, and the first usable answer wins.
        string[] endpoints = { "https://api.ipify.org", "https://checkip.amazonaws.com" };
        foreach (string endpoint in endpoints) {
            cancellation.ThrowIfCancellationRequested();
            try {
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                using (HttpClientHandler handler = new HttpClientHandler()) {
                    // No proxy, redirects or cookies, so the answer reflects the route the system
                    // itself takes.
                    handler.UseProxy = false; handler.AllowAutoRedirect = false; handler.UseCookies = false;
                    using (HttpClient client = new HttpClient(handler)) {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    using (HttpResponseMessage response = await client.GetAsync(endpoint, HttpCompletionOption.ResponseHeadersRead, timeout.Token)) {
                    // A non-200 status or a declared body over 64 bytes moves on to the next
                    // service.
                    if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength > 64) continue;
                    using (Stream stream = await response.Content.ReadAsStreamAsync()) {
                    // Reads at most 65 bytes. Reaching 65 means the body is too long, so it is
                    // rejected even without a Content-Length.
                    byte[] body = new byte[65]; int read, count = 0;
                    while (count < body.Length && (read = await stream.ReadAsync(body, count, body.Length-count, timeout.Token)) > 0) count += read;
                    IPAddress parsed;
                    // Returns the address in its parsed, normalised form.
                    if (count < body.Length && IPAddress.TryParse(Encoding.ASCII.GetString(body, 0, count).Trim(), out parsed)) return parsed.ToString();
                    }}}}
            } catch (OperationCanceledException) { cancellation.ThrowIfCancellationRequested(); // one service timeout is not exit evidence.
            } catch (HttpRequestException) { // or DNS/TLS failure from that service
            } catch (IOException) {}
        }
        // Reached only when every service failed, timed out or gave something that is not an
        // address.
        throw new SafeError("Не удалось подтвердить HTTPS через полный туннель.", "egress_failed");
    }
}
public sealed class RoutingService {
    public RoutingService(string id, string name, params string[] domains) { Id = id; Name = name; Domains = domains; }
    public string Id { get; private set; }
    public string Name { get; private set; }
    // Domain suffixes that go through the proxy when the service is chosen alone.
    public string[] Domains { get; private set; }
}
/// <summary>
/// fbcdn.net appears under two services; FullTunnelConfig removes the duplicate when both are
/// selected.
/// </summary>
public static class RoutingCatalog {
    public static readonly RoutingService[] Services = {
        new RoutingService("youtube", "YouTube", "youtube.com", "youtu.be", "googlevideo.com", "ytimg.com", "ggpht.com", "youtube-nocookie.com"),
        new RoutingService("instagram", "Instagram", "instagram.com", "cdninstagram.com", "fbcdn.net"),
        new RoutingService("facebook", "Facebook", "facebook.com", "fb.com", "facebook.net", "fbcdn.net", "messenger.com"),
        new RoutingService("x", "X", "x.com", "twitter.com", "twimg.com", "t.co"),
        new RoutingService("discord", "Discord", "discord.com", "discord.gg", "discordapp.com", "discordapp.net", "discord.media"),
        new RoutingService("chatgpt", "ChatGPT", "chatgpt.com", "openai.com", "oaistatic.com", "oaiusercontent.com")
    };
}
public sealed class RoutingSelection {
    /// <summary>
    /// The default is whole-internet mode with no single services.
    /// </summary>
    public RoutingSelection() { Full = true; Services = new HashSet<string>(); }
    public bool Full { get; private set; }
    public HashSet<string> Services { get; private set; }
    /// <summary>
    /// False only when full mode is off and no service is chosen; FullTunnelConfig.Create refuses
    /// that state.
    /// </summary>
    public bool HasSelection { get { return Full || Services.Count > 0; } }
    static string FilePath {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lansavel", "routing.json"); }
    }
    // The whole internet and single services exclude each other: turning one on clears the other.
    public void Set(string id, bool on) {
        // Turning full mode off leaves Services as it is, which may leave no selection at all.
        if (id == "full") { Full = on; if (on) Services.Clear(); return; }
        // Unknown ids throw, so Services only ever holds catalog ids.
        if (!RoutingCatalog.Services.Any(s => s.Id == id)) throw new ArgumentException("Unknown routing service: " + id, "id");
        if (on) { Services.Add(id); Full = false; } else Services.Remove(id);
    }
    public RoutingSelection Copy() {
        RoutingSelection copy = new RoutingSelection { Full = Full };
        copy.Services.UnionWith(Services);
        return copy;
    }
    // A missing or unreadable file gives the default, and ids no longer in the catalog are dropped.
    public static RoutingSelection Load() {
        try {
            IDictionary<string, object> saved = (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(FilePath));
            // A missing key or a value of the wrong type throws and falls back to the default
            // below.
            RoutingSelection loaded = new RoutingSelection { Full = (bool)saved["full"] };
            foreach (object id in (System.Collections.IEnumerable)saved["services"])
                if (RoutingCatalog.Services.Any(s => s.Id == (string)id)) loaded.Services.Add((string)id);
            return loaded;
        } catch (Exception) { return new RoutingSelection(); }
    }
    public void Save() {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        // Written as {"full":...,"services":[...]}, the shape that Load reads.
        File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(new { full = Full, services = Services.ToArray() }));
    }
}
public static class FullTunnelConfig {
    /// <summary>
    /// Returns the tunnel's JSON config. socksPort is the core's local port, and interfaceName is
    /// the adapter name that Start waits for.
    /// </summary>
    public static string Create(Node node, int socksPort, string interfaceName, RoutingSelection routing) {
        if (!routing.HasSelection) throw new SafeError("Выберите весь интернет или хотя бы один сервис.", "routing_empty");
        IPAddress hostAddress;
        // The core and its server always go direct, or the tunnel would loop back into itself.
        List<object> rules = new List<object> {
            new { action = "sniff" },
            new { protocol = "dns", action = "hijack-dns" },
            new { process_name = new[] { "xray.exe" }, outbound = "direct" },
            IPAddress.TryParse(node.Host, out hostAddress) ? (object)new { ip_cidr = new[] { node.Host }, outbound = "direct" } : new { domain = new[] { node.Host }, outbound = "direct" }
        };
        // Chosen services' domain suffixes, with duplicates removed; traffic matching them goes to
        // the proxy.
        string[] domains = RoutingCatalog.Services.Where(s => routing.Services.Contains(s.Id)).SelectMany(s => s.Domains).Distinct().ToArray();
        if (domains.Length > 0) rules.Add(new { domain_suffix = domains, outbound = "proxy" });
        // Traffic that matches no rule goes to the proxy in full mode and direct otherwise.
        return new JavaScriptSerializer().Serialize(new {
            log = new { level = "warn" },
            // DNS goes through the proxy in both modes; only the server's own name is resolved
            // locally, so the core can reach it.
            dns = new {
                servers = new object[] {
                    new { type = "tcp", tag = "remote", server = "1.1.1.1", detour = "proxy" },
                    new { type = "local", tag = "local" }
                },
                rules = new[] { new { domain = new[] { node.Host }, server = "local" } },
                final = "remote"
            },
            inbounds = new[] {
                new { type = "tun", tag = "tun-in", interface_name = interfaceName, address = new[] { "172.31.253.1/30" }, auto_route = true, strict_route = true }
            },
            outbounds = new object[] {
                new { type = "socks", tag = "proxy", server = "127.0.0.1", server_port = socksPort, version = "5" },
                new { type = "direct", tag = "direct" }
            },
            route = new { rules = rules, auto_detect_interface = true, final = routing.Full ? "proxy" : "direct" }
        });
    }
}
}
