/*
 * Reads tuning controls from the server, builds client-side copies enriched with knob metadata,
 * and sends proposed values followed by an apply step. Initialize must run first. It loads the
 * knob metadata, connects directly or over a named-pipe WCF channel, and discards any pending
 * server changes. Changes take two steps: ProposeChange sends values and gets back the server's
 * results, and ApplyChanges commits them. Tune chains both for one control. Close and Restart stop
 * the direct server only when the direct path was used, and Dispose releases the pipe channel
 * factory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Xml;
using BravaRex.Common;
using Intel.Overclocking.SDK.XtuMetadata;

namespace BravaRex.Core.Client
{
    public class TuningConnection : Intel.Overclocking.SDK.Tuning.ITuningLibrary, IDisposable
    {
        /// <summary>
        /// A fixed id, so the profile from GetDefaultProfile always carries the same Guid.
        /// </summary>
        private static Guid defaultGuid = new Guid("{B482F422-8810-4D32-ACFE-FD4A2D93AB24}");

        /// <summary>
        /// Created lazily on the first pipe connect and released by Dispose.
        /// </summary>
        private ChannelFactory<IXtuTuning> tuningChannelFactory;
        private bool disposed;
        private KnobMetadataManager knobMetadata;
        /// <summary>
        /// Set only on the direct path. Close and Restart check it to decide whether to stop the
        /// direct server.
        /// </summary>
        private bool directConnection;

        /// <summary>
        /// Null when connecting failed. Every tuning call other than Initialize uses it without a
        /// check.
        /// </summary>
        private IXtuTuning tuning;

        private object synchObject = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        public TuningConnection()
        {
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~TuningConnection()
        {
            // Finalizer path: disposing is false, so the channel factory is not touched.
            Dispose(false);
        }

        public void Close()
        {
            // Over the pipe path, Close does nothing.
            if (directConnection)
            {
                IDirectServerConnection connection = IoC.Resolve<IDirectServerConnection>();
                connection.Stop();
            }
        }

        public void Restart()
        {
            if (directConnection)
            {
                IDirectServerConnection connection = IoC.Resolve<IDirectServerConnection>();
                connection.Stop();
            }

            // The direct server is stopped first, and the restart request still goes to the tuning
            // object on either path.
            tuning.Restart();
        }

        public List<List<ClientTuningProposal>> GetXmpProfiles()
        {
            // Holds one outer list per XMP profile, each an inner list of id/value proposals. A
            // null reply from the server gives an empty list.
            List<List<ClientTuningProposal>> profiles = new List<List<ClientTuningProposal>>();

            List<List<XtuTuningProposal>> profileProposals = tuning.GetXmpProfiles();

            if (profileProposals != null)
            {

                foreach (List<XtuTuningProposal> currentProposalList in profileProposals)
                {

                    List<ClientTuningProposal> localProposals = new List<ClientTuningProposal>();
                    foreach (XtuTuningProposal currentProposal in currentProposalList)
                    {
                        // Only Id and Value are carried over, and the order of profiles and
                        // proposals is preserved.
                        localProposals.Add(
                            new ClientTuningProposal
                                {
                                    Id = currentProposal.Id,
                                    Value = currentProposal.Value,
                                });

                    }

                    profiles.Add(localProposals);
                }

            }
            return profiles;

        }

        public ClientTuningProfile GetDefaultProfile()
        {
            ClientTuningProfile profile = new ClientTuningProfile();
            // Because the id is fixed, every call produces a profile with the same identity.
            profile.Id = TuningConnection.defaultGuid;
            profile.IsUserVisible = true;
            profile.Name = "Default";
            profile.Order = 0;

            // Each call re-reads every control from the server. The settings hold each writable
            // control's id and default value as strings, and read-only controls are left out. For
            // example, a writable control with id 7 and default 30 adds ("7", "30").
            List<ClientTuningControl> controls = GetAvailableControls();
            foreach (ClientTuningControl control in controls)
            {
                if (!control.ReadOnly)
                {
                    profile.ControlSettings.Add(new ClientTuningProfile.ControlSetting(control.Id.ToString(), control.DefaultValue.ToString()));
                }
            }

            return profile;
        }

        public List<ClientTuningProposalResult> DiscardChanges()
        {
            List<XtuTuningProposalResult> results;
            // The server may return null results, which yield an empty list.
            tuning.DiscardChanges(out results);

            List<ClientTuningProposalResult> clientresults = new List<ClientTuningProposalResult>();
            if (results != null)
            {
                foreach (XtuTuningProposalResult result in results)
                {
                    ClientTuningProposalResult clientresult = new ClientTuningProposalResult()
                    {
                        Id = result.Id,
                        Value = result.Value,
                        Enabled = result.Enabled
                    };

                    clientresults.Add(clientresult);
                }
            }
            return clientresults;
        }

        public List<ClientTuningControl> GetAvailableControls()
        {
            List<ClientTuningControl> clientControls = new List<ClientTuningControl>();
            // The outer try covers the id list request, and any failure there returns the empty
            // list.
            try
            {
                List<uint> ids = tuning.GetControlIds();
                if (ids == null)
                {
                    Log.LogError("Get Control Ids call returned null from server");
                    return clientControls;
                }

                foreach (uint controlId in ids)
                {
                    // A failing control is logged and skipped, so the rest are still returned.
                    try
                    {
                        XtuTuningControl xtuControl = tuning.GetControl(controlId);
                        ClientTuningControl clientControl = CreateClientControl(xtuControl);
                        if (clientControl != null)
                        {
                            clientControls.Add(clientControl);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.LogError(ex, "Exception occurred obtaining control for id: " + controlId);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception communicating with server");
            }

            return clientControls;
        }

        /// <summary>
        /// Attempts to apply the current pending changes
        /// </summary>
        public bool ApplyChanges(bool forceRestart)
        {
            return tuning.ApplyChanges(forceRestart);
        }

        /// <summary>
        /// Attempts to propose change to server
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Suppression makes no sense")]
        public bool ProposeChange(List<ClientTuningProposal> proposals, out List<ClientTuningProposalResult> proposalDelta, out bool requiresReboot)
        {
            // Both outputs are set before any return. An empty or null input therefore yields
            // true, an empty delta and requiresReboot false, with no server call.
            requiresReboot = false;
            proposalDelta = new List<ClientTuningProposalResult>();

            Contract.Assert(proposals != null, "Input proposal list was null");

            if (proposals == null || proposals.Count == 0)
            {
                return true;
            }

            // Each client proposal becomes a server proposal with the same Id and Value.
            List<XtuTuningProposal> serverproposals = new List<XtuTuningProposal>();
            foreach (ClientTuningProposal proposal in proposals)
            {
                // Create this type of proposal
                XtuTuningProposal serverproposal = new XtuTuningProposal()
                {
                    Id = proposal.Id,
                    Value = proposal.Value
                };

                serverproposals.Add(serverproposal);
            }

            List<XtuTuningProposalResult> serverresults;
            // requiresReboot comes straight from the server. When the server returns false or null
            // results, the delta stays empty and the server's result is returned.
            bool result = tuning.ProposeChange(serverproposals, out serverresults, out requiresReboot);
            if (result && serverresults != null)
            {
                // Update the proposal delta list
                proposalDelta = new List<ClientTuningProposalResult>();

                // Now we update the available control items with the proposed values
                List<ClientTuningControl> controls = this.GetAvailableControls();

                // Controls are re-read from the server, and the one matching each result gets its
                // proposed value and enabled state. SingleOrDefault expects at most one control
                // per id.
                foreach (XtuTuningProposalResult curItem in serverresults)
                {
                    List<ClientTuningControl> localcontrols = controls;
                    ClientTuningControl foundItem = localcontrols.SingleOrDefault(p => (p.Id == curItem.Id));
                    if (foundItem == null)
                    {
                        Log.LogError("Unable to match proposal delta result to available control item for id: " + curItem.Id);
                    }
                    else
                    {
                        foundItem.ProposedValue = curItem.Value;
                        foundItem.Enabled = curItem.Enabled;
                    }

                    // Every server result is added to the delta, whether or not a control matched
                    // it. For example, results for ids 3 and 9 give a two-entry delta even if only
                    // id 3 matched.
                    List<ClientTuningProposalResult> localdelta = proposalDelta;
                    localdelta.Add(new ClientTuningProposalResult
                    {
                        Id = curItem.Id,
                        Value = curItem.Value,
                        Enabled = curItem.Enabled,
                    });
                }

            }

            return result;
        }


        /// <summary>
        /// Performs the initialization of the connection.
        /// </summary>
        /// <summary>
        /// Connects directly where the client library has registered the direct connection, else to the service.
        /// </summary>
        public void Initialize()
        {
            // The pipe path is chosen unless IDirectServerConnection is registered with IoC.
            this.Initialize(IoC.IsRegistered<IDirectServerConnection>());
        }

        public bool Tune(uint id, decimal value, out bool ocReset)
        {
            List<ClientTuningProposalResult> delta;
            // Sends one proposal and applies it with forceRestart false only if the proposal is
            // accepted. ocReset receives the proposal's requiresReboot. For example, Tune(5, 4.5m,
            // out r) proposes id 5 = 4.5, and a rejected proposal returns false without applying.
            return this.ProposeChange(new List<ClientTuningProposal> { new ClientTuningProposal { Id = id, Value = value } }, out delta, out ocReset)
                && this.ApplyChanges(false);
        }

        public void Initialize(bool directConnect)
        {
            // Metadata is loaded before connecting because CreateClientControl looks up every
            // control in it.
            knobMetadata = new KnobMetadataManager();
            knobMetadata.Initialize();

            if (directConnect)
            {
                directConnection = true;
                tuning = ConnectDirect();
            }
            else
            {
                tuning = Connect();
            }
            // On a failed connection, tuning stays null and no discard is sent.
            if (tuning == null)
            {
                return;
            }

            // Discard any pending changes when we first connect.
            List<XtuTuningProposalResult> results;
            // The discard results are not used; only the call to the server matters here.
            tuning.DiscardChanges(out results);

        }

        public void Dispose()
        {
            Dispose(true);
            // Keeps the finalizer from running after an explicit dispose.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Connects to a tuning client directly within this process
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.LoadFile",
            Justification = "This is used for debugging")]
        private static IXtuTuning ConnectDirect()
        {
            IDirectServerConnection connection = IoC.Resolve<IDirectServerConnection>();
            // Returns the tuning object as is, with no Connect call, unlike the pipe path.
            return connection.Tuning;
        }

        /// <summary>
        /// Connects to the server using the WCF IXtuTuning service.
        /// </summary>
        private IXtuTuning Connect()
        {
            IXtuTuning returnobject = null;

            lock (synchObject)
            {
                if (tuningChannelFactory == null)
                {
                    NetNamedPipeBinding binding = new NetNamedPipeBinding();
                    // Raised reader limits for large replies: arrays up to 250000 items, string
                    // content up to 8192 characters, 16*1024 = 16384 name-table characters and
                    // nesting depth 32.
                    binding.ReaderQuotas = new XmlDictionaryReaderQuotas
                        {
                            MaxArrayLength = 250000,
                            MaxBytesPerRead = 4096,
                            MaxDepth = 32,
                            MaxNameTableCharCount = 16*1024,
                            MaxStringContentLength = 8192,
                        };
                    // 20971520 bytes is 20 * 1024 * 1024, which is 20 MiB per received message.
                    binding.MaxReceivedMessageSize = 20971520L;
                    tuningChannelFactory = new ChannelFactory<IXtuTuning>(binding, "net.pipe://localhost/ExtremeTuningUtility/Tuning");

                    // This sets the max items in an object graph for all operations.  Necessary because
                    // some of our responses for large lists of information (monitoring metadata) have
                    // more than the default allowed objects in the graph
                    ContractDescription desc = tuningChannelFactory.Endpoint.Contract;

                    // Applied to every operation of the contract. An operation without a
                    // serializer behavior gets one added, so the limit still applies to it.
                    foreach (OperationDescription operation in desc.Operations)
                    {
                        DataContractSerializerOperationBehavior dataContractBehavior =
                            operation.Behaviors.Find<DataContractSerializerOperationBehavior>() as
                                DataContractSerializerOperationBehavior;

                        if (dataContractBehavior == null)
                        {
                            dataContractBehavior = new DataContractSerializerOperationBehavior(operation);
                            operation.Behaviors.Add(dataContractBehavior);
                        }

                        dataContractBehavior.MaxItemsInObjectGraph = int.MaxValue;
                    }

                    // Lets the service impersonate the caller's Windows identity while handling
                    // requests.
                    tuningChannelFactory.Credentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;

                }

                // The factory and its settings are built once, and each connect attempt creates a
                // new channel.
                returnobject = tuningChannelFactory.CreateChannel();
            }
            {
                // The connect attempt runs outside the lock. A false reply or an exception aborts
                // the channel and returns null.
                try
                {
                    if (returnobject.Connect())
                    {
                        Log.LogInformation("Connection established to server");
                        return returnobject;
                    }

                    Log.LogError("Connection attempt to XTU server returned false");
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Exception occurred attempting to connect to XTU server");
                }

                ((ICommunicationObject)returnobject).Abort();
                return null;
            }
        }

        /// <summary>
        /// Dispose implementation
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Repeat calls do nothing. When disposing is false, as from the finalizer, the channel
            // factory is skipped.
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (tuningChannelFactory != null)
                    {
                        IDisposable disposableInterface = tuningChannelFactory as IDisposable;
                        if (disposableInterface != null)
                        {
                            disposableInterface.Dispose();
                        }

                        // Cleared, so a later pipe Connect would build a fresh factory.
                        tuningChannelFactory = null;
                    }
                }
            }

            this.disposed = true;
        }

        /// <summary>
        /// Creates a controls user interface control from the control data in the server, using
        /// the knob metadata information
        /// </summary>
        private ClientTuningControl CreateClientControl(XtuTuningControl control)
        {
            // Copies every server field first. Name, description, category and the other display
            // fields are filled only when knob metadata exists for the id; otherwise they keep
            // their defaults.
            ClientTuningControl clientControl = new ClientTuningControl();
            clientControl.Id = control.Id;
            clientControl.ActiveValue = control.ActiveValue;
            clientControl.DefaultValue = control.DefaultValue;
            clientControl.ProposedValue = control.ProposedValue;
            clientControl.BootValue = control.BootValue;
            clientControl.SupportedValues = control.SupportedValues;
            clientControl.RequiresReboot = control.RequiresReboot;
            clientControl.ReadOnly = control.ReadOnly;
            clientControl.Enabled = control.Enabled;

            // Now get the metadata values for this control
            KnobMetadata metadata;
            if (knobMetadata.TryGetKnob(control.Id, out metadata))
            {
                clientControl.Name = metadata.Name;
                clientControl.Description = metadata.Description;
                clientControl.Category = metadata.Category;
                clientControl.Units = metadata.Units;
                clientControl.ControlType = metadata.ControlType;
                clientControl.Enumeration = metadata.Enumeration;
                clientControl.CategoryOrder = metadata.CategoryOrder;
                if (!string.IsNullOrEmpty(metadata.Ratio))
                {
                    decimal ratio = 0;
                    // Parsed with the invariant culture, as the metadata writes it. Text that fails
                    // to parse leaves Ratio at its default. For example, "0.5" gives 0.5.
                    if (decimal.TryParse(metadata.Ratio, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out ratio))
                    {
                        clientControl.Ratio = ratio;
                    }
                }
            }

            return clientControl;
        }
    }
}
