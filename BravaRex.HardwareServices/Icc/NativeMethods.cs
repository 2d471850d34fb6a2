using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using BravaRex.HardwareServices.Icc;

namespace BravaRex.HardwareServices.Icc {
   // Typically I would not tell SCA to shut up on a file level suppression, but in this case I'm wrapping
   // an Interop class and passing it into a method that are testable and these are private and flagged as unused.
   /// <summary>
   /// The native set of methods that underlies the COM object ICCLIB_Interface that encapsulates and wraps
   /// the native dll.
   /// </summary>
   [SuppressMessage( "Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Unity Initializes you, stupid uppity SCA" )]
   public class NativeMethods : INativeIccMethods {
      #region Native Method Definitions
      /// <summary>
      /// All entry points are resolved from the same wrapper DLL at the first call; a missing DLL
      /// surfaces then as DllNotFoundException, not at construction.
      /// </summary>
      [DllImport( "IccLibApiWrapperDll.dll" )]
      static extern IccLibStatus IccLibAcquireCurrentSettingOwnership( byte clockId );

      [DllImport( "IccLibApiWrapperDll.dll" )]
      static extern IccLibStatus IccLibReleaseCurrentSettingOwnership( byte clockId );

      [DllImport( "IccLibApiWrapperDll.dll" )]
      static extern IccLibStatus IccLibGetCurrentClockSettings( byte clockId, out ClockSettings settings );

      /// <summary>
      /// The set call takes the settings by ref, while the interface passes them by value; the
      /// wrapper below supplies a local copy so callers never see changes the native side makes.
      /// </summary>
      [DllImport( "IccLibApiWrapperDll.dll" )]
      static extern IccLibStatus IccLibSetCurrentClockSettings( byte clockId, ref ClockSettings settings );

      [DllImport( "IccLibApiWrapperDll.dll" )]
      static extern IccLibStatus IccLibGetClockId( uint clockUsage, out uint controlIdMask );

      [DllImport( "IccLibApiWrapperDll.dll" )]
      static extern IccLibStatus IccLibGetClockRange( byte clockId, out ClockRange range );

      [DllImport( "IccLibApiWrapperDll.dll" )]
      static extern IccLibStatus IccLibGetClockFrequencyStep( byte clockId, ulong currentFrequency, out ulong nextFrequency, out ulong previousFrequency );
      #endregion

      /// <summary>
      /// Explicit interface implementations keep the raw externs private and let NativeIccService
      /// be tested against a substitute INativeIccMethods.
      /// </summary>
      IccLibStatus INativeIccMethods.IccLibGetCurrentClockSettings( byte clockId, out ClockSettings settings ) {
         return IccLibGetCurrentClockSettings( clockId, out settings );
      }
      IccLibStatus INativeIccMethods.IccLibGetClockFrequencyStep( byte clockId, ulong currentFrequency, out ulong nextFrequency, out ulong previousFrequency ) {
         return IccLibGetClockFrequencyStep( clockId, currentFrequency, out nextFrequency, out previousFrequency );
      }
      IccLibStatus INativeIccMethods.IccLibGetClockId( uint clockUsage, out uint controlIdMask ) {
         return IccLibGetClockId( clockUsage, out controlIdMask );
      }
      IccLibStatus INativeIccMethods.IccLibSetCurrentClockSettings( byte clockId, ClockSettings settings ) {
         return IccLibSetCurrentClockSettings( clockId, ref settings );
      }
      IccLibStatus INativeIccMethods.IccLibGetClockRange( byte clockId, out ClockRange range ) {
         return IccLibGetClockRange( clockId, out range );
      }
      IccLibStatus INativeIccMethods.IccLibAcquireCurrentSettingOwnership( byte clockId ) {
         return IccLibAcquireCurrentSettingOwnership( clockId );
      }
      IccLibStatus INativeIccMethods.IccLibReleaseCurrentSettingOwnership( byte clockId ) {
         return IccLibReleaseCurrentSettingOwnership( clockId );
      }
   }
}
