using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using GenericClient.Modules.Connection.ViewModels;

namespace GenericClient.Modules.Connection.Views
{
    /// <summary>
    /// Interaction logic for ConnectionView.xaml
    /// </summary>
    public partial class ConnectionView : Window
    {
        public ConnectionView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// PasswordBox.Password cannot be data-bound, so the user and password are copied into the
        /// controls by hand, at first and when the DBMS type changes.
        /// </summary>
        private void ConnectionView_Loaded(object sender, RoutedEventArgs e)
        {
            ConnectionDialogViewModel vm = this.DataContext as ConnectionDialogViewModel;

            if (vm != null)
            {
                this.tbUser.Text = vm.UserName;
                this.pbPassword.Password = vm.UserToken;
                // Another DBMS type brings its own default user and password.
                vm.PropertyChanged += (s, args) =>
                {
                    if (args.PropertyName == "DBMSType")
                    {
                        this.tbUser.Text = vm.UserName;
                        this.pbPassword.Password = vm.UserToken;
                    }
                };
            }
        }

        /// <summary>
        /// Logs in through the view model, then closes the dialog as accepted. A failed login keeps
        /// the dialog open and shows the failure where a test's result shows.
        /// </summary>
        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            ConnectionDialogViewModel vm = this.DataContext as ConnectionDialogViewModel;

            // The server box writes its text when it loses focus (each change of server asks it
            // for its databases), so Enter there moves the focus first.
            ((Button)sender).Focus();

            if (vm != null)
            {
                vm.LoginCommand.Execute(null);
                if (!vm.IsConnectionEstablished)
                {
                    vm.TestConnectionRes = "Error";
                    return;
                }
            }

            this.DialogResult = true;
        }

        /// <summary>
        /// Pushes the typed text back to the view model, to match the manual wiring of the
        /// password.
        /// </summary>
        private void tbUser_TextChanged(object sender, EventArgs e)
        {
            ConnectionDialogViewModel vm = this.DataContext as ConnectionDialogViewModel;

            if (vm != null)
            {
                vm.UserName = this.tbUser.Text;
            }
        }

        /// <summary>
        /// Also fires when Loaded sets Password, which writes the same value back.
        /// </summary>
        private void pbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ConnectionDialogViewModel vm = this.DataContext as ConnectionDialogViewModel;

            if (vm != null)
            {
                vm.UserToken = ((PasswordBox)sender).Password;
            }
        }
    }
}
