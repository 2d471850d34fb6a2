using BctCore.DataStructures;
using BctCore.Interfaces;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BctCore.Models
{
    /// <summary>
    /// Model data for oc mailbox controls
    /// </summary>
    public class OcMailboxModel : IOcMailboxModel
    {
        /// <summary>
        /// Accessor for mailbox control data
        /// </summary>
        private IOcMailboxAccess mailboxAccess;

        /// <summary>
        /// Initializes a new instance of the OcMailboxModel class
        /// </summary>
        /// <param name="mailboxAccess">Provide IOcMailboxAccess interface to use</param>
        public OcMailboxModel(IOcMailboxAccess mailboxAccess)
        {
            this.OcMailboxItems = new List<OcMailboxItem>();
            this.mailboxAccess = mailboxAccess;
        }

        /// <summary>
        /// Gets a collection of all of the OcMailboxItem that represent available mailbox commands
        /// </summary>
        public List<OcMailboxItem> OcMailboxItems { get; private set; }

        /// <summary>
        /// Get the information for all the ids in the array
        /// </summary>
        /// <returns>String indicating all information</returns>
        public string ReadCpuInfo()
        {
            string output = string.Empty;
            output += "[OCMAILBOXCOMMANDS]\r\n";
            List<MailboxData> mailBoxDataItems = new List<MailboxData>();
            // Each platform-valid field id is tried; failures skip that id only, so the table
            // lists whatever could be read.
            foreach (uint fieldId in MailboxFieldId.AllIds)
            {
                try
                {
                    if (this.mailboxAccess.IsMailboxValidForThisPlatform(fieldId))
                    {
                        MailboxFieldInfo info = this.mailboxAccess.GetFieldInfo(fieldId);
                        MailboxData mailData = new MailboxData
                        {
                            ReadCommand = string.Format("0x{0:X}", info.ReadCommand),
                            WriteCommand = string.Format("0x{0:X}", info.WriteCommand),
                            Param1 = string.Format("0x{0:X}", info.Param1),
                            Param2 = string.Format("0x{0:X}", info.Param2),
                            ExpectedReturn = string.Format("0x{0:X}", this.mailboxAccess.ReadWholeMailboxValue(fieldId))
                        };

                        // Fields sharing the same commands and parameters are listed once, keeping
                        // the first one's expected return.
                        if (mailBoxDataItems.FirstOrDefault(p => p.ReadCommand == mailData.ReadCommand && p.WriteCommand == mailData.WriteCommand && p.Param1 == mailData.Param1 && p.Param2 == mailData.Param2) == null)
                        {
                            mailBoxDataItems.Add(mailData);
                        }
                    }
                }
                catch
                {
                    // skip .. We attempt to list all of the project mailbox commands
                }
            }

            // The section header comes first, so output is the header plus the table even when no
            // commands are found.
            output += TableReader<MailboxData>.WriteItems(mailBoxDataItems);
            return output;
        }

        /// <summary>
        /// Load data from the HW
        /// </summary>
        [Unity.InjectionMethod]
        public void Initialize()
        {
            // The dependency may be null, so it is resolved from the container before use.
            if (mailboxAccess == null)
            {
                mailboxAccess = IoC.Resolve<IOcMailboxAccess>();
            }

            foreach (uint field in MailboxFieldId.AllIds)
            {
                try
                {
                    OcMailboxItem item = new OcMailboxItem
                    {
                        XtuName = field.ToString()
                    };

                    if (mailboxAccess.IsMailboxValidForThisPlatform(field))
                    {
                        item.BiosName = mailboxAccess.GetFieldInfo(field).Name;
                        // The mailbox value is cast to int, so values above int.MaxValue become
                        // negative.
                        item.Value = (int)mailboxAccess.ReadMailboxValue(field);
                        this.OcMailboxItems.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    // A failing field is logged and skipped so the remaining fields still load.
                    Log.LogError(ex + "Exception when working with field: " + field.ToString());
                }
            }
        }

        /// <summary>
        /// Extend the MailboxInfo class
        /// </summary>
        public class MailboxData
        {
            /// <summary>
            /// Gets or sets the data as a string for display
            /// </summary>
            public string ReadCommand
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the data as a string for display
            /// </summary>
            public string WriteCommand
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the data as a string for display
            /// </summary>
            public string Param1
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the data as a string for display
            /// </summary>
            public string Param2
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the data as a string for display
            /// </summary>
            public string ExpectedReturn
            {
                get;
                set;
            }
        }
    }
}
