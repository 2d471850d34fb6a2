/*
 * Turns the ACPI method calls held by the resolved hardware recorder into DriverRecord rows for
 * display. Construction only stores the recorder and an empty list. Initialize must then be called
 * to fill AcpiRecordList with one row per recorded call, each with an icon path chosen from its
 * status and error codes.
 */
using BctCore.DataStructures;
using BctCore.Interfaces;
using BravaRex.Common;
using BravaRex.HardwareServices;
using System.Collections.Generic;

namespace BctCore.Models
{
    /// <summary>
    /// Runtime Acpi records model.  Lists the recorded ACPI method calls of the system.
    /// </summary>
    public class AcpiRecordsModel : IAcpiRecordsModel
    {
        private IAcpiHardwareRecording acpiRecorder;

        /// <summary>
        /// The parameterless constructor resolves the recorder from the IoC container and chains to
        /// the injecting constructor.
        /// </summary>
        public AcpiRecordsModel()
            : this(IoC.Resolve<IAcpiHardwareRecording>())
        {
        }

        public AcpiRecordsModel(IAcpiHardwareRecording acpi)
        {
            AcpiRecordList = new List<DriverRecord>();
            acpiRecorder = acpi;
        }

        /// <summary>
        /// Gets the AcpiRecord List.
        /// </summary>
        /// <value>The AcpiRecord List.</value>
        public List<DriverRecord> AcpiRecordList { get; private set; }

        /// <summary>
        /// Initializes the model by building the record list from the recorded ACPI method calls.
        /// </summary>
        public void Initialize()
        {
            Log.LogImportant("Initializing AcpiRecordsModel");
            // With no recorder, or with a null record list below, the method logs the problem and
            // returns, leaving AcpiRecordList empty.
            if (acpiRecorder == null)
            {
                Log.LogError("ACPI Recorder was null");
                return;
            }

            Contract.Assert(acpiRecorder != null, "ACPI Recorder was null");

            IList<AcpiMethodCallRecord> records = acpiRecorder.AcpiHardwareRecord;
            if (records == null)
            {
                Log.LogError("No acpi records found");
                return;
            }

            Log.LogInformation("ACPI Record count found: " + records.Count);
            // Rows are appended without clearing the list, so a second Initialize call adds every
            // record again.
            foreach (AcpiMethodCallRecord record in records)
            {
                string output = string.Empty;
                int outputLength = 0;

                // A null return value leaves Output empty, OutputLength 0 and Data null. Otherwise
                // the bytes {0x01, 0xAB} give Output "01-AB" and OutputLength 2.
                if (record.ReturnValue != null)
                {
                    output = System.BitConverter.ToString(record.ReturnValue);
                    outputLength = record.ReturnValue.Length;
                }

                var newRecord = new DriverRecord
                {
                    Input = record.ImplementationType.ToString(),
                    MethodName = record.MethodCall.ToString(),
                    OutputLength = outputLength,
                    Output = output,
                    Data = record.ReturnValue
                };

                newRecord.StatusCode = record.StatusCode;
                if (record.ExceptionThrown != null)
                {
                    newRecord.Exception = record.ExceptionThrown.ToString();
                }

                newRecord.ErrorCode = record.ErrorCode;

                // Only a call with both codes zero counts as success; any nonzero status or error
                // code gets the error icon.
                if (newRecord.StatusCode == 0 && newRecord.ErrorCode == 0)
                {
                    // Success, insert a green checkmark.
                    newRecord.ImagePath = "/graphics/base_checkmark_32.png";
                }
                else
                {
                    // Failure icon
                    newRecord.ImagePath = "/graphics/error.png";
                }

                AcpiRecordList.Add(newRecord);
            }

            Log.LogImportant("AcpiRecordsModel Initialized");
        }
    }
}
