/*
 * Connecting builds an OU tree from the directory, and selecting a node queries its computers into
 * a filtered, sorted grid and a summary grid; the visible rows can then be exported to CSV or PDF.
 * Directory work runs on pool threads inside RunBusy, which locks the top bar and tree and reports
 * failures, and results are applied back on the UI thread. Queries do nothing until a connect
 * succeeds and sets _reader. Each query replaces _view and _scopeText, which filtering and export
 * then read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace KWOsInventory
{
    public partial class MainWindow : Window
    {
        // A computer that hasn't logged on within this many days counts as
        // stale in the status line.
        private const int StaleDays = 90;

        private static readonly Brush StatusInk = new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0xA0));
        private static readonly Brush StatusError = new SolidColorBrush(Color.FromRgb(0xFF, 0x55, 0x55));

        /// <summary>
        /// Set only after a connect fully succeeds and null until then, which makes
        /// LoadComputersAsync return without doing anything.
        /// </summary>
        private AdReader _reader;
        /// <summary>
        /// Replaced on every ShowRows call; the filter box and both exports work from it.
        /// </summary>
        private ListCollectionView _view;
        /// <summary>
        /// Describes the scope of the last successful query and goes into the PDF header; it is
        /// empty before any query.
        /// </summary>
        private string _scopeText = "";

        public MainWindow()
        {
            InitializeComponent();

            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            verText.Text = "  v" + v.Major + "." + v.Minor;

            // Pre-fill the domain box with the logged-on user's DNS domain.
            txtDomain.Text = Environment.GetEnvironmentVariable("USERDNSDOMAIN") ?? "";
            // Starting with an empty view means _view is set from construction on, and the grid
            // already shows its default sort.
            ShowRows(new List<ComputerRow>());
        }

        private void Status(string message) { Status(message, "INFO"); }

        /// <summary>
        /// Any level other than "ERROR" uses the grey ink. Every message is also passed to
        /// SessionLog.Write with its level.
        /// </summary>
        private void Status(string message, string level)
        {
            lblStatus.Text = message;
            lblStatus.Foreground = level == "ERROR" ? StatusError : StatusInk;
            SessionLog.Write(level, message);
        }

        // Every connect and query goes through here: busy cursor, controls
        // locked, errors surfaced.
        private async Task RunBusy(Func<Task> action)
        {
            // Disabling the top bar and the tree stops a second connect or query from being
            // started from those controls while this one runs.
            Mouse.OverrideCursor = Cursors.Wait;
            topBar.IsEnabled = false;
            tree.IsEnabled = false;
            try
            {
                await action();
            }
            catch (Exception err)
            {
                // Exceptions are shown here and swallowed, so callers that await RunBusy carry on
                // normally after a failure.
                string msg = err.Message.Trim();
                Status("Error: " + msg, "ERROR");
                MessageBox.Show(this, msg, "AD OS Inventory",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after success and failure alike, so the controls and the cursor are always
                // restored.
                topBar.IsEnabled = true;
                tree.IsEnabled = true;
                Mouse.OverrideCursor = null;
            }
        }

        // ---- Connect -------------------------------------------------------

        private async void Connect_Click(object sender, RoutedEventArgs e) { await ConnectAsync(); }

        private async void Domain_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) await ConnectAsync();
        }

        private async Task ConnectAsync()
        {
            // Both stay null unless alternate credentials are asked for. Cancelling that dialog
            // abandons the connect before anything changes.
            string user = null, password = null;
            if (chkCred.IsChecked == true)
            {
                CredentialWindow cred = new CredentialWindow();
                cred.Owner = this;
                if (cred.ShowDialog() != true) return;
                user = cred.UserName;
                password = cred.Password;
            }

            string server = txtDomain.Text.Trim();
            // A fresh reader is built for each attempt and stored in _reader only after it has
            // connected and listed containers, so a failed attempt leaves the previous connection
            // usable.
            AdReader reader = new AdReader(server, user, password);
            await RunBusy(async () =>
            {
                Status("Connecting to " + (server.Length > 0 ? server : "the current domain")
                       + (user != null ? " as " + user : "") + "...");
                // Connect and GetContainers block, so both run on a pool thread. The code after
                // the await resumes on the UI thread and can touch controls.
                List<string> containers = await Task.Run(() =>
                {
                    reader.Connect();
                    return reader.GetContainers();
                });
                // Must come before BuildTree, which reads the domain name and DN from _reader.
                _reader = reader;
                BuildTree(containers);
                ShowRows(new List<ComputerRow>());
                gridSummary.ItemsSource = null;
                Status("Connected to " + reader.DomainName + " - " + containers.Count
                       + " OUs/containers. Click one to list its computers.");
            });
        }

        private void BuildTree(List<string> containerDns)
        {
            tree.Items.Clear();
            TreeViewItem root = new TreeViewItem();
            root.Header = _reader.DomainName + "  (whole domain)";
            // Each node's Tag holds its DN, which LoadComputersAsync reads back as the search
            // base.
            root.Tag = _reader.DomainDN;
            tree.Items.Add(root);

            // Parents first: a child DN always has strictly more RDNs than
            // its parent, so sorting by RDN count places every parent before
            // any of its children is added.
            Dictionary<string, TreeViewItem> byDn =
                new Dictionary<string, TreeViewItem>(StringComparer.OrdinalIgnoreCase);
            byDn[_reader.DomainDN] = root;

            // For example, OU=A,DC=x,DC=y has three RDNs and OU=B,OU=A,DC=x,DC=y has four, so A is
            // placed first. Siblings at the same depth then come in leaf-name order, which is also
            // the order they are added.
            List<string> ordered = containerDns
                .OrderBy(d => Dn.Split(d).Length)
                .ThenBy(d => Dn.Leaf(d), StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            foreach (string dn in ordered)
            {
                TreeViewItem item = new TreeViewItem();
                item.Header = Dn.Leaf(dn);
                item.Tag = dn;
                TreeViewItem parent;
                (byDn.TryGetValue(Dn.Parent(dn), out parent) ? parent : root).Items.Add(item);
                byDn[dn] = item;
            }
            root.IsExpanded = true;
        }

        private async void Tree_SelectedItemChanged(object sender,
            RoutedPropertyChangedEventArgs<object> e)
        {
            await LoadComputersAsync();
        }

        private async void Scope_Click(object sender, RoutedEventArgs e)
        {
            // Re-runs the query for the current selection, picking up the current state of chkSub.
            if (tree.SelectedItem != null) await LoadComputersAsync();
        }

        private async Task LoadComputersAsync()
        {
            // There is nothing to query before a connect or while no node is selected.
            if (_reader == null) return;
            TreeViewItem item = tree.SelectedItem as TreeViewItem;
            if (item == null) return;

            // The reader, DN and sub-OU flag are captured on the UI thread, so the background
            // query touches no controls and is not affected by a later reconnect.
            AdReader reader = _reader;
            string dn = (string)item.Tag;
            bool sub = chkSub.IsChecked == true;
            // The domain root is labelled with the domain name; other nodes use their friendly
            // path.
            string where = String.Equals(dn, reader.DomainDN, StringComparison.OrdinalIgnoreCase)
                ? reader.DomainName + " (whole domain)" : Dn.FriendlyPath(dn);
            string scope = sub ? "including sub-OUs" : "this OU only";

            await RunBusy(async () =>
            {
                Status("Reading computers in " + where + " (" + scope + ")...");
                List<ComputerRow> rows = await Task.Run(() => reader.GetComputers(dn, sub));
                ShowRows(rows);
                gridSummary.ItemsSource = Inventory.Summarize(rows);
                _scopeText = where + ", " + scope;
                // A computer counts as stale if its last logon is before now minus 90 days or none
                // is recorded. One last seen 100 days ago counts; one seen 30 days ago does not.
                DateTime cutoff = DateTime.Now.AddDays(-StaleDays);
                Status(Inventory.Plural(rows.Count, "computer") + " in '" + where + "' (" + scope
                       + "). " + rows.Count(r => !r.Enabled) + " disabled. "
                       + rows.Count(r => r.LastLogon == null || r.LastLogon.Value < cutoff)
                       + " not logged on in " + StaleDays + "+ days (or never).");
            });
        }

        // ---- Search and counts ---------------------------------------------

        private void ShowRows(List<ComputerRow> rows)
        {
            // The filter reads the text box each time it is evaluated, so Filter_TextChanged only
            // needs Refresh to apply new text.
            _view = new ListCollectionView(rows);
            _view.Filter = delegate(object o) { return Matches((ComputerRow)o, txtFilter.Text.Trim()); };
            _view.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            grid.ItemsSource = _view;
            // New source: DataGrid forgets the sort glyph with it.
            foreach (DataGridColumn col in grid.Columns) col.SortDirection = null;
            // The first column gets the ascending glyph to show the default sort.
            grid.Columns[0].SortDirection = ListSortDirection.Ascending;
        }

        private static bool Matches(ComputerRow r, string f)
        {
            // An empty filter shows every row. Otherwise a case-insensitive substring match in
            // Name, OS, OU, Release or Version is enough, so "22h2" matches release "22H2".
            // DnsName and Enabled are not searched.
            return f.Length == 0 || Has(r.Name, f) || Has(r.OS, f) || Has(r.OU, f)
                || Has(r.Release, f) || Has(r.Version, f);
        }

        private static bool Has(string s, string f)
        {
            return s != null && s.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void Filter_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_view != null) _view.Refresh();
        }

        private List<ComputerRow> VisibleRows()
        {
            // Enumerating the view yields only rows that pass the filter, in the view's current
            // sort order, so exports match what the grid shows.
            return _view == null ? new List<ComputerRow>()
                : _view.Cast<ComputerRow>().ToList();
        }

        // ---- Export --------------------------------------------------------

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            List<ComputerRow> rows = VisibleRows();
            // An empty list means no query has run yet or the filter hides every row.
            if (rows.Count == 0) { MessageBox.Show(this, "Nothing to export yet.", "Export"); return; }
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "CSV (*.csv)|*.csv";
            dlg.FileName = "AD-OS-Inventory-" + DateTime.Now.ToString("yyyyMMdd") + ".csv";
            if (dlg.ShowDialog(this) != true) return;
            // Runs synchronously on the UI thread outside RunBusy, so it reports its own errors.
            try
            {
                CsvExport.Write(dlg.FileName, rows);
                Status("Exported " + Inventory.Plural(rows.Count, "row") + " to " + dlg.FileName);
            }
            catch (Exception err)
            {
                string msg = err.Message.Trim();
                Status("CSV export failed: " + msg, "ERROR");
                MessageBox.Show(this, msg, "Export CSV", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // The PDF is written off the UI thread.
        private async void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            List<ComputerRow> rows = VisibleRows();
            if (rows.Count == 0) { MessageBox.Show(this, "Nothing to export yet.", "Export"); return; }
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "PDF (*.pdf)|*.pdf";
            dlg.FileName = "AD-OS-Inventory-" + DateTime.Now.ToString("yyyyMMdd") + ".pdf";
            if (dlg.ShowDialog(this) != true) return;

            string path = dlg.FileName;
            // The header is filled from controls here, on the UI thread, before the work moves to
            // a pool thread.
            PdfReport.Header header = new PdfReport.Header();
            // Before any connect, _reader is null and the domain is left blank.
            header.Domain = _reader?.DomainName ?? "";
            header.Scope = _scopeText;
            header.Filter = txtFilter.Text.Trim();
            header.StaleDays = StaleDays;
            await RunBusy(async () =>
            {
                Status("Writing PDF for " + Inventory.Plural(rows.Count, "computer") + "...");
                // PdfReport.Write returns the page count shown in the final status.
                int pages = await Task.Run(() => PdfReport.Write(path, rows, header));
                Status("Saved PDF: " + Inventory.Plural(rows.Count, "computer") + ", "
                       + Inventory.Plural(pages, "page") + " - " + path);
            });
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }

        // ---- Title bar -----------------------------------------------------

        private void Min_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void Max_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal : WindowState.Maximized;
        }
        private void CloseWin_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
