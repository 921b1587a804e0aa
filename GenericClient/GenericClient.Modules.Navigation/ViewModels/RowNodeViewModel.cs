/*
 * Tree leaf for one data row. It copies the row's fields and relations for display and titles
 * itself with the table name followed by the primary-key values. When selected it reloads the row
 * through mapper and publishes it as SelectedObject. On construction it re-selects itself if the
 * current selection is a row with an equal primary key.
 */
using System.Collections.ObjectModel;
using System.Linq;
using DynORM.Interfaces;
using GenericClient.Interfaces;

namespace GenericClient.Modules.Navigation.ViewModels
{
    public class RowNodeViewModel : NodeViewModelBase
    {
        private string tableName;
        private ObservableCollection<IField> fields = new ObservableCollection<IField>();
        private ObservableCollection<IRelation> relations = new ObservableCollection<IRelation>();
        private bool isSelected;

        public RowNodeViewModel(IServiceCatalog serviceCatalog)
            : base(serviceCatalog)
        { }

        public RowNodeViewModel(IServiceCatalog serviceCatalog, IRow row)
            : base(serviceCatalog)
        {
            // Expects the row to carry a PrimaryKey relation; FirstOrDefault yields null otherwise
            // and the loop below reads from it.
            var primaryKey = row.Relations.FirstOrDefault(r => r.RelationType == RelationType.PrimaryKey);

            var name = string.Empty;
            // Each key value is followed by "; ". For a row of "Orders" with key values 7 and "A",
            // the title becomes "Orders 7; A; ". A null value turns into an empty string.
            foreach (var field in primaryKey.Fields.Values)
                name += System.Convert.ToString(field.FieldValue) + "; ";

            Title = row.TableName + " " + name;

            tableName = row.TableName;

            foreach (var field in row.Fields)
                fields.Add(field);

            foreach (var relation in row.Relations)
                relations.Add(relation);

            // Keeps the selection across a rebuild, using the equality of the rows' PrimaryKey
            // objects.
            if ((mainWindowService.SelectedObject is IRow) &&
                ((IRow)mainWindowService.SelectedObject).PrimaryKey.Equals(row.PrimaryKey))
            {
                IsSelected = true;
            }
        }

        /// <summary>
        /// Looks up the primary-key relation from the copied relations and retrieves the current
        /// row by it, so the published object reflects the store rather than the snapshot.
        /// </summary>
        public override object GetBLLObject()
        {
            var primaryKey = (from r in relations where r.RelationType == RelationType.PrimaryKey select r).FirstOrDefault();

            return mapper.Retrieve(primaryKey);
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

        public ObservableCollection<IField> Fields
        {
            get { return fields; }
            set
            {
                fields = value;
                OnPropertyChanged("Fields");
            }
        }

        public ObservableCollection<IRelation> Relations
        {
            get { return relations; }
            set
            {
                relations = value;
                OnPropertyChanged("Relations");
            }
        }

        /// <summary>
        /// Only a true value publishes; deselecting doesn't clear SelectedObject.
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
