/*
 * Watches DNS lookups on the machine through a real-time ETW session named after the application,
 * with the Microsoft-Windows-DNS-Client provider enabled. A background thread blocks in the
 * source's Process call, which passes each event to OnEvent. Events with ID 3008 become a
 * DnsEventRow handed to OnRow, so OnRow handlers run on that thread. Dispose stops the session. If
 * Start fails, it disposes whatever it created and logs the error instead of throwing.
 */
using System;
using System.Threading;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace CALDAFEN.DNS.Resolve.Monitor.Etw
{
	public class DnsWmiListener : IDisposable
	{
		private const int QueryCompletedEventId = 3008;
		private readonly Action<string> _log;
		private TraceEventSession? _session;

		public DnsWmiListener(Action<string> log)
		{
			this._log = log;
		}

		public Action<DnsEventRow>? OnRow { get; set; }

		public void Start()
		{
			try
			{
				this._session = new TraceEventSession("CALDAFEN.DNS.Resolve.Monitor");
				var source = this._session.Source;
				source.Dynamic.All += this.OnEvent;
				this._session.EnableProvider("Microsoft-Windows-DNS-Client");
				new Thread(() => this.ProcessEvents(source)) { IsBackground = true }.Start();
				this._log("Мониторинг DNS-запросов запущен");
			}
			catch (Exception ex)
			{
				this.Dispose();
				this._log("Не удалось запустить мониторинг (нужны права администратора): " + ex.Message);
			}
		}

		public void Dispose()
		{
			this._session?.Dispose();
			this._session = null;
		}

		private void ProcessEvents(ETWTraceEventSource source)
		{
			try
			{
				source.Process();
			}
			catch (Exception ex)
			{
				this._log("Мониторинг остановлен: " + ex.Message);
			}
		}

		private void OnEvent(TraceEvent data)
		{
			if ((int)data.ID != QueryCompletedEventId)
			{
				return;
			}
			this.OnRow?.Invoke(new DnsEventRow
			{
				Time = data.TimeStamp,
				ProcessId = data.ProcessID,
				ProcessName = ProcessName(data.ProcessID),
				QueryName = Payload(data, "QueryName"),
				QueryType = Payload(data, "QueryType"),
				QueryStatus = Payload(data, "QueryStatus"),
				QueryResults = Payload(data, "QueryResults"),
			});
		}

		private static string Payload(TraceEvent data, string name) => data.PayloadByName(name)?.ToString() ?? string.Empty;

		/// <summary>
		/// The process may have exited or be inaccessible by the time the event is handled, and
		/// then the name is left empty.
		/// </summary>
		private static string ProcessName(int id)
		{
			try
			{
				using var process = System.Diagnostics.Process.GetProcessById(id);
				return process.ProcessName;
			}
			catch
			{
				return string.Empty;
			}
		}
	}
}
