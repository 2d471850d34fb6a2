/*
 * Copies the session's validation results into Errors, sorted by control id; results added later
 * show only after Initialize is called again.
 */
namespace BctUi.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common;

    /// <summary>
    /// The validation errors found in the controls.
    /// </summary>
    public class ErrorsViewModel : ViewModelBase<ErrorsViewModel>
    {
        public List<ControlValidationResult> Errors { get; private set; } = new List<ControlValidationResult>();

        public void Initialize()
        {
            this.Errors = ControlValidationManager.ValidationResults.OrderBy(e => e.Id).ToList();
        }
    }
}
