/*
 * Editor workspace for one table's schema. The constructor copies an IRowDescriptor's field and
 * relation descriptors into observable view models and binds each edit action to a RelayCommand
 * paired with its enabled check. The add and remove actions change only these collections and the
 * current selections. OnStoreDescriptor reloads the stored descriptor by table name, removes what
 * no longer matches the editor, adds what is new, then updates and commits through the
 * connection's object manager and raises a refresh notification. Helpers using case- and
 * bracket-insensitive matching add numeric suffixes to clashing field and relation names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using DynORM.Interfaces;
using System.Windows.Input;
using DynORM.ValueObjects;
using DynORM.TypeMappingSubsystem;

namespace GenericClient.Modules.MainWorkspace.ViewModels
{
    public class RowDescriptorWorkspaceViewModel : MainWorkspaceViewModel
    {
        /// <summary>
        /// Selected table field, the item that RemoveFieldDescriptorCommand removes.
        /// </summary>
        FieldDescriptorViewModel currentFieldDescriptor;
        /// <summary>
        /// Selected relation, the target for relation removal and the container used by the
        /// field-in-relation commands.
        /// </summary>
        RelationDescriptorViewModel currentRelationDescriptor;
        /// <summary>
        /// Selected field inside the current relation; it is only meaningful while
        /// currentRelationDescriptor is set.
        /// </summary>
        FieldDescriptorViewModel curFieldDescInCurRelDesc;

        #region Models

        /// <summary>
        /// Fixed at construction. It is the key OnStoreDescriptor uses to reload the stored
        /// descriptor, and the default table and name prefix for new relations.
        /// </summary>
        readonly string tableName;
        ObservableCollection<FieldDescriptorViewModel> fieldDescriptors = new ObservableCollection<FieldDescriptorViewModel>();
        ObservableCollection<RelationDescriptorViewModel> relationDescriptors = new ObservableCollection<RelationDescriptorViewModel>();

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the RowDescriptorWorkspaceViewModel class.
        /// </summary>
        public RowDescriptorWorkspaceViewModel(IServiceCatalog serviceCatalog, IRowDescriptor BLLRef)
            : base(serviceCatalog)
        {
            Title = BLLRef.TableName;
            tableName = BLLRef.TableName;

            foreach (IFieldDescriptor fieldDesc in BLLRef.FieldDescriptors)
                fieldDescriptors.Add(new FieldDescriptorViewModel(fieldDesc));

            foreach (IRelationDescriptor rDesc in BLLRef.RelationDescriptors)
                relationDescriptors.Add(new RelationDescriptorViewModel(serviceCatalog, rDesc));

            // Each command's CanExecute calls the matching Is...Enabled method, and those read the
            // selection fields, so enablement follows the current selection.
            AddFieldDescriptorCommand = new GenericClient.Interfaces.RelayCommand(param => this.OnAddFieldDescriptor(), param => this.IsAddFieldDescriptorEnabled());
            RemoveFieldDescriptorCommand = new GenericClient.Interfaces.RelayCommand(param => this.OnRemoveFieldDescriptor(), param => this.IsRemoveFieldDescriptorEnabled());

            AddRelationDescriptorCommand = new GenericClient.Interfaces.RelayCommand(param => this.OnAddRelationDescriptor(), param => this.IsAddRelationDescriptorEnabled());
            RemoveRelationDescriptorCommand = new GenericClient.Interfaces.RelayCommand(param => this.OnRemoveRelationDescriptor(), param => this.IsRemoveRelationDescriptorEnabled());

            AddFieldDescInRelationDescCommand = new GenericClient.Interfaces.RelayCommand(param => this.OnAddFieldDescInRelationDesc(), param => this.IsAddFieldDescInRelationDescEnabled());
            RemoveFieldDescFromRelationDescCommand = new GenericClient.Interfaces.RelayCommand(param => this.OnRemoveFieldDescFromRelationDesc(), param => this.IsRemoveFieldDescFromRelationDescEnabled());

            StoreDescriptorCommand = new GenericClient.Interfaces.RelayCommand(param => this.OnStoreDescriptor(), param => this.IsStoreDescriptorEnabled());
        }

        #endregion

        #region Properties - Commands

        public ICommand AddFieldDescriptorCommand { get; private set; }
        public ICommand RemoveFieldDescriptorCommand { get; private set; }

        public ICommand AddRelationDescriptorCommand { get; private set; }
        public ICommand RemoveRelationDescriptorCommand { get; private set; }

        public ICommand StoreDescriptorCommand { get; private set; }

        public ICommand AddFieldDescInRelationDescCommand { get; private set; }
        public ICommand RemoveFieldDescFromRelationDescCommand { get; private set; }

        #endregion

        #region Commands

        public FieldDescriptorViewModel CurrentFieldDescriptor
        {
            get { return currentFieldDescriptor; }
            set
            {
                currentFieldDescriptor = value;
                OnPropertyChanged("CurrentFieldDescriptor");
            }
        }

        public RelationDescriptorViewModel CurrentRelationDescriptor
        {
            get { return currentRelationDescriptor; }
            set
            {
                currentRelationDescriptor = value;
                OnPropertyChanged("CurrentRelationDescriptor");
            }
        }

        public FieldDescriptorViewModel CurFieldDescInCurRelDesc
        {
            get { return curFieldDescInCurRelDesc; }
            set
            {
                curFieldDescInCurRelDesc = value;
                OnPropertyChanged("CurFieldDescInCurRelDesc");
            }
        }

        /// <summary>
        /// Queries the object manager on every read and returns a new list each time, so it needs a
        /// live Connection whenever the view binds to it.
        /// </summary>
        public ObservableCollection<string> AvailableTables
        {
            get
            {
                ObservableCollection<string> tableList = new ObservableCollection<string>();
                IEnumerable<IRowDescriptor> tables = Connection.ObjManFacade.RetrieveDescriptors();
                foreach (IRowDescriptor table in tables)
                    tableList.Add(table.TableName);

                return tableList;
            }
        }

        /// <summary>
        /// Fixed list of CLR type names offered for fields. Each value type appears with its
        /// GetCLRNullableType counterpart, and string appears once.
        /// </summary>
        public ObservableCollection<string> AvailableTypes
        {
            get
            {
                return new ObservableCollection<string>() { typeof(Guid).ToString(),        Types.GetCLRNullableType(typeof(Guid)).ToString(),        typeof(DateTime).ToString(),    Types.GetCLRNullableType(typeof(DateTime)).ToString(),        typeof(int).ToString(),         Types.GetCLRNullableType(typeof(int)).ToString(),
                                                                typeof(short).ToString(),   Types.GetCLRNullableType(typeof(short)).ToString(),       typeof(long).ToString(),        Types.GetCLRNullableType(typeof(long)).ToString(),       typeof(string).ToString(),      typeof(bool).ToString(),        Types.GetCLRNullableType(typeof(bool)).ToString(),
                                                                typeof(decimal).ToString(), Types.GetCLRNullableType(typeof(decimal)).ToString(),    typeof(double).ToString(),      Types.GetCLRNullableType(typeof(double)).ToString(),     typeof(float).ToString(),       Types.GetCLRNullableType(typeof(float)).ToString()};
            }
        }

        public void OnRemoveFieldDescFromRelationDesc()
        {
            // Removing an item that is not in the collection changes nothing, so a stale selection
            // is harmless.
            if (currentRelationDescriptor != null && curFieldDescInCurRelDesc != null)
                currentRelationDescriptor.FieldDescriptors.Remove(curFieldDescInCurRelDesc);
        }

        public bool IsRemoveFieldDescFromRelationDescEnabled()
        {
            if (currentRelationDescriptor != null && curFieldDescInCurRelDesc != null)
                return true;
            return false;
        }

        public void OnAddFieldDescInRelationDesc()
        {
            if (currentRelationDescriptor != null)
            {
                // Unlike OnAddFieldDescriptor, this new field keeps its default name without a
                // uniqueness check.
                FieldDescriptorViewModel newFieldDesc = new FieldDescriptorViewModel();
                currentRelationDescriptor.FieldDescriptors.Add(newFieldDesc);
                CurFieldDescInCurRelDesc = newFieldDesc;
            }
        }

        public bool IsAddFieldDescInRelationDescEnabled()
        {
            if (currentRelationDescriptor != null)
                return true;
            return false;
        }

        /// <summary>
        /// Names are equal when they match ignoring case and any square brackets at either end; for
        /// example "[Name]" equals "name".
        /// </summary>
        class EqualityComparer : IEqualityComparer<string>
        {
            #region IEqualityComparer<string>
            public bool Equals(string x, string y)
            {
                // Trim removes brackets only from the ends, so inner brackets still count toward
                // the comparison.
                if (String.Compare(x.Trim(new Char[] {'[', ']'}), y.Trim(new Char[] { '[', ']' }), StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
                return false;
            }

            public int GetHashCode(string obj)
            {
                return obj.GetHashCode();
            }
            #endregion
        }

        /// <summary>
        /// Returns null when the item clashes with nothing, so callers keep the original name.
        /// Otherwise it appends _1, _2 and so on until the name is free. For example, "Field"
        /// against {"Field", "field_1"} tries "Field_1", which matches "field_1", so it returns
        /// "Field_2".
        /// </summary>
        private string GenerateUniqueName(string item, IEnumerable<string> list)
        {
            if (!list.Contains(item, new EqualityComparer()))
                return null;

            int i = 0;
            string retVal = null;
            // On the first pass retVal is null, so the loop tests the original name.
            while (list.Contains(retVal ?? item, new EqualityComparer()))
                retVal = item + String.Format("_{0}", ++i);

            return retVal;
        }

        /// <summary>
        /// Pools the table's fields with every relation's fields and checks each one against all
        /// the others. Renames happen in place, so later checks see the new names: two fields named
        /// "A" become "A_1" and "A", because the second no longer clashes.
        /// </summary>
        public void InforceFieldNameUniqness()
        {
            List<FieldDescriptorViewModel> allFields = new List<FieldDescriptorViewModel>();
            foreach (FieldDescriptorViewModel fd in FieldDescriptors)
                allFields.Add(fd);
            foreach (RelationDescriptorViewModel rd in RelationDescriptors)
                foreach (FieldDescriptorViewModel fd in rd.FieldDescriptors)
                    allFields.Add(fd);

            for (int i = 0; i < allFields.Count; ++i)
            {
                // The current item is excluded from the list so that it does not clash with
                // itself.
                List<FieldDescriptorViewModel> otherFields = new List<FieldDescriptorViewModel>();
                otherFields.AddRange(allFields);
                otherFields.RemoveAt(i);

                string newName = GenerateUniqueName(allFields[i].FieldName, otherFields.Select(p => p.FieldName));
                if (newName != null)
                    allFields[i].FieldName = newName;
            }
        }

        /// <summary>
        /// Same scheme applied to relation names only; field names are not looked at.
        /// </summary>
        public void InforceRelationNameUniqness()
        {
            for (int i = 0; i < relationDescriptors.Count; ++i)
            {
                List<RelationDescriptorViewModel> otherRelations = new List<RelationDescriptorViewModel>();
                otherRelations.AddRange(relationDescriptors);
                otherRelations.RemoveAt(i);

                string newName = GenerateUniqueName(relationDescriptors[i].Name, otherRelations.Select(rd => rd.Name));
                if (newName != null)
                    relationDescriptors[i].Name = newName;
            }
        }

        public void OnAddFieldDescriptor()
        {
            // The starting name is whatever the parameterless FieldDescriptorViewModel constructor
            // sets.
            FieldDescriptorViewModel newFieldDesc = new FieldDescriptorViewModel();
            // Only the new field is renamed when its default name is taken, by a table field or a
            // relation's: the existing fields, stored under their names, keep them.
            newFieldDesc.FieldName = GenerateUniqueName(newFieldDesc.FieldName, FieldDescriptors.Concat(RelationDescriptors.SelectMany(rd => rd.FieldDescriptors)).Select(fd => fd.FieldName)) ?? newFieldDesc.FieldName;
            fieldDescriptors.Add(newFieldDesc);
            // Selecting it at once makes the new field the target of RemoveFieldDescriptorCommand.
            CurrentFieldDescriptor = newFieldDesc;
        }

        public bool IsAddFieldDescriptorEnabled()
        { 
            return true; 
        }

        public void OnRemoveFieldDescriptor()
        {
            if (currentFieldDescriptor != null)
                fieldDescriptors.Remove(currentFieldDescriptor);
        }

        public bool IsRemoveFieldDescriptorEnabled()
        {
            if (currentFieldDescriptor != null)
                return true;
            return false;
        }

        public void OnAddRelationDescriptor()
        {
            // The new relation always belongs to this workspace's own table.
            RelationDescriptorViewModel newRelDesc = new RelationDescriptorViewModel(serviceCatalog);
            newRelDesc.TableName = tableName;
            // Key names are unique in a database: the library's <Table>_PK for the table's key,
            // then <Table>_FK_1, <Table>_FK_2 and so on.
            newRelDesc.Name = relationDescriptors.Any(rd => rd.RelationType == DynORM.Interfaces.RelationType.PrimaryKey)
                ? string.Format("{0}_FK_{1}", tableName, relationDescriptors.Count(rd => rd.RelationType == DynORM.Interfaces.RelationType.ForeignKey) + 1)
                : tableName + "_PK";
            // Only the new relation is renamed when that name is taken: the existing ones keep
            // the names they are stored under.
            newRelDesc.Name = GenerateUniqueName(newRelDesc.Name, relationDescriptors.Select(rd => rd.Name)) ?? newRelDesc.Name;
            // Example: for table Orders holding Orders_PK and Orders_FK_1, the new name is
            // Orders_FK_2, or Orders_FK_2_1 if Orders_FK_2 is already taken.
            relationDescriptors.Add(newRelDesc);
            CurrentRelationDescriptor = newRelDesc;
        }

        public bool IsAddRelationDescriptorEnabled()
        {
            return true;
        }

        public void OnRemoveRelationDescriptor()
        {
            // The null test covers a null assigned through the RelationDescriptors setter.
            if (relationDescriptors != null && currentRelationDescriptor != null)
                relationDescriptors.Remove(currentRelationDescriptor);
        }

        public bool IsRemoveRelationDescriptorEnabled()
        {
            if (relationDescriptors != null && currentRelationDescriptor != null)
                return true;
            return false;
        }

        /// <summary>
        /// Each stored field is compared with a fresh GetBLLObject result from every editor field,
        /// using FieldDescriptor's == operator. A stored field with no equal editor field is
        /// removed, so a field edited until it no longer matches is dropped here and added again as
        /// new by AddCreatedFieldsAndRelations.
        /// </summary>
        private void DropRemovedFieldsAndRelations(IRowDescriptor oldRowDescriptor)
        {
            // ToList takes a snapshot because RemoveField changes the collection being looped
            // over. The typed foreach casts each element to FieldDescriptor, and anything else
            // throws.
            foreach (FieldDescriptor field in oldRowDescriptor.FieldDescriptors.ToList())
            {
                bool isKept = false;
                foreach (FieldDescriptorViewModel viewModelRef in FieldDescriptors.ToList())
                {
                    if (((FieldDescriptor)viewModelRef.GetBLLObject()) == field)
                    {
                        isKept = true;
                        break;
                    }
                }
                if (!isKept)
                    oldRowDescriptor.RemoveField(field);
            }
            foreach (IRelationDescriptor relation in oldRowDescriptor.RelationDescriptors.ToList())
            {
                bool isKept = false;
                foreach (RelationDescriptorViewModel viewModelRef in RelationDescriptors.ToList())
                {
                    // Relations only match within the same RelationType, and each is cast to its
                    // concrete descriptor type so that type's == operator compares them.
                    if (viewModelRef.RelationType == DynORM.Interfaces.RelationType.PrimaryKey && relation.RelationType == DynORM.Interfaces.RelationType.PrimaryKey && ((PrimaryKeyDescriptor)viewModelRef.GetBLLObject()) == ((PrimaryKeyDescriptor)relation) ||
                        viewModelRef.RelationType == DynORM.Interfaces.RelationType.ForeignKey && relation.RelationType == DynORM.Interfaces.RelationType.ForeignKey && ((ForeignKeyDescriptor)viewModelRef.GetBLLObject()) == ((ForeignKeyDescriptor)relation))
                    {
                        isKept = true;
                        break;
                    }
                }
                if (!isKept)
                    oldRowDescriptor.RemoveRelation(relation);
            }
        }

        /// <summary>
        /// Reverse pass: every editor field or relation with no equal stored item is added as a new
        /// GetBLLObject result, so unchanged items are not added twice.
        /// </summary>
        private void AddCreatedFieldsAndRelations(IRowDescriptor oldRowDescriptor)
        {
            foreach (FieldDescriptorViewModel viewModelRef in FieldDescriptors)
            {
                bool isStored = false;
                foreach (FieldDescriptor field in oldRowDescriptor.FieldDescriptors)
                {
                    if (((FieldDescriptor)viewModelRef.GetBLLObject()) == field)
                    {
                        isStored = true;
                        break;
                    }
                }
                if (!isStored)
                    oldRowDescriptor.AddField(viewModelRef.GetBLLObject());
            }
            foreach (RelationDescriptorViewModel viewModelRef in RelationDescriptors)
            {
                bool isStored = false;
                foreach (IRelationDescriptor relation in oldRowDescriptor.RelationDescriptors)
                {
                    if (viewModelRef.RelationType == DynORM.Interfaces.RelationType.PrimaryKey && relation.RelationType == DynORM.Interfaces.RelationType.PrimaryKey && ((PrimaryKeyDescriptor)viewModelRef.GetBLLObject()) == ((PrimaryKeyDescriptor)relation) ||
                        viewModelRef.RelationType == DynORM.Interfaces.RelationType.ForeignKey && relation.RelationType == DynORM.Interfaces.RelationType.ForeignKey && ((ForeignKeyDescriptor)viewModelRef.GetBLLObject()) == ((ForeignKeyDescriptor)relation))
                    {
                        isStored = true;
                        break;
                    }
                }
                if (!isStored)
                    oldRowDescriptor.AddRelation(viewModelRef.GetBLLObject());
            }
        }

        /// <summary>
        /// Changes are made to a freshly retrieved descriptor, not to the one this workspace was
        /// opened with, so the stored state at save time is the base for the update.
        /// </summary>
        public void OnStoreDescriptor()
        {
            IRowDescriptor oldRowDescriptor = Connection.ObjManFacade.RetrieveDescriptor(tableName);
            DropRemovedFieldsAndRelations(oldRowDescriptor);
            AddCreatedFieldsAndRelations(oldRowDescriptor);
            Connection.ObjManFacade.UpdateDescriptor(oldRowDescriptor);
            // Only Commit is guarded. A failure in retrieval, in the two sync passes or in
            // UpdateDescriptor propagates to the caller, and in that case no refresh is raised.
            try
            {
                Connection.ObjManFacade.Commit();
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                // The inner exception's message is shown too, because the outer one from Commit
                // may not carry the cause.
                if (ex.InnerException != null)
                    message += "\n\rInner exception: " + ex.InnerException.Message;
                ioService.ShowMessageBox(message, "Error");
            }
            // The refresh is raised after a failed commit as well as after a successful one.
            eventHub.RaiseEvent("RefreshNotification", this, new GenericClient.Interfaces.RefreshNotificationEventArgs());
        }

        public bool IsStoreDescriptorEnabled()
        {
            return true;
        }

        /// <summary>
        /// Read-only, because the workspace is bound to a single table for its whole life.
        /// </summary>
        public string TableName
        {
            get { return tableName; }
        }

        /// <summary>
        /// A replaced collection is what the commands, the uniqueness helpers and the store passes
        /// use from then on.
        /// </summary>
        public ObservableCollection<FieldDescriptorViewModel> FieldDescriptors
        {
            get { return fieldDescriptors; }
            set
            {
                fieldDescriptors = value;
                OnPropertyChanged("FieldDescriptors");
            }
        }

        public ObservableCollection<RelationDescriptorViewModel> RelationDescriptors
        {
            get { return relationDescriptors; }
            set
            {
                relationDescriptors = value;
                OnPropertyChanged("RelationDescriptors");
            }
        }

        #endregion
    }
}
