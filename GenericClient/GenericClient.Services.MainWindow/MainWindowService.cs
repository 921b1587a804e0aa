/*
 * Holds the main window's shared state and announces changes to part of it through the event hub.
 * That state is the menu command collections, the anchorable and workspace view models, the
 * connections combo, the active document, the selected object, the status and the hint. The
 * service catalog given to the constructor is kept, and each notifying setter asks it for
 * IEventHub at the moment of the change, so the hub must be resolvable before ActiveDocument,
 * SelectedObject, Status or Hint is assigned. The collections are created when the fields
 * initialize, so they start empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using GenericClient.Interfaces;

namespace GenericClient.Services.MainWindow
{
    public class MainWindowService: IMainWindowService, IService
    {
        #region Constructor - Destructor

        /// <summary>
        /// The constructor is private and only stores the catalog; if the catalog were null, every
        /// notifying setter below would throw when it tries to resolve the hub.
        /// </summary>
        private MainWindowService(IServiceCatalog serviceCatalog)
        {
            this.serviceCatalog = serviceCatalog;
        }

        #endregion Constructor - Destructor

        #region IService

        /// <summary>
        /// A new list is built on each read, so a caller that changes the returned sequence does
        /// not affect later reads; it holds exactly one entry.
        /// </summary>
        public IEnumerable<Type> DependedOn
        {
            get
            {
                List<Type> dependedOns = new List<Type>();

                // This service depends on Event Hub.
                dependedOns.Add(typeof(IEventHub));

                return dependedOns;
            }
        }

        public void OnDependencySatisfied()
        {
            // The framework tells the service that the dependencies have been satisfied, i.e. they have been initialized.
            IEventHub eventHub = serviceCatalog.GetService<IEventHub>();
        }

        #endregion IService

        #region Public API

        /// <summary>
        /// A plain field wrapper: unlike ActiveDocument, SelectedObject, Status and Hint, assigning
        /// it raises no event.
        /// </summary>
        public IConnectionsComboViewModel ConnectionsCombo
        {
            get
            {
                return this.connectionsCombo;
            }
            set
            {
                this.connectionsCombo = value;
            }
        }

        /// <summary>
        /// These are observable collections, so adding or removing commands updates bound views
        /// directly; the protected setter replaces the whole collection and raises nothing.
        /// </summary>
        public ObservableCollection<CommandViewModel> DatabaseCommands
        {
            get
            {
                return databaseCommands;
            }
            protected set
            {
                databaseCommands = value;
            }
        }

        /// <summary>
        /// Gets the Edit commands available in the UI.
        /// </summary>
        public ObservableCollection<CommandViewModel> EditCommands
        {
            get
            {
                return editCommands;
            }
            protected set
            {
                editCommands = value;
            }
        }

        /// <summary>
        /// Gets the Windows commands available in the UI.
        /// </summary>
        public ObservableCollection<CommandViewModel> WindowsCommands
        {
            get
            {
                return windowsCommands;
            }
            protected set
            {
                windowsCommands = value;
            }
        }

        public ObservableCollection<CommandViewModel> ManageDataCommands
        {
            get
            {
                return manageDataCommands;
            }
            protected set
            {
                manageDataCommands = value;
            }
        }

        public ObservableCollection<CommandViewModel> ModulesCommands
        {
            get
            {
                return modulesCommands;
            }
            protected set
            {
                modulesCommands = value;
            }
        }

        public ObservableCollection<CommandViewModel> HelpCommands
        {
            get
            {
                return helpCommands;
            }
            protected set
            {
                helpCommands = value;
            }
        }

        /// <summary>
        /// Gets the model children, the anchorable all the infrastructure depends on.
        /// </summary>
        public ObservableCollection<ViewModelBase> Anchorables
        {
            get
            {
                return anchorables;
            }
            protected set
            {
                anchorables = value;
            }
        }

        /// <summary>
        /// Gets the model children, the workspaces all the infrastructure depends on.
        /// </summary>
        public ObservableCollection<ViewModelBase> Workspaces
        {
            get
            {
                return workspaces;
            }
            protected set
            {
                workspaces = value;
            }
        }

        /// <summary>
        /// Gets or sets the active document.
        /// </summary>
        public ViewModelBase ActiveDocument
        {
            get
            {
                return activeDocument;
            }
            set
            {
                // There is no equality check here, unlike the other notifying setters: assigning
                // the same document again still sets IsVisible and raises ActiveDocumentChanged.
                activeDocument = value;
                if (activeDocument != null)
                {
                    activeDocument.IsVisible = true;
                }

                // The event carries empty EventArgs, so listeners must read ActiveDocument to
                // learn the new value; assigning null also fires the event, without touching any
                // visibility.
                IEventHub eventHub = serviceCatalog.GetService<IEventHub>();
                eventHub.RaiseEvent("ActiveDocumentChanged", this, new EventArgs());
            }
        }

        public object SelectedObject
        {
            get
            {
                return selectedObject;
            }
            set
            {
                // selectedObject is typed object, so != is reference equality: two separately
                // boxed ints of value 5 count as different, and the event fires.
                if (selectedObject != value)
                { 
                    // The field is updated before the event is raised, so a handler that reads
                    // SelectedObject sees the new value.
                    this.selectedObject = value;
                    IEventHub eventHub = serviceCatalog.GetService<IEventHub>();
                    eventHub.RaiseEvent("SelectedObjectChanged", this, new SelectedObjectChangedEventArgs(selectedObject));
                }
            }
        }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public string Status
        {
            get
            {
                return status;
            }
            set
            {
                // String != compares contents, so setting the same text again raises nothing.
                if (status != value)
                {
                    // The old value is captured before the overwrite so the event args can carry
                    // both values; going from "Ready" to "Loading" passes old "Ready" and new
                    // "Loading". The first change reports null as the old value, because status
                    // starts unset.
                    string old = status;

                    this.status = value;
                    IEventHub eventHub = serviceCatalog.GetService<IEventHub>();

                    // The model, i.e. the main window service notifies the observers about the change.
                    eventHub.RaiseEvent("StatusChanged", this, new StatusChangedEventArgs(old, this.status));
                }
            }
        }

        /// <summary>
        /// Gets or sets the hint.
        /// </summary>
        public string Hint
        {
            get
            {
                return this.hint;
            }
            set
            {
                // This uses the same content comparison as Status, but only the new hint goes into
                // the event args, so listeners never see the previous hint.
                if (hint != value)
                {
                    this.hint = value;                    

                    IEventHub eventHub = serviceCatalog.GetService<IEventHub>();

                    // The model, i.e. the main window service notifies the observers about the change.
                    eventHub.RaiseEvent("HintChanged", this, new HintChangedEventArgs(this.hint));
                }
            }
        }

        #endregion Public API

        #region Data Members

        /// <summary>
        /// This field is set only in the constructor and is the only route to the event hub for
        /// every notifying setter.
        /// </summary>
        private IServiceCatalog serviceCatalog;
        
        private IConnectionsComboViewModel connectionsCombo;

        /// <summary>
        /// Each collection is created here, so the getters return an empty collection rather than
        /// null until the protected setter replaces it.
        /// </summary>
        private ObservableCollection<CommandViewModel> databaseCommands = new ObservableCollection<CommandViewModel>();

        private ObservableCollection<CommandViewModel> editCommands = new ObservableCollection<CommandViewModel>();

        private ObservableCollection<CommandViewModel> windowsCommands = new ObservableCollection<CommandViewModel>();

        private ObservableCollection<CommandViewModel> manageDataCommands = new ObservableCollection<CommandViewModel>();

        private ObservableCollection<CommandViewModel> modulesCommands = new ObservableCollection<CommandViewModel>();

        private ObservableCollection<CommandViewModel> helpCommands = new ObservableCollection<CommandViewModel>();

        private ObservableCollection<ViewModelBase> anchorables = new ObservableCollection<ViewModelBase>();

        private ObservableCollection<ViewModelBase> workspaces = new ObservableCollection<ViewModelBase>();

        /// <summary>
        /// The active document.
        /// </summary>
        private ViewModelBase activeDocument;

        /// <summary>
        /// The selected object.
        /// </summary>
        private object selectedObject;

        /// <summary>
        /// The status string.
        /// </summary>
        private string status;

        /// <summary>
        /// The hint starts as null, so the first assignment of any non-null string raises
        /// HintChanged.
        /// </summary>
        private string hint;

        #endregion Data Members
    }
}
