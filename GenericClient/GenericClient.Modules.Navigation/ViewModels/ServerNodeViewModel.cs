/*
 * Root node of the navigation tree. It wraps every row descriptor and row it is given in node view
 * models, and exposes them as two title-sorted groups through Items. Title and version are fixed
 * strings rather than values read from the server.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GenericClient.Interfaces;
using DynORM.Interfaces;

namespace GenericClient.Modules.Navigation.ViewModels
{
    public class ServerNodeViewModel : NodeViewModelBase
    {
        private ObservableCollection<RowNodeViewModel> rows = new ObservableCollection<RowNodeViewModel>();
        private ObservableCollection<RowDescriptorNodeViewModel> rowDescriptors = new ObservableCollection<RowDescriptorNodeViewModel>();
        private string version;
        private bool isSelected;
        
        public ServerNodeViewModel(IServiceCatalog serviceCatalog)
            : base(serviceCatalog)
        {        }

        /// <summary>
        /// Wraps the nodes in input order. Each node's constructor may set SelectedObject while
        /// restoring a prior selection.
        /// </summary>
        public ServerNodeViewModel(IServiceCatalog serviceCatalog, IEnumerable<IRowDescriptor> rowDescriptors, IEnumerable<IRow> rows)
            : base(serviceCatalog)
        {
            Title = "Test hard-coded title";
            version = "Test hard-coded ver";

            foreach (IRowDescriptor rowDescriptor in rowDescriptors)
                this.rowDescriptors.Add(new RowDescriptorNodeViewModel(this.serviceCatalog, rowDescriptor));

            foreach (IRow row in rows)
                this.rows.Add(new RowNodeViewModel(this.serviceCatalog, row));
        }

        public string Version
        {
            get { return version; }
            set
            {
                version = value;
                OnPropertyChanged("Version");
            }
        }

        public ObservableCollection<RowNodeViewModel> Rows
        {
            get { return rows; }
            set
            {
                rows = value;
                OnPropertyChanged("Rows");
            }
        }

        public ObservableCollection<RowDescriptorNodeViewModel> RowDescriptors
        {
            get { return rowDescriptors; }
            set
            {
                rowDescriptors = value;
                OnPropertyChanged("RowDescriptors");
            }
        }

        /// <summary>
        /// Builds new grouping nodes on every read, so callers get a fresh collection each time,
        /// and changes made to it are lost. Each grouping node's constructor reads the current
        /// connection, so reading Items needs one.
        /// </summary>
        public override ObservableCollection<ViewModelBase> Items
        {
            get
            {
                ObservableCollection<ViewModelBase> nodes = new ObservableCollection<ViewModelBase>();

                var rows = new NodeViewModelBase(serviceCatalog, "Rows");

                // Sorting is by display title. For example, "Customers 5; " sorts before "Orders
                // 2; ".
                foreach (var row in Rows.OrderBy(node => node.Title))
                    rows.Items.Add(row);

                nodes.Add(rows);

                var rowDescriptors = new NodeViewModelBase(serviceCatalog, "Row descriptors");
                foreach (var rowDescriptor in RowDescriptors.OrderBy(node => node.Title))
                    rowDescriptors.Items.Add(rowDescriptor);
                nodes.Add(rowDescriptors);

                return nodes;
            }
        }

        /// <summary>
        /// Unlike the leaf nodes, selecting the server node doesn't change the main window's
        /// SelectedObject.
        /// </summary>
        public override bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }
    }
}
