/*
 * Runs a local proxy core and checks that traffic leaves through it. ConnectionSession takes a
 * Feed from Subscriptions.Fetch and one of its Nodes, then asks CoreProcess to do four things:
 * check the executable's SHA-256, launch it inside a ChildJob, send it the JSON from XrayConfig
 * over a named pipe only the current user can open, and wait until its loopback SOCKS port accepts
 * connections. SocksProbe then makes a SOCKS5 CONNECT and a TLS 1.2 HTTPS GET through that port to
 * learn the exit IP. The session keeps that IP only if the attempt is still current, the core
 * still runs and the feed has not expired. AccessStore keeps the access link encrypted per Windows
 * user, and SafeError carries the Russian messages meant for display, plus an optional code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Lansavel
{
    /// <summary>
    /// Owns at most one child process and its job object. The lifecycle lock guards process, job
    /// and disposed, and Port is 0 whenever no core has been started.
    /// </summary>
    public sealed class CoreProcess : IProxyCore, IDisposable
    {
        /// <summary>
        /// Start hashes the executable and compares the result with this string by exact match, so
        /// the value must stay lowercase hex with no separators.
        /// </summary>
        public const string ExpectedHash = "15c2d007954ac53ba69b80ec91242786b3c0b71d52649165b4ca1d5cc96ef8f1";

        private readonly object lifecycle = new object();
        private Process process;
        private ChildJob job;
        private bool disposed;

        public int Port { get; private set; }
        /// <summary>
        /// False once StopProcess has cleared the process, and also when the child has exited on
        /// its own.
        /// </summary>
        public bool Running { get { lock (lifecycle) return process != null && !process.HasExited; } }

        public async Task Start(string executable, Node node)
        {
            // A child that has already exited does not block a restart here; the StopProcess call
            // below cleans it up.
            if (Running) throw new SafeError("Локальный прокси уже запущен.");
            lock (lifecycle)
            {
                if (disposed) throw new ObjectDisposedException("CoreProcess");
            }
            StopProcess();
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(executable))
            {
                // BitConverter gives "AB-CD-..." form, so the dashes are removed and the text
                // lowercased to match ExpectedHash.
                var hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                if (hash != ExpectedHash) throw new SafeError("Хеш ядра не совпадает с проверенным выпуском.");
            }
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Binding port 0 lets the OS choose a free loopback port. The listener stops at once
            // so the child can bind that same number, which it reads from its config.
            listener.Start(); Port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            // The "N" format gives 32 hex digits without dashes, so each start gets its own pipe
            // name.
            var pipeName = "lansavel-" + Guid.NewGuid().ToString("N");
            var security = new PipeSecurity();
            // Removing inherited rules leaves only the rule added next, so only the current user's
            // account can open the pipe and read the config.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            // One instance, write-only: the config goes to the child through memory and is never
            // written to disk.
            using (var server = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security))
            try
            {
                // The C# literal "\\\\.\\pipe\\" yields \\.\pipe\, so the core reads JSON config
                // from the pipe created above.
                var info = new ProcessStartInfo(executable, "run -format json -config \\\\.\\pipe\\" + pipeName);
                info.UseShellExecute = false; info.CreateNoWindow = true; info.RedirectStandardOutput = true; info.RedirectStandardError = true;
                info.WorkingDirectory = Path.GetDirectoryName(executable);
                var started = new Process { StartInfo = info };
                // This checks again under the lock because Dispose may have run since the first
                // check. process is assigned before Start so that StopProcess can reach it if
                // Start or ChildJob throws.
                lock (lifecycle)
                {
                    if (disposed)
                    {
                        started.Dispose();
                        throw new ObjectDisposedException("CoreProcess");
                    }
                    process = started;
                    started.Start();
                    job = new ChildJob(started);
                    // Both redirected streams are read asynchronously and the lines thrown away,
                    // so the child does not stall when an output buffer fills.
                    started.OutputDataReceived += delegate { };
                    started.ErrorDataReceived += delegate { };
                    started.BeginOutputReadLine();
                    started.BeginErrorReadLine();
                }
                var connected = server.WaitForConnectionAsync();
                // The child gets 5000 ms to open the pipe. If the delay finishes first, the catch
                // below stops the child. Awaiting connected again lets any fault from the connect
                // surface.
                var finished = await Task.WhenAny(connected, Task.Delay(5000));
                if (finished != connected) throw new SafeError("Ядро не принимает конфигурацию.");
                await connected;
                // UTF8Encoding(false) leaves out the byte-order mark, so the JSON starts with its
                // opening brace.
                var payload = new UTF8Encoding(false).GetBytes(XrayConfig.Create(node, Port));
                using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                    await server.WriteAsync(payload, 0, payload.Length, cancel.Token);
                // Closing the server gives the reader end-of-file. The enclosing using disposes it
                // a second time, which streams allow.
                server.Dispose();
                // Up to 40 tries with 50 ms pauses. The method returns as soon as a TCP connect to
                // the port succeeds, and fails early if the child exits.
                for (int attempt = 0; attempt < 40; attempt++)
                {
                    if (started.HasExited) throw new SafeError("Ядро не запустилось.");
                    using (var client = new TcpClient())
                    {
                        try { await client.ConnectAsync(IPAddress.Loopback, Port); return; }
                        catch (SocketException) { }
                    }
                    await Task.Delay(50);
                }
                throw new SafeError("Локальный прокси не отвечает.");
            }
            catch
            {
                // Any failure, including a timeout or a bad pipe write, kills the child and resets
                // Port before the exception is rethrown.
                StopProcess();
                throw;
            }
        }

        /// <summary>
        /// Setting disposed under the lock means a Start that is already running sees it at its
        /// second check and does not store a new process.
        /// </summary>
        public void Dispose()
        {
            lock (lifecycle)
            {
                disposed = true;
                StopProcess();
            }
        }

        /// <summary>
        /// Closing the job first kills the child, through the kill-on-close limit set in ChildJob.
        /// Kill and a wait of up to 2000 ms follow. InvalidOperationException, which Process throws
        /// when no process was started, is swallowed so cleanup still finishes.
        /// </summary>
        private void StopProcess()
        {
            lock (lifecycle)
            {
                if (job != null) { job.Dispose(); job = null; }
                if (process != null)
                {
                    try { if (!process.HasExited) process.Kill(); process.WaitForExit(2000); }
                    catch (InvalidOperationException) { }
                    process.Dispose(); process = null;
                }
                Port = 0;
            }
        }
    }

    /// <summary>
    /// Confirms that HTTPS works through the local SOCKS port and returns the public IP seen at the
    /// far end.
    /// </summary>
    public static class SocksProbe
    {
        /// <summary>
        /// Tried in order; each is a public service that answers with the caller's IP as plain
        /// text.
        /// </summary>
        public static readonly string[] Hosts = new[]
        {
            "api.ipify.org",
            "checkip.amazonaws.com"
        };

        /// <summary>
        /// Runs the blocking probe on the thread pool. Any failure other than cancellation moves on
        /// to the next host, but if the token has fired the catch turns that failure into
        /// OperationCanceledException. If every host fails, the result is a SafeError with code
        /// egress_failed.
        /// </summary>
        public static Task<string> ExitAddress(int port, CancellationToken cancellation)
        {
            return Task.Run(delegate
            {
                foreach (string host in Hosts)
                {
                    cancellation.ThrowIfCancellationRequested();
                    try { return Probe(port, host, cancellation); }
                    catch (OperationCanceledException) { throw; }
                    catch { cancellation.ThrowIfCancellationRequested(); }
                }
                throw new SafeError("Ядро запущено, но HTTPS через узел не проходит. Попробуйте другой сервер.", "egress_failed");
            }, cancellation);
        }

        /// <summary>
        /// Read may return fewer bytes than asked for, so it loops; 0 means the peer closed before
        /// the full length arrived.
        /// </summary>
        private static byte[] ReadExact(Stream stream, int length)
        {
            byte[] data = new byte[length];
            int offset = 0;
            while (offset < length)
            {
                int count = stream.Read(data, offset, length - offset);
                if (count == 0) throw new IOException("Incomplete proxy response");
                offset += count;
            }
            return data;
        }

        private static string Probe(int port, string host, CancellationToken cancellation)
        {
            // Only ports from 1024 to 65535 are accepted; CoreProcess gets its port from the OS.
            if (port < 1024 || port > 65535) throw new SafeError("Неверный локальный порт.");
            using (var tcp = new TcpClient())
            using (cancellation.Register(delegate { tcp.Close(); }))
            {
                tcp.ReceiveTimeout = 8000;
                tcp.SendTimeout = 8000;
                tcp.Connect(IPAddress.Loopback, port);
                using (NetworkStream stream = tcp.GetStream())
                {
                    stream.ReadTimeout = 8000;
                    stream.WriteTimeout = 8000;
                    // SOCKS5 greeting: version 5, one method, method 0 meaning no authentication.
                    // The reply must be 5 then 0.
                    stream.Write(new byte[] { 5, 1, 0 }, 0, 3);
                    byte[] method = ReadExact(stream, 2);
                    if (method[0] != 5 || method[1] != 0) throw new IOException("Proxy authentication rejected");
                    byte[] hostBytes = Encoding.ASCII.GetBytes(host);
                    // CONNECT request: VER 5, CMD 1, RSV 0 (index 2 is left at its default zero),
                    // ATYP 3 for a domain name, a length byte, the name, then a two-byte port. For
                    // "api.ipify.org" (13 bytes) the request is 4 + 1 + 13 + 2 = 20 bytes.
                    var request = new byte[7 + hostBytes.Length];
                    request[0] = 5; request[1] = 1; request[3] = 3; request[4] = (byte)hostBytes.Length;
                    Buffer.BlockCopy(hostBytes, 0, request, 5, hostBytes.Length);
                    // The port is big-endian: 1 * 256 + 187 = 443.
                    request[request.Length - 2] = 1; request[request.Length - 1] = 187;
                    stream.Write(request, 0, request.Length);
                    byte[] response = ReadExact(stream, 4);
                    if (response[0] != 5 || response[1] != 0 || response[2] != 0) throw new IOException("Proxy connection rejected");
                    // The reply's address type sets how much follows: 1 is 4 bytes of IPv4, 4 is
                    // 16 bytes of IPv6, 3 is a length byte and then a name. The 2 port bytes are
                    // read and thrown away, leaving the stream at the tunnel's first byte.
                    int addressLength = response[3] == 1 ? 4 : response[3] == 4 ? 16 : response[3] == 3 ? ReadExact(stream, 1)[0] : -1;
                    if (addressLength < 0) throw new IOException("Invalid proxy response");
                    ReadExact(stream, addressLength + 2);
                    using (var tls = new SslStream(stream, false))
                    {
                        tls.ReadTimeout = 8000;
                        tls.WriteTimeout = 8000;
                        // No validation callback is given, so the server certificate is checked
                        // against host by the default rules. Only TLS 1.2 is allowed, and
                        // revocation is checked.
                        tls.AuthenticateAsClient(host, null, SslProtocols.Tls12, true);
                        // Connection: close makes the server end the stream after its response,
                        // which lets the read loop below finish.
                        byte[] httpRequest = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: " + host + "\r\nAccept: text/plain\r\nConnection: close\r\nUser-Agent: Lansavel/0.2\r\n\r\n");
                        tls.Write(httpRequest, 0, httpRequest.Length);
                        using (var memory = new MemoryStream())
                        {
                            byte[] buffer = new byte[1024];
                            int count;
                            while ((count = tls.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                // Anything over 8192 bytes in total raises IOException, and
                                // ExitAddress counts that as a failure of this host.
                                if (memory.Length + count > 8192) throw new IOException("Oversized probe response");
                                memory.Write(buffer, 0, count);
                            }
                            return ParseHttpAddress(Encoding.ASCII.GetString(memory.ToArray()));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needs a 200 status line for HTTP/1.1 or 1.0 and a blank line between headers and body.
        /// The body, decoded if chunked, must trim to a valid IP. The return value is IPAddress's
        /// own text form.
        /// </summary>
        internal static string ParseHttpAddress(string response)
        {
            int separator = response.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (separator < 0 || (!response.StartsWith("HTTP/1.1 200 ") && !response.StartsWith("HTTP/1.0 200 ")))
                throw new SafeError("HTTPS-проверка не завершена.", "egress_failed");
            string headers = response.Substring(0, separator);
            string body = response.Substring(separator + 4);
            // A case-insensitive substring search over all header text.
            if (headers.IndexOf("Transfer-Encoding: chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var decoded = new StringBuilder();
                int position = 0;
                while (true)
                {
                    int lineEnd = body.IndexOf("\r\n", position, StringComparison.Ordinal);
                    int length;
                    // Each chunk starts with a hex size line. A size over 128, or text that is not
                    // plain hex (a chunk extension, for example), is rejected. For "b\r\nhello
                    // world\r\n0\r\n\r\n", b gives 11, "hello world" is appended, and the 0 chunk
                    // ends the loop; trailers are ignored.
                    if (lineEnd < 0 || !int.TryParse(body.Substring(position, lineEnd - position), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out length) || length < 0 || length > 128)
                        throw new SafeError("Неверный ответ HTTPS-проверки.");
                    position = lineEnd + 2;
                    if (length == 0) break;
                    // The chunk's data must fit in the body and be followed by CRLF.
                    if (position + length + 2 > body.Length || body.Substring(position + length, 2) != "\r\n")
                        throw new SafeError("Неполный ответ HTTPS-проверки.");
                    decoded.Append(body.Substring(position, length));
                    position += length + 2;
                }
                body = decoded.ToString();
            }
            IPAddress ip;
            if (!IPAddress.TryParse(body.Trim(), out ip))
                throw new SafeError("Не удалось подтвердить внешний IP.", "egress_failed");
            return ip.ToString();
        }
    }

    /// <summary>
    /// Holds at most one current Attempt together with the Feed it was started for. stateLock
    /// guards both, and a replaced attempt is cancelled and disposed.
    /// </summary>
    public sealed class ConnectionSession : IDisposable
    {
        private readonly object stateLock = new object();
        private readonly Func<IProxyCore> factory;
        /// <summary>
        /// Both delegates can be supplied; the public constructor uses CoreProcess and
        /// SocksProbe.ExitAddress.
        /// </summary>
        private readonly Func<int, CancellationToken, Task<string>> probe;
        private Attempt current;
        private Feed feed;
        private bool disposed;

        public ConnectionSession() : this(() => new CoreProcess(), SocksProbe.ExitAddress) { }

        internal ConnectionSession(Func<IProxyCore> factory, Func<int, CancellationToken, Task<string>> probe)
        {
            this.factory = factory;
            this.probe = probe;
        }

        public Feed Feed { get { lock (stateLock) return feed; } }
        /// <summary>
        /// Stays null until a probe finishes and Connect accepts its result.
        /// </summary>
        public string ExitIp { get { lock (stateLock) return current == null ? null : current.ExitIp; } }
        public int Port { get { lock (stateLock) return current == null ? 0 : current.Core.Port; } }
        public bool Running { get { lock (stateLock) return current != null && current.Core.Running; } }

        public bool Expired(DateTimeOffset now)
        {
            // False when no feed is held.
            lock (stateLock) return feed != null && feed.Expires <= now;
        }

        /// <summary>
        /// Stop runs while stateLock is held. Monitor locks are re-entrant, so Stop's own lock
        /// succeeds, and the attempt's core is disposed under the lock here.
        /// </summary>
        public bool StopIfExpired(DateTimeOffset now)
        {
            lock (stateLock)
            {
                if (feed == null || feed.Expires > now) return false;
                Stop();
                return true;
            }
        }

        /// <summary>
        /// The token is cancelled first so that an in-flight probe stops. ObjectDisposedException
        /// appears when Connect's finally has already disposed the source, as after any finished
        /// Connect. Disposing the core stops the child.
        /// </summary>
        private static void CloseAttempt(Attempt attempt)
        {
            if (attempt == null) return;
            try { attempt.Cancel.Cancel(); }
            catch (ObjectDisposedException) { }
            attempt.Core.Dispose();
        }

        /// <summary>
        /// Starts Xray and verifies egress through its private SOCKS listener.
        /// </summary>
        public async Task Connect(string executable, Feed loaded, Node node)
        {
            Attempt attempt;
            Attempt previous;
            // The new attempt becomes current before the old one is closed. A slower, older
            // Connect then fails the ReferenceEquals check and ends as cancelled instead of
            // overwriting this one.
            lock (stateLock)
            {
                if (disposed) throw new ObjectDisposedException("ConnectionSession");
                if (loaded == null || loaded.Expires <= DateTimeOffset.UtcNow)
                    throw new SafeError("Срок подписки истёк.", "access_expired");
                // The 45-second source is passed to the probe and checked between steps;
                // Core.Start does not receive it.
                attempt = new Attempt { Core = factory(), Cancel = new CancellationTokenSource(TimeSpan.FromSeconds(45)) };
                previous = current;
                current = attempt;
                feed = loaded;
            }
            CloseAttempt(previous);
            try
            {
                attempt.Cancel.Token.ThrowIfCancellationRequested();
                await attempt.Core.Start(executable, node);
                attempt.Cancel.Token.ThrowIfCancellationRequested();
                string ip = await probe(attempt.Core.Port, attempt.Cancel.Token);
                attempt.Cancel.Token.ThrowIfCancellationRequested();
                lock (stateLock)
                {
                    // current is still this attempt here, and since Stop clears current and feed
                    // together, feed is not null at the expiry check below.
                    if (!ReferenceEquals(current, attempt)) throw new OperationCanceledException();
                    if (!attempt.Core.Running) throw new SafeError("Сетевой процесс завершился во время проверки. Подключение остановлено.", "core_stopped_during_probe");
                    if (feed.Expires <= DateTimeOffset.UtcNow) throw new SafeError("Срок подписки истёк.", "access_expired");
                    attempt.ExitIp = ip;
                }
            }
            catch
            {
                // current is cleared only if it is still this attempt, so a newer attempt stays in
                // place; the failed core is still disposed.
                lock (stateLock) if (ReferenceEquals(current, attempt)) current = null;
                CloseAttempt(attempt);
                throw;
            }
            finally { attempt.Cancel.Dispose(); }
        }

        /// <summary>
        /// Replaces the feed, and with it the expiry, while leaving the running attempt alone.
        /// </summary>
        public void UpdateExpiry(Feed loaded)
        {
            lock (stateLock) feed = loaded;
        }

        public void Stop()
        {
            Attempt attempt;
            // The attempt is detached under the lock and closed outside it, unless the caller
            // already holds the lock.
            lock (stateLock) { attempt = current; current = null; feed = null; }
            CloseAttempt(attempt);
        }

        public void Dispose()
        {
            lock (stateLock)
            {
                // After this, Connect throws ObjectDisposedException.
                disposed = true;
                Stop();
                feed = null;
            }
        }

        /// <summary>
        /// A single start of a core. ExitIp is set only after every check in Connect has passed.
        /// </summary>
        private sealed class Attempt
        {
            public IProxyCore Core;
            public CancellationTokenSource Cancel;
            public string ExitIp;
        }
    }

    /// <summary>
    /// Server entry filled by Subscriptions.Fetch; XrayConfig copies its fields into the outbound
    /// settings.
    /// </summary>
    public sealed class Node
    {
        public string Name { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Id { get; set; }
        public string Key { get; set; }
        public string Sni { get; set; }
        public string ShortId { get; set; }

        /// <summary>
        /// Name is the text used wherever a Node is converted to a string.
        /// </summary>
        public override string ToString() { return Name; }
    }

    public sealed class Feed
    {
        public DateTimeOffset Expires { get; set; }
        public List<Node> Nodes { get; set; }
    }

    /// <summary>
    /// Message is text for the user. Code is null unless the two-argument constructor is used; the
    /// codes here are egress_failed, access_expired and core_stopped_during_probe.
    /// </summary>
    public sealed class SafeError : Exception
    {
        public SafeError(string message) : base(message) { }
        public SafeError(string message, string code) : base(message) { Code = code; }

        public string Code { get; private set; }
    }

    public static class Subscriptions
    {
        /// <summary>
        /// Accepts only absolute https links and fetches them with a 20-second timeout. Network
        /// errors, timeouts and bad JSON each become their own SafeError.
        /// </summary>
        public static async Task<Feed> Fetch(string link)
        {
            if (string.IsNullOrWhiteSpace(link)) throw new SafeError("Вставьте ссылку доступа из личного кабинета.");
            Uri uri;
            if (!Uri.TryCreate(link, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
                throw new SafeError("Ссылка доступа должна начинаться с https://. Скопируйте её из личного кабинета.");
            string body;
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                using (var response = await client.GetAsync(uri))
                {
                    // This SafeError is neither of the two caught types, so it passes through the
                    // catches below unchanged.
                    if (!response.IsSuccessStatusCode) throw new SafeError("Сервер не выдал подписку по этой ссылке. Проверьте её в личном кабинете.");
                    body = await response.Content.ReadAsStringAsync();
                }
            }
            catch (HttpRequestException) { throw new SafeError("Не удалось связаться с сервером подписки. Проверьте интернет."); }
            catch (OperationCanceledException) { throw new SafeError("Сервер подписки не ответил вовремя. Попробуйте ещё раз."); }
            Feed feed;
            try
            {
                // JavaScriptSerializer yields Dictionary<string, object> for objects and object[]
                // for arrays. A missing key or wrong type throws KeyNotFoundException or
                // InvalidCastException, and the catch below turns either into one SafeError.
                var root = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(body);
                // The text is parsed with the invariant culture; a value without an offset takes
                // the local offset.
                feed = new Feed { Expires = DateTimeOffset.Parse((string)root["expires"], CultureInfo.InvariantCulture), Nodes = new List<Node>() };
                foreach (Dictionary<string, object> item in (object[])root["nodes"])
                {
                    var node = new Node
                    {
                        Name = (string)item["name"], Host = (string)item["host"], Port = (int)item["port"], Id = (string)item["id"],
                        Key = (string)item["key"], Sni = (string)item["sni"], ShortId = (string)item["shortId"]
                    };
                    // A port outside 1 to 65535 marks the whole subscription as damaged.
                    if (node.Port < 1 || node.Port > 65535) throw new FormatException("port");
                    feed.Nodes.Add(node);
                }
            }
            catch (Exception) { throw new SafeError("Подписка повреждена. Обновите ссылку в личном кабинете."); }
            // The window shows and connects Nodes[0] by default, so an empty list is refused here.
            if (feed.Nodes.Count == 0) throw new SafeError("В подписке нет доступных серверов.");
            return feed;
        }
    }

    /// <summary>
    /// Keeps the access link encrypted for the current Windows user. A ticket taken before an
    /// operation can only write while no CancelPending has happened since.
    /// </summary>
    public sealed class AccessStore
    {
        private readonly object gate = new object();
        /// <summary>
        /// Only ever grows. Save compares the caller's ticket against it.
        /// </summary>
        private long ticket;

        private static string FilePath
        {
            // Resolves to LocalApplicationData\Lansavel\access.bin for the current user.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lansavel", "access.bin"); }
        }

        public long Ticket() { lock (gate) return ticket; }

        public void CancelPending() { lock (gate) ticket++; }

        public string Read()
        {
            try
            {
                // No file means no link was saved, and null is returned. DPAPI with CurrentUser
                // scope lets only the same Windows user decrypt it.
                if (!File.Exists(FilePath)) return null;
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is CryptographicException)
            {
                throw new SafeError("Не удалось открыть сохранённый доступ. Добавьте ссылку заново.");
            }
        }

        /// <summary>
        /// The check and the write both happen under gate, so a CancelPending cannot slip in
        /// between. For example: a caller takes Ticket() = 3, CancelPending raises it to 4, and
        /// Save(link, 3) returns false with nothing written, while Save(link, 4) writes.
        /// </summary>
        public bool Save(string link, long ticket)
        {
            lock (gate)
            {
                if (ticket < this.ticket) return false;
                try
                {
                    // Does nothing if the folder already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(link), null, DataProtectionScope.CurrentUser));
                    return true;
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is CryptographicException)
                {
                    throw new SafeError("Не удалось сохранить доступ на этом компьютере.");
                }
            }
        }

        /// <summary>
        /// Nothing happens if the file is missing. Other IO errors are not wrapped in SafeError,
        /// and the ticket is left unchanged.
        /// </summary>
        public void Clear() { File.Delete(FilePath); }
    }

    public static class XrayConfig
    {
        public static string Create(Node node, int port)
        {
            return new JavaScriptSerializer().Serialize(new
            {
                log = new { loglevel = "warning" },
                inbounds = new[] { new { listen = "127.0.0.1", port = port, protocol = "socks", settings = new { auth = "noauth", udp = true } } },
                outbounds = new[]
                {
                    new
                    {
                        protocol = "vless",
                        settings = new { vnext = new[] { new { address = node.Host, port = node.Port, users = new[] { new { id = node.Id, encryption = "none", flow = "xtls-rprx-vision" } } } } },
                        streamSettings = new
                        {
                            network = "tcp", security = "reality",
                            realitySettings = new { serverName = node.Sni, publicKey = node.Key, shortId = node.ShortId, fingerprint = "chrome" }
                        }
                    }
                }
            });
        }
    }

    /// <summary>
    /// A Windows job object that kills its child when the job handle closes, so the child never
    /// outlives the app.
    /// </summary>
    public sealed class ChildJob : IDisposable
    {
        /// <summary>
        /// Windows values: 9 selects extended limit information, and 0x2000 is the
        /// kill-on-job-close limit flag.
        /// </summary>
        private const int ExtendedLimitInformation = 9;
        private const uint KillOnJobClose = 0x2000;
        private IntPtr handle;

        public ChildJob(Process process)
        {
            handle = CreateJobObject(IntPtr.Zero, null);
            if (handle == IntPtr.Zero) throw new Win32Exception();
            var limits = new ExtendedLimits();
            limits.Basic.LimitFlags = KillOnJobClose;
            if (!SetInformationJobObject(handle, ExtendedLimitInformation, ref limits, Marshal.SizeOf(typeof(ExtendedLimits))) || !AssignProcessToJobObject(handle, process.Handle))
            {
                // The Win32Exception is built before Dispose so that CloseHandle cannot overwrite
                // the last error code it reads.
                var error = new Win32Exception();
                Dispose();
                throw error;
            }
        }

        public void Dispose()
        {
            // Interlocked.Exchange means only the first call closes the handle, so Dispose can run
            // twice. Closing the job's last handle kills the processes in the job.
            IntPtr closing = Interlocked.Exchange(ref handle, IntPtr.Zero);
            if (closing != IntPtr.Zero) CloseHandle(closing);
        }

        /// <summary>
        /// Mirrors the Windows basic limit structure field by field. Order and sizes must match,
        /// because Marshal.SizeOf of the outer struct is passed as the length; UIntPtr stands for
        /// pointer-sized fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BasicLimits
        {
            public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass, SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ExtendedLimits
        {
            public BasicLimits Basic;
            /// <summary>
            /// The six ulongs fill the IO counters block that sits between the basic limits and the
            /// memory fields.
            /// </summary>
            public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
            public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
        }

        /// <summary>
        /// Returns IntPtr.Zero on failure; SetLastError lets Win32Exception read the reason.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr attributes, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimits info, int length);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
