// Host stand-in: the wizard and view base types of the desktop program. Dialogs are not shown
// here: what they would show goes to the log.
using System.ComponentModel;
using System.Windows.Input;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Client.Main.Views
{
    /// <summary>
    /// Base class of the plug-ins' views.
    /// </summary>
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; }
        public object WindowHost { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public virtual bool IsLastPage => false;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract WizardModel<TState> GetNextPage();

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(this, result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> Timelines { get; } = new();

        public void AddTimeline(Timeline timeline) => Timelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline)
        {
            if (!Timelines.Contains(timeline))
                Timelines.Add(timeline);
        }
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand : ICommand
    {
        private readonly Action execute;
        private bool canExecute;

        public DelegateCommand(Action execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => canExecute;
            set
            {
                canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Execute() => execute();

        bool ICommand.CanExecute(object parameter) => CanExecute;

        void ICommand.Execute(object parameter) => Execute();
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public static class ViewHelper
    {
        public static void ShowMessage(object owner, string message, string caption, MessageButtons buttons) => ApplicationLog.WriteInfo("{0}: {1}", caption, message);

        public static void ShowError(object owner, Exception exception) => ApplicationLog.WriteError(exception);
    }
}
