/*
 * Dialog that edits the upstream server, DoH URL, DoH-only-for-targets flag and target list
 * directly on the DnsProxy it is given. Values are applied on Save, and DialogResult true tells
 * the caller to persist them.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows;

namespace CALDAFEN.DNS.Resolve.Monitor
{
	public partial class SettingsWindow : Window
	{
		private readonly DnsProxy _proxy;

		public SettingsWindow(DnsProxy proxy)
		{
			this.InitializeComponent();
			this._proxy = proxy ?? throw new ArgumentNullException(nameof(proxy));
			this.UpstreamIpText.Text = this._proxy.GetUpstreamString();
			this.DohUrlText.Text = this._proxy.DohUrl;
			this.DohOnlyForTargetsCheck.IsChecked = this._proxy.DohOnlyForTargets;
		}

		protected override void OnContentRendered(EventArgs e)
		{
			base.OnContentRendered(e);
			this.TargetsText.Text = string.Join(Environment.NewLine, this._proxy.GetTargets());
		}

		private void OnSaveClick(object sender, RoutedEventArgs e)
		{
			try
			{
				// Only a bare IP is accepted and the port is always 53; invalid input shows a
				// warning and returns before any setting is changed.
				if (IPAddress.TryParse(this.UpstreamIpText.Text.Trim(), out var ip))
				{
					this._proxy.SetUpstream(ip, 53);
				}
				else
				{
					_ = MessageBox.Show(this, "Некорректный IP-адрес или порт DNS-сервера", "Проверка", MessageBoxButton.OK, MessageBoxImage.Warning);
					return;
				}

				this._proxy.DohUrl = this.DohUrlText.Text?.Trim() ?? string.Empty;
				this._proxy.DohOnlyForTargets = this.DohOnlyForTargetsCheck.IsChecked == true;

				// Splits on CRLF or LF, trims, and drops blank lines: " a.com \r\n\r\nb.com"
				// becomes ["a.com", "b.com"].
				var targetLines = this.TargetsText.Text
					.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
					.Select(s => s.Trim())
					.Where(s => !string.IsNullOrWhiteSpace(s))
					.ToArray();
				this._proxy.SetTargets(targetLines);
				this.DialogResult = true;
				this.Close();
			}
			catch (Exception ex)
			{
				// The dialog stays open on error, and any values already applied to the proxy
				// before the throw remain.
				_ = MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

	}
}
