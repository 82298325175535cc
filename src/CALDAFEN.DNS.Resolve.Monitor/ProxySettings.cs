/*
 * Plain settings objects exchanged with DnsProxy for loading, applying and saving. Property
 * initializers give the defaults, such as upstream port 53 and cache off.
 */
using System;

namespace CALDAFEN.DNS.Resolve.Monitor
{
	public class ProxySettings
	{
		public string? UpstreamIp { get; set; }

		public int UpstreamPort { get; set; } = 53;

		public bool EnableAppLogs { get; set; } = true;

		public bool DohOnlyForTargets { get; set; } = true;

		public bool EnableCache { get; set; } = false;

		public string? DohUrl { get; set; }

		public string[]? Targets { get; set; }
		
		// Static DNS records configured by user
		public StaticEntry[]? StaticEntries { get; set; }
	}

	/// <summary>
	/// One user-defined record; Type is a free string defaulting to "A", and Ttl defaults to 60.
	/// </summary>
	public class StaticEntry
	{
		public string Name { get; set; } = string.Empty;
		public string Type { get; set; } = "A";
		public string Value { get; set; } = string.Empty;
		public int Ttl { get; set; } = 60;
	}
}
