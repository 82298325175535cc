using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CALDAFEN.DNS.Resolve.Monitor.Tests
{
	// Every test binds UDP 127.0.0.1:53, so they all stay in this one class and run one at a time.
	public sealed class DnsProxyTests : IDisposable
	{
		/// <summary>
		/// Documentation-range addresses that tell the UDP route and the DoH route apart in
		/// replies.
		/// </summary>
		private static readonly byte[] UpstreamAddress = { 192, 0, 2, 1 };
		private static readonly byte[] DohAddress = { 192, 0, 2, 2 };
		private readonly List<string> _log = new();
		private readonly UdpClient _upstream = new(new IPEndPoint(IPAddress.Loopback, 0));
		private readonly DnsProxy _proxy;
		private int _upstreamQueries;

		public DnsProxyTests()
		{
			this._proxy = new DnsProxy(message => { lock (this._log) { this._log.Add(message); } });
			this._proxy.SetUpstream(IPAddress.Loopback, ((IPEndPoint)this._upstream.Client.LocalEndPoint!).Port);
			// Started before the proxy so the upstream is already receiving; the loop ends with an
			// exception once Dispose closes its socket.
			_ = this.ServeUpstreamAsync();
			this._proxy.Start();
		}

		public void Dispose()
		{
			this._proxy.Dispose();
			this._upstream.Dispose();
		}

		[Fact]
		public async Task ForwardsQueryToUpstreamAndReturnsItsAnswer()
		{
			var reply = await AskAsync("www.example.test", 1, 0x4242);

			Assert.Equal(new byte[] { 0x42, 0x42 }, reply[..2]);
			// The low nibble of byte 3 is RCODE, and 0 means no error.
			Assert.Equal(0, reply[3] & 0x0F);
			Assert.Equal(UpstreamAddress, reply[^4..]);
			Assert.Equal(1, this._upstreamQueries);
		}

		[Fact]
		public async Task AnswersStaticEntriesOfTheAskedTypeWithoutUpstream()
		{
			this._proxy.SetStaticEntries(new[]
			{
				new StaticEntry { Name = "Static.Test.", Type = "A", Value = "192.0.2.10", Ttl = 120 },
				new StaticEntry { Name = "static.test", Type = "AAAA", Value = "2001:db8::10" },
			});

			var a = await AskAsync("static.test", 1);
			var aaaa = await AskAsync("static.test", 28);

			Assert.Equal(1, a[7]);
			// The last ten bytes of the A record are TTL 120 as 0 0 0 120, RDLENGTH 4 and then the
			// address; byte 7 is the low byte of ANCOUNT.
			Assert.Equal(new byte[] { 0, 0, 0, 120, 0, 4, 192, 0, 2, 10 }, a[^10..]);
			Assert.Equal(1, aaaa[7]);
			Assert.Equal(IPAddress.Parse("2001:db8::10").GetAddressBytes(), aaaa[^16..]);
			Assert.Equal(0, this._upstreamQueries);
		}

		[Fact]
		public async Task CachesAnswersUntilRemovedOrCleared()
		{
			var changes = 0;
			// Expected raises: the store after the first query, RemoveFromCache, the store after
			// the re-query and ClearCache, giving 4; the cache hit raises none.
			this._proxy.CacheChanged += () => Interlocked.Increment(ref changes);
			this._proxy.GetSettings().EnableCache = true;

			await AskAsync("cached.test", 1, 1);
			var second = await AskAsync("cached.test", 1, 2);

			Assert.Equal(1, this._upstreamQueries);
			// The cached reply carries the second query's ID 2, not the stored 1.
			Assert.Equal(new byte[] { 0, 2 }, second[..2]);
			Assert.Equal(UpstreamAddress, second[^4..]);
			var item = Assert.Single(this._proxy.GetCacheSnapshot());
			Assert.Equal(("cached.test", (ushort)1), (item.Name, item.TypeCode));
			// The reply's TTL is 300 s, so the expiry lies more than 250 s ahead.
			Assert.True(item.Expires > DateTime.Now.AddSeconds(250));

			this._proxy.RemoveFromCache(item.Name, item.TypeCode);
			Assert.Empty(this._proxy.GetCacheSnapshot());
			await AskAsync("cached.test", 1);
			Assert.Equal(2, this._upstreamQueries);
			this._proxy.ClearCache();
			Assert.Empty(this._proxy.GetCacheSnapshot());
			Assert.Equal(4, changes);
		}

		[Fact]
		public async Task SendsTargetsAndTheirSubdomainsByDohAndOtherNamesByUdp()
		{
			using var doh = new HttpListener();
			var url = $"http://127.0.0.1:{FreeTcpPort()}/dns-query/";
			doh.Prefixes.Add(url);
			doh.Start();
			_ = ServeDohAsync(doh);
			this._proxy.DohUrl = url;
			this._proxy.DohOnlyForTargets = true;
			this._proxy.SetTargets(new[] { "example.test" });

			var target = await AskAsync("a.example.test", 1);
			// notexample.test does not end with ".example.test", so it takes the UDP route.
			var other = await AskAsync("notexample.test", 1);

			Assert.Equal(DohAddress, target[^4..]);
			Assert.Equal(UpstreamAddress, other[^4..]);
			Assert.Equal(1, this._upstreamQueries);
			Assert.Contains(this._log, line => line.StartsWith("a.example.test A: DoH"));
		}

		[Fact]
		public async Task AnswersServfailWhenUpstreamIsDead()
		{
			int deadPort;
			// Binding and releasing an ephemeral port gives an address where nothing listens, so
			// the proxy's forward fails or times out and the reply must show QR set and RCODE 2.
			using (var dead = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				deadPort = ((IPEndPoint)dead.Client.LocalEndPoint!).Port;
			}
			this._proxy.SetUpstream(IPAddress.Loopback, deadPort);

			var reply = await AskAsync("dead.test", 1);

			Assert.Equal(0x80, reply[2] & 0x80);
			Assert.Equal(2, reply[3] & 0x0F);
		}

		[Fact]
		public void SettingsSurviveSaveAndLoad()
		{
			var folder = Directory.CreateTempSubdirectory().FullName;
			// On Unix, .NET takes ApplicationData from XDG_CONFIG_HOME, so the settings file goes
			// to a temporary folder.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
			this._proxy.DohUrl = "https://doh.test/dns-query";
			this._proxy.DohOnlyForTargets = false;
			this._proxy.SetTargets(new[] { "example.test" });
			this._proxy.SetStaticEntries(new[] { new StaticEntry { Name = "static.test", Value = "192.0.2.10" } });
			this._proxy.GetSettings().EnableAppLogs = false;

			DnsProxy.SaveSettings(this._proxy.GetSettings());
			var loaded = DnsProxy.LoadSettings();

			Assert.Equal(("127.0.0.1", this._proxy.GetSettings().UpstreamPort), (loaded.UpstreamIp, loaded.UpstreamPort));
			Assert.Equal(("https://doh.test/dns-query", false, false), (loaded.DohUrl, loaded.DohOnlyForTargets, loaded.EnableAppLogs));
			Assert.Equal(new[] { "example.test" }, loaded.Targets);
			Assert.Equal("192.0.2.10", Assert.Single(loaded.StaticEntries!).Value);

			// Corrupt JSON must fall back to defaults, whose UpstreamIp is null, rather than
			// throw.
			File.WriteAllText(Path.Combine(folder, "CALDAFEN.DNS.Resolve.Monitor", "settings.json"), "{ not json");
			Assert.Null(DnsProxy.LoadSettings().UpstreamIp);
		}

		private async Task ServeUpstreamAsync()
		{
			while (true)
			{
				var request = await this._upstream.ReceiveAsync();
				Interlocked.Increment(ref this._upstreamQueries);
				await this._upstream.SendAsync(Reply(request.Buffer, UpstreamAddress), request.RemoteEndPoint);
			}
		}

		private static async Task ServeDohAsync(HttpListener listener)
		{
			while (true)
			{
				var context = await listener.GetContextAsync();
				using var body = new MemoryStream();
				await context.Request.InputStream.CopyToAsync(body);
				// Any other request gets status 415, which makes the proxy's
				// EnsureSuccessStatusCode throw.
				var ok = context.Request.HttpMethod == "POST" && context.Request.ContentType == "application/dns-message";
				context.Response.StatusCode = ok ? 200 : 415;
				context.Response.ContentType = "application/dns-message";
				await context.Response.OutputStream.WriteAsync(Reply(body.ToArray(), DohAddress));
				context.Response.Close();
			}
		}

		// An answer to the query's question with one A record of 300 s.
		private static byte[] Reply(byte[] query, byte[] address)
		{
			var end = 12;
			// Finds the zero byte that ends the question name; end + 5 also covers QTYPE and
			// QCLASS.
			while (query[end] != 0)
			{
				end += query[end] + 1;
			}
			// The appended record is the pointer C0 0C to the question name, type A, class IN, TTL
			// 0 0 1 44, RDLENGTH 4 and then the address.
			var reply = query.Take(end + 5).Concat(new byte[] { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 1, 44, 0, 4 }).Concat(address).ToArray();
			reply[2] |= 0x80;
			// Byte 3 = 0x80 sets RA with RCODE 0, and byte 7 sets ANCOUNT to 1.
			reply[3] = 0x80;
			reply[7] = 1;
			return reply;
		}

		private static async Task<byte[]> AskAsync(string name, ushort type, ushort id = 0x1234)
		{
			// Header: the ID in big-endian order, flags 0x0100 asking for recursion, QDCOUNT 1 and
			// the other counts 0.
			var query = new List<byte> { (byte)(id >> 8), (byte)id, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
			foreach (var label in name.Split('.'))
			{
				query.Add((byte)label.Length);
				query.AddRange(Encoding.ASCII.GetBytes(label));
			}
			// A zero ends the name, then comes QTYPE with high byte 0 and QCLASS IN.
			query.AddRange(new byte[] { 0, 0, (byte)type, 0, 1 });

			using var client = new UdpClient();
			// A lost reply fails the test after 10 s instead of hanging it.
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
			client.Connect(IPAddress.Loopback, 53);
			await client.SendAsync(query.ToArray(), timeout.Token);
			return (await client.ReceiveAsync(timeout.Token)).Buffer;
		}

		private static int FreeTcpPort()
		{
			// Binding port 0 lets the OS pick a free port, which is released for HttpListener to
			// bind.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}
