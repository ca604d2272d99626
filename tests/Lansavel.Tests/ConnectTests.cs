/*
 * Tests the connect path beneath the window: ConnectionSession with an injected core factory and
 * exit probe, the config builders for the local SOCKS core and for the tunnel, SocksProbe's reply
 * parsing and handshake, and the checks on installed core binaries. TestCore takes the place of a
 * real process, so session tests need no executable and no network, and the factory lists every
 * core it creates so disposal can be checked afterwards. The single window test only confirms that
 * connecting halts at the component check and that the window becomes usable again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;
using static Lansavel.Tests.Support;

namespace Lansavel.Tests {
    public class ConnectTests {
        /// <summary>
        /// One fixed node shared by every test; its fields are read back out of the generated
        /// configs below.
        /// </summary>
        static readonly Node node = new Node { Name = "n", Host = "nl.example.net", Port = 443, Id = "uuid-1", Key = "public-key", Sni = "www.example.com", ShortId = "6ba8" };

        public ConnectTests() { Reset(); }

        /// <summary>A core that runs until it is disposed, or until a test stops it.</summary>
        sealed class TestCore : IProxyCore {
            /// <summary>
            /// Settable so that a probe delegate can make the core look as if it exited in the
            /// middle of a connect.
            /// </summary>
            public bool Running { get; set; }
            public bool Disposed { get; private set; }
            /// <summary>
            /// A fixed port, so session.Port can be compared with a known value.
            /// </summary>
            public int Port { get { return 4321; } }
            /// <summary>
            /// Completes at once and ignores the executable path, so no file has to exist.
            /// </summary>
            public Task Start(string executable, Node started) { Running = true; return Task.FromResult(0); }
            public void Dispose() { Disposed = true; Running = false; }
        }

        /// <summary>
        /// Builds a one-node feed in which only the expiry varies; ConnectionSession checks that
        /// expiry both before connecting and in StopIfExpired.
        /// </summary>
        static Feed FeedUntil(DateTimeOffset expires) { return new Feed { Expires = expires, Nodes = new List<Node> { node } }; }

        /// <summary>
        /// Parses generated JSON into nested dictionaries and object arrays for dynamic indexing;
        /// small integers come back as int, which is why comparisons with 10808 and 443 succeed.
        /// </summary>
        static dynamic Json(string text) { return new JavaScriptSerializer().DeserializeObject(text); }

        [Fact]
        public void ConnectStopsAtTheComponentCheckAndLeavesTheWindowUsable() {
            OnUiThread(delegate {
                using (var window = Open(new MainWindow())) {
                    AddLink(window, Link("demo"), "Доступ сохранён · ссылка скрыта");
                    Find<System.Windows.Forms.Button>(window, "Подключиться").PerformClick();
                    // Waiting for the message and for Обновить to be enabled together means the
                    // test sees the window after the failed connect has fully returned to idle.
                    Until(window, () => Shows(window, "Не найден компонент полного туннеля. Распакуйте весь архив приложения.") && Find<System.Windows.Forms.Button>(window, "Обновить").Enabled, "the component check");
                    Assert.True(Shows(window, "●  НУЖНО ВНИМАНИЕ"));
                    Assert.True(Shows(window, "Подключиться"));
                    window.Close();
                }
            });
        }

        [Fact]
        public async Task GoodConnectGivesTheExitAndStopsCloseTheCore() {
            var cores = new List<TestCore>();
            // The factory records each core it hands out; the probe returns a fixed address at
            // once.
            var session = new ConnectionSession(() => { var core = new TestCore(); cores.Add(core); return core; }, (port, token) => Task.FromResult("203.0.113.7"));
            var expires = DateTimeOffset.UtcNow.AddHours(1);
            await session.Connect("xray.exe", FeedUntil(expires), node);
            Assert.True(session.Running);
            Assert.Equal(4321, session.Port);
            Assert.Equal("203.0.113.7", session.ExitIp);
            // Stop must dispose the current core and clear ExitIp.
            session.Stop();
            Assert.True(cores[0].Disposed);
            Assert.Null(session.ExitIp);
            // A stopped session no longer reports the expiry of the feed it was connected with.
            Assert.False(session.StopIfExpired(expires));

            // Reconnecting makes the factory create a second core, cores[1].
            await session.Connect("xray.exe", FeedUntil(expires), node);
            // StopIfExpired compares the given time with the feed's expiry: at a minute before
            // expiry it returns false and keeps running, and at the expiry instant it returns
            // true, disposes the core and stops.
            Assert.False(session.StopIfExpired(expires.AddMinutes(-1)));
            Assert.True(session.Running);
            Assert.True(session.StopIfExpired(expires));
            Assert.True(cores[1].Disposed);
            Assert.False(session.Running);
        }

        [Fact]
        public async Task ConnectRefusesAnExpiredFeedAndACoreThatStopsDuringTheProbe() {
            var cores = new List<TestCore>();
            // The probe marks the newest core as stopped before it answers, which makes the core
            // exit while its exit address is being checked.
            var session = new ConnectionSession(() => { var core = new TestCore(); cores.Add(core); return core; }, (port, token) => {
                cores.Last().Running = false;
                return Task.FromResult("203.0.113.7");
            });
            // A feed that expired one second ago fails with access_expired before the factory is
            // called, so no core is ever created.
            var expired = await Assert.ThrowsAsync<SafeError>(() => session.Connect("xray.exe", FeedUntil(DateTimeOffset.UtcNow.AddSeconds(-1)), node));
            Assert.Equal("access_expired", expired.Code);
            Assert.Empty(cores);

            // With a valid feed the core starts, the probe stops it, and Connect must throw
            // core_stopped_during_probe, dispose that one core and leave the session not running.
            var stopped = await Assert.ThrowsAsync<SafeError>(() => session.Connect("xray.exe", FeedUntil(DateTimeOffset.UtcNow.AddHours(1)), node));
            Assert.Equal("core_stopped_during_probe", stopped.Code);
            Assert.True(cores.Single().Disposed);
            Assert.False(session.Running);
        }

        [Fact]
        public void XrayConfigCarriesTheLocalPortAndTheNode() {
            // The inbound must be an unauthenticated SOCKS listener on loopback at the requested
            // port, and the outbound must carry every node field into its vnext user and reality
            // settings.
            var config = Json(XrayConfig.Create(node, 10808));
            var inbound = config["inbounds"][0];
            Assert.Equal("socks", inbound["protocol"]);
            Assert.Equal("127.0.0.1", inbound["listen"]);
            Assert.Equal(10808, inbound["port"]);
            Assert.Equal("noauth", inbound["settings"]["auth"]);
            var outbound = config["outbounds"][0];
            var server = outbound["settings"]["vnext"][0];
            Assert.Equal("vless", outbound["protocol"]);
            Assert.Equal("nl.example.net", server["address"]);
            Assert.Equal(443, server["port"]);
            Assert.Equal("uuid-1", server["users"][0]["id"]);
            Assert.Equal("xtls-rprx-vision", server["users"][0]["flow"]);
            var reality = outbound["streamSettings"]["realitySettings"];
            Assert.Equal("reality", outbound["streamSettings"]["security"]);
            Assert.Equal("www.example.com", reality["serverName"]);
            Assert.Equal("public-key", reality["publicKey"]);
            Assert.Equal("6ba8", reality["shortId"]);
        }

        [Fact]
        public void TunnelConfigFollowsTheRoutingChoice() {
            // With the default selection the tunnel routes everything through the proxy outbound,
            // and that outbound points at the local SOCKS port passed in.
            var full = Json(FullTunnelConfig.Create(node, 10808, "Lansavel-abc", new RoutingSelection()));
            Assert.Equal("tun", full["inbounds"][0]["type"]);
            Assert.Equal("Lansavel-abc", full["inbounds"][0]["interface_name"]);
            Assert.Equal("172.31.253.1/30", full["inbounds"][0]["address"][0]);
            // Outbounds and DNS servers are found by tag rather than by position, so their order
            // in the config does not matter to the test.
            Assert.Equal(10808, ((object[])full["outbounds"]).Cast<dynamic>().Single(o => o["tag"] == "proxy")["server_port"]);
            Assert.Equal("proxy", ((object[])full["dns"]["servers"]).Cast<dynamic>().Single(s => s["tag"] == full["dns"]["final"])["detour"]);
            Assert.Equal("proxy", full["route"]["final"]);

            // Choosing one service switches the final route to direct and adds a domain_suffix
            // rule that sends only that service's domains to the proxy; DNS still resolves through
            // the proxy.
            var chosen = new RoutingSelection();
            chosen.Set("youtube", true);
            var services = Json(FullTunnelConfig.Create(node, 10808, "Lansavel-abc", chosen));
            Assert.Equal("direct", services["route"]["final"]);
            Assert.Equal("proxy", ((object[])services["dns"]["servers"]).Cast<dynamic>().Single(s => s["tag"] == services["dns"]["final"])["detour"]);
            var rule = ((object[])services["route"]["rules"]).Cast<IDictionary<string, object>>().Single(r => r.ContainsKey("domain_suffix"));
            Assert.Equal("proxy", rule["outbound"]);
            Assert.Contains("youtube.com", ((object[])rule["domain_suffix"]).Cast<string>());
            // discord.com being absent shows that services left unselected add no domains.
            Assert.DoesNotContain("discord.com", ((object[])rule["domain_suffix"]).Cast<string>());

            // Switching off the only service leaves neither full nor any service, and Create
            // refuses that with SafeError.
            chosen.Set("youtube", false);
            Assert.Throws<SafeError>(() => FullTunnelConfig.Create(node, 10808, "Lansavel-abc", chosen));
        }

        [Fact]
        public void ProbeAcceptsOnlyA200WithAnAddress() {
            // A 200 with Content-Length yields the address with its trailing newline removed; in
            // the chunked case the address is split into chunks of 6 and 5 bytes, so the parser
            // must join chunk data before reading it.
            Assert.Equal("203.0.113.7", SocksProbe.ParseHttpAddress("HTTP/1.1 200 OK\r\nContent-Length: 12\r\n\r\n203.0.113.7\n"));
            Assert.Equal("2001:db8::1", SocksProbe.ParseHttpAddress("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n6\r\n2001:d\r\n5\r\nb8::1\r\n0\r\n\r\n"));
            // A non-200 status and a 200 whose body is not an address both fail as egress_failed.
            Assert.Equal("egress_failed", Assert.Throws<SafeError>(() => SocksProbe.ParseHttpAddress("HTTP/1.1 403 Forbidden\r\n\r\n203.0.113.7")).Code);
            Assert.Equal("egress_failed", Assert.Throws<SafeError>(() => SocksProbe.ParseHttpAddress("HTTP/1.1 200 OK\r\n\r\n<html>blocked</html>")).Code);
        }

        [Fact]
        public async Task ProbeFailsWhenTheProxyRefusesItsMethod() {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint
            // below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var refusing = Task.Run(delegate {
                // One refusal for each probe host.
                foreach (var host in SocksProbe.Hosts)
                    using (var client = listener.AcceptTcpClient()) {
                        var stream = client.GetStream();
                        // Reads the three-byte SOCKS5 greeting and answers with version 5 and
                        // method 0xFF, the reply meaning that no offered method is acceptable.
                        stream.Read(new byte[3], 0, 3);
                        stream.Write(new byte[] { 5, 0xFF }, 0, 2);
                    }
            });
            try {
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // ExitAddress must try the hosts in turn and report egress_failed once each one is
                // refused; awaiting the refusing task afterwards confirms that a connection
                // arrived for every host.
                var error = await Assert.ThrowsAsync<SafeError>(() => SocksProbe.ExitAddress(port, CancellationToken.None));
                Assert.Equal("egress_failed", error.Code);
                await refusing;
            } finally { listener.Stop(); }
        }

        [Fact]
        public async Task PinsRefuseAnythingButTheVerifiedReleases() {
            // A core path inside this run's config folder: first absent, then present with the
            // wrong content.
            var app = Path.Combine(Config, "Lansavel", "app");
            var xray = Path.Combine(app, "core", "xray.exe");
            // VerifyInstallation tells a missing file (tun_component_missing) apart from one whose
            // hash does not match (tun_hash_mismatch).
            Assert.Equal("tun_component_missing", Assert.Throws<SafeError>(() => FullTunnelProcess.VerifyInstallation(xray)).Code);
            Directory.CreateDirectory(Path.GetDirectoryName(xray));
            File.WriteAllText(xray, "not the release");
            Assert.Equal("tun_hash_mismatch", Assert.Throws<SafeError>(() => FullTunnelProcess.VerifyInstallation(xray)).Code);
            // CoreProcess.Start runs the same hash check and fails with a user-facing message
            // before launching anything, so Running stays false.
            using (var core = new CoreProcess()) {
                var error = await Assert.ThrowsAsync<SafeError>(() => core.Start(xray, node));
                Assert.Equal("Хеш ядра не совпадает с проверенным выпуском.", error.Message);
                Assert.False(core.Running);
            }
        }
    }
}
