/*
 * Base for tree nodes. It pulls its services from the catalog and keeps a facade, mapper, that
 * subclasses use to reload the object a node stands for.
 */
using System.Collections.ObjectModel;
using GenericClient.Interfaces;

namespace GenericClient.Modules.Navigation.ViewModels
{
    public class NodeViewModelBase : ViewModelBase
    {
        protected IServiceCatalog serviceCatalog;
        protected IEventHub eventHub;
        /// <summary>
        /// Starts as the current connection's facade and may be replaced through UseObjManFacade.
        /// </summary>
        protected IObjManFacade mapper;
        protected IMainWindowService mainWindowService;
        private bool isSelected;
        /// <summary>
        /// Backing list for Items; subclasses that override Items may ignore it.
        /// </summary>
        private ObservableCollection<ViewModelBase> childNodes = new ObservableCollection<ViewModelBase>();

        /// <summary>
        /// Reads CurrentConnection.ObjManFacade, so a current connection must exist whenever any
        /// node is constructed.
        /// </summary>
        public NodeViewModelBase(IServiceCatalog serviceCatalog)
        {
            this.serviceCatalog = serviceCatalog;
            eventHub = serviceCatalog.GetService<IEventHub>();
            mapper = serviceCatalog.GetService<IConnectionsManager>().CurrentConnection.ObjManFacade;
            mainWindowService = serviceCatalog.GetService<IMainWindowService>();
        }

        /// <summary>
        /// Points the node at the connection of the pane that shows it, which needn't be the
        /// current one when the pane is rebuilt.
        /// </summary>
        internal void UseObjManFacade(IObjManFacade objManFacade)
        {
            mapper = objManFacade;
        }

        /// <summary>
        /// Used for plain grouping nodes that only carry a title and children.
        /// </summary>
        public NodeViewModelBase(IServiceCatalog serviceCatalog, string title)
            : this(serviceCatalog)
        {
            Title = title;
        }

        /// <summary>
        /// The base returns null; leaf nodes return a freshly loaded object.
        /// </summary>
        public virtual object GetBLLObject()
        {
            return null;
        }

        /// <summary>
        /// Virtual, so subclasses can supply children computed on each read.
        /// </summary>
        public virtual ObservableCollection<ViewModelBase> Items
        {
            get { return childNodes; }
        }

        public virtual bool IsSelected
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
