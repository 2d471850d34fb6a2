/*
 * Copies the system log's current messages into an observable collection, then adds each later one
 * through the dispatcher given at construction.
 */
namespace BctUi.ViewModels
{
    using System.Collections.ObjectModel;
    using System.Windows.Threading;
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BravaRex.Common;

    /// <summary>
    /// The system log's messages, kept up to date on the view's dispatcher.
    /// </summary>
    public class StatusViewModel : ViewModelBase<StatusViewModel>
    {
        private readonly Dispatcher dispatcher;

        public StatusViewModel(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public ObservableCollection<StatusMessage> Messages { get; } = new ObservableCollection<StatusMessage>();

        public void Initialize()
        {
            var log = IoC.Resolve<ISystemLog>();
            log.Messages.ForEach(this.Messages.Add);
            log.OnSystemMessage += message =>
            {
                // BeginInvoke queues the add on the view's thread, so the collection is changed
                // there even when the log raises its event on another thread; messages keep the
                // order they were queued in.
                this.dispatcher.BeginInvoke(new System.Action(() => this.Messages.Add(message)));
                return true;
            };
        }
    }
}
