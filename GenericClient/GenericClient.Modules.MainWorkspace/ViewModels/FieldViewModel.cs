/*
 * Editable wrapper around one IField. The constructor copies the field's name, type and value, and
 * the field name also becomes the Title. The FieldValue setter takes text from the UI and parses
 * it into the CLR type held in fieldType. GetBLLObject builds a fresh Field from the current
 * state, so edits reach the business layer only through that call.
 */
using System;
using DynORM.Interfaces;
using GenericClient.Interfaces;
using DynORM.ValueObjects;
using DynORM.TypeMappingSubsystem;
using System.Globalization;

namespace GenericClient.Modules.MainWorkspace.ViewModels
    {
    public class FieldViewModel : ViewModelBase
        {
        /// <summary>
        /// The values are copied, so later edits here do not change BLLRef.
        /// </summary>
        public FieldViewModel(IField BLLRef)
            {
            this.Title = BLLRef.FieldName;

            this.fieldName = BLLRef.FieldName;
            this.fieldType = BLLRef.FieldType;
            this.fieldValue = BLLRef.FieldValue;
            }

        /// <summary>
        /// Each call returns a new Field built from the current name, type and value.
        /// </summary>
        public IField GetBLLObject()
            {
            return new Field(this.fieldType, this.fieldName, this.fieldValue);
            }

        private string fieldName;
        public string FieldName
            {
            get
                {
                return fieldName;
                }

            set
                {
                fieldName = value;
                OnPropertyChanged("FieldName");
                }
            }

        private Type fieldType;
        public Type FieldType
            {
            get
                {
                return fieldType;
                }

            set
                {
                fieldType = value;
                OnPropertyChanged("FieldType");
                }
            }

        private object fieldValue;
        public object FieldValue
            {
            get
                {
                return fieldValue;
                }

            set
                {
                // The setter expects text, and any non-string value makes this cast throw. A null
                // string falls through to the type checks: a string field is set to null, and
                // every listed TryParse fails, so the old value is kept.
                string val = (string)value;
                // "null" in any letter case, such as "NULL", clears the value whatever the field
                // type is, including non-nullable ones.
                if(string.Compare(val, "null", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                    fieldValue = null;
                    }
                else
                    {
                    // Each type is tested with its own if, and at most one can match fieldType.
                    // For a type that is not listed, the old value stays but PropertyChanged is
                    // still raised at the end.
                    if(this.fieldType == typeof(string))
                        {
                        fieldValue = val;
                        }

                    // Each check accepts the plain type and also the type that
                    // Types.GetCLRNullableType returns for it.
                    if(this.fieldType == typeof(Guid) || 
                       this.fieldType == Types.GetCLRNullableType(typeof(Guid)))
                        {
                        Guid guidVal;
                        // A failed parse returns before OnPropertyChanged, so the previous value
                        // and the bound UI stay as they were. For example, "abc" for a Guid field
                        // changes nothing.
                        if(Guid.TryParse(val, out guidVal) == false)
                            {
                            return;
                            }
                        fieldValue = guidVal;
                        }

                    if(this.fieldType == typeof(DateTime) ||
                       this.fieldType == Types.GetCLRNullableType(typeof(DateTime)))
                        {
                        DateTime dateVal;
                        // DateTime.TryParse uses the current culture, so the accepted formats
                        // depend on the user's settings.
                        if(DateTime.TryParse(val, out dateVal) == false)
                            {
                            return;
                            }
                        fieldValue = dateVal;
                        }

                    if(this.fieldType == typeof(int) ||
                       this.fieldType == Types.GetCLRNullableType(typeof(int)))
                        {
                        int intVal;
                        // The integer parsers use the current culture and reject values outside
                        // the type's range. For example, "40000" fails for short.
                        if(int.TryParse(val, out intVal) == false)
                            {
                            return;
                            }
                        fieldValue = intVal;
                        }
                    if(this.fieldType == typeof(short) ||
                       this.fieldType == Types.GetCLRNullableType(typeof(short)))
                        {
                        short shortVal;
                        if(short.TryParse(val, out shortVal) == false)
                            {
                            return;
                            }
                        fieldValue = shortVal;
                        }
                    if(this.fieldType == typeof(long) ||
                       this.fieldType == Types.GetCLRNullableType(typeof(long)))
                        {
                        long longVal;
                        if(long.TryParse(val, out longVal) == false)
                            {
                            return;
                            }
                        fieldValue = longVal;
                        }

                    if(this.fieldType == typeof(bool) ||
                       this.fieldType == Types.GetCLRNullableType(typeof(bool)))
                        {
                        bool boolVal;
                        // bool.TryParse accepts only "true" or "false" in any letter case, so "1"
                        // is rejected.
                        if(bool.TryParse(val, out boolVal) == false)
                            {
                            return;
                            }
                        fieldValue = boolVal;
                        }

                    if (this.fieldType == typeof(decimal) ||
                        this.fieldType == Types.GetCLRNullableType(typeof(decimal)))
                        {
                        decimal decVal;
                        // NumberStyles.Any with the en-GB culture fixes "." as the decimal
                        // separator and "," as the group separator. It also allows a currency
                        // symbol, an exponent and parentheses. For example, "1,234.5" becomes
                        // 1234.5 and "(5)" becomes -5, whatever the machine's culture is.
                        NumberStyles styles = NumberStyles.Any;

                        if (decimal.TryParse(val, styles, CultureInfo.CreateSpecificCulture("en-GB"), out decVal) == false)
                            {
                            return;
                            }
                        fieldValue = decVal;
                        }

                    if (this.fieldType == typeof(double) ||
                        this.fieldType == Types.GetCLRNullableType(typeof(double)))
                        {
                        double dblVal;
                        NumberStyles styles = NumberStyles.Any;

                        // The double value uses the same fixed culture and styles as decimal, so
                        // "2.5E3" parses to 2500.
                        if (double.TryParse(val, styles, CultureInfo.CreateSpecificCulture("en-GB"), out dblVal) == false)
                            {
                            return;
                            }
                        fieldValue = dblVal;
                        }

                    if (this.fieldType == typeof(float) ||
                        this.fieldType == Types.GetCLRNullableType(typeof(float)))
                        {
                        float fltVal;
                        NumberStyles styles = NumberStyles.Any;

                        // The float value uses the same fixed culture and styles as the decimal
                        // and double values.
                        if (float.TryParse(val, styles, CultureInfo.CreateSpecificCulture("en-GB"), out fltVal) == false)
                            {
                            return;
                            }
                        fieldValue = fltVal;
                        }
                    }

                // Reached only after a "null" input, a successful parse or an unlisted type.
                OnPropertyChanged("FieldValue");
                }
            }
        }
    }
