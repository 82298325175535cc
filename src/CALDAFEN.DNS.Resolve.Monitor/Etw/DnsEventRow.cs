/*
 * Plain data row for one DNS event, holding its timestamp, process ID and name, and the query
 * name, type, status and results as text.
 */
using System;

namespace CALDAFEN.DNS.Resolve.Monitor.Etw
{
	public class DnsEventRow
	{
		public DateTime Time { get; set; }

		public int ProcessId { get; set; }

		public string ProcessName { get; set; } = string.Empty;

		public string QueryName { get; set; } = string.Empty;

		public string QueryType { get; set; } = string.Empty;

		public string QueryStatus { get; set; } = string.Empty;

		public string QueryResults { get; set; } = string.Empty;
	}
}
