/*
 * Wraps an SMI or ACPI hardware service so that each call passes through to it unchanged while a
 * record of the call is appended to a list. Each public method sends its call through a private
 * Record helper. Record runs the call, stores its result or exception, adds the record in a
 * finally block so failed calls are logged as well, and rethrows. The list is locked both when a
 * record is added and when it is read, so recording calls and readers on other threads can
 * overlap.
 */
using System;
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Passes each SMI call on to the service it wraps and keeps a record of it.
    /// </summary>
    public class SmiHardwareServiceRecorder : ISmiHardwareService, ISmiHardwareRecording
    {
        private readonly ISmiHardwareService service;
        /// <summary>
        /// Records are kept in call order; this list is also the lock object for every access to
        /// it.
        /// </summary>
        private readonly List<SmiMethodCallRecord> records = new List<SmiMethodCallRecord>();

        public SmiHardwareServiceRecorder(ISmiHardwareService service)
        {
            this.service = service;
        }

        public IList<SmiMethodCallRecord> SmiHardwareRecord
        {
            get
            {
                lock (this.records)
                {
                    // Returns a new array made under the lock, so the caller gets a snapshot that
                    // later calls do not grow; the record objects themselves are shared.
                    return this.records.ToArray();
                }
            }
        }

        public byte[] Read()
        {
            var record = new SmiMethodCallRecord { MethodCall = SmiMethodCallType.Read };
            // The lambda fills the record's DataValue with the wrapped service's answer. If Read
            // throws, DataValue stays null and the record keeps only the exception.
            this.Record(record, () => record.DataValue = this.service.Read());
            return record.DataValue;
        }

        public void Write(byte[] data)
        {
            // The record holds the caller's array reference as passed to Write.
            this.Record(new SmiMethodCallRecord { MethodCall = SmiMethodCallType.Write, DataValue = data }, () => this.service.Write(data));
        }

        private void Record(SmiMethodCallRecord record, Action call)
        {
            try
            {
                call();
            }
            catch (Exception e)
            {
                // The exception is stored and rethrown unchanged, so callers see the same failure
                // they would without the recorder.
                record.ExceptionThrown = e;
                throw;
            }
            finally
            {
                // This runs after a success or a failure, so every call leaves exactly one record.
                lock (this.records)
                {
                    this.records.Add(record);
                }
            }
        }
    }

    /// <summary>
    /// Passes each ACPI method call on to the service it wraps and keeps a record of it.
    /// </summary>
    public class AcpiHardwareSvcRecorder : IAcpiHardwareService, IAcpiHardwareRecording
    {
        private readonly IAcpiHardwareService service;
        private readonly List<AcpiMethodCallRecord> records = new List<AcpiMethodCallRecord>();

        public AcpiHardwareSvcRecorder(IAcpiHardwareService service)
        {
            this.service = service;
        }

        public IList<AcpiMethodCallRecord> AcpiHardwareRecord
        {
            get
            {
                lock (this.records)
                {
                    return this.records.ToArray();
                }
            }
        }

        public uint SmiAddress => this.service.SmiAddress;

        public byte[] GetAvailableControls(out uint status)
        {
            // The lambda captures result, and the wrapped call's out parameter writes to it, so
            // the status is read through the second delegate only after the call has run.
            uint result = 0;
            var data = this.Record(AcpiMethodCallType.GetAvailableControls, 0, () => this.service.GetAvailableControls(out result), () => result);
            status = result;
            return data;
        }

        public byte[] GetSupportedDiscreteValues(uint controlId, out uint status)
        {
            uint result = 0;
            var data = this.Record(AcpiMethodCallType.GetSupportedDiscreteValues, controlId, () => this.service.GetSupportedDiscreteValues(controlId, out result), () => result);
            status = result;
            return data;
        }

        public byte[] Read(uint controlId, out uint status)
        {
            uint result = 0;
            var data = this.Record(AcpiMethodCallType.Read, controlId, () => this.service.Read(controlId, out result), () => result);
            status = result;
            return data;
        }

        public uint Write(uint controlId, uint value)
        {
            uint result = 0;
            // Write has no data buffer, so the lambda returns null and the record's ReturnValue is
            // null. The status comes from Write's return value, which the lambda stores in result.
            this.Record(AcpiMethodCallType.Write, controlId, () => { result = this.service.Write(controlId, value); return null; }, () => result);
            return result;
        }

        public byte[] GetXmpProfile(uint profile, out uint status)
        {
            uint result = 0;
            var data = this.Record(AcpiMethodCallType.GetXmpProfile, profile, () => this.service.GetXmpProfile(profile, out result), () => result);
            status = result;
            return data;
        }

        private byte[] Record(AcpiMethodCallType method, uint controlId, Func<byte[]> call, Func<uint> status)
        {
            var record = new AcpiMethodCallRecord { MethodCall = method, ImplementationType = controlId };
            try
            {
                record.ReturnValue = call();
                // The status delegate is read only after call() has set the out parameter. If
                // call() throws, StatusCode keeps its default of 0.
                record.StatusCode = status();
                return record.ReturnValue;
            }
            catch (Exception e)
            {
                record.ExceptionThrown = e;
                throw;
            }
            finally
            {
                lock (this.records)
                {
                    this.records.Add(record);
                }
            }
        }
    }
}
