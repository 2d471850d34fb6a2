/*
 * Initialize replaces the empty XmpProfiles with the list the resolved XMP profiles model returns,
 * so a view bound before that call sees no profiles.
 */
namespace BctUi.ViewModels
{
    using System.Collections.Generic;
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BravaRex.Common;

    /// <summary>
    /// The memory's two XMP profiles, control by control.
    /// </summary>
    public class ParsedXmpViewModel : ViewModelBase<ParsedXmpViewModel>
    {
        public List<XmpControl> XmpProfiles { get; private set; } = new List<XmpControl>();

        public void Initialize()
        {
            this.XmpProfiles = IoC.Resolve<IXmpProfilesModel>().XmpProfiles;
        }
    }
}
