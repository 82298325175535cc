using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using CALDAFEN.DNS.Resolve.Monitor.Etw;

namespace CALDAFEN.DNS.Resolve.Monitor
{
	/// <summary>
	/// State shared with the XAML bindings: Logs is the on-screen journal and Items holds the rows
	/// received from the OS listener.
	/// </summary>
	public class MainWindowViewModel
	{
		public ObservableCollection<string> Logs { get; } = new();
		public ObservableCollection<DnsEventRow> Items { get; } = new(); // user DNS events
		/// <summary>
		/// Gates only messages routed through AddLog, that is, listener and proxy callbacks; the
		/// window's own messages go straight to Logs.
		/// </summary>
		public bool EnableAppLogs { get; set; } = true;
		public bool EnableCache { get; set; } = false;
		public string FooterText { get; set; } = string.Empty;
	}

	public partial class MainWindow : Window
	{
		private readonly MainWindowViewModel _vm = new();
		private readonly DnsWmiListener _os;
		private readonly DnsProxy _dnsProxy;
		/// <summary>
		/// Connection name of the adapter switched to 127.0.0.1. It is set only after netsh
		/// succeeds and is never cleared, so each later stop or close resets that same adapter.
		/// </summary>
		private string? _lastDnsInterfaceName;

		public MainWindow()
		{
			this.InitializeComponent();
			this.DataContext = this._vm;

			// Invoke runs the add on the UI thread, where the bound collections must be changed,
			// and blocks the calling thread until it has run.
			_os = new DnsWmiListener(
			msg => Dispatcher.Invoke(() => AddLog("ОС: " + msg)));
			_os.OnRow = row => Dispatcher.Invoke(() => _vm.Items.Add(row));

			this.Closed += this.OnClosed;

			_dnsProxy = new DnsProxy(msg => Dispatcher.Invoke(() => AddLog("DNS Прокси: " + msg)));
			// Loaded settings go to the proxy first, then the two flags are mirrored into the view
			// model so the checkboxes start from the saved values.
			var loaded = DnsProxy.LoadSettings();
			_dnsProxy.ApplySettings(loaded);
			_vm.EnableCache = loaded.EnableCache;
			_vm.EnableAppLogs = loaded.EnableAppLogs;

			// Version text falls back from the informational version to the assembly version, then
			// to "1.0.0".
			var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
			var ver = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? asm.GetName().Version?.ToString() ?? "1.0.0";
			_vm.FooterText = $"© 2025 daldavo.online - Valneno A.S. - Версия {ver}";
		}

		/// <summary>
		/// The name is wrapped in quotes on the netsh command line, so embedded quotes are removed:
		/// My "Wi-Fi" becomes My Wi-Fi.
		/// </summary>
		private static string NetshName(string name) => name.Replace("\"", string.Empty);

		private void OnCacheClick(object sender, RoutedEventArgs e)
		{
			// Pushes the current checkbox value into the running proxy before the cache window
			// opens; nothing is saved here.
			var settingsBeforeCacheWindow = _dnsProxy.GetSettings();
			settingsBeforeCacheWindow.EnableCache = _vm.EnableCache;
			_dnsProxy.ApplySettings(settingsBeforeCacheWindow);
			var win = new CacheWindow(_dnsProxy) { Owner = this };
			win.ShowDialog();
		}

		private void OnEnableAppLogsChanged(object sender, RoutedEventArgs e)
		{
			var settings = _dnsProxy.GetSettings();
			settings.EnableAppLogs = _vm.EnableAppLogs;
			DnsProxy.SaveSettings(settings);
		}

		private void OnEnableCacheChanged(object sender, RoutedEventArgs e)
		{
			var settings = _dnsProxy.GetSettings();
			settings.EnableCache = _vm.EnableCache;
			// Immediately apply to the running proxy and persist
			_dnsProxy.ApplySettings(settings);
			DnsProxy.SaveSettings(settings);
		}

		private void OnStaticEntriesClick(object sender, RoutedEventArgs e)
		{
			var win = new StaticEntriesWindow(_dnsProxy) { Owner = this };
			win.ShowDialog();
			// Saves whatever the dialog's result, since StaticEntriesWindow writes into the proxy
			// on every add, edit and delete.
			DnsProxy.SaveSettings(_dnsProxy.GetSettings());
		}

