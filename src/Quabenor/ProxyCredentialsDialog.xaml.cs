/*
 * A modal prompt that names the proxy and, when one is given, the realm. OK sets DialogResult to
 * true, which closes the dialog, and the caller then reads UserName and Password.
 */
using System;
using System.Windows;

namespace Quabenor
{
    public partial class ProxyCredentialsDialog : Window
    {
        public ProxyCredentialsDialog(string proxy, string realm)
        {
            InitializeComponent();
            proxyText.Text = "The proxy " + proxy + " requires a user name and password.";
            realmText.Text = realm == null ? String.Empty : "Realm: " + realm;
        }

        public string UserName => userNameBox.Text;

        public string Password => passwordBox.Password;

        void OnOkClick(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
