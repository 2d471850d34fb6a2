/*
 * Declares the WCF service contracts through which a client reads and changes tuning controls,
 * reads monitors and looks up service information, together with the data contracts those
 * operations carry. A client sends new values as XtuTuningProposal items and gets back
 * XtuTuningProposalResult items, which give each affected control's value and enabled state.
 * ICoreServer has no ServiceContract attribute: it groups the three service interfaces with
 * Initialize and Stop for use inside the caller's own process.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace BravaRex.Core
{
    /// <summary>
    /// The tuning service: the controls, proposals to change them, and their activation.
    /// </summary>
    [ServiceContract]
    public interface IXtuTuning
    {
        [OperationContract]
        bool Connect();

        [OperationContract]
        List<uint> GetControlIds();

        [OperationContract]
        XtuTuningControl GetControl(uint id);

        /// <summary>
        /// Besides the bool result, the out parameters give each affected control's resulting value
        /// and enabled state, and whether any change needs a reboot.
        /// </summary>
        [OperationContract]
        bool ProposeChange(List<XtuTuningProposal> proposals, out List<XtuTuningProposalResult> proposalDelta, out bool requiresReboot);

        [OperationContract]
        bool ApplyChanges(bool forceRestart);

        [OperationContract]
        void DiscardChanges(out List<XtuTuningProposalResult> changeList);

        /// <summary>
        /// Each inner list is one profile, given as control id and value pairs.
        /// </summary>
        [OperationContract]
        List<List<XtuTuningProposal>> GetXmpProfiles();

        [OperationContract]
        void Restart();
    }

    /// <summary>
    /// The monitoring service: the monitors and their current values.
    /// </summary>
    [ServiceContract]
    public interface IXtuMonitoring
    {
        [OperationContract]
        bool Connect(int processId);

        [OperationContract]
        List<XtuMonitorData> GetMonitorIds();

        [OperationContract]
        decimal GetValue(uint id);

        [OperationContract]
        void Ping();
    }

    /// <summary>
    /// The service information: named items of the processor, platform, watchdog and service.
    /// </summary>
    [ServiceContract]
    public interface IXtuServiceInfo
    {
        [OperationContract]
        bool Connect();

        [OperationContract]
        string LookupItem(string itemId);

        [OperationContract]
        bool IsWatchdogRunning();
    }

    /// <summary>
    /// The core server in process: DirectServerConnection loads the one type of XtuCoreServer.dll
    /// that implements it.
    /// </summary>
    public interface ICoreServer
    {
        IXtuTuning Tuning { get; }

        IXtuMonitoring Monitoring { get; }

        IXtuServiceInfo ServiceInformation { get; }

        void Initialize(string simulationFile);

        void Stop();
    }

    /// <summary>
    /// Only members marked DataMember are serialized across the service boundary, so a property
    /// added without the attribute is not sent.
    /// </summary>
    [DataContract]
    public class XtuTuningControl
    {
        [DataMember]
        public uint Id { get; set; }

        [DataMember]
        public decimal ActiveValue { get; set; }

        [DataMember]
        public decimal DefaultValue { get; set; }

        [DataMember]
        public decimal ProposedValue { get; set; }

        [DataMember]
        public decimal BootValue { get; set; }

        [DataMember]
        public List<decimal> SupportedValues { get; set; }

        [DataMember]
        public bool RequiresReboot { get; set; }

        [DataMember]
        public bool ReadOnly { get; set; }

        [DataMember]
        public bool Enabled { get; set; }
    }

    [DataContract]
    public class XtuTuningProposal
    {
        [DataMember]
        public uint Id { get; set; }

        [DataMember]
        public decimal Value { get; set; }
    }

    [DataContract]
    public class XtuTuningProposalResult
    {
        [DataMember]
        public uint Id { get; set; }

        [DataMember]
        public decimal Value { get; set; }

        /// <summary>
        /// Enabled is the one member a proposal result has beyond a proposal's id and value pair.
        /// </summary>
        [DataMember]
        public bool Enabled { get; set; }
    }

    [DataContract]
    public class XtuMonitorData
    {
        [DataMember]
        public uint Id { get; set; }

        [DataMember]
        public decimal Minimum { get; set; }

        [DataMember]
        public decimal Maximum { get; set; }
    }
}
