/*
 * Builds a flat list of labeled system facts. Memory modules, video controllers, BIOS, operating
 * system, motherboard and enclosure come from WMI queries; processor, watchdog and service details
 * come from lookups on the service info connection. Each item carries a category, an id, a label,
 * a text value, an instance id and an order within its category. Raw WMI dates and byte counts
 * pass through two formatters that turn them into readable text. If one service lookup throws, the
 * rest of the lookups are skipped, but every item gathered before it is kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Management;

namespace BravaRex.Core.Client
{
    using Common;

    public class ClientSystemInfo
    {
        /// <summary>
        /// Same text as the literal category given to the XTU items below.
        /// </summary>
        public static class SystemInfoCategory
        {
            public const string Xtu = "XTU";
        }

        /// <summary>
        /// Sections are gathered in a fixed sequence and appended to one list. A WMI section that
        /// finds no instances adds nothing. The WMI queries run outside the try, so only the
        /// service lookups are guarded by it.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502: Reduce cyclomatic complexity to 25.",
            Justification = "Reducing complexity from 26 to 25 is not necessary.")]
        public static List<ClientSystemInfoItem> GetAvailableSystemInfo()
        {
            List<ClientSystemInfoItem> systemInfo = new List<ClientSystemInfoItem>();

            var memorySize = (ulong)0;
            var instanceCount = 0;

            // memory data
            var memoryInfo = GetSystemInfoClass("Win32_PhysicalMemory", out instanceCount);
            // Memory items use i + 1 as instance id, so the first WMI module is instance 1 and
            // instance 0 is left to the total row added after the loop.
            for (var i = 0; i < instanceCount; i++)
            {
                systemInfo.Add(new ClientSystemInfoItem("Memory", "MemoryBankLabel" + i, "Bank Label", GetSystemInfoProperty(memoryInfo, "BankLabel", i), string.Empty, i + 1, 1));
                systemInfo.Add(new ClientSystemInfoItem("Memory", "MemoryDeviceLocator" + i, "Device Locator", GetSystemInfoProperty(memoryInfo, "DeviceLocator", i), string.Empty, i + 1, 2));
                systemInfo.Add(new ClientSystemInfoItem("Memory", "MemoryDefault Speed" + i, "Default Speed", GetSystemInfoProperty(memoryInfo, "Speed", i) + " MHz", string.Empty, i + 1, 3));
                var capacity = GetSystemInfoProperty(memoryInfo, "Capacity", i);
                // Summing raw Capacity bytes; an empty or non-numeric value counts as 0.
                ulong moduleSize;
                ulong.TryParse(capacity, out moduleSize);
                memorySize += moduleSize;
                // Each module's capacity is shown through WmiMemoryFormatter, for example
                // 8589934592 becomes "8.00 GB".
                systemInfo.Add(new ClientSystemInfoItem("Memory", "MemoryCapacity" + i, "Capacity", WmiMemoryFormatter(capacity), string.Empty, i + 1, 4));
                systemInfo.Add(new ClientSystemInfoItem("Memory", "MemoryManufacturer" + i, "Manufacturer", GetSystemInfoProperty(memoryInfo, "Manufacturer", i), string.Empty, i + 1, 5));
            }
            // The total row is added only when at least one module reported a capacity that parsed
            // to a non-zero number.
            if (memorySize > 0)
            {
                systemInfo.Add(new ClientSystemInfoItem("Memory", "TotalInstalledMemory", "Total Installed Memory", WmiMemoryFormatter(memorySize.ToString()), string.Empty, 0, 0));
            }

            // graphics data
            instanceCount = 0;
            var graphicsInfo = GetSystemInfoClass("Win32_VideoController", out instanceCount);
            // Graphics items use i directly as instance id, unlike memory, so the first adapter is
            // instance 0.
            for (var i = 0; i < instanceCount; i++)
            {
                systemInfo.Add(new ClientSystemInfoItem("Graphics", "GraphicsName" + i, "Name", GetSystemInfoProperty(graphicsInfo, "Name", i), string.Empty, i, 1));
                systemInfo.Add(new ClientSystemInfoItem("Graphics", "GraphicsCompatibility" + i, "Compatibility", GetSystemInfoProperty(graphicsInfo, "AdapterCompatibility", i), string.Empty, i, 2));
                systemInfo.Add(new ClientSystemInfoItem("Graphics", "GraphicsRAM" + i, "RAM", WmiMemoryFormatter(GetSystemInfoProperty(graphicsInfo, "AdapterRAM", i)), string.Empty, i, 3));
                systemInfo.Add(new ClientSystemInfoItem("Graphics", "GraphicsDACType" + i, "DAC Type", GetSystemInfoProperty(graphicsInfo, "AdapterDACType", i), string.Empty, i, 4));
                systemInfo.Add(new ClientSystemInfoItem("Graphics", "GraphicsDriverVersion" + i, "Driver Version", GetSystemInfoProperty(graphicsInfo, "DriverVersion", i), string.Empty, i, 5));
                systemInfo.Add(new ClientSystemInfoItem("Graphics", "GraphicsDriverDate" + i, "Driver Date", WmiDateTimeFormatter(GetSystemInfoProperty(graphicsInfo, "DriverDate", i)), string.Empty, i, 6));
            }

            // BIOS data
            instanceCount = 0;
            var biosInfo = GetSystemInfoClass("Win32_BIOS", out instanceCount);

            // GetSystemInfoClass returns null exactly when the count is 0, so these two checks
            // agree. Only the object at index 0 is read.
            if (instanceCount > 0)
            {
                if (biosInfo != null)
                {
                    systemInfo.Add(new ClientSystemInfoItem("BIOS", "BIOSManufacturer", "Manufacturer", GetSystemInfoProperty(biosInfo, "Manufacturer"), string.Empty, 0, 1));
                    systemInfo.Add(new ClientSystemInfoItem("BIOS", "BIOSVersion", "Version", GetSystemInfoProperty(biosInfo, "SMBIOSBIOSVersion"), string.Empty, 0, 2));
                    systemInfo.Add(new ClientSystemInfoItem("BIOS", "BIOSReleaseDate", "Release Date", WmiDateTimeFormatter(GetSystemInfoProperty(biosInfo, "ReleaseDate")), string.Empty, 0, 3));
                }
            }

            // OS Data
            instanceCount = 0;
            var osInfo = GetSystemInfoClass("Win32_OperatingSystem", out instanceCount);

            if (instanceCount > 0)
            {
                if (osInfo != null)
                {
                    systemInfo.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemManufacturer", "Manufacturer", GetSystemInfoProperty(osInfo, "Manufacturer"), string.Empty, 0, 1));
                    systemInfo.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemName", "Name", GetSystemInfoProperty(osInfo, "Caption"), string.Empty, 0, 2));
                    systemInfo.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemVersion", "Version", GetSystemInfoProperty(osInfo, "Version"), string.Empty, 0, 3));
                    systemInfo.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemServicePack", "Service Pack", GetSystemInfoProperty(osInfo, "CSDVersion"), string.Empty, 0, 4));
                    systemInfo.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemSystemName", "System Name", GetSystemInfoProperty(osInfo, "CSName"), string.Empty, 0, 5));
                    systemInfo.Add(new ClientSystemInfoItem("Operating System", "OperatingSystemBootDevice", "Boot Device", GetSystemInfoProperty(osInfo, "BootDevice"), string.Empty, 0, 6));
                }
            }

            // Motherboard data
            instanceCount = 0;
            var motherboardInfo = GetSystemInfoClass("Win32_BaseBoard", out instanceCount);

            if (instanceCount > 0)
            {
                if (motherboardInfo != null)
                {
                    systemInfo.Add(new ClientSystemInfoItem("Motherboard", "MotherboardManufacturer", "Manufacturer", GetSystemInfoProperty(motherboardInfo, "Manufacturer"), string.Empty, 0, 1));
                    systemInfo.Add(new ClientSystemInfoItem("Motherboard", "MotherboardModel", "Model", GetSystemInfoProperty(motherboardInfo, "Product"), string.Empty, 0, 2));
                    systemInfo.Add(new ClientSystemInfoItem("Motherboard", "MotherboardVersion", "Version", GetSystemInfoProperty(motherboardInfo, "Version"), string.Empty, 0, 3));
                    systemInfo.Add(new ClientSystemInfoItem("Motherboard", "MotherboardSerialNumber", "Serial Number", GetSystemInfoProperty(motherboardInfo, "SerialNumber"), string.Empty, 0, 4));
                }
            }

            instanceCount = 0;
            // The enclosure's asset tag is filed under Motherboard with order 5, following the
            // four board items above.
            var systemEnclosureInfo = GetSystemInfoClass("Win32_SystemEnclosure", out instanceCount);

            if (instanceCount > 0)
            {
                if (systemEnclosureInfo != null)
                {
                    systemInfo.Add(new ClientSystemInfoItem("Motherboard", "MotherboardAssetTag", "Asset Tag", GetSystemInfoProperty(systemEnclosureInfo, "SMBIOSAssetTag"), string.Empty, 0, 5));
                }
            }

            // Watchdog 
            try
            {
                // If the resolved ServiceInfo is not a ServiceInfoConnection, the cast throws.
                // Like any lookup failure, that is caught below and none of the service items are
                // added.
                ServiceInfoConnection conn = (ServiceInfoConnection)IoC.Resolve<IClientLibrary>().ServiceInfo;

                string wdtPresent = string.Empty;
                // Each lookup adds an item only when it reports success, and the looked-up text is
                // passed through unchanged.
                if (conn.TryLookupItem("WatchdogPresent", out wdtPresent))
                {
                    systemInfo.Add(new ClientSystemInfoItem("Watchdog", "WatchdogPresent", "Watchdog Present", wdtPresent, string.Empty, 0, 0));
                }

                string wdtRunning = string.Empty;
                if (conn.TryLookupItem("WatchdogRunning", out wdtRunning))
                {
                    systemInfo.Add(new ClientSystemInfoItem("Watchdog", "RunningAtBoot", "Running at Boot", wdtRunning, string.Empty, 0, 0));
                }

                string wdtFailure = string.Empty;
                if (conn.TryLookupItem("WatchdogFailed", out wdtFailure))
                {
                    systemInfo.Add(new ClientSystemInfoItem("Watchdog", "WatchdogFailed", "Failed", wdtFailure, string.Empty, 0, 0));
                }

                // Processor
                string status = string.Empty;
                if (conn.TryLookupItem("IsIntegratedGraphicsPresent", out status))
                {
                    systemInfo.Add(new ClientSystemInfoItem("Graphics", "Integrated", "Integrated", status, string.Empty, 0, 0));
                }

                string productString = string.Empty;
                if (conn.TryLookupItem("BrandString", out productString))
                {
                    systemInfo.Add(new ClientSystemInfoItem("Processor", "BrandString", "Brand String", productString, string.Empty, 0, 0));
                }

                string physicalCpuCores = string.Empty;
                if (conn.TryLookupItem("NumPhysicalCpuCores", out physicalCpuCores))
                {
                    // Processor orders do not follow the sequence in which items are added:
                    // physical cores get 6, logical cores 5, turbo bins 4, down to microcode at 0.
                    systemInfo.Add(new ClientSystemInfoItem("Processor", "PhysicalCpuCores", "Physical CPU Cores", physicalCpuCores, string.Empty, 0, 6));
                }

                string logicalCpuCores = string.Empty;
                if (conn.TryLookupItem("NumLogicalCpuCores", out logicalCpuCores))
                {
                    systemInfo.Add(new ClientSystemInfoItem("Processor", "LogicalCpuCores", "Logical CPU Cores", logicalCpuCores, string.Empty, 0, 5));
                }

                int bins;
                if (conn.TryLookupIntItem("NumAllowedOCTurboBins", out bins))
                {
                    string turboBins = bins.ToString();
                    // A count of zero or less, or exactly 7, is shown as "Unlimited"; any other
                    // count appears as its number, for example 4 shows "4".
                    if (bins <= 0 || bins == 7)
                    {
                        turboBins = "Unlimited";
                    }

                    systemInfo.Add(new ClientSystemInfoItem("Processor", "OverclockableTurboBins", "Possible Turbo Bins", turboBins, string.Empty, 0, 4));
                }

                string overclockable;
                if (conn.TryLookupItem("TurboOverclockable", out overclockable))
                {
                    systemInfo.Add(new ClientSystemInfoItem("Processor", "TurboOverclockable", "Turbo Overclockable", overclockable, string.Empty, 0, 3));
                }

                string featureFlags = string.Empty;
                if (conn.TryLookupItem("FeatureFlags", out featureFlags))
                {
                    systemInfo.Add(new ClientSystemInfoItem("Processor", "FeatureFlags", "Feature Flags", featureFlags, string.Empty, 0, 2));
                }

                string instructionSets = string.Empty;
                if (conn.TryLookupItem("InstructionSets", out instructionSets))
                {
                    systemInfo.Add(new ClientSystemInfoItem("Processor", "Instructions", "Instructions", instructionSets, string.Empty, 0, 1));
                }

                int revisionId = 0;
                if (conn.TryLookupIntItem("MicrocodeUpdate", out revisionId))
                {
                    // The revision is shown in uppercase hex with a 0x prefix, for example 202
                    // becomes "0xCA".
                    systemInfo.Add(new ClientSystemInfoItem("Processor", "MicrocodeUpdate", "Microcode Update", string.Format("0x{0:X}", revisionId), string.Empty, 0, 0));
                }

                string serviceVersion = string.Empty;
                if (conn.TryLookupItem("ServiceVersion", out serviceVersion))
                {
                    systemInfo.Add(new ClientSystemInfoItem("XTU", "XtuServiceVersion", "Service Version", serviceVersion, string.Empty, 0, 0));
                }

                string clientVersion = string.Empty;
                if (conn.TryLookupItem("ClientVersion", out clientVersion))
                {
                    systemInfo.Add(new ClientSystemInfoItem("XTU", "XtuClientVersion", "Client Version", clientVersion, string.Empty, 0, 0));
                }

                string iocbiosVersion = string.Empty;
                if (conn.TryLookupItem("IocbiosDriverVersion", out iocbiosVersion))
                {
                    // The three driver versions are added only when the lookup succeeds and the
                    // text is non-empty; the other lookups accept an empty value.
                    if (!string.IsNullOrEmpty(iocbiosVersion))
                    {
                        systemInfo.Add(new ClientSystemInfoItem("XTU", "XtuIocbiosDriverVersion", "Intel Overclocking Bios Driver Version", iocbiosVersion, string.Empty, 0, 0));
                    }
                }

                string acpiVersion = string.Empty;
                if (conn.TryLookupItem("AcpiDriverVersion", out acpiVersion))
                {
                    if (!string.IsNullOrEmpty(acpiVersion))
                    {
                        systemInfo.Add(new ClientSystemInfoItem("XTU", "XtuAcpiDriverVersion", "Intel Acpi Control Driver Version", acpiVersion, string.Empty, 0, 0));
                    }
                }

                string wdtVersion = string.Empty;
                if (conn.TryLookupItem("WdtDriverVersion", out wdtVersion))
                {
                    if (!string.IsNullOrEmpty(wdtVersion))
                    {
                        systemInfo.Add(new ClientSystemInfoItem("XTU", "XtuWdtDriverVersion", "Intel ICC Watchdog Timer Driver Version", wdtVersion, string.Empty, 0, 0));
                    }
                }

                string sessionId = string.Empty;

                if (conn.TryLookupItem("ServiceSessionId", out sessionId))
                {
                    systemInfo.Add(new ClientSystemInfoItem("XTU", "XtuServiceSessionId", "XTU Session Id", sessionId, string.Empty, 0, 0));
                }
            }
            catch (Exception e)
            {
                // Logged and not rethrown, so the WMI items and any service items already added
                // are still returned.
                Log.LogError(e, "Exception reading client system info");
            }

            return systemInfo;
        }

        /// <summary>
        /// Cuts the text at the first '+' or '-', which in WMI's yyyymmddHHMMSS.mmmmmm±UUU datetime
        /// form starts the offset in minutes. It then parses the rest as UTC and returns the date
        /// part as the current culture's short date. Text that does not parse is returned in its
        /// cut form.
        /// </summary>
        private static string WmiDateTimeFormatter(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            // Strip time zone off end
            input = input.Substring(0, input.IndexOfAny(new char[] { '+', '-' }));

            DateTimeOffset dateTimeOffset;
            // FFFFFF accepts zero to six fraction digits. AssumeUniversal reads the value as UTC
            // because the offset has already been cut off.
            if (DateTimeOffset.TryParseExact(input, "yyyyMMddHHmmss.FFFFFF", CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal, out dateTimeOffset))
            {
                return dateTimeOffset.ToUniversalTime().Date.ToShortDateString();
            }

            return input;
        }

        /// <summary>
        /// Divides by 1024 while the value exceeds 1024, moving one unit up each time, then prints
        /// two decimals. Example: 8589934592 becomes 8388608 KB, then 8192 MB, then 8 GB, giving
        /// "8.00 GB"; 512 stays "512.00 Bytes". Text that does not parse as a decimal is returned
        /// as is.
        /// </summary>
        private static string WmiMemoryFormatter(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            var sizes = new string[] { "Bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
            decimal number;
            if (decimal.TryParse(input, out number))
            {
                var sizeIndex = 0;
                while (number > 1024)
                {
                    number /= 1024;
                    sizeIndex++;
                }

                return $"{number:F2} {sizes[sizeIndex]}";
            }

            return input;
        }

        /// <summary>
        /// Returns null and logs when the class has no instances (or the host has no WMI); count
        /// always holds the real instance count.
        /// </summary>
        private static ManagementObjectCollection GetSystemInfoClass(string wmiClass, out int count)
        {
            using (var searcher = new ManagementObjectSearcher($"SELECT * FROM {wmiClass}"))
            {
                ManagementObjectCollection collection = null;
                // Only NotImplementedException is handled here; any other failure from the query
                // propagates to the caller.
                try
                {
                    collection = searcher.Get();
                    count = collection.Count;
                }
                catch (NotImplementedException)
                {
                    // WMI is Windows's: where the host has none, the class has no instances.
                    count = 0;
                }

                if (count > 0)
                {
                    return collection;
                }
                
                Log.LogError("No WMI objects retrieved for class " + wmiClass);

                return null;
            }
        }

        private static string GetSystemInfoProperty(ManagementObjectCollection wmiClassObjects, string property)
        {
            return GetSystemInfoProperty(wmiClassObjects, property, 0);
        }

        /// <summary>
        /// Walks the collection, counting every object, and returns the property of the object at
        /// position index as text. If that object's property is null, or index is past the end, the
        /// result is empty. A property the class lacks makes GetPropertyValue throw, which is
        /// logged and also gives empty.
        /// </summary>
        private static string GetSystemInfoProperty(ManagementObjectCollection wmiClassObjects, string property, int index)
        {
            try
            {
                Contract.Assert(wmiClassObjects != null, "The query object list parameter must not be null.");

                var count = 0;
                foreach (ManagementObject managementObject in wmiClassObjects)
                {
                    var p = managementObject.GetPropertyValue(property);
                    if (p != null && count == index)
                    {
                        return p.ToString();
                    }
                    count++;
                }
                return string.Empty;
            }
            catch (Exception e)
            {
                Log.LogError(e, "Exception thrown while retrieving property: " + property);

                return string.Empty;
            }
        }
    }

    /// <summary>
    /// One row of system info. GetAvailableSystemInfo passes an empty Description for every row.
    /// </summary>
    public class ClientSystemInfoItem
    {
        public ClientSystemInfoItem(string category, string id, string name, string value, string description, int instanceId, int order)
        {
            this.Name = name;
            this.Id = id;
            this.Value = value;
            this.Category = category;
            this.Description = description;
            this.InstanceId = instanceId;
            this.Order = order;
        }

        public string Name
        {
            get;
            set;
        }

        public string Id
        {
            get;
            set;
        }

        public string Value
        {
            get;
            set;
        }

        public string Category
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Distinguishes repeated hardware within one category: the module or adapter number, or 0
        /// for single items and totals.
        /// </summary>
        public int InstanceId
        {
            get;
            set;
        }

        /// <summary>
        /// Position within the category; several service-derived items share 0.
        /// </summary>
        public int Order
        {
            get;
            set;
        }
    }
}
