/*
 * Copies each system info item from the resolved client library into a ComponentInfo list, which
 * callers read after Initialize fills it.
 */
using System.Collections.Generic;

using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;
using PerfTuneCommon.Utilities;

using BravaRex.Common;
using BravaRex.Core;
using BravaRex.Core.Client;
using BravaRex.Core.Service;

namespace Xtu3ServiceLayer
{
    public class Xtu3SystemInfoModel : ISystemInfoModel
    {
        /// <summary>
        /// Empty until Initialize runs; each further call appends again without clearing earlier
        /// entries.
        /// </summary>
        private List<ComponentInfo> componentList = new List<ComponentInfo>();

        public List<ComponentInfo> GetSystemComponents()
        {
            // Returns the field itself, so callers see later additions and their edits change this
            // list.
            return componentList;
        }

        public bool Initialize()
        {
            List<ClientSystemInfoItem> list = IoC.Resolve<IClientLibrary>().GetAvailableSystemInfo();

            foreach (ClientSystemInfoItem item in list)
            {
                componentList.Add(CreateComponentInfo(item));
            }

            // No path returns false.
            return true;
        }

        /// <summary>
        /// Copies six fields one to one, unconverted.
        /// </summary>
        private static ComponentInfo CreateComponentInfo(ClientSystemInfoItem item)
        {
            return new ComponentInfo
            {
                Id = item.Id,
                Description = item.Description,
                InstanceId = item.InstanceId,
                Name = item.Name,
                Value = item.Value,
                Category = item.Category
            };
        }
    }
}
