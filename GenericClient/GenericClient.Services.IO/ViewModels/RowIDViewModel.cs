/*
 * Backs the dialog asking for a row's primary key: one FieldViewModel is made per field
 * descriptor, the user fills in their values, and reading PrimaryKey assembles them into a key for
 * the descriptor's table.
 */
using System.Collections.ObjectModel;
using GenericClient.Interfaces;
using DynORM.Interfaces;
using DynORM.ValueObjects;
using System.Collections.Generic;

namespace GenericClient.Services.IO.ViewModels {
 /// <summary>
 /// Класс, определяющий отображение окна запроса идентификатора строки
 /// </summary>
 public class RowIDViewModel : ViewModelBase {
  private string tableName;
  private ObservableCollection<FieldViewModel> fields = new ObservableCollection<FieldViewModel>();

  public RowIDViewModel(string caption, IPrimaryKeyDescriptor pkDescriptor) {
   Title = caption;
   tableName = pkDescriptor.TableName;

   // Fields keep the order of the descriptor dictionary's Values; an empty descriptor leaves the
   // list empty.
   foreach(IFieldDescriptor fd in pkDescriptor.FieldDescriptors.Values) {
    fields.Add(new FieldViewModel(fd));
   }
  }

  /// <summary>
  /// Функция поставляет ссылку на объект БЛЛ
  /// </summary>
  /// <returns></returns>
  private IPrimaryKey GetBLLObject() {
   List<IField> fld = new List<IField>();
   foreach(FieldViewModel column in fields) fld.Add(column.GetBLLObject());
   return new PrimaryKey(tableName, fld);
  }

  /// <summary>
  /// Built anew on each read from the current field values.
  /// </summary>
  public IPrimaryKey PrimaryKey {
   get {
    return GetBLLObject();
   }
  }

  public ObservableCollection<FieldViewModel> Fields {
   get { return fields; }
   set { fields = value; OnPropertyChanged("Fields"); }
  }
 }
}
