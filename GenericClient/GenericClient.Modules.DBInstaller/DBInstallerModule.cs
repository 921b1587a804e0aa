/*
 * Installs a demo database the first time a connection reaches a database that does not exist yet.
 * OnStartup takes the event hub, connections manager and IO service from the catalog, then
 * subscribes to the connection-succeeded event. The handler reads the current connection, loads
 * DemoDB.xml from the assembly folder into its facade and commits. It then announces
 * DBInstalledEvent, or shows the commit error in a message box.
 */
using System;
using GenericClient.Interfaces;
using System.IO;

namespace GenericClient.Modules.DBInstaller
{
    public class DBInstallerModule : IModule
    {
        /// <summary>
        /// These stay null until OnStartup runs, and the handler uses them without checks.
        /// </summary>
        private IServiceCatalog serviceCatalog = null;
        private IEventHub eventHub = null;
        private IConnectionsManager connectionsManager = null;
        private IIOService ioService = null;

        public string ModuleName { get; set; }

        public void OnStartup(IServiceCatalog serviceCatalog)
        {
            //Save Service Catalog
            this.serviceCatalog = serviceCatalog;

            //Load Event Hub
            eventHub = this.serviceCatalog.GetService<IEventHub>();

            //Load Connections Manager
            connectionsManager = this.serviceCatalog.GetService<IConnectionsManager>();

            //Load IOService
            ioService = this.serviceCatalog.GetService<IIOService>();

            // Subscribing last means the handler never runs before the services it uses are
            // loaded.
            eventHub.Subscribe("ConnectionSucceedEvent", new EventHandler(OnAuthorizationSucceed));
        }



        public void OnClose()
        {
        }

        private void OnAuthorizationSucceed(object sender, EventArgs e)
        {
            IConnection connection = connectionsManager.CurrentConnection;
            IObjManFacade facade = connection.ObjManFacade;

            // An existing database skips installation entirely.
            if (!facade.IsDatabaseExists(connection.Database))
            {
                //if we connect to new database - we need to install it.
                // DemoDB.xml ships beside this module's assembly.
                String moduleDirectory = Path.GetDirectoryName(typeof(DBInstallerModule).Assembly.Location);
                String databaseFileName = Path.Combine(moduleDirectory, "DemoDB.xml");
		
		// Errors opening or deserializing the file are outside the try below, so they leave the
		// handler.
		using (FileStream fileStream = File.OpenRead(databaseFileName))
	        {
                	facade.DeserializeDatabase(fileStream);
		}

                // Only Commit errors are caught; a reported failure raises no DBInstalledEvent.
                try
                {
                    facade.Commit();
                }
                catch (Exception ex)
                {
                    String meassage = ex.Message;

                    if (ex.InnerException != null)
                    {
                        // Only the first inner exception's message is appended.
                        meassage += "\n\rInner exception: " + ex.InnerException.Message;
                    }

                    ioService.ShowMessageBox(meassage, "Error");
                    return;
                }
            }

            // Reached both when the database already existed and after a successful commit.
            eventHub.RaiseEvent("DBInstalledEvent", this, new EventArgs());
        }

        
    }
}
