/*
 * Gives the workspace views an editable copy of a primary or foreign key: its name, table, kind,
 * related table and an ordered list of field view models. The descriptor constructor fills these
 * from an existing relation. GetBLLObject builds a new PrimaryKeyDescriptor or
 * ForeignKeyDescriptor from them, and reads the related table's primary key through the current
 * connection only when no related fields are held.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DynORM.Interfaces;
using DynORM.ValueObjects;
using GenericClient.Interfaces;

namespace GenericClient.Modules.MainWorkspace.ViewModels
    {
    /// <summary>
    /// A primary or foreign key being edited. A foreign key's fields pair in order with the
    /// primary key fields of the related table.
    /// </summary>
    public class RelationDescriptorViewModel : ViewModelBase
        {
        /// <summary>
        /// Used only by RelatedKey, to reach the current connection.
        /// </summary>
        private readonly IServiceCatalog serviceCatalog;
        private string tableName;
        private string name = "Relation";
        private RelationType relationType = RelationType.PrimaryKey;
        private string relatedTableName;
        /// <summary>
        /// Copied from a source foreign key. It is null for a new relation and after the related
        /// table changes, which makes GetBLLObject look the key up again.
        /// </summary>
        private IDictionary<int, IFieldDescriptor> relatedFieldDescriptors;
        private ObservableCollection<FieldDescriptorViewModel> fieldDescriptors = new ObservableCollection<FieldDescriptorViewModel>();

        public RelationDescriptorViewModel(IServiceCatalog serviceCatalog)
            {
            this.serviceCatalog = serviceCatalog;
            Title = name;
            }

        public RelationDescriptorViewModel(IServiceCatalog serviceCatalog, IRelationDescriptor BLLRef)
            : this(serviceCatalog)
            {
            tableName = BLLRef.TableName;
            name = BLLRef.Name;
            Title = name;
            relationType = BLLRef.RelationType;
            // The source dictionary's keys give the field order, so fields are added sorted by
            // key.
            foreach (IFieldDescriptor fd in BLLRef.FieldDescriptors.OrderBy(kv => kv.Key).Select(kv => kv.Value))
                fieldDescriptors.Add(new FieldDescriptorViewModel(fd));
            // Only a foreign key carries a related table and related fields. For any other
            // relation both stay null.
            IForeignKeyDescriptor fkd = BLLRef as IForeignKeyDescriptor;
            if (fkd != null)
                {
                relatedTableName = fkd.RelatedTableName;
                relatedFieldDescriptors = fkd.RelatedFieldDescriptors;
                }
            }

        public string TableName
            {
            get { return tableName; }
            set { tableName = value; OnPropertyChanged("TableName"); }
            }

        public string Name
            {
            get { return name; }
            set { name = value; Title = value; OnPropertyChanged("Name"); }
            }

        public RelationType RelationType
            {
            get { return relationType; }
            set { relationType = value; OnPropertyChanged("RelationType"); }
            }

        public string RelatedTableName
            {
            get { return relatedTableName; }
            set
                {
                relatedTableName = value;
                // The held fields belong to the old table, so they are dropped. RelatedKey then
                // reads the new table's primary key when the descriptor is built.
                relatedFieldDescriptors = null;
                OnPropertyChanged("RelatedTableName");
                }
            }

        public ObservableCollection<FieldDescriptorViewModel> FieldDescriptors
            {
            get { return fieldDescriptors; }
            set { fieldDescriptors = value; OnPropertyChanged("FieldDescriptors"); }
            }

        public IRelationDescriptor GetBLLObject()
            {
            var fds = new Dictionary<int, IFieldDescriptor>();
            // Keys come from the running count, so list order becomes key order: three fields get
            // keys 0, 1 and 2.
            foreach (FieldDescriptorViewModel fd in fieldDescriptors)
                fds.Add(fds.Count, fd.GetBLLObject());

            // Every relation type other than PrimaryKey is built as a foreign key.
            if (relationType == RelationType.PrimaryKey)
                return new PrimaryKeyDescriptor(tableName, fds, name);

            return new ForeignKeyDescriptor(tableName, fds, relatedTableName, relatedFieldDescriptors ?? RelatedKey(), name);
            }

        private IDictionary<int, IFieldDescriptor> RelatedKey()
            {
            // Uses whichever connection is current when GetBLLObject runs.
            IRowDescriptor related = serviceCatalog.GetService<IConnectionsManager>().CurrentConnection.ObjManFacade.RetrieveDescriptor(relatedTableName);
            // An unknown related table yields an empty key rather than null, so the foreign key is
            // still built, with no related fields.
            return related == null ? new Dictionary<int, IFieldDescriptor>() : related.PrimaryKeyDescriptor.FieldDescriptors;
            }
        }
    }
