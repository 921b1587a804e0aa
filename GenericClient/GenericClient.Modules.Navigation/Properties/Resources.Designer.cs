namespace GenericClient.Modules.Navigation.Properties
{
    /// <summary>
    /// The module's strings, from Resources.resx beside this file.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("GenericClient.Modules.Navigation.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static string NavigationPane
        {
            get { return ResourceManager.GetString("NavigationPane"); }
        }
    }
}
