/*
 * Holds one field for editing, built either from an existing field with its value or from a
 * descriptor with no value; typed text is parsed into the field's type, and GetBLLObject turns the
 * current state back into a Field.
 */
using System;
using GenericClient.Interfaces;
using DynORM.Interfaces;
using DynORM.ValueObjects;
using DynORM.TypeMappingSubsystem;
using System.Windows.Input;

namespace GenericClient.Services.IO.ViewModels {
 public class FieldViewModel : ViewModelBase {
  private string fieldName;
  private Type fieldType;
  private object fieldValue;
  private FieldViewModel() {
   NewGuidCommand = new RelayCommand((object param) => OnNewGuid());
  }
  public FieldViewModel(IField BLLRef)
   : this() {
   Title = BLLRef.FieldName;

   fieldName = BLLRef.FieldName;
   fieldType = BLLRef.FieldType;
   fieldValue = BLLRef.FieldValue;
  }
  /// <summary>
  /// A descriptor carries no value, so fieldValue starts as null.
  /// </summary>
  public FieldViewModel(IFieldDescriptor BLLRef)
   : this() {
   Title = BLLRef.FieldName;

   fieldName = BLLRef.FieldName;
   fieldType = BLLRef.FieldType;
  }

  public ICommand NewGuidCommand {
   private set;
   get;
  }
  /// <summary>
  /// Stores a Guid directly, bypassing the text parsing in FieldValue.
  /// </summary>
  public void OnNewGuid() {
   fieldValue = Guid.NewGuid();
   OnPropertyChanged("FieldValue");
  }
  public IField GetBLLObject() {
   return new Field(fieldType, fieldName, fieldValue);
  }

  public string FieldName {
   get { return fieldName; }
   set { fieldName = value; OnPropertyChanged("FieldName"); }
  }
  public Type FieldType {
   get { return fieldType; }
   set { fieldType = value; OnPropertyChanged("FieldType"); }
  }
  public object FieldValue {
   get { return fieldValue; }
   set {
    // Expects text; null in any letter case, e.g. NULL, clears the value.
    string tmpValue = (string)value;
    if(string.Compare(tmpValue, "null", StringComparison.OrdinalIgnoreCase) == 0) fieldValue = null;
    else {
     if(fieldType == typeof(string)) {
      fieldValue = tmpValue;
     }
     if(fieldType == typeof(int) || fieldType == Types.GetCLRNullableType(typeof(int))) {
      int t = 0;
      // Text that fails to parse, e.g. abc for an int field, returns early: the old value stays
      // and no change is raised.
      if(!int.TryParse(tmpValue, out t)) return;
      fieldValue = t;
     }
     if(fieldType == typeof(bool) || fieldType == Types.GetCLRNullableType(typeof(bool))) {
      bool t = false;
      if(!bool.TryParse(tmpValue, out t)) return;
      fieldValue = t;
     }
     if(fieldType == typeof(Guid) || fieldType == Types.GetCLRNullableType(typeof(Guid))) {
      Guid t = Guid.Empty;
      if(!Guid.TryParse(tmpValue, out t)) return;
      fieldValue = t;
     }
     if(fieldType == typeof(double) || fieldType == Types.GetCLRNullableType(typeof(double))) {
      double t = 0;
      if(!double.TryParse(tmpValue, out t)) return;
      fieldValue = t;
     }
    }
    // For types no branch covers, the value stays but the change is still raised.
    OnPropertyChanged("FieldValue");
   }
  }
 }

}
