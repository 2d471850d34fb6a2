/*
 * Builds a view model for each tunable control from the tunable controls model, and hooks up those
 * that the ACPI real-time model also lists to its ApplyChange. WriteProposedSmi gathers the
 * changed controls through Proposed, sets them as proposals on the SMI model's items, writes them
 * and compares the block read back with what was proposed. RebootTest saves the same proposals to
 * a file in the BET log directory before writing and restarting. CheckRebootTest, run after the
 * restart, compares the saved values with a fresh read and deletes the file, so each test is
 * reported only once.
 */
namespace BctUi.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using BctCore.Interfaces;
    using BravaRex.Common;

    /// <summary>
    /// The BIOS's tunable controls: each control's view model, the SMI write of the proposed
    /// values, and the reboot test that checks after a restart that the written values stand.
    /// </summary>
    public class TunableControlsViewModel : ViewModelBase<TunableControlsViewModel>
    {
        /// <summary>
        /// Set by Initialize; RebootTest and Proposed use it, so Initialize has to run before them.
        /// </summary>
        private ITunableControlsModel model;

        /// <summary>
        /// Raised with a control whenever that control raises its own OnDisplayControl.
        /// </summary>
        public event OnDisplayControlInfo OnDisplayControlModal;

        public List<TunableControlViewModel> Controls { get; private set; } = new List<TunableControlViewModel>();

        /// <summary>
        /// Where the values that a reboot test expects are kept across the restart.
        /// </summary>
        private static string RebootTestFile => Path.Combine(FileSystemCommon.BetLogDataDirectory, "RebootTest.txt");

        public void Initialize()
        {
            this.model = IoC.Resolve<ITunableControlsModel>();
            var realtime = IoC.Resolve<IAcpiRealtimeControlsModel>();
            this.Controls = this.model.TunableControls.Select(knob =>
            {
                var control = new TunableControlViewModel
                {
                    Id = knob.Id,
                    Name = knob.Name,
                    IdDisplay = BctCore.HexHelper.CreateHexDisplay(knob.Id),
                    ValueType = knob.ValueType,
                    Precision = knob.Precision,
                    DefaultBiosValue = knob.DefaultBiosValue,
                    ActiveBiosValue = knob.ActiveBiosValue,
                    DefaultValue = knob.DefaultValue,
                    ActiveValue = knob.ActiveValue,
                    MinBiosValue = knob.MinBiosValue,
                    MaxBiosValue = knob.MaxBiosValue,
                    MinDisplayValue = knob.MinDisplayValue,
                    MaxDisplayValue = knob.MaxDisplayValue,
                    ValueCount = knob.ValueCount,
                    ValidationResults = knob.ValidationResults,
                    ActiveDisplay = knob.ActiveValue.ToString(),
                    DefaultDisplay = knob.DefaultValue.ToString(),
                    Description = string.Format("{0} control, {1} to {2}", knob.ValueType, knob.MinDisplayValue, knob.MaxDisplayValue),
                    FlagsDisplay = BctCore.HexHelper.CreateHexDisplay(knob.Flags),
                    IsApplyVisible = Visibility.Collapsed,
                    SupportedValues = (knob.SupportedValues ?? Enumerable.Empty<decimal>()).Select(v => new PossibleValue { Display = v.ToString(), Value = v }).ToList()
                };
                // FindIndex gives -1 when the active value is not among the supported values, and
                // Proposed then leaves the control out.
                control.ActiveIndex = control.SupportedValues.FindIndex(v => v.Value == knob.ActiveValue);
                control.OnDisplayControl += c => this.OnDisplayControlModal?.Invoke(c);
                // Only controls that the real-time model also lists get a real-time value, a
                // visible apply button and the apply handler.
                var runTime = realtime.Controls.FirstOrDefault(c => c.Id == knob.Id);
                if (runTime != null)
                {
                    control.RealtimeValue = runTime.ActiveValue;
                    control.RealtimeIndex = control.SupportedValues.FindIndex(v => v.Value == runTime.ActiveValue);
                    control.IsApplyVisible = Visibility.Visible;
                    control.OnRealtimeValueApply += realtime.ApplyChange;
                }

                return control;
            }).ToList();
            // Controls is replaced as a whole rather than changed in place, so the view is told to
            // rebind.
            this.NotifyPropertyChanged(p => p.Controls);
        }

        /// <summary>
        /// Writes the proposed values into the SMI settings block, then reads it back: each
        /// control whose value did not take is an error.
        /// </summary>
        public bool WriteProposedSmi(out List<SmiApplyError> errors)
        {
            errors = new List<SmiApplyError>();
            var smi = IoC.Resolve<ISmiModel>();
            var proposed = this.Proposed();
            foreach (var change in proposed)
            {
                var item = smi.SmiItems.FirstOrDefault(i => i.Id == change.Key);
                if (item == null)
                {
                    // A proposal whose id the SMI block lacks is reported and not written.
                    errors.Add(new SmiApplyError { Id = change.Key, Expected = change.Value, Message = "The SMI settings block has no such control." });
                    continue;
                }

                // If no supported value has this hardware value, ProposedValue becomes null;
                // GetWritePreview then leaves the control as read, and the read-back below shows
                // the difference.
                item.ProposedValue = item.SupportedValues.FirstOrDefault(v => v.HardwareValue == change.Value);
            }

            try
            {
                // A failed write is logged and returned as a single error that carries only a
                // message, with Id and Expected left at 0; no read-back is done.
                smi.WriteChanges();
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception writing the SMI changes");
                errors.Add(new SmiApplyError { Message = e.Message });
                return false;
            }

            // Each proposed id is checked against a fresh read. For example, a proposal of {5: 3}
            // with a read of {5: 2} gives one error with Expected 3 and Actual 2.
            errors.AddRange(Compare(proposed, smi.RefreshValues()));
            return errors.Count == 0;
        }

        public void ClearSmi()
        {
            foreach (var control in this.Controls)
            {
                control.DiscardChanges();
            }
        }

        /// <summary>
        /// Keeps the proposed values, writes them and restarts the system; CheckRebootTest reads them back after the restart.
        /// </summary>
        public void RebootTest()
        {
            var proposed = this.Proposed();
            Directory.CreateDirectory(FileSystemCommon.BetLogDataDirectory);
            // The expected values are written to the file before the SMI write and the restart, so
            // the file is there when the system comes back.
            File.WriteAllText(RebootTestFile, TableReader<RebootTestEntry>.WriteItems(proposed.Select(p => new RebootTestEntry { Id = p.Key, Value = p.Value }).ToList()));
            List<SmiApplyError> errors;
            // The write's result is not checked here; CheckRebootTest compares the values after
            // the restart.
            this.WriteProposedSmi(out errors);
            this.model.PerformSmiRestart();
        }

        /// <summary>
        /// After a reboot test's restart: 1 when every value stood, 0 when one did not (errors
        /// tell which), -1 when no reboot test was run.
        /// </summary>
        public int CheckRebootTest(ref List<SmiApplyError> errors)
        {
            if (!File.Exists(RebootTestFile))
            {
                // With no file, no reboot test is pending.
                return -1;
            }

            var expected = TableReader<RebootTestEntry>.ReadItems(File.ReadAllText(RebootTestFile)).ToDictionary(e => e.Id, e => e.Value);
            // Deleting the file before the compare makes a second call return -1, so each test is
            // checked once.
            File.Delete(RebootTestFile);
            // Errors are appended to the caller's list, so the list must not be null, and any
            // entries it already holds count against the result below.
            errors.AddRange(Compare(expected, IoC.Resolve<ISmiModel>().RefreshValues()));
            return errors.Count == 0 ? 1 : 0;
        }

        private static IEnumerable<SmiApplyError> Compare(Dictionary<uint, uint> expected, Dictionary<uint, uint> actual)
        {
            foreach (var value in expected)
            {
                uint read;
                // An id missing from actual fails TryGetValue and leaves read at 0, so its error
                // shows Actual 0.
                if (!actual.TryGetValue(value.Key, out read) || read != value.Value)
                {
                    yield return new SmiApplyError { Id = value.Key, Expected = value.Value, Actual = read, Message = "The value read back is not the value written." };
                }
            }
        }

        /// <summary>
        /// The BIOS value of each control whose proposal differs from its active value.
        /// </summary>
        private Dictionary<uint, uint> Proposed()
        {
            // Only modified controls whose ActiveIndex points into SupportedValues take part, and
            // the model turns the chosen display value into the BIOS data value. ToDictionary
            // throws if two of these controls share an Id.
            return this.Controls
                .Where(c => c.IsModified && c.ActiveIndex >= 0 && c.ActiveIndex < c.SupportedValues.Count)
                .ToDictionary(c => c.Id, c => this.model.FindDataValue(c.Id, c.SupportedValues[c.ActiveIndex].Value));
        }

        public class SmiApplyError
        {
            public uint Id { get; set; }

            public uint Expected { get; set; }

            public uint Actual { get; set; }

            public string Message { get; set; }
        }

        /// <summary>
        /// One row of the reboot test file, as TableReader writes and reads it.
        /// </summary>
        public class RebootTestEntry
        {
            public uint Id { get; set; }

            public uint Value { get; set; }
        }
    }
}
