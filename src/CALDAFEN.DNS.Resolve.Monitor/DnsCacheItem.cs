/*
 * Plain row describing one cache entry: its name, numeric DNS type and expiry time.
 */
using System;

namespace CALDAFEN.DNS.Resolve.Monitor
{
	public class DnsCacheItem
	{
		public string Name { get; set; } = string.Empty;

		public ushort TypeCode { get; set; }

		public DateTime Expires { get; set; }
	}
}
