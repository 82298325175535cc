/*
 * Dialog that edits one static DNS entry. The constructor copies the entry into the fields. The
 * save handler validates them and, only if they are valid, replaces Entry with a new object and
 * closes with DialogResult true; otherwise Entry stays the object passed in.
 */
using System.Net;
using System.Net.Sockets;
using System.Windows;

namespace CALDAFEN.DNS.Resolve.Monitor
{
	public partial class StaticEntryEditWindow : Window
	{
		public StaticEntryEditWindow()
			: this(new StaticEntry())
		{
		}

		public StaticEntryEditWindow(StaticEntry entry)
		{
			this.InitializeComponent();
			this.Entry = entry;
			this.NameText.Text = entry.Name;
			this.TypeCombo.ItemsSource = new[] { "A", "AAAA" };
			this.TypeCombo.SelectedItem = entry.Type;
			this.ValueText.Text = entry.Value;
			this.TtlText.Text = entry.Ttl.ToString();
		}

		public StaticEntry Entry { get; private set; }

		private void OnSaveClick(object sender, RoutedEventArgs e)
		{
			var name = this.NameText.Text.Trim();
			var type = this.TypeCombo.SelectedItem as string;
			var family = type == "AAAA" ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
			if (name.Length == 0)
			{
				this.Warn("Укажите имя записи");
				return;
			}
			// The address family must match the type, so an IPv6 value under A is rejected;
			// ip.ToString() later stores the address in normalized form.
			if (type == null || !IPAddress.TryParse(this.ValueText.Text.Trim(), out var ip) || ip.AddressFamily != family)
			{
				this.Warn("Значение должно быть IP-адресом типа записи (A — IPv4, AAAA — IPv6)");
				return;
			}
			if (!int.TryParse(this.TtlText.Text.Trim(), out var ttl) || ttl <= 0)
			{
				this.Warn("TTL должен быть целым положительным числом");
				return;
			}

			this.Entry = new StaticEntry { Name = name, Type = type, Value = ip.ToString(), Ttl = ttl };
			this.DialogResult = true;
			this.Close();
		}

		private void Warn(string message)
		{
			_ = MessageBox.Show(this, message, "Проверка", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}
}
