/*
 * Holds the XMP profile values read from the injected XmpDataAccess, in two forms. After
 * construction, Initialize merges Profile1Values and Profile2Values into one XmpControl per
 * control Id for XmpProfiles. DumpControls instead writes the raw entries of each profile as XMP.1
 * and XMP.2 tables for the system dump.
 */
using BctCore.DataStructures;
using BctCore.Interfaces;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareServices.SystemSimulator;
using Unity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BctCore.Models
{
    public class XmpProfilesModel : IXmpProfilesModel
    {
        private IXmpDataAccess xmpAccess;
        private List<XmpControl> profileCollection;

        /// <summary>
        /// The parameterless constructor resolves the data access object from the IoC container.
        /// </summary>
        public XmpProfilesModel()
            : this(IoC.Resolve<IXmpDataAccess>())
        { }

        /// <summary>
        /// The constructor only stores the data access object and an empty list; XmpProfiles stays
        /// empty until Initialize runs.
        /// </summary>
        public XmpProfilesModel(IXmpDataAccess xmpDataAccess)
        {
            Contract.Assert(xmpDataAccess != null, "xmpDataAccess must not be null.");

            xmpAccess = xmpDataAccess;
            profileCollection = new List<XmpControl>();
        }

        /// <summary>
        /// Gets called once the container finishes setting up and is ready to inject our dependencies.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            try
            {
                // Any exception is logged, and the controls added before it stay in the list.
                TryParseGetProfileData();
            }
            catch (Exception ex)
            {
                Log.LogError(ex + "Exception initializing xmp profiles control model.");
            }
        }

        /// <summary>
        /// Gets the Controls from this model.
        /// </summary>
        /// <returns>The controls data.</returns>
        public List<XmpControl> XmpProfiles
        {
            get
            {
                return profileCollection;
            }
        }

        /// <summary>
        /// Writes XMP.1 and XMP.2 tables from each entry's Id, Precision and unformatted Value. The
        /// two are divided by an '@' line, and the output has no leading separator, which the
        /// caller adds.
        /// </summary>
        public string DumpControls()
        {
            string tableContent = string.Empty;

            uint tableId = 1;
            List<RawXmpInput> profileInfo = new List<RawXmpInput>();
            // A BIOS without an XMP profile has a null profile list: it is dumped as empty.
            foreach (var profileValue in xmpAccess.Profile1Values ?? Enumerable.Empty<XmpControlData>())
            {
                RawXmpInput controlInfo = new RawXmpInput();
                controlInfo.Id = profileValue.ControlId;
                controlInfo.Precision = profileValue.Precision;
                controlInfo.DisplayValue = profileValue.Value;

                profileInfo.Add(controlInfo);
            }

            tableContent += "[XMP." + tableId + "]\r\n";
            tableContent += TableReader<RawXmpInput>.WriteItems(profileInfo);

            tableContent += "\r\n";

            tableId = 2;
            profileInfo = new List<RawXmpInput>();
            foreach (var profileValue in xmpAccess.Profile2Values ?? Enumerable.Empty<XmpControlData>())
            {
                RawXmpInput controlInfo = new RawXmpInput();
                controlInfo.Id = profileValue.ControlId;
                controlInfo.Precision = profileValue.Precision;
                controlInfo.DisplayValue = profileValue.Value;

                profileInfo.Add(controlInfo);
            }

            // This '@' line follows the line break ending XMP.1 and opens the XMP.2 section.
            tableContent += "@\r\n\r\n";
            tableContent += "[XMP." + tableId + "]\r\n";
            tableContent += TableReader<RawXmpInput>.WriteItems(profileInfo);
            tableContent += "\r\n";

            return tableContent;
        }

        /// <summary>
        /// Retrieves the XMP profile values from the saved Hardware Interface.
        /// </summary>
        private void TryParseGetProfileData()
        {
            try
            {
                XmpControl control;

                // Profile 1 entries create controls with Profile2Value 0. Profile 2 entries then
                // fill in a matching control or add one with Profile1Value 0. With profile 1 {A:
                // 1.2} and profile 2 {A: 1.35, B: 3}, the result is A (1.2, 1.35) and B (0, 3).
                if (xmpAccess.Profile1Values != null)
                {
                    foreach (XmpControlData profileData in xmpAccess.Profile1Values)
                    {
                        control = new XmpControl()
                        {
                            Id = profileData.ControlId,
                            Profile1Value = profileData.FormattedValue,
                            Profile2Value = 0M
                        };

                        profileCollection.Add(control);
                    }
                }

                if (xmpAccess.Profile2Values != null)
                {
                    foreach (XmpControlData profileData in xmpAccess.Profile2Values)
                    {
                        // Find returns the first control with this Id, so if profile 1 repeats an
                        // Id, only its first control receives the profile 2 value.
                        var existingControl = profileCollection.Find(c => c.Id == profileData.ControlId);

                        if (existingControl != null)
                        {
                            existingControl.Profile2Value = profileData.FormattedValue;
                        }
                        else
                        {
                            control = new XmpControl()
                            {
                                Id = profileData.ControlId,
                                Profile2Value = profileData.FormattedValue,
                                Profile1Value = 0M
                            };

                            profileCollection.Add(control);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex + "Exception thrown while retrieving profile information for profiles");
            }
        }
    }
}
