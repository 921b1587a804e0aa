/*
 * Code-behind of a dialog that closes with DialogResult true when OK is clicked.
 */
using System.Windows;

namespace GenericClient.Services.IO.Views
{
    public partial class RowIDView : Window
    {
        public RowIDView()
        {
            this.InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