		/// <summary>
		/// Every error here is swallowed, and the listener and proxy are disposed whatever happens.
		/// DHCP DNS is restored only if the proxy was still running.
		/// </summary>
		private void OnClosed(object? sender, EventArgs e)
		{
			try
			{
				if (_dnsProxy.IsRunning)
				{
					_dnsProxy.Stop();
					if (!string.IsNullOrWhiteSpace(_lastDnsInterfaceName))
					{
						var psi = new ProcessStartInfo
						{
							FileName = "netsh",
							Arguments = $"interface ip set dns name=\"{NetshName(_lastDnsInterfaceName)}\" source=dhcp",
							UseShellExecute = false,
							RedirectStandardOutput = true,
							RedirectStandardError = true,
							CreateNoWindow = true
						};
						using var p = Process.Start(psi)!;
						// Waits at most 5 s; the exit code is not checked because the window is
						// already closing.
						p.WaitForExit(5000);
					}
				}
			}
			catch { }
			finally
			{
				try { _os.Dispose(); } catch { }
				try { _dnsProxy.Dispose(); } catch { }
			}
		}

		private void StartButton_Click(object sender, RoutedEventArgs e)
		{
			_os.Start();
			// Disabling the button means the listener is started once per window.
			this.StartButton.IsEnabled = false;
		}

		private void StartDnsProxyButton_Click(object sender, RoutedEventArgs e)
		{
			// Picks the adapter automatically when exactly one passes the filter. Zero, several,
			// or an enumeration error open the picker instead, and cancelling the picker leaves
			// the DNS unchanged.
			InterfaceEntry? selectedIface = null;
			try
			{
				var items = InterfaceSelectionWindow.GetFilteredInterfaces();
				if (items.Count == 1)
				{
					selectedIface = items[0];
				}
			}
			catch { }

			if (selectedIface == null)
			{
				var picker = new InterfaceSelectionWindow();
				if (picker.ShowDialog() == true && picker.Selected != null)
				{
					selectedIface = picker.Selected;
				}
			}

			if (selectedIface != null)
			{
				try
				{
					var psi = new ProcessStartInfo
					{
						FileName = "netsh",
						Arguments = $"interface ip set dns name=\"{NetshName(selectedIface.Name)}\" source=static addr=127.0.0.1 register=primary",
						UseShellExecute = false,
						RedirectStandardOutput = true,
						RedirectStandardError = true,
						CreateNoWindow = true
					};
					using var p = Process.Start(psi)!;
					// Waits up to 5 s, then reads both streams; ReadToEnd blocks until netsh
					// closes them.
					p.WaitForExit(5000);
					var stdout = p.StandardOutput.ReadToEnd();
					var stderr = p.StandardError.ReadToEnd();
					if (p.ExitCode == 0)
					{
						// Remembered only on success, so stop and close reset an adapter only if
						// it was actually changed.
						_lastDnsInterfaceName = selectedIface.Name;
						_vm.Logs.Add($"DNS установлен 127.0.0.1 для '{_lastDnsInterfaceName}'");

						try
						{
							_dnsProxy.Start();
						}
						catch
						{
							// Give the interface its DNS back before the error is logged below
							this.StopDnsProxyButton_Click(sender, e);
							// The rethrow reaches the outer catch, which logs the message; the
							// stop handler has already re-enabled Start.
							throw;
						}
						_vm.Logs.Add("DNS Прокси запущен UDP 53 (requires admin and firewall rule)");

						// Now flush DNS cache to ensure clean state
						try
						{
							// Flushing drops answers cached from the previous server, so later
							// lookups go through the proxy.
							var psi2 = new ProcessStartInfo
							{
								FileName = "ipconfig",
								Arguments = "/flushdns",
								UseShellExecute = false,
								RedirectStandardOutput = true,
								RedirectStandardError = true,
								CreateNoWindow = true
							};
							using var p2 = Process.Start(psi2)!;
							p2.WaitForExit(5000);
							var stdout2 = p2.StandardOutput.ReadToEnd();
							var stderr2 = p2.StandardError.ReadToEnd();
							if (p2.ExitCode == 0)
							{
								_vm.Logs.Add("Выполнен сброс DNS кэша (ipconfig /flushdns)");
							}
							else
							{
								_vm.Logs.Add($"Неудачная попытка сброса DNS кэша: {stderr2}\n{stdout2}");
							}
						}
						catch (Exception ex)
						{
							_vm.Logs.Add("Критическая ошибка сброса DNS кэша: " + ex.Message);
						}

						// Buttons swap once the proxy has started, even when the flush failed,
						// because that failure is only logged.
						this.StartDnsProxyButton.IsEnabled = false;
						this.StopDnsProxyButton.IsEnabled = true;
					}
					else
					{
						// When netsh fails, the proxy is not started and _lastDnsInterfaceName
						// keeps its previous value.
						_vm.Logs.Add($"Неудачная попытка смены DNS: {stderr}\n{stdout}");
					}
				}
				catch (Exception ex)
				{
					_vm.Logs.Add("Ошибка при смене DNS: " + ex.Message);
				}
			}
		}

