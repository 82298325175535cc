/*
 * Builds the list of network adapters a user may pick as the one whose DNS gets redirected, and
 * shows it in a modal picker. GetFilteredInterfaces is static so callers can run the same filter
 * without opening the window. The constructor fills the bound Interfaces collection from it once.
 * The dialog reports its outcome through DialogResult, and Selected is set only by OK; Cancel
 * leaves it null.
 */
namespace CALDAFEN.DNS.Resolve.Monitor
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// One adapter row: Name is the adapter's connection name, AdapterName holds its description,
    /// and IPAddresses is a comma-joined list of its usable IPv4 addresses.
    /// </summary>
    public class InterfaceEntry
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string AdapterName { get; set; } = string.Empty;
        public string IPAddresses { get; set; } = string.Empty;
        public string DisplayName {
            get {
                if (!string.IsNullOrEmpty(this.IPAddresses))
                {
                    return $"[{this.IPAddresses}]{this.AdapterName} - {this.Name} ({this.Id})";
                }
                return $"{this.AdapterName} - {this.Name} ({this.Id})";
            }
        }
    }

    public partial class InterfaceSelectionWindow : Window
    {
        public ObservableCollection<InterfaceEntry> Interfaces { get; } = new();
        public InterfaceEntry? Selected { get; private set; }

        public InterfaceSelectionWindow()
        {
            this.InitializeComponent();
            // The collection instance is bound once and never replaced, only cleared and refilled,
            // so the list follows its changes.
            this.InterfacesList.ItemsSource = this.Interfaces;
            this.LoadInterfaces();
        }

        private void LoadInterfaces()
        {
            // Clearing first means a repeated load replaces the rows instead of appending
            // duplicates.
            this.Interfaces.Clear();
            foreach (var iface in GetFilteredInterfaces())
            {
                this.Interfaces.Add(iface);
            }
        }

        /// <summary>
        /// Keeps an adapter only if it is up, is Ethernet or Wi-Fi, matches none of the blocked
        /// words, and has at least one IPv4 address outside 127.x and 169.254.x. Order follows the
        /// system enumeration.
        /// </summary>
        public static List<InterfaceEntry> GetFilteredInterfaces()
        {
            var list = new List<InterfaceEntry>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }
                if (nic.NetworkInterfaceType != NetworkInterfaceType.Ethernet &&
                    nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
                {
                    continue;
                }

                var name = nic.Name ?? string.Empty;
                var desc = nic.Description ?? string.Empty;
                var cmp = StringComparison.OrdinalIgnoreCase;
                // Case-insensitive substring test on both name and description, so a hit in either
                // drops the adapter; short words such as "tap", "tun" and "wan" also match inside
                // longer words.
                var blocked =
                    name.IndexOf("virtual", cmp) >= 0 ||
                    desc.IndexOf("virtual", cmp) >= 0 ||
                    name.IndexOf("hyper-v", cmp) >= 0 ||
                    desc.IndexOf("hyper-v", cmp) >= 0 ||
                    name.IndexOf("vmware", cmp) >= 0 ||
                    desc.IndexOf("vmware", cmp) >= 0 ||
                    name.IndexOf("virtualbox", cmp) >= 0 ||
                    desc.IndexOf("virtualbox", cmp) >= 0 ||
                    name.IndexOf("bluetooth", cmp) >= 0 ||
                    desc.IndexOf("bluetooth", cmp) >= 0 ||
                    name.IndexOf("loopback", cmp) >= 0 ||
                    desc.IndexOf("loopback", cmp) >= 0 ||
                    name.IndexOf("tap", cmp) >= 0 ||
                    desc.IndexOf("tap", cmp) >= 0 ||
                    name.IndexOf("tun", cmp) >= 0 ||
                    desc.IndexOf("tun", cmp) >= 0 ||
                    name.IndexOf("pseudo", cmp) >= 0 ||
                    desc.IndexOf("pseudo", cmp) >= 0 ||
                    name.IndexOf("miniport", cmp) >= 0 ||
                    desc.IndexOf("miniport", cmp) >= 0 ||
                    name.IndexOf("wan", cmp) >= 0 ||
                    desc.IndexOf("wan", cmp) >= 0 ||
                    name.IndexOf("docker", cmp) >= 0 ||
                    desc.IndexOf("docker", cmp) >= 0 ||
                    name.IndexOf("wsl", cmp) >= 0 ||
                    desc.IndexOf("wsl", cmp) >= 0 ||
                    name.IndexOf("npcap", cmp) >= 0 ||
                    desc.IndexOf("npcap", cmp) >= 0 ||
                    name.IndexOf("container", cmp) >= 0 ||
                    desc.IndexOf("container", cmp) >= 0 ||
                    name.IndexOf("vethernet", cmp) >= 0 ||
                    desc.IndexOf("vethernet", cmp) >= 0;

                if (blocked)
                {
                    continue;
                }

                // Only IPv4 unicast addresses count, with loopback and link-local ones dropped, so
                // an adapter holding only a 169.254 address is skipped by the check below.
                var ips = nic.GetIPProperties().UnicastAddresses
                    .Select(a => a.Address)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.ToString())
                    .Where(ip => !ip.StartsWith("127.") && !ip.StartsWith("169.254."))
                    .ToList();

                if (ips.Count == 0)
                {
                    continue;
                }

                var ipStr = string.Join(", ", ips);
                // Name is what MainWindow later passes to netsh, so it must stay the connection
                // name rather than the description.
                list.Add(new InterfaceEntry { Id = nic.Id, Name = name, AdapterName = desc, IPAddresses = ipStr });
            }

            return list;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // SelectedItem is null when no row is highlighted while DialogResult is still true, so
            // callers must check Selected too.
            this.Selected = this.InterfacesList.SelectedItem as InterfaceEntry;
            this.DialogResult = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
