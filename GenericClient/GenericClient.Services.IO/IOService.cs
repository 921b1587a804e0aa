using System;
using System.Windows;
using GenericClient.Interfaces;
using GenericClient.Services.IO.ViewModels;
using GenericClient.Services.IO.Views;
using Microsoft.Win32;
using DynORM.Interfaces;
using System.Collections.Generic;

namespace GenericClient.Services.IO {
 /// <summary>
 /// Класс, реализующий функциональность оболочки UI
 /// </summary>
 public class IOService : IIOService, IService {
  private IServiceCatalog serviceCatalog;
  /// <summary>
  /// Holds the first instance built. Current returns null until the catalog creates one.
  /// </summary>
  private static IOService instance;

  /// <summary>
  /// Текущий экземпляр сервиса
  /// </summary>
  public static IOService Current {
   get { return instance; }
  }

  private object lockObject = new object();

  /// <summary>
  /// Инициализирующий конструктор, срабатывающий при создании сервиса каталогом
  /// </summary>
  /// <param name="serviceCatalog"></param>
  private IOService(IServiceCatalog serviceCatalog) {
   // Only the first instance becomes Current and keeps the catalog. Later instances are left
   // without a catalog.
   if(object.ReferenceEquals(instance, null)) {
    this.serviceCatalog = serviceCatalog;
    instance = this;
   }
  }

  /// <summary>
  /// Функция, открывающая стандартное окно диалога выбора и выдающая выбранный файл
  /// </summary>
  /// <returns></returns>
  public string OpenFile() {

   // Stays empty when the user cancels the picker.
   string resultStr = string.Empty;

   OpenFileDialog openFileDialog = new OpenFileDialog();
   if(openFileDialog.ShowDialog() == true) resultStr = openFileDialog.FileName;

   return resultStr;
  }

  public string SaveFile() {
   // Stays empty when the user cancels the picker.
   string result = string.Empty;
   SaveFileDialog saveFileDialog = new SaveFileDialog();

   if(saveFileDialog.ShowDialog() == true) {
    result = saveFileDialog.FileName;
   }

   return result;
  }

  public void ShowChild(Window owner) {
  }

  /// <summary>
  /// Процедура отображения сообщения
  /// </summary>
  /// <param name="content">составляющие сообщения</param>
  /// <param name="caption"></param>
  public void ShowMessageBox(string content, string caption) {
   MessageBox.Show(content, caption);
  }

  public IEnumerable<Type> DependedOn {
   // A new empty list on every read, since this service depends on no other service.
   get { return new List<Type>(); }
  }

  public void OnDependencySatisfied() {
  }

  /// <summary>
  /// Запрашивает у пользователя информацию для идентификации дескриптора отношения
  /// </summary>
  /// <param name="caption"></param>
  /// <returns></returns>
  public string RequstRowDescriptorIdentity(string caption) {
   RowDescIDView view = new RowDescIDView();
   RowDescIDViewModel viewModel = new RowDescIDViewModel(caption);
   view.DataContext = viewModel;
   // The table name is returned only when the user confirms the dialog. Cancel gives an empty
   // string.
   if(view.ShowDialog() == true) {
    string result = viewModel.TableName;
    viewModel.Dispose();
    return result;
   }
   return string.Empty;
  }
  /// <summary>
  /// Запрашивает у пользователя информацию для идентификации строки
  /// </summary>
  /// <param name="caption"></param>
  /// <param name="pkDescriptor"></param>
  /// <returns></returns>
  public IPrimaryKey RequestRowIdentity(string caption, IPrimaryKeyDescriptor pkDescriptor) {
   RowIDView view = new RowIDView();
   RowIDViewModel viewModel = new RowIDViewModel(caption, pkDescriptor);
   view.DataContext = viewModel;
   // Only a confirmed dialog yields a key, built from the values entered. Cancel returns null, so
   // callers must check for it.
   if(view.ShowDialog() == true) {
    IPrimaryKey result = viewModel.PrimaryKey;
    viewModel.Dispose();
    return result;
   }
   return null;
  }
 }
}
