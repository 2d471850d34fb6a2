using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using BravaRex.Common;

namespace BravaRex.Core.Client
{
	/// <summary>
	/// A profile owns its two setting lists. The lists are created once and exposed without
	/// setters, so callers change their contents rather than replace them.
	/// </summary>
	public class ClientTuningProfile
	{
		private List<ControlSetting> controlSettings;
		private List<HardwareSetting> hardwareSettings;

		// DateTime (SMALLDATETIME) date range is used so set the min value in the constructor
		private System.DateTime modifiedDate = (System.DateTime)SqlDateTime.MinValue;

		// DateTime (SMALLDATETIME) date range is used so set the min value in the constructor
		private System.DateTime creationDate = (System.DateTime)SqlDateTime.MinValue;

		// Constructor
		public ClientTuningProfile()
		{
			this.controlSettings = new List<ControlSetting>();
			this.hardwareSettings = new List<HardwareSetting>();
		}

		public string Name { get; set; }

		public string Score { get; set; }

		public string MaxProcFrequency { get; set; }

		public string HighestCPUTemperature { get; set; }

		public bool PowerSourceChange { get; set; }

		public bool PowerPlanChange { get; set; }

		public Guid Id { get; set; }

		public int Order { get; set; }

		public bool PreventExport { get; set; }

		public bool OverclockingRestricted { get; set; }

		public bool EngineeringSample { get; set; }

		public System.DateTime ModifiedDate
		{
			get
			{
				return this.modifiedDate;
			}

			set
			{
				// DateTime (SMALLDATETIME) date range is used so we don't allow the value to be set to beyond this range
				if (value < (System.DateTime)SqlDateTime.MinValue)
				{
					value = (System.DateTime)SqlDateTime.MinValue;
				}

				if (value > (System.DateTime)SqlDateTime.MaxValue)
				{
					value = (System.DateTime)SqlDateTime.MaxValue;
				}

				this.modifiedDate = value;
			}
		}

		public System.DateTime CreationDate
		{
			get
			{
				return this.creationDate;
			}

			set
			{
				// DateTime (SMALLDATETIME) date range is used so we don't allow the value to be set to beyond this range
				if (value < (System.DateTime)SqlDateTime.MinValue)
				{
					value = (System.DateTime)SqlDateTime.MinValue;
				}

				if (value > (System.DateTime)SqlDateTime.MaxValue)
				{
					value = (System.DateTime)SqlDateTime.MaxValue;
				}

				this.creationDate = value;
			}
		}

		public bool IsUserVisible { get; set; }

		public List<ControlSetting> ControlSettings
		{
			get
			{
				return this.controlSettings;
			}
		}

		public List<HardwareSetting> HardwareSettings
		{
			get
			{
				return this.hardwareSettings;
			}
		}

		public class HardwareSetting
		{
			public HardwareSetting() { }

			public HardwareSetting(string name, string value, string category, string id)
			{
				this.Name = name;
				this.Value = value;
				this.Category = category;
				this.Id = id;
			}

			/// <summary>
			///     Gets or sets the name.
			/// </summary>
			/// <value>
			///     The name.
			/// </value>
			public string Name { get; set; }

			/// <summary>
			///     Gets or sets the value.
			/// </summary>
			/// <value>
			///     The value.
			/// </value>
			public string Value { get; set; }

			/// <summary>
			///     Gets or sets the category.
			/// </summary>
			/// <value>
			///     The category of tuning or monitoring item that the control belongs to.
			/// </value>
			public string Category { get; set; }

			/// <summary>
			///     Gets or sets the identifier.
			/// </summary>
			/// <value>
			///     The identifier.
			/// </value>
			public string Id { get; set; }

			/// <summary>
			/// Links this setting to its profile's Id.
			/// </summary>
			public Guid ProfileId { get; set; }
		}

		public class ControlSetting
		{
			/// <summary>
			///     Initializes a new instance of the <see cref="ControlSetting" /> class.
			/// </summary>
			public ControlSetting() { }

