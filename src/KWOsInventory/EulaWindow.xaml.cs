/*
 * License dialog that loads the embedded LICENSE.txt resource into the text box and enables Accept
 * only while the checkbox is ticked.
 */
using System.IO;
using System.Reflection;
using System.Windows;

namespace KWOsInventory
{
    public partial class EulaWindow : Window
    {
        public EulaWindow()
        {
            InitializeComponent();

            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("LICENSE.txt"))
            using (StreamReader reader = new StreamReader(s))
            {
                txtEula.Text = reader.ReadToEnd();
            }
        }

        private void Chk_Changed(object sender, RoutedEventArgs e)
        {
            btnAccept.IsEnabled = chkAccept.IsChecked == true;
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal dialog and becomes the value ShowDialog
            // returns; App exits unless it is true.
            DialogResult = true;
        }

        private void Decline_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
