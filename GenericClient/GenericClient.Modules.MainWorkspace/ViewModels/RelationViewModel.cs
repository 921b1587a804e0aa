/*
 * Editable mirror of a key relation. The constructor copies an IRelation's table, name and type,
 * and wraps each field in a FieldViewModel. For a foreign key it also copies the related table and
 * related fields. GetBLLObject goes the other way, building a new PrimaryKey or ForeignKey from
 * whatever the properties hold at that moment, so edits made through the bound properties and
 * collections end up in the result.
 */
using System.Collections.Generic;
using DynORM.Interfaces;
using System.Collections.ObjectModel;
using DynORM.ValueObjects;

namespace GenericClient.Modules.MainWorkspace.ViewModels
{
    public class RelationViewModel : GenericClient.Interfaces.ViewModelBase
    {
        RelationType relationType;
        string tableName;
        string name;
        string relatedTableName;

        ObservableCollection<FieldViewModel> fields = new ObservableCollection<FieldViewModel>();
        ObservableCollection<FieldViewModel> relatedFields = new ObservableCollection<FieldViewModel>();

        public RelationViewModel(IRelation BLLRef)
        {
            // Title and Name both start from the relation's name, but later edits to Name do not
            // change Title.
            Title = BLLRef.Name;
            tableName = BLLRef.TableName;
            name = BLLRef.Name;
            relationType = BLLRef.RelationType;

            foreach (IField field in BLLRef.Fields.Values)
                fields.Add(new FieldViewModel(field));

            // Only foreign keys carry a related side; for a primary key relatedTableName stays
            // null and relatedFields stays empty.
            if (relationType == RelationType.ForeignKey)
            {
                // The cast assumes that every relation reporting RelationType.ForeignKey also
                // implements IForeignKey; if one does not, an InvalidCastException is thrown.
                relatedTableName = ((IForeignKey)BLLRef).RelatedTableName;
                foreach (IField field in ((IForeignKey)BLLRef).RelatedFields.Values)
                    relatedFields.Add(new FieldViewModel(field));
            }
        }

        /// <summary>
        /// Each call builds new objects from the current state, including fresh field objects from
        /// each FieldViewModel. Any RelationType other than PrimaryKey or ForeignKey gives null.
        /// </summary>
        public IRelation GetBLLObject()
        {
            IRelation retVal = null;
            if (relationType == RelationType.PrimaryKey)
            {
                List<IField> innerFields = new List<IField>();
                foreach (FieldViewModel fieldViewModel in fields)
                    innerFields.Add(fieldViewModel.GetBLLObject());

                // Fields are passed in the order of the Fields collection.
                retVal = new PrimaryKey(tableName, innerFields, name);
            }
            else if (relationType == RelationType.ForeignKey)
            {
                List<IField> innerFields = new List<IField>();
                foreach (FieldViewModel fieldViewModel in fields)
                    innerFields.Add(fieldViewModel.GetBLLObject());
                List<IField> relInnerFields = new List<IField>();
                foreach (FieldViewModel fieldViewModel in relatedFields)
                    relInnerFields.Add(fieldViewModel.GetBLLObject());
                // Local and related fields are each passed in the order of their own collections.
                retVal = new ForeignKey(tableName, innerFields, relatedTableName, relInnerFields, name);
            }
            return retVal;
        }

        public RelationType RelationType
        {
            get { return relationType; }
            set
            {
                // Changing the type only changes which branch GetBLLObject takes. Switching to
                // ForeignKey does not fill RelatedTableName or RelatedFields.
                relationType = value;
                OnPropertyChanged("RelationType");
            }
        }

        public string TableName
        {
            get { return tableName; }
            set
            {
                tableName = value;
                OnPropertyChanged("TableName");
            }
        }

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                OnPropertyChanged("Name");
            }
        }

        public string RelatedTableName
        {
            get { return relatedTableName; }
            set
            {
                relatedTableName = value;
                OnPropertyChanged("RelatedTableName");
            }
        }

        public ObservableCollection<FieldViewModel> Fields
        {
            get { return fields; }
            set
            {
                // A replaced collection is the one GetBLLObject reads from then on, and the old
                // one is simply dropped.
                fields = value;
                OnPropertyChanged("Fields");
            }
        }

        public ObservableCollection<FieldViewModel> RelatedFields
        {
            get { return relatedFields; }
            set
            {
                relatedFields = value;
                OnPropertyChanged("RelatedFields");
            }
        }
    }
}
