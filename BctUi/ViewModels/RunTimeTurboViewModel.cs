/*
 * Forwards the run-time turbo override to its model: whether it is supported, its supported
 * values, and an active value that reads as 0 where it is unsupported.
 */
namespace BctUi.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;
    using BctCore.Interfaces;
    using BravaRex.Common;

    /// <summary>
    /// The run-time turbo override: its supported values and its active value.
    /// </summary>
    public class RunTimeTurboViewModel : ViewModelBase<RunTimeTurboViewModel>
    {
        private readonly IRunTimeTurboModel model = IoC.Resolve<IRunTimeTurboModel>();

        public bool IsSupported => this.model.IsSupported;

        public List<decimal> SupportedValues => this.model.SupportedValues.ToList();

        public decimal ActiveValue => this.model.IsSupported ? this.model.ActiveValue : 0;

        public bool SetActiveValue(decimal value)
        {
            bool set = this.model.SetActiveValue(value);
            // The change notice is raised whether or not the model took the value, so the view
            // rereads it either way.
            this.NotifyPropertyChanged(p => p.ActiveValue);
            return set;
        }
    }
}
