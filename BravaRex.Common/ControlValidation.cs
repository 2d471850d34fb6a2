/*
 * Defines the result of checking a tuning control and a session-wide store of failed results.
 * BiosValidation.ValidateControl checks that the BIOS offers values and that the active value is
 * one of them. A failure is added to ControlValidationManager, whose results ErrorsViewModel
 * lists, while a pass is returned without being stored.
 */
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.Common
{
    public enum ValidationErrorType
    {
        None,
        Unsupported,
        ValueOutOfRange,
        DuplicateValues
    }

    public class ControlValidationResult
    {
        public uint Id { get; set; }

        public ValidationErrorType Error { get; set; }

        public string Description { get; set; }

        public bool IsValid => this.Error == ValidationErrorType.None;
    }

    /// <summary>
    /// The validation errors found in this session, for every control.
    /// </summary>
    public static class ControlValidationManager
    {
        /// <summary>
        /// Every access locks this list, so results can be added from several threads.
        /// </summary>
        private static readonly List<ControlValidationResult> Results = new List<ControlValidationResult>();

        public static List<ControlValidationResult> ValidationResults
        {
            get
            {
                lock (Results)
                {
                    // A copy is returned, so callers can enumerate it while others add.
                    return Results.ToList();
                }
            }
        }

        public static ControlValidationResult Add(uint id, ValidationErrorType error, string description)
        {
            // The stored result is also returned, so a validator can hand back the same object it
            // recorded.
            var result = new ControlValidationResult { Id = id, Error = error, Description = description };
            lock (Results)
            {
                Results.Add(result);
            }

            return result;
        }
    }

    public static class ControlValidation
    {
        public static class BiosValidation
        {
            /// <summary>
            /// A control the BIOS reports is valid when it offers values and its active value is one of them.
            /// </summary>
            public static ControlValidationResult ValidateControl(TuningControlData control)
            {
                // A null or empty list counts as Unsupported; this is checked first so that
                // Contains below never runs on null.
                if (control.SupportedValues == null || !control.SupportedValues.Any())
                {
                    return ControlValidationManager.Add(control.ControlId, ValidationErrorType.Unsupported, "The BIOS reports no supported values for this control.");
                }

                if (!control.SupportedValues.Contains(control.Active))
                {
                    return ControlValidationManager.Add(control.ControlId, ValidationErrorType.ValueOutOfRange, "The active value of this control is not one of its supported values.");
                }

                // A passing result is built directly and not stored, so the manager holds only
                // failures.
                return new ControlValidationResult { Id = control.ControlId, Error = ValidationErrorType.None };
            }
        }
    }
}