		private void StopDnsProxyButton_Click(object sender, RoutedEventArgs e)
		{
			// The proxy stops even when no adapter was remembered; in that case only the buttons
			// reset.
			_dnsProxy.Stop();
			try
			{
				if (!string.IsNullOrWhiteSpace(_lastDnsInterfaceName))
				{
					var psi = new ProcessStartInfo
					{
						FileName = "netsh",
						Arguments = $"interface ip set dns name=\"{NetshName(_lastDnsInterfaceName)}\" source=dhcp",
						UseShellExecute = false,
						RedirectStandardOutput = true,
						RedirectStandardError = true,
						CreateNoWindow = true
					};
					using var p = Process.Start(psi)!;
					p.WaitForExit(5000);
					var stdout = p.StandardOutput.ReadToEnd();
					var stderr = p.StandardError.ReadToEnd();
					if (p.ExitCode == 0)
					{
						_vm.Logs.Add($"DNS сброшен на DHCP для '{_lastDnsInterfaceName}'");
					}
					else
					{
						_vm.Logs.Add($"Неудачная попытка сброса настроек DNS: {stderr}\n{stdout}");
					}
				}
			}
			catch (Exception ex)
			{
				_vm.Logs.Add("Ошибка при сбросе настроек DNS: " + ex.Message);
			}
			this.StartDnsProxyButton.IsEnabled = true;
			this.StopDnsProxyButton.IsEnabled = false;
		}

		private void OnSettingsClick(object sender, RoutedEventArgs e)
		{
			var win = new SettingsWindow(_dnsProxy) { Owner = this };
			// Saves only on OK. SettingsWindow has already written its values into the proxy, and
			// EnableCache is copied from the checkbox so its state is kept too.
			if (win.ShowDialog() == true)
			{
				var settings = _dnsProxy.GetSettings();
				settings.EnableCache = _vm.EnableCache;
				DnsProxy.SaveSettings(settings);
			}
		}

		private void OnClearLogsClick(object sender, RoutedEventArgs e)
		{
			_vm.Logs.Clear();
		}

		private void OnSaveLogsClick(object sender, RoutedEventArgs e)
		{
			try
			{
				var save = new Microsoft.Win32.SaveFileDialog
				{
					Title = "Сохранить журнал",
					FileName = $"dns-log-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
					Filter = "Текстовые файлы (*.txt)|*.txt|Все файлы (*.*)|*.*",
					OverwritePrompt = true
				};
				if (save.ShowDialog(this) == true)
				{
					// The file gets the lines as they stand now; the confirmation added next is
					// not in it.
					File.WriteAllLines(save.FileName, this._vm.Logs);
					_vm.Logs.Add("Журнал сохранен в файл: " + save.FileName);
				}
			}
			catch (Exception ex)
			{
				_vm.Logs.Add("Ошибка сохранения журнала: " + ex.Message);
			}
		}

		/// <summary>
		/// Only the listener and proxy callbacks pass through here, so the checkbox silences just
		/// those messages.
		/// </summary>
		private void AddLog(string message)
		{
			if (_vm.EnableAppLogs)
			{
				_vm.Logs.Add(message);
			}
		}
	}
}
