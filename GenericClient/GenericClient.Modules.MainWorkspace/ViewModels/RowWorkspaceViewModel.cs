/*
 * Editing workspace for a single table row. The constructor wraps each field in a FieldViewModel
 * and each relation in a RelationViewModel, and titles the tab with the table name plus the
 * primary key values. UpdateRowCommand runs OnUpdateRow. That method fetches the row again by its
 * primary key, copies the edited field and foreign key values onto it, then updates and commits
 * it. Commit errors are shown in a message box, and a RefreshNotification event is raised
 * afterwards whatever the outcome.
 */
using System;
using System.Linq;
using DynORM.Interfaces;
using System.Windows.Input;
using GenericClient.Interfaces;
using DynORM.ValueObjects;
using System.Collections.ObjectModel;

namespace GenericClient.Modules.MainWorkspace.ViewModels
    {
    public class RowWorkspaceViewModel:MainWorkspaceViewModel
        {
        private readonly string tableName;
        private ObservableCollection<FieldViewModel> fields = new ObservableCollection<FieldViewModel>();
        private ObservableCollection<RelationViewModel> relations = new ObservableCollection<RelationViewModel>();

        public RowWorkspaceViewModel(IServiceCatalog serviceCatalog, IRow BLLRef)
            : base(serviceCatalog)
            {
            IRelation primaryRelationRef = BLLRef.Relations.FirstOrDefault(r => r.RelationType == RelationType.PrimaryKey);

            // Only non-null key values are joined, each followed by "; ". For example, table
            // Orders with key values 5 and 7 gives the title "Orders 5; 7; ".
            string pkValues = string.Empty;
            foreach (IField field in primaryRelationRef.Fields.Values)
                {
                if (field.FieldValue != null)
                    {
                    pkValues = pkValues + field.FieldValue.ToString() + "; ";
                    }
                }

            this.Title = BLLRef.TableName + " " + pkValues;
            this.tableName = BLLRef.TableName;

            foreach (IField field in BLLRef.Fields)
                {
                fields.Add(new FieldViewModel(field));
                }

            foreach (IRelation relation in BLLRef.Relations)
                {
                relations.Add(new RelationViewModel(relation));
                }

            this.UpdateRowCommand = new RelayCommand(
                    param =>
                        {
                        this.OnUpdateRow();
                        },
                    param =>
                        {
                        return this.IsUpdateRowEnabled();
                        });
            }

        public ICommand UpdateRowCommand { get; private set; }
        public void OnUpdateRow()
            {
            // The row is fetched again by the key built from the primary key relation view model,
            // so the edits are applied to a fresh instance rather than the one the constructor
            // received.
            IRow row = base.Connection.ObjManFacade.Retrieve((IPrimaryKey)Relations.First(r => r.RelationType == RelationType.PrimaryKey).GetBLLObject());
            this.UpdateValues(row);
            base.Connection.ObjManFacade.Update(row);
            // Only Commit is guarded, so errors from Retrieve or Update propagate to the caller.
            try
                {
                base.Connection.ObjManFacade.Commit();
                }
            catch(Exception ex)
                {
                string message = ex.Message;
                if(ex.InnerException != null)
                    {
                    // The inner exception's message is appended to the message box text, because
                    // it often carries the underlying cause.
                    message = message + "\n\rInner exception: " + ex.InnerException.Message;
                    }

                this.ioService.ShowMessageBox(message, "Error");
                }

            // Raised after both success and failure, so listeners refresh in either case.
            this.eventHub.RaiseEvent("RefreshNotification", this, new RefreshNotificationEventArgs());
            }

        public bool IsUpdateRowEnabled()
            {
            return true;
            }

        /// <summary>
        /// Matches edited values to the fetched row by comparing FieldDescriptor instances with ==.
        /// It writes each match through the row's indexer by field name. Fields without a match
        /// keep their stored value, and the first match wins.
        /// </summary>
        private void UpdateValues(IRow oldRow)
            {
            // The loops run over ToList copies, so the writes through the indexer do not run
            // during live enumeration of these collections.
            foreach (IField oldRowField in oldRow.Fields.ToList())
                {
                foreach (FieldViewModel newField in this.Fields.ToList())
                    {
                    if (((FieldDescriptor)newField.GetBLLObject().GetDescriptor()) == ((FieldDescriptor)oldRowField.GetDescriptor()))
                        {
                        oldRow[oldRowField.FieldName] = newField.FieldValue;
                        break;
                        }
                    }
                }

            // For each stored foreign key, this finds the foreign key view model that compares
            // equal. It then copies each of that relation's field values onto the row's field of
            // the same descriptor.
            foreach (IForeignKey oldForeignKey in oldRow.ForeignKeys.ToList())
                {
                foreach (RelationViewModel relationViewModel in this.Relations.Where(rvm => rvm.RelationType == RelationType.ForeignKey).ToList())
                    {
                    if (((ForeignKey)relationViewModel.GetBLLObject()) == (ForeignKey)oldForeignKey)
                        {
                        foreach (IField oldForeignField in oldForeignKey.Fields.Values.ToList())
                            {
                            foreach (IField viewModelField in relationViewModel.GetBLLObject().Fields.Values.ToList())
                                {
                                if (((FieldDescriptor)viewModelField.GetDescriptor()) == ((FieldDescriptor)oldForeignField.GetDescriptor()))
                                    {
                                    oldRow[oldForeignField.FieldName] = viewModelField.FieldValue;
                                    break;
                                    }
                                }
                            }
                        // Stops after the first equal relation view model, so each stored foreign
                        // key is updated at most once.
                        break;
                        }
                    }
                }
            }

        public string TableName
            {
            get
                {
                return this.tableName;
                }
            }

        public ObservableCollection<FieldViewModel> Fields
            {
            get
                {
                return fields;
                }

            // Replacing the collection raises PropertyChanged, so bound views switch to the new
            // instance.
            set
                {
                fields = value;
                OnPropertyChanged("Fields");
                }
            }

        public ObservableCollection<RelationViewModel> Relations
            {
            get
                {
                return relations;
                }

            set
                {
                relations = value;
                OnPropertyChanged("Relations");
                }
            }
        }
    }
