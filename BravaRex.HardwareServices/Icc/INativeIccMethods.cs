namespace BravaRex.HardwareServices.Icc {
   /// <summary>
   /// ClockSettings as defined in the native DLL that underlies the ICC DLL, but omitting
   /// pointers.
   /// </summary>
   [System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Structs not compared" )]
   public struct ClockSettings {
      /// <summary>
      /// Frequency of the clock in Hertz
      /// </summary>
      public ulong Frequency;
      /// <summary>
      /// Spread Spectrum Clocking Mode
      /// </summary>
      public SscMode Mode;
      /// <summary>
      /// Spread Spectrum Clocking Percentage
      /// </summary>
      public byte SscPercent;
   }

   /// <summary>
   /// Clock Range
   /// </summary>
   [System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Structs not compared" )]
   public struct ClockRange {
      /// <summary>
      /// Minimum Frequency of the Clock in Hertz
      /// </summary>
      public ulong FrequencyMinimum;
      /// <summary>
      /// Maximum Frequency of the Clock in Hertz
      /// </summary>
      public ulong FrequencyMaximum;
      /// <summary>
      /// Is Spread Spectrum Changing allowed.
      /// </summary>
      public byte SscChangeAllowed;
      /// <summary>
      /// Is Spread Spectrum Up Allowed
      /// </summary>
      public byte SscUpAllowed;
      /// <summary>
      /// Is Spread Spectrum Center Allowed
      /// </summary>
      public byte SscCenterAllowed;
      /// <summary>
      /// Is Spread Spectrum Down Allowed
      /// </summary>
      public byte SscDownAllowed;
      /// <summary>
      /// Max Percentage of the SSC
      /// </summary>
      public byte SscPercentMax;
      /// <summary>
      /// Type of Clock
      /// </summary>
      public ushort Usage;
   }

   ///<summary>
   /// Spread Spectrum Clocking mode
   ///</summary>
   public enum SscMode {
      ///<summary>No SCC </summary>
      None = 0,
      ///<summary>SCC up</summary>
      Up = 1,
      ///<summary>SCC center</summary>
      Center = 2,
      ///<summary>SCC down</summary>
      Down = 4,
   };

   ///<summary>
   /// Native ICC status codes
   ///</summary>
   public enum IccLibStatus {
      ///<summary>Success</summary>
      Success = 0,
      ///<summary>Invalid Parameters.</summary>
      InvalidParameters,
      ///<summary>Invalid Clock Number</summary>
      InvalidClockNumber,
      ///<summary>Clock not taken by the application.</summary>
      ClockNotOwned,
      ///<summary>Next Boot Clock not taken by the application</summary>
      NextBootChangeNotOwned,
      ///<summary>Clock Not Found.</summary>
      ClockNotFound,
      ///<summary>The Frequency is invalid</summary>
      InvalidFrequencyValue,
      ///<summary>The Frequency is too low</summary>
      FrequencyTooLow,
      ///<summary>The Frequency is too high</summary>
      FrequencyTooHigh,
      ///<summary>The frequency must have a 0 SSC.</summary>
      FrequencyMustHaveZeroSsc,
      ///<summary>SSC changing is not allowed.</summary>
      SscChangeNotAllowed,
      ///<summary>Invalid SSC Mode</summary>
      InvalidSscMode,
      ///<summary>SSC Mode not supported</summary>
      SscModeNotSupported,
      ///<summary>SSC value out of range.</summary>
      SscOutOfRange,
      ///<summary>SSC value too high</summary>
      SscTooHigh,
      ///<summary>SSC value too low</summary>
      SscTooLow,
      ///<summary>SSC Change not allowed. SSC is Disabled</summary>
      SscChangeNotAllowedSscDisabled,
      ///<summary>Dynamic change not allowed</summary>
      DynamicChangeNotAllowed,
      ///<summary>A boot request change was made that is incompatible with the current one.</summary>
      IncompatibleBootRequestExists,
      ///<summary>Register is locked and cannot be changed until the next platform reset.</summary>
      RegisterIsLocked,
      // General Errors.
      ///<summary> Init Failed: Could not connect to Intel Management Engine.</summary>
      MeiInitializationFailed,
      ///<summary>Failed to connect to the Intel Management Engine .</summary>
      MeiConnectionFailed,
      ///<summary>General Error in the firmware.</summary>
      UnexpectedFirmwareError,
      ///<summary>Hardware is not supported</summary>
      UnsupportedHardware,
      ///<summary>Clock was disabled, so register was not updated.</summary>
      ClockDisabledFailedProgramming,
      ///<summary>Unspecified / Unknown Error</summary>
      UnspecifiedError = 0xFFFF,
   };

   /// <summary>
   /// These are the ICC functions as defined in the native DLL that underlies the ICC DLL, but omitting
   /// pointers.
   /// </summary>
   public interface INativeIccMethods {
      /// <summary>
      /// Ownership must be acquired before IccLibSetCurrentClockSettings and released afterwards;
      /// the status codes ClockNotOwned and NextBootChangeNotOwned report a missing acquire.
      /// </summary>
      IccLibStatus IccLibAcquireCurrentSettingOwnership( byte clockId );
      IccLibStatus IccLibReleaseCurrentSettingOwnership( byte clockId );
      IccLibStatus IccLibGetCurrentClockSettings( byte clockId, out ClockSettings settings );
      IccLibStatus IccLibSetCurrentClockSettings( byte clockId, ClockSettings settings );
      /// <summary>
      /// controlIdMask is a bit mask with one bit per matching clock id, not a single id.
      /// </summary>
      IccLibStatus IccLibGetClockId( uint clockUsage, out uint controlIdMask );
      IccLibStatus IccLibGetClockRange( byte clockId, out ClockRange range );
      /// <summary>
      /// The step call returns the neighbouring valid frequencies around currentFrequency, which is
      /// how the allowed frequencies of a clock are enumerated.
      /// </summary>
      IccLibStatus IccLibGetClockFrequencyStep( byte clockId, ulong currentFrequency, out ulong nextFrequency, out ulong previousFrequency );
   }
}
