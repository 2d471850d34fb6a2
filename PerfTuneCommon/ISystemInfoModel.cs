using System.Collections.Generic;
using PerfTuneCommon.DataClasses;

namespace PerfTuneCommon.Interfaces
{
    /// <summary>
    /// The system's information for the UI.
    /// </summary>
    public interface ISystemInfoModel
    {
        bool Initialize();

        List<ComponentInfo> GetSystemComponents();
    }
}
