/*
 * Turns the control tables of a simulation file into ASL source for two methods: GACI returns one
 * package per control, and GDSV switches on a control id and returns that control's discrete
 * values. Load must succeed before GenerateAsl runs. GenerateAsl asks the loaded
 * BasicSystemSimulator for the same serialized data its ACPI methods answer, then decodes it with
 * AcpiHardwareSerialization.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BravaRex.HardwareServices.SystemSimulator
{
    /// <summary>
    /// Writes the ASL of the BIOS's tuning methods from a system dump's control tables: GACI
    /// answers the control list, GDSV a discrete control's values, as the simulator answers them.
    /// </summary>
    public class AslGenerator
    {
        private BasicSystemSimulator system;

        public bool Load(string controlTable)
        {
            var loaded = new BasicSystemSimulator();
            if (!loaded.Load(controlTable))
            {
                return false;
            }

            // The field is replaced only after a successful load, so a failed Load keeps any
            // earlier table.
            this.system = loaded;
            return true;
        }

        public string GenerateAsl()
        {
            if (this.system == null)
            {
                throw new InvalidOperationException("No control table is loaded");
            }

            uint status;
            var data = this.system.GetAvailableControls(out status);
            // Without a BIOS section the status is not 0, and GACI returns an empty package.
            var controls = status == 0 ? AcpiHardwareSerialization.FromGetAvailableControls(data).ToList() : new System.Collections.Generic.List<AcpiControlInfo>();
            var asl = new StringBuilder();
            asl.AppendLine("Method (GACI, 0, Serialized)");
            asl.AppendLine("{");
            asl.AppendLine("    Return (Package () {");
            // Invariant culture writes the decimal display values with a dot whatever the
            // machine's culture, as ASL needs.
            asl.AppendLine(string.Join(",\r\n", controls.Select(c => string.Format(
                CultureInfo.InvariantCulture,
                "        Package () {{ 0x{0:X}, {1}, {2}, {3}, 0x{4:X}, 0x{5:X}, {6}, 0x{7:X}, 0x{8:X} }}",
                c.Id, c.Precision, c.MinimumDisplayValue, c.MaximumDisplayValue, c.MinimumBiosValue, c.MaximumBiosValue, c.ValueCount, c.DefaultValue, c.Flags))));
            asl.AppendLine("    })");
            asl.AppendLine("}");
            asl.AppendLine();
            asl.AppendLine("Method (GDSV, 1, Serialized)");
            asl.AppendLine("{");
            asl.AppendLine("    Switch (ToInteger (Arg0))");
            asl.AppendLine("    {");
            foreach (var control in controls)
            {
                var values = this.system.GetSupportedDiscreteValues(control.Id, out status);
                // Controls with no DISCRETE section get no Case, so for them GDSV falls through to
                // the empty package at the end.
                if (status != 0)
                {
                    continue;
                }

                asl.AppendLine(string.Format(CultureInfo.InvariantCulture, "        Case (0x{0:X})", control.Id));
                asl.AppendLine("        {");
                asl.AppendLine("            Return (Package () {");
                asl.AppendLine(string.Join(",\r\n", AcpiHardwareSerialization.FromGetSupportedDiscreteValues(values).Select(v => string.Format(
                    CultureInfo.InvariantCulture, "                Package () {{ 0x{0:X}, {1} }}", v.BiosValue, v.DisplayValue))));
                asl.AppendLine("            })");
                asl.AppendLine("        }");
            }

            asl.AppendLine("    }");
            asl.AppendLine("    Return (Package () {})");
            asl.AppendLine("}");
            return asl.ToString();
        }
    }
}
