using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CALDAFEN.DNS.Resolve.Monitor
{
	public class DnsProxy : IDisposable
	{
		/// <summary>
		/// Used whenever the settings hold no non-blank UpstreamIp; GetUpstreamString applies it.
		/// </summary>
		private const string DefaultUpstream = "8.8.8.8";
		/// <summary>
		/// Bounds both the UDP wait, through a cancellation token, and the whole DoH request,
		/// through Http; a slower query is answered with SERVFAIL.
		/// </summary>
		private static readonly TimeSpan UpstreamTimeout = TimeSpan.FromSeconds(3);
		private static readonly HttpClient Http = new() { Timeout = UpstreamTimeout };
		private readonly Action<string> _log;
		/// <summary>
		/// Keyed by the lowercased question name and the numeric type, and holds the raw upstream
		/// reply with its absolute local expiry. Expired entries are skipped on lookup and in
		/// snapshots rather than removed.
		/// </summary>
		private readonly ConcurrentDictionary<(string Name, ushort Type), (byte[] Response, DateTime Expires)> _cache = new();
		/// <summary>
		/// Changed in place by the property setters and Set methods; ApplySettings swaps the whole
		/// object.
		/// </summary>
		private ProxySettings _settings = new();
		/// <summary>
		/// Set only between Start and Stop; IsRunning reports exactly this.
		/// </summary>
		private UdpClient? _udp;

		public event Action? CacheChanged;

		public DnsProxy(Action<string> log)
		{
			this._log = log;
		}

		public bool IsRunning => this._udp != null;

		public string DohUrl
		{
			get => this._settings.DohUrl ?? string.Empty;
			set => this._settings.DohUrl = value;
		}

		public bool DohOnlyForTargets
		{
			get => this._settings.DohOnlyForTargets;
			set => this._settings.DohOnlyForTargets = value;
		}

		private static string SettingsPath => Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CALDAFEN.DNS.Resolve.Monitor", "settings.json");

		public static ProxySettings LoadSettings()
		{
			try
			{
				// Any read or parse failure, and a file holding JSON null, yields default
				// settings, so a missing or corrupt file does not stop startup.
				return JsonSerializer.Deserialize<ProxySettings>(File.ReadAllText(SettingsPath)) ?? new ProxySettings();
			}
			catch
			{
				return new ProxySettings();
			}
		}

		public static void SaveSettings(ProxySettings settings)
		{
			// WriteAllText does not create folders, so the application folder is created first.
			Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
			File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
		}

		public ProxySettings GetSettings() => this._settings;

		/// <summary>
		/// Replaces the object rather than copying values; ResolveAsync calls already running keep
		/// the object they read.
		/// </summary>
		public void ApplySettings(ProxySettings settings)
		{
			this._settings = settings;
		}

		public string GetUpstreamString() =>
			string.IsNullOrWhiteSpace(this._settings.UpstreamIp) ? DefaultUpstream : this._settings.UpstreamIp;

		public void SetUpstream(IPAddress ip, int port)
		{
			this._settings.UpstreamIp = ip.ToString();
			this._settings.UpstreamPort = port;
		}

		public string[] GetTargets() => this._settings.Targets ?? Array.Empty<string>();

		public void SetTargets(string[] targets)
		{
			this._settings.Targets = targets;
		}

		public StaticEntry[] GetStaticEntries() => this._settings.StaticEntries ?? Array.Empty<StaticEntry>();

		public void SetStaticEntries(IEnumerable<StaticEntry> entries)
		{
			this._settings.StaticEntries = entries.ToArray();
		}

		public void Start()
		{
			// A SocketException here, for example when the port is taken, leaves _udp unchanged.
			var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 53));
			this._udp = udp;
			// The receive loop runs on the thread pool, so Start returns immediately.
			_ = Task.Run(() => this.ServeAsync(udp));
		}

		public void Stop()
		{
			// Disposing makes the pending ReceiveAsync throw ObjectDisposedException, which ends
			// ServeAsync; a second Stop does nothing.
			this._udp?.Dispose();
			this._udp = null;
		}

		public void Dispose() => this.Stop();

		public IReadOnlyList<DnsCacheItem> GetCacheSnapshot() => this._cache
			.Where(p => p.Value.Expires > DateTime.Now)
			.Select(p => new DnsCacheItem { Name = p.Key.Name, TypeCode = p.Key.Type, Expires = p.Value.Expires })
			.ToList();

		public void ClearCache()
		{
			this._cache.Clear();
			this.CacheChanged?.Invoke();
		}

		/// <summary>
		/// The name must be in the lowercase form used as the key, as the snapshot returns it; the
		/// event fires only if an entry was removed.
		/// </summary>
		public void RemoveFromCache(string name, ushort typeCode)
		{
			if (this._cache.TryRemove((name, typeCode), out _))
			{
				this.CacheChanged?.Invoke();
			}
		}

		private async Task ServeAsync(UdpClient udp)
		{
			while (true)
			{
				UdpReceiveResult request;
				try
				{
					request = await udp.ReceiveAsync();
				}
				catch (SocketException)
				{
					// Windows reports an unreachable client on the next receive; the socket stays usable.
					continue;
				}
				catch (ObjectDisposedException)
				{
					return;
				}
				// Not awaited, so a slow upstream never delays receiving the next datagram;
				// HandleAsync catches its own errors.
				_ = this.HandleAsync(udp, request);
			}
		}

		private async Task HandleAsync(UdpClient udp, UdpReceiveResult request)
		{
			try
			{
				var response = await this.ResolveAsync(request.Buffer);
				await udp.SendAsync(response, request.RemoteEndPoint);
			}
			catch (Exception ex)
			{
				// Any exception from resolving or sending is logged, and that request gets no
				// reply.
				this._log($"Ошибка обработки запроса от {request.RemoteEndPoint}: {ex.Message}");
			}
		}

		private async Task<byte[]> ResolveAsync(byte[] query)
		{
			var (name, type, questionEnd) = ReadQuestion(query);
			// Types 1 and 28 get the names A and AAAA used by StaticEntry.Type; any other type
			// becomes its number as text, e.g. 16 becomes "16".
			var typeName = type == 1 ? "A" : type == 28 ? "AAAA" : type.ToString();
			// Read once so that a concurrent ApplySettings cannot mix two settings objects within
			// one request.
			var settings = this._settings;

			// Names match case-insensitively after trailing dots are trimmed, so "Static.Test."
			// answers a query for static.test; static entries win over the cache and the upstream.
			var statics = (settings.StaticEntries ?? Array.Empty<StaticEntry>())
				.Where(e => e.Type == typeName && string.Equals(e.Name.TrimEnd('.'), name, StringComparison.OrdinalIgnoreCase))
				.ToArray();
			if (statics.Length > 0)
			{
				this._log($"{name} {typeName}: статическая запись");
				return StaticAnswer(query, questionEnd, type, statics);
			}

			// ReadQuestion keeps the name's case, so lowercasing lets Example.test and
			// example.test share one entry.
			var key = (name.ToLowerInvariant(), type);
			if (settings.EnableCache && this._cache.TryGetValue(key, out var cached) && cached.Expires > DateTime.Now)
			{
				this._log($"{name} {typeName}: из кэша");
				// The cached array is shared, so a copy is patched; bytes 0-1 are the transaction
				// ID, which must match the new query.
				var copy = (byte[])cached.Response.Clone();
				copy[0] = query[0];
				copy[1] = query[1];
				return copy;
			}

			// DoH is used when a URL is set and either it covers all names or the name equals or
			// lies under a target; otherwise the query goes to the UDP upstream.
			var useDoh = !string.IsNullOrWhiteSpace(settings.DohUrl)
				&& (!settings.DohOnlyForTargets || (settings.Targets ?? Array.Empty<string>()).Any(t => IsSameOrBelow(name, t)));
			var route = useDoh ? "DoH " + settings.DohUrl : $"DNS-сервер {this.GetUpstreamString()}:{settings.UpstreamPort}";
			byte[] response;
			try
			{
				response = useDoh
					? await QueryDohAsync(settings.DohUrl!, query)
					: await QueryUdpAsync(new IPEndPoint(IPAddress.Parse(this.GetUpstreamString()), settings.UpstreamPort), query);
			}
			catch (Exception ex)
			{
				this._log($"{name} {typeName}: ошибка ({route}): {ex.Message}");
				// The clone keeps the query's ID and question, and setting 0x80 in byte 2 marks it
				// as a response while keeping the opcode and RD.
				var failure = (byte[])query.Clone();
				failure[2] |= 0x80;
				failure[3] = 0x82; // RA, SERVFAIL
				return failure;
			}

			this._log($"{name} {typeName}: {route}");
			// Example: an answer with TTL 300 is cached until now plus 300 s; a reply with no
			// answer records gives null, and it is not cached, nor is one whose smallest TTL is 0.
			var ttl = MinAnswerTtl(response, questionEnd);
			if (settings.EnableCache && ttl > 0)
			{
				this._cache[key] = (response, DateTime.Now.AddSeconds(ttl.Value));
				this.CacheChanged?.Invoke();
			}
			return response;
		}

		private static bool IsSameOrBelow(string name, string target)
		{
			target = target.TrimEnd('.');
			// The dot in the suffix keeps notexample.test from matching target example.test, while
			// a.example.test matches.
			return string.Equals(name, target, StringComparison.OrdinalIgnoreCase)
				|| name.EndsWith("." + target, StringComparison.OrdinalIgnoreCase);
		}

		private static async Task<byte[]> QueryUdpAsync(IPEndPoint upstream, byte[] query)
		{
			using var client = new UdpClient(upstream.AddressFamily);
			using var timeout = new CancellationTokenSource(UpstreamTimeout);
			// A connected socket accepts datagrams only from the upstream endpoint.
			client.Connect(upstream);
			await client.SendAsync(query, timeout.Token);
			return (await client.ReceiveAsync(timeout.Token)).Buffer;
		}

		/// <summary>
		/// A non-success HTTP status throws from EnsureSuccessStatusCode and leads to SERVFAIL.
		/// </summary>
		private static async Task<byte[]> QueryDohAsync(string url, byte[] query)
		{
			using var content = new ByteArrayContent(query);
			content.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");
			using var response = await Http.PostAsync(url, content);
			response.EnsureSuccessStatusCode();
			return await response.Content.ReadAsByteArrayAsync();
		}

		/// <summary>
		/// Reads the question just after the 12-byte header. Example: bytes 1 'a' 1 'b' 0 at
		/// offsets 12-16 give "a.b", a type taken from bytes 17-18, and End 21, just past QTYPE and
		/// QCLASS.
		/// </summary>
		private static (string Name, ushort Type, int End) ReadQuestion(byte[] packet)
		{
			var labels = new List<string>();
			var pos = 12;
			while (packet[pos] != 0)
			{
				labels.Add(Encoding.ASCII.GetString(packet, pos + 1, packet[pos]));
				pos += packet[pos] + 1;
			}
			var type = (ushort)((packet[pos + 1] << 8) | packet[pos + 2]);
			return (string.Join(".", labels), type, pos + 5);
		}

		private static byte[] StaticAnswer(byte[] query, int questionEnd, ushort type, StaticEntry[] entries)
		{
			// Keeps only the header and the question, dropping anything that follows in the query.
			var packet = query.Take(questionEnd).ToList();
			packet[2] = (byte)(0x84 | (query[2] & 0x79)); // QR, AA; opcode and RD as asked
			// RA set with response code 0.
			packet[3] = 0x80;
			// ANCOUNT becomes the entry count; NSCOUNT and ARCOUNT are zeroed.
			packet[6] = 0;
			packet[7] = (byte)entries.Length;
			packet[8] = packet[9] = packet[10] = packet[11] = 0;
			foreach (var entry in entries)
			{
				var data = IPAddress.Parse(entry.Value).GetAddressBytes();
				// Each record's name is the pointer 0xC0 0x0C to the question name at offset 12,
				// followed by the type and class IN.
				packet.AddRange(new byte[] { 0xC0, 0x0C, 0, (byte)type, 0, 1 });
				// TTL as four big-endian bytes, e.g. 120 becomes 0 0 0 120.
				packet.AddRange(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(entry.Ttl)));
				packet.AddRange(new byte[] { 0, (byte)data.Length });
				packet.AddRange(data);
			}
			return packet.ToArray();
		}

		// Smallest TTL of the answer section, or null when it has no records.
		private static uint? MinAnswerTtl(byte[] response, int questionEnd)
		{
			uint? min = null;
			var pos = questionEnd;
			for (var i = 0; i < ((response[6] << 8) | response[7]); i++)
			{
				// Skips plain labels until the terminating zero or a compression pointer (a byte
				// of 0xC0 or more), which ends the name in two bytes.
				while (response[pos] != 0 && response[pos] < 0xC0)
				{
					pos += response[pos] + 1;
				}
				pos += response[pos] == 0 ? 1 : 2;
				// pos now sits at TYPE, with TTL at pos+4..7 and RDLENGTH at pos+8..9. Example: C0
				// 0C 00 01 00 01 00 00 01 2C 00 04 plus four address bytes gives TTL 300 and then
				// moves pos 14 bytes on.
				var ttl = (uint)((response[pos + 4] << 24) | (response[pos + 5] << 16) | (response[pos + 6] << 8) | response[pos + 7]);
				min = Math.Min(min ?? ttl, ttl);
				pos += 10 + ((response[pos + 8] << 8) | response[pos + 9]);
			}
			return min;
		}
	}
}
