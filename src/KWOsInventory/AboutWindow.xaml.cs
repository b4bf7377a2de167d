/*
 * Dialog that shows the running assembly version, trimmed to three parts such as 1.4.2, and closes
 * on OK.
 */
using System.Reflection;
using System.Windows;

namespace KWOsInventory
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            runVer.Text = "  v" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
