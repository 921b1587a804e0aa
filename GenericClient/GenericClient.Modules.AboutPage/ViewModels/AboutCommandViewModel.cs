/*
 * A help-menu command that does not open the page itself. When clicked, it raises "ShowAboutPage"
 * on the event hub and leaves the work to the module's handler for that event. It is always
 * enabled. Its caption starts from the About resource string.
 */
using System;
using GenericClient.Interfaces;

namespace GenericClient.Modules.AboutPage.ViewModels
{
    internal class AboutCommandViewModel : CommandViewModel
    {
        #region Ctor

        public AboutCommandViewModel(IServiceCatalog serviceCatalog)
        {
            this.serviceCatalog = serviceCatalog;
            
            this.mainWindowService = serviceCatalog.GetService<IMainWindowService>();
            this.connectionManager = serviceCatalog.GetService<IConnectionsManager>();
            this.eventHub = serviceCatalog.GetService<IEventHub>();
            this.ioService = serviceCatalog.GetService<IIOService>();
        }

        #endregion

        #region Methods

        public override void OnCommandClicked()
        {
            // This event name must match the module's Subscribe call exactly, or clicking the
            // command does nothing.
            this.eventHub.RaiseEvent("ShowAboutPage", this, new EventArgs());
        }

        public override bool IsCommandEnabled()
        {
            return true;
        }

        #endregion

        #region Properties

        public override string CommandWigetContent 
        { 
            get
            {
                return this.commandWigetContent;
            }
            set
            {
                this.commandWigetContent = value; 
                // The name passed here must match the property name exactly, or bound views won't
                // refresh the caption.
                this.OnPropertyChanged("CommandWigetContent");
            }
        }

        #endregion

        #region Fields
        
        private IServiceCatalog serviceCatalog;
        private IMainWindowService mainWindowService;
        private IConnectionsManager connectionManager;
        private IEventHub eventHub;
        private IIOService ioService; 

        string commandWigetContent = Properties.Resources.About;

        #endregion
    }
}
