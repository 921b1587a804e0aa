/*
 * Tree leaf for one table's row descriptor. It copies the descriptor's table name, fields and
 * relations into observable collections for display. When selected it loads the descriptor again
 * through mapper and publishes it as the main window's SelectedObject. On construction it
 * re-selects itself if the window's current selection is a descriptor with the same table name.
 */
using System;
using System.Collections.ObjectModel;
using DynORM.Interfaces;
using GenericClient.Interfaces;

namespace GenericClient.Modules.Navigation.ViewModels
{
    public class RowDescriptorNodeViewModel : NodeViewModelBase
    {
        private string tableName;
        private ObservableCollection<IFieldDescriptor> fieldDescriptors = new ObservableCollection<IFieldDescriptor>();
        private ObservableCollection<IRelationDescriptor> relationDescriptors = new ObservableCollection<IRelationDescriptor>();
        /// <summary>
        /// Its own flag, because the base's isSelected field is private.
        /// </summary>
        private bool isSelected;

        /// <summary>
        /// Leaves tableName null; GetBLLObject would then ask the facade for a null table.
        /// </summary>
        public RowDescriptorNodeViewModel(IServiceCatalog serviceCatalog)
            : base(serviceCatalog)
        { }

        public RowDescriptorNodeViewModel(IServiceCatalog serviceCatalog, IRowDescriptor rowDescriptor)
            : base(serviceCatalog)
        {
            Title = rowDescriptor.TableName;

            tableName = rowDescriptor.TableName;
            foreach (var field in rowDescriptor.FieldDescriptors)
                fieldDescriptors.Add(field);

            foreach (var relationDescriptor in rowDescriptor.RelationDescriptors)
                relationDescriptors.Add(relationDescriptor);

            // Keeps the selection across a rebuild. The name test ignores case, so a selected
            // "ORDERS" descriptor re-selects the "Orders" node. Setting IsSelected here reloads
            // the descriptor through the facade taken in the base constructor, before any later
            // UseObjManFacade call.
            if ((mainWindowService.SelectedObject is IRowDescriptor) &&
                (string.Compare(((IRowDescriptor)mainWindowService.SelectedObject).TableName, rowDescriptor.TableName, StringComparison.OrdinalIgnoreCase) == 0))
            {
                IsSelected = true;
            }
        }

        /// <summary>
        /// Fetches the descriptor by table name from the facade on each call instead of returning
        /// the copied data.
        /// </summary>
        public override object GetBLLObject()
        {
            return mapper.RetrieveDescriptor(tableName);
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

        public ObservableCollection<IFieldDescriptor> FieldDescriptors
        {
            get { return fieldDescriptors; }
            set
            {
                fieldDescriptors = value;
                OnPropertyChanged("FieldDescriptors");
            }
        }

        public ObservableCollection<IRelationDescriptor> RelationDescriptors
        {
            get { return relationDescriptors; }
            set
            {
                relationDescriptors = value;
                OnPropertyChanged("RelationDescriptors");
            }
        }

        /// <summary>
        /// Returns a new empty collection on every read, which makes the node a leaf; anything
        /// added to it is discarded.
        /// </summary>
        public override ObservableCollection<ViewModelBase> Items
        {
            get { return new ObservableCollection<ViewModelBase>(); }
        }

        /// <summary>
        /// Publishing happens only when the value becomes true; setting false leaves SelectedObject
        /// unchanged.
        /// </summary>
        public override bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                OnPropertyChanged("IsSelected");

                if (isSelected)
                {
                    mainWindowService.SelectedObject = GetBLLObject();
                }
            }
        }
    }
}
