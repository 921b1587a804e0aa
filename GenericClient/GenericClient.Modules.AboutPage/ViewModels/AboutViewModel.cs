/*
 * Empty About workspace; the module looks up its open tab by this type.
 */
using GenericClient.Interfaces;
namespace GenericClient.Modules.AboutPage.ViewModels
{
    public class AboutViewModel : ViewModelBase
    {
        public AboutViewModel()
        {
        }
    }
}
