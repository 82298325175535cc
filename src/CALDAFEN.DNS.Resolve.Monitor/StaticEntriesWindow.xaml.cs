/*
 * Dialog listing the proxy's static records in a grid. Every add, edit and delete writes the whole
 * list back to the proxy at once, so changes take effect immediately, with no separate save or
 * cancel step in this window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace CALDAFEN.DNS.Resolve.Monitor
{
	public partial class StaticEntriesWindow : Window
	{
		private readonly DnsProxy _proxy;
		/// <summary>
		/// Working copy of the proxy's entries, bound to the grid and passed back in full after
		/// each change.
		/// </summary>
		private readonly ObservableCollection<StaticEntry> _items;

		public StaticEntriesWindow(DnsProxy proxy)
		{
			this.InitializeComponent();
			this._proxy = proxy ?? throw new ArgumentNullException(nameof(proxy));
			this._items = new ObservableCollection<StaticEntry>(this._proxy.GetStaticEntries());
			this.Grid.ItemsSource = this._items;
		}

		private void OnAddClick(object sender, RoutedEventArgs e)
		{
			var win = new StaticEntryEditWindow();
			if (win.ShowDialog() == true)
			{
				this._items.Add(win.Entry);
				this._proxy.SetStaticEntries(this._items);
			}
		}

		private void OnEditClick(object sender, RoutedEventArgs e)
		{
			if (this.Grid.SelectedItem is StaticEntry entry)
			{
				// The edit dialog gets a copy, so cancelling leaves the listed entry untouched; on
				// OK the dialog's entry replaces the original at its index.
				var win = new StaticEntryEditWindow(new StaticEntry { Name = entry.Name, Type = entry.Type, Value = entry.Value, Ttl = entry.Ttl });
				if (win.ShowDialog() == true)
				{
					var idx = this._items.IndexOf(entry);
					this._items[idx] = win.Entry; // replace with actual object created in dialog
					this._proxy.SetStaticEntries(this._items);
				}
			}
		}

		private void OnDeleteClick(object sender, RoutedEventArgs e)
		{
			if (this.Grid.SelectedItem is StaticEntry entry)
			{
				_ = this._items.Remove(entry);
				this._proxy.SetStaticEntries(this._items);
			}
		}
	}
}