			public ControlSetting(string id, string value)
			{
				this.Id = uint.Parse(id);
				this.Value = value;
			}

			/// <summary>
			///     Gets or sets the control identifier.
			/// </summary>
			/// <value>
			///     The control identifier as defined by the TuningSettingsId enum.
			/// </value>
			public uint Id { get; set; }

			/// <summary>
			///     Gets or sets the name.
			/// </summary>
			/// <value>
			///     The name is built into the server and will occasionally be changed as the product matures.
			/// </value>
			public string Name { get; set; }

			/// <summary>
			///     Gets or sets a value.
			/// </summary>
			/// <value>
			///     The active value of the control.
			/// </value>
			public string Value { get; set; }

			/// <summary>
			///     Gets or sets the display value.
			/// </summary>
			/// <value>
			///     The value to display when visualizing controls. In gestures, this would be system noise.
			/// </value>
			public string DisplayValue { get; set; }

			/// <summary>
			///     Gets or sets the units.
			/// </summary>
			/// <value>
			///     The value of the units the control, like "volts" or "Hz".
			/// </value>
			public string Units { get; set; }

			/// <summary>
			///     Gets or sets the minimum value.
			/// </summary>
			/// <value>
			///     The min value the control can be set to.
			/// </value>
			public string Min { get; set; }

			/// <summary>
			///     Gets or sets the maximum value.
			/// </summary>
			/// <value>
			///     The max value the control can be set to.
			/// </value>
			public string Max { get; set; }

			/// <summary>
			///     Gets or sets the trail length.
			/// </summary>
			/// <value>
			///     The number of indexes the control's graph should extend towards the past.
			///     0 = Controls without graphing support.
			///     N = For controls with graphing support, if this is 0, use the default value of 20.
			/// </value>
			public uint TrailLength { get; set; }

			/// <summary>
			///     Gets or sets a value indicating whether this <see cref="ControlSetting" /> is readonly.
			/// </summary>
			/// <value>
			///     <c>true</c> if readonly; otherwise, <c>false</c>.
			/// </value>
			public bool ReadOnly { get; set; }

			/// <summary>
			///     Gets or sets a value indicating whether this <see cref="ControlSetting" /> is enabled.
			/// </summary>
			/// <value>
			///     <c>true</c> if enabled; otherwise, <c>false</c>.
			/// </value>
			public bool Enabled { get; set; }

			/// <summary>
			///     Gets or sets a value indicating whether [reboot required].
			/// </summary>
			/// <value>
			///     <c>true</c> if [reboot required]; otherwise, <c>false</c>.
			/// </value>
			public bool RebootRequired { get; set; }

			/// <summary>
			///     Gets or sets the type of the control.
			/// </summary>
			/// <value>
			///     The type of the control: Write, Read, Text, Graph, or Apply.
			/// </value>
			public string ControlType { get; set; }

			/// <summary>
			///     Gets or sets the category.
			/// </summary>
			/// <value>
			///     The category of tuning or monitoring item that the control belongs to.
			/// </value>
			public string Category { get; set; }

			/// <summary>
			/// Links this setting to its profile's Id.
			/// </summary>
			public Guid ProfileId { get; set; }
		}

		/// <summary>
		/// 	This class orders control settings by category and then by identifier for display
		/// </summary>
		public class ControlSettingCategoryComparer : Comparer<ControlSetting>
		{
			/// <summary>
			/// Comparing method - defines which control setting will be display first
			/// </summary>
			public override int Compare(ControlSetting x, ControlSetting y)
			{
				// Null settings are not ordered; either argument being null throws.
				if (x == null || y == null)
				{
					throw new ArgumentNullException("x");
				}

				// Category is compared with the culture-aware string CompareTo, and a null
				// Category on x throws. Id only breaks ties within the same category.
				var result = x.Category.CompareTo(y.Category);
				if (result == 0)
				{
					result = x.Id.CompareTo(y.Id);
				}

				return result;
			}
		}
	}
}
