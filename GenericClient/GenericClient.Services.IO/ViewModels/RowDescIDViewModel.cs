/*
 * Backs the dialog asking for a table name: the caption becomes the title, and
 * RequstRowDescriptorIdentity in IOService reads TableName once the dialog is accepted.
 */
using System.Windows;
using GenericClient.Interfaces;

namespace GenericClient.Services.IO.ViewModels {
    /// <summary>
    /// Класс, определяющий отображение окна запроса идентификатора таблицы
    /// </summary>
    public class RowDescIDViewModel : ViewModelBase {
        private string tableName;

        public RowDescIDViewModel(string caption) {
            Title = caption;
        }

        public string TableName {
            get { return tableName; }
            set {
                tableName = value; OnPropertyChanged("TableName");
            }
        }
    }
}
