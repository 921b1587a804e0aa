/*
 * Gives the workspace views an editable copy of one field descriptor. Its name and type name are
 * plain strings that raise change notifications, and GetBLLObject builds a new descriptor from
 * them, passing the attributes back as they came in.
 */
using System;
using DynORM.Interfaces;
using DynORM.ValueObjects;
using GenericClient.Interfaces;

namespace GenericClient.Modules.MainWorkspace.ViewModels
    {
    /// <summary>
    /// A column being edited: its name and its type, named as the type's full name (one of the
    /// workspace's AvailableTypes).
    /// </summary>
    public class FieldDescriptorViewModel : ViewModelBase
        {
        private string fieldName = "Field";
        /// <summary>
        /// The type is held as its name so views can bind to a string. A new field starts as a
        /// string field.
        /// </summary>
        private string fieldType = typeof(string).ToString();
        /// <summary>
        /// Not editable here. A new field gets an empty array; a field built from a descriptor
        /// keeps that descriptor's attributes.
        /// </summary>
        private object[] attributes = new object[0];

        public FieldDescriptorViewModel()
            {
            Title = fieldName;
            }

        public FieldDescriptorViewModel(IFieldDescriptor BLLRef)
            {
            fieldName = BLLRef.FieldName;
            fieldType = BLLRef.FieldType.ToString();
            attributes = BLLRef.Attributes;
            Title = fieldName;
            }

        public string FieldName
            {
            get { return fieldName; }
            set
                {
                fieldName = value;
                // Title follows the name, so whatever shows Title changes with each rename.
                Title = value;
                OnPropertyChanged("FieldName");
                }
            }

        public string FieldType
            {
            get { return fieldType; }
            set
                {
                fieldType = value;
                OnPropertyChanged("FieldType");
                }
            }

        public IFieldDescriptor GetBLLObject()
            {
            // Type.GetType with true throws when the stored name doesn't resolve, so a bad type
            // name fails here.
            return new FieldDescriptor(Type.GetType(fieldType, true), fieldName, attributes);
            }
        }
    }
