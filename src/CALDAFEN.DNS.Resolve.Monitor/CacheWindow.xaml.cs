/*
 * Shows the proxy's DNS cache in a grid and keeps it current: the constructor binds the window to
 * itself, subscribes to CacheChanged and fills Rows from a snapshot. Button handlers change the
 * cache through the proxy, then rebuild Rows. Closing unsubscribes.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CALDAFEN.DNS.Resolve.Monitor
{
    public partial class CacheWindow : Window
    {
        private readonly DnsProxy _proxy;
        private readonly ObservableCollection<DnsCacheItem> _rows = new();

        public ObservableCollection<DnsCacheItem> Rows => _rows;

        public CacheWindow(DnsProxy proxy)
        {
            InitializeComponent();
            _proxy = proxy ?? throw new System.ArgumentNullException(nameof(proxy));
            DataContext = this;

            _proxy.CacheChanged += OnProxyCacheChanged;
            Reload();
        }

        private void Reload()
        {
            _rows.Clear();
            foreach (var item in _proxy.GetCacheSnapshot())
                _rows.Add(item);
        }

        private void OnClearAll(object sender, RoutedEventArgs e)
        {
            _proxy.ClearCache();
            Reload();
        }

        private void OnRemoveSelected(object sender, RoutedEventArgs e)
        {
            // ToArray copies the selection before any reload clears the rows it points to.
            var selected = Grid.SelectedItems.Cast<DnsCacheItem>().ToArray();
            if (selected.Length == 0) return;
            foreach (var row in selected)
                _proxy.RemoveFromCache(row.Name, row.TypeCode);
            Reload();
        }

        private void OnProxyCacheChanged()
        {
            // Rows is bound to the grid, so changes must run on the UI thread; events from other
            // threads are queued there asynchronously.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(Reload));
            }
            else
            {
                Reload();
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);
            // Without this, the proxy's event keeps the closed window alive and still reloading.
            _proxy.CacheChanged -= OnProxyCacheChanged;
        }
    }
}
