/*
 * Code-behind of a dialog whose OK button sets DialogResult to true, which closes it and becomes
 * what ShowDialog returns.
 */
using System.Windows;

namespace GenericClient.Services.IO.Views
{
    public partial class RowDescIDView : Window
    {
        public RowDescIDView()
        {
            this.InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
