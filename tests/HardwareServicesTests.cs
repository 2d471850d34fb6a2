/*
 * Drives NativeIccService through FakeIccMethods, a scripted clock library whose status codes,
 * usage mask, range and settings each test sets in public fields. The tests check what the service
 * makes of them. Clock ids are expected to be the set bit positions of the mask. Frequency lists
 * are expected to run from the range minimum, through the step call, up to the maximum. Each write
 * is expected to be wrapped in acquiring and releasing ownership. HardwareMonitorService is
 * checked against its null counterpart.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using BravaRex.HardwareServices;
using BravaRex.HardwareServices.Icc;
using Xunit;

namespace Tests
{
    public class HardwareServicesTests
    {
        /// <summary>
        /// One clock library the test sets up: clocks by usage mask, a range walked in fixed steps.
        /// </summary>
        private class FakeIccMethods : INativeIccMethods
        {
            public IccLibStatus Status = IccLibStatus.Success;
            public IccLibStatus ReleaseStatus = IccLibStatus.Success;
            public uint Mask = 0x5;
            public ClockRange Range = new ClockRange { FrequencyMinimum = 100, FrequencyMaximum = 300 };
            public ClockSettings Settings = new ClockSettings { Frequency = 100, Mode = SscMode.Down, SscPercent = 5 };
            public bool Owned;

            /// <summary>
            /// Ownership is granted only when the scripted status is Success. A failing acquire
            /// therefore leaves Owned false, and the Assert in IccLibSetCurrentClockSettings fails
            /// any write that was not preceded by a successful acquire.
            /// </summary>
            public IccLibStatus IccLibAcquireCurrentSettingOwnership(byte clockId) { Owned = Status == IccLibStatus.Success; return Status; }
            /// <summary>
            /// Ownership is dropped whatever ReleaseStatus says, so a failing release can be tested
            /// without blocking later writes.
            /// </summary>
            public IccLibStatus IccLibReleaseCurrentSettingOwnership(byte clockId) { Owned = false; return ReleaseStatus; }
            public IccLibStatus IccLibGetCurrentClockSettings(byte clockId, out ClockSettings settings) { settings = Settings; return Status; }
            public IccLibStatus IccLibSetCurrentClockSettings(byte clockId, ClockSettings settings) { Assert.True(Owned); Settings = settings; return Status; }
            public IccLibStatus IccLibGetClockId(uint clockUsage, out uint controlIdMask) { controlIdMask = Mask; return Status; }
            public IccLibStatus IccLibGetClockRange(byte clockId, out ClockRange range) { range = Range; return Status; }

            public IccLibStatus IccLibGetClockFrequencyStep(byte clockId, ulong currentFrequency, out ulong nextFrequency, out ulong previousFrequency)
            {
                // Steps are a fixed 100 apart, so the default range 100..300 walks 100, 200, 300.
                nextFrequency = currentFrequency + 100;
                previousFrequency = currentFrequency - 100;
                return Status;
            }
        }

        [Fact]
        public void NativeIccServiceAnswersFromTheClockLibrary()
        {
            var native = new FakeIccMethods();
            var service = new NativeIccService(native);

            // Mask 0x5 has bits 0 and 2 set, so the expected ids are 0 and 2.
            Assert.Equal(new uint[] { 0, 2 }, service.GetClockId(IccClockUsage.CpuCore).ToArray());
            Assert.Equal(new ulong[] { 100, 200, 300 }, service.GetClockFrequencies(0).ToArray());
            // With minimum and maximum both at 100, the list holds only the starting frequency.
            native.Range.FrequencyMaximum = 100;
            Assert.Equal(new ulong[] { 100 }, service.GetClockFrequencies(0).ToArray());
            Assert.Equal(100UL, service.ReadRuntimeClockSetting(0));

            // The write must keep the Down mode read back from the library and change only the
            // frequency. It must then leave ownership released.
            service.SetRuntimeClockSetting(2, 200);
            Assert.Equal(200UL, native.Settings.Frequency);
            Assert.Equal(SscMode.Down, native.Settings.Mode);
            Assert.False(native.Owned);
        }

        [Fact]
        public void NativeIccServiceTurnsLibraryErrorsIntoEmptyAnswersOrExceptions()
        {
            var native = new FakeIccMethods { Status = IccLibStatus.ClockNotFound };
            var service = new NativeIccService(native);
            // ClockNotFound is expected to mean an empty answer rather than an error.
            Assert.Empty(service.GetClockId(IccClockUsage.CpuCore));

            native.Status = IccLibStatus.UnsupportedHardware;
            Assert.Throws<InvalidOperationException>(() => service.GetClockId(IccClockUsage.CpuCore));
            Assert.Throws<InvalidOperationException>(() => service.GetClockFrequencies(0));
            Assert.Throws<InvalidOperationException>(() => service.ReadRuntimeClockSetting(0));
            Assert.Throws<InvalidOperationException>(() => service.SetRuntimeClockSetting(0, 200));

            native.Status = IccLibStatus.Success;
            native.ReleaseStatus = IccLibStatus.ClockNotOwned;
            // A failed release still throws, with the release named in the message, but by then
            // the new frequency has already been written.
            var e = Assert.Throws<InvalidOperationException>(() => service.SetRuntimeClockSetting(0, 300));
            Assert.Contains("Release", e.Message);
            Assert.Equal(300UL, native.Settings.Frequency);
        }

        [Fact]
        public void HardwareMonitorServiceFailsWithoutItsComObjectWhereTheNullServiceAnswers()
        {
            // Construction is expected to fail with a COMException where the COM object is
            // unavailable. The null service answers with one active core, no monitors and a single
            // thermal reading.
            Assert.Throws<COMException>(() => new HardwareMonitorService());

            var nullService = new NullHardwareMonitorService();
            Assert.Equal(1u, nullService.ActiveCoreCount);
            Assert.Equal(CpuMonEnum.None, nullService.EnabledMonitors);
            Assert.Single(nullService.ReadCpuThermals());
        }
    }
}
