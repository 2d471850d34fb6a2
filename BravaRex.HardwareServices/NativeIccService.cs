using System;
using System.Collections;
using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.HardwareServices {
   /// <summary>
   /// A little bit away from being a direct pass-through of the interpop to the ICC Dll, this
   /// class tries to resolve some of the issues of IccLib (e.g. you can't read max or min frequency).
   /// </summary>
   public class NativeIccService : IIccHardwareService {
      private Icc.INativeIccMethods nativeMethods;

      /// <summary>
      /// Instantiate a NativeIccService with the specified methods.
      /// </summary>
      /// <param name="nativeMethods">I.e. IccNativeMethods. This interface exists for mocking and testing.</param>
      public NativeIccService( Icc.INativeIccMethods nativeMethods ) {
         Contract.Assert( nativeMethods != null, "nativeMethods must not be null" );
         this.nativeMethods = nativeMethods;
      }

      /// <summary>
      /// Determines the number of clocks of the specified use this ICC.
      /// </summary>
      /// <param name="usage">Type of clock on the system.</param>
      /// <returns>Clock id mask, or 0 if not found.</returns>
      public IEnumerable<uint> GetClockId( IccClockUsage usage ) {
         // Each set bit i in the mask becomes clock id i; for example a mask of 0x5 yields ids 0
         // and 2.
         uint clockBitMask = 0;
         Icc.IccLibStatus status = nativeMethods.IccLibGetClockId( (uint)usage, out clockBitMask );
         // No clock of this usage is a normal result and gives an empty list; any other failure
         // throws.
         if( status == Icc.IccLibStatus.ClockNotFound ) {
            return new List<uint>();
         }

         if( status == Icc.IccLibStatus.Success ) {
            // BitConverter uses machine byte order, so on little-endian hardware bit index i
            // matches mask bit i across all 32 bits.
            BitArray bits = new BitArray( BitConverter.GetBytes( clockBitMask ) );
            List<uint> clockIds = new List<uint>();
            for( uint i = 0; i < bits.Length; ++i ) {
               if( bits[(int)i] ) {
                  clockIds.Add( i );
               }
            }
            return clockIds;
         }

         throw new InvalidOperationException( string.Format( "Failed during GetClockId: {0}", status ) );
      }

      public IEnumerable<ulong> GetClockFrequencies( uint clockId ) {
         Icc.ClockRange range = new Icc.ClockRange();
         Icc.IccLibStatus status = nativeMethods.IccLibGetClockRange( (byte)clockId, out range );
         if( status == Icc.IccLibStatus.Success ) {
            List<ulong> frequencies = new List<ulong>();
            // A fixed-frequency clock has no steps to walk, so its single value is returned
            // directly.
            if( range.FrequencyMaximum == range.FrequencyMinimum ) {
               // There is only one value.  Let's skip all this other crap...
               frequencies.Add( range.FrequencyMinimum );
            } else {
               ulong nextFrequency = 0;
               ulong ignore = 0;

               // Adding the Min at position 0 for loop does not have to test edge condition.
               status = nativeMethods.IccLibGetClockFrequencyStep( (byte)clockId, range.FrequencyMinimum, out nextFrequency, out ignore );
               frequencies.Add( range.FrequencyMinimum );
               // The walk ends on the first failing step or once a step passes the maximum, so the
               // maximum itself is included when a step lands on it; a failed step ends the list
               // quietly instead of throwing.
               while( status == Icc.IccLibStatus.Success && nextFrequency <= range.FrequencyMaximum ) {
                  frequencies.Add( nextFrequency );
                  // If the library returned the same frequency again this loop would not end,
                  // since only status and the maximum stop it.
                  status = nativeMethods.IccLibGetClockFrequencyStep( (byte)clockId, nextFrequency, out nextFrequency, out ignore );
               }
            }
            return frequencies;
         } else {
            throw new InvalidOperationException( string.Format( "Failed IccLibGetClockRange: {0}", status ) );
         }
      }

      public ulong ReadRuntimeClockSetting( uint clockId ) {
         Icc.ClockSettings settings = new Icc.ClockSettings();
         Icc.IccLibStatus status = nativeMethods.IccLibGetCurrentClockSettings( (byte)clockId, out settings );
         if( status == Icc.IccLibStatus.Success ) {
            return settings.Frequency;
         }
         throw new InvalidOperationException( string.Format( "Failed ReadRuntimeClockSetting: {0}", status ) );
      }

      public void SetRuntimeClockSetting( uint clockId, ulong frequency ) {
         Icc.ClockSettings settings = new Icc.ClockSettings();
         // The current settings are read first so that SSC mode and percentage are written back
         // unchanged and only the frequency differs.
         Icc.IccLibStatus status = nativeMethods.IccLibGetCurrentClockSettings( (byte)clockId, out settings );
         if( status == Icc.IccLibStatus.Success ) {
            settings.Frequency = frequency;
            // If acquiring ownership fails nothing has been written and nothing needs releasing.
            status = nativeMethods.IccLibAcquireCurrentSettingOwnership( (byte)clockId );
            if( status != Icc.IccLibStatus.Success ) {
               throw new InvalidOperationException( string.Format( "Failed IccLibAcquireCurrentSettingOwnership: {0}", status ) );
            }
            Icc.IccLibStatus releaseStatus;
            try {
               try {
                  status = nativeMethods.IccLibSetCurrentClockSettings( (byte)clockId, settings );
               } catch( Exception exp ) {
                  Log.LogError( "Exception Caught on IccLibSetCurrentClockSettings({0}, (Freq={1},Mode={2},SscPct={3}))", clockId, settings.Frequency, settings.Mode, settings.SscPercent );
                  Log.LogError( exp );
                  throw;
               }
            } finally {
               // Release runs in finally so ownership is given back even when the set call throws.
               releaseStatus = nativeMethods.IccLibReleaseCurrentSettingOwnership( (byte)clockId );
               if( releaseStatus != Icc.IccLibStatus.Success ) {
                  Log.LogError( "Failed IccLibReleaseCurrentSettingOwnership: {0}", releaseStatus );
               }
            }
            // A release failure is reported before a set failure, so when both fail the caller
            // sees the release error.
            if( releaseStatus != Icc.IccLibStatus.Success ) {
               throw new InvalidOperationException( string.Format( "Failed IccLibReleaseCurrentSettingOwnership: {0}", releaseStatus ) );
            }
            if( status != Icc.IccLibStatus.Success ) {
               throw new InvalidOperationException( string.Format( "Failed IccLibSetCurrentClockSettings: {0}", status ) );
            }
         } else {
            throw new InvalidOperationException( string.Format( "Failed IccLibGetCurrentClockSettings: {0}", status ) );
         }
      }
   }
}
