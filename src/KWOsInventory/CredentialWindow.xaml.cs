/*
 * Dialog that collects a user name and password; OK is accepted only with a non-blank user name,
 * which is returned trimmed while the password is passed through unchanged.
 */
using System.Windows;

namespace KWOsInventory
{
    public partial class CredentialWindow : Window
    {
        public CredentialWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => txtUser.Focus();
        }

        public string UserName { get { return txtUser.Text.Trim(); } }
        public string Password { get { return txtPass.Password; } }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (UserName.Length == 0)
            {
                MessageBox.Show(this, "Enter a user name.", Title);
                return;
            }
            DialogResult = true;
        }
    }
}
