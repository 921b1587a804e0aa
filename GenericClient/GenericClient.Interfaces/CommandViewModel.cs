/*
 * Base view model for a clickable command: its constructor wires CommandClickedCommand to the
 * overridable OnCommandClicked and IsCommandEnabled, so subclasses change behaviour only by
 * overriding those two methods.
 */
using System.Windows.Input;

namespace GenericClient.Interfaces
{
    public class CommandViewModel : ViewModelBase
    {
        public CommandViewModel()
        {
            // The lambdas call through this when the command runs, so subclass overrides are used;
            // the command parameter is ignored.
            CommandClickedCommand = new RelayCommand(param => this.OnCommandClicked(), param => this.IsCommandEnabled());
        }

        public virtual bool IsCommandEnabled()
        {
            return true;
        }

        public virtual void OnCommandClicked()
        {
           
        }

        string commandWigetContent = string.Empty;
        public virtual string CommandWigetContent
        {
            get { return commandWigetContent; }
            set
            {
                commandWigetContent = value;
                OnPropertyChanged("CommandWigetContent");
            }
        }

        public ICommand CommandClickedCommand
        { get; private set; }

    }
}
