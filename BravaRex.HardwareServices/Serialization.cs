/*
 * Converts between typed records and the byte buffers carried by the ACPI methods and the SMI
 * settings block. Each From method uses Records to cut the buffer into fixed-size records of
 * 32-bit fields and maps the fields by position. Each To method flattens the fields in the same
 * order with ToBytes, so parsing what a To method wrote gives back the same values. Signed display
 * values travel as their bit pattern in a uint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// One control as GACI lists it.
    /// </summary>
    public class AcpiControlInfo
    {
        public uint Id { get; set; }

        public uint Precision { get; set; }

        public int MinimumDisplayValue { get; set; }

        public int MaximumDisplayValue { get; set; }

        public uint MinimumBiosValue { get; set; }

        public uint MaximumBiosValue { get; set; }

        /// <summary>
        /// The number of values; 65535 marks a control whose values GDSV lists.
        /// </summary>
        public uint ValueCount { get; set; }

        public uint DefaultValue { get; set; }

        public uint Flags { get; set; }
    }

    /// <summary>
    /// One value of a discrete control as GDSV lists it.
    /// </summary>
    public class AcpiDiscreteValue
    {
        public uint BiosValue { get; set; }

        public int DisplayValue { get; set; }
    }

    public class AcpiBiosSetting
    {
        public uint CurrentValue { get; set; }
    }

    /// <summary>
    /// One value of an XMP profile: the display value scaled by 10^Precision.
    /// </summary>
    public class AcpiXmpValue
    {
        public uint ControlId { get; set; }

        public uint Precision { get; set; }

        public int DisplayValue { get; set; }
    }

    /// <summary>
    /// The buffers of the ACPI methods: little-endian 32-bit fields, one record after another.
    /// </summary>
    public static class AcpiHardwareSerialization
    {
        public static IEnumerable<AcpiControlInfo> FromGetAvailableControls(byte[] data)
        {
            // Each control takes 9 fields, or 36 bytes: a 72-byte buffer yields 2 controls and a
            // 70-byte one throws. ToList runs the length check at call time rather than when the
            // result is enumerated.
            return Records(data, 9).Select(f => new AcpiControlInfo
            {
                Id = f[0],
                Precision = f[1],
                MinimumDisplayValue = (int)f[2],
                MaximumDisplayValue = (int)f[3],
                MinimumBiosValue = f[4],
                MaximumBiosValue = f[5],
                ValueCount = f[6],
                DefaultValue = f[7],
                Flags = f[8]
            }).ToList();
        }

        public static byte[] ToGetAvailableControls(IEnumerable<AcpiControlInfo> controls)
        {
            // The int display values are cast to uint bit for bit, in the default unchecked
            // context: -5 becomes 0xFFFFFFFB, and FromGetAvailableControls casts it back to -5.
            return ToBytes(controls.Select(c => new[] { c.Id, c.Precision, (uint)c.MinimumDisplayValue, (uint)c.MaximumDisplayValue, c.MinimumBiosValue, c.MaximumBiosValue, c.ValueCount, c.DefaultValue, c.Flags }));
        }

        public static List<AcpiDiscreteValue> FromGetSupportedDiscreteValues(byte[] data)
        {
            return Records(data, 2).Select(f => new AcpiDiscreteValue { BiosValue = f[0], DisplayValue = (int)f[1] }).ToList();
        }

        public static byte[] ToGetSupportedDiscreteValues(IEnumerable<AcpiDiscreteValue> values)
        {
            return ToBytes(values.Select(v => new[] { v.BiosValue, (uint)v.DisplayValue }));
        }

        public static AcpiBiosSetting FromReadBiosSetting(byte[] data)
        {
            // Single requires exactly one record, so the buffer must be 4 bytes long. An empty or
            // 8-byte buffer passes Records' check, but Single then throws
            // InvalidOperationException.
            return new AcpiBiosSetting { CurrentValue = Records(data, 1).Single()[0] };
        }

        public static byte[] ToReadBiosSetting(uint value)
        {
            // The result is always 4 bytes, which FromReadBiosSetting reads back as one record.
            return BitConverter.GetBytes(value);
        }

        public static List<AcpiXmpValue> FromGetXmpProfile(byte[] data)
        {
            // Each XMP value takes 3 fields, or 12 bytes.
            return Records(data, 3).Select(f => new AcpiXmpValue { ControlId = f[0], Precision = f[1], DisplayValue = (int)f[2] }).ToList();
        }

        public static byte[] ToGetXmpProfile(IEnumerable<AcpiXmpValue> values)
        {
            return ToBytes(values.Select(v => new[] { v.ControlId, v.Precision, (uint)v.DisplayValue }));
        }

        /// <summary>
        /// Records is an iterator, so its length check and parsing run only when the result is
        /// enumerated. Every caller in this file forces that enumeration with ToList or Single.
        /// </summary>
        internal static IEnumerable<uint[]> Records(byte[] data, int fields)
        {
            // A null buffer and a length that is not a multiple of 4 × fields are both rejected.
            // An empty array passes and yields no records.
            if (data == null || data.Length % (4 * fields) != 0)
            {
                throw new InvalidDataException(string.Format("A buffer of {0} bytes does not hold records of {1} fields", data == null ? 0 : data.Length, fields));
            }

            for (int offset = 0; offset < data.Length; offset += 4 * fields)
            {
                var record = new uint[fields];
                for (int i = 0; i < fields; i++)
                {
                    // BitConverter reads in the host's byte order, which is little-endian on x86
                    // and x64.
                    record[i] = BitConverter.ToUInt32(data, offset + (4 * i));
                }

                yield return record;
            }
        }

        internal static byte[] ToBytes(IEnumerable<uint[]> records)
        {
            // Every uint becomes 4 bytes, in record order and then field order, without a
            // separator, so the output length is 4 × the total number of fields.
            return records.SelectMany(r => r.SelectMany(BitConverter.GetBytes)).ToArray();
        }
    }

    /// <summary>
    /// A control's value in the SMI settings block.
    /// </summary>
    public class SmiSettingEntry
    {
        public uint ControlId { get; set; }

        public uint SettingValue { get; set; }
    }

    /// <summary>
    /// The SMI settings block: pairs of little-endian 32-bit control id and setting value.
    /// </summary>
    public static class SmiHardwareSerialization
    {
        public static IEnumerable<SmiSettingEntry> FromReadValues(byte[] data)
        {
            // Each entry is 8 bytes, a control id followed by its value: a 16-byte block yields 2
            // entries.
            return AcpiHardwareSerialization.Records(data, 2).Select(f => new SmiSettingEntry { ControlId = f[0], SettingValue = f[1] }).ToList();
        }

        public static byte[] ToWriteValues(IEnumerable<SmiSettingEntry> entries)
        {
            return AcpiHardwareSerialization.ToBytes(entries.Select(e => new[] { e.ControlId, e.SettingValue }));
        }
    }
}
