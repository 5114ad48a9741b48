/*
 * Checks SignalConfigViewModel without a camera. The tests cover how entered patterns are stored,
 * how frame period, frame rate and tick duration follow each other, and the clamps on external
 * signal settings. They also cover the edit snapshot of SignalPatternEntry and the import of both
 * auxiliary input modes. One test builds an ObmeToModel to see a rate change reach the model too.
 */
using System.Linq;
using Xunit;
using static ObmeTo.SydadexBase;

namespace ObmeTo.Tests
{
    /// <summary>
    /// The rules of SignalConfigViewModel that the signals window drives.
    /// </summary>
    public class SignalConfigTests
    {
        [Fact]
        public void GatePatternGetsItsMinimumLengthsAndTheLaserPatternStaysAsEntered()
        {
            SignalConfigViewModel vm = new SignalConfigViewModel();
            // Gate entries 3, 2, 7 come back as 3, 5, 12, for a total of 20. The same list is kept
            // as entered for the laser pattern.
            vm.GatePatternFromArray(new() { 3, 2, 7 });
            vm.LaserSyncOutPatternFromArray(new() { 3, 2, 7 });
            Assert.Equal(new[] { 3, 5, 12 }, vm.GatePattern.Select(e => e.ReqValue));
            Assert.Equal(20, vm.GatePatternLen);
            Assert.Equal(new[] { 3, 2, 7 }, vm.LaserSyncOutPattern.Select(e => e.ReqValue));
        }

        [Fact]
        public void FramePeriodAndRateGiveEachOtherAndTheTickDuration()
        {
            SignalConfigViewModel vm = new SignalConfigViewModel();
            // 10000 ns and 100 kHz describe the same frame, since 1,000,000 / 10000 = 100; at that
            // rate the tick is 1 ns.
            vm.FramePeriodNanoseconds = 10000;
            Assert.Equal(100, vm.FrameRateKilohertz);
            Assert.Equal(1.0, vm.SdsgTickDurationNs);

            // 300 kHz gives 1,000,000 / 300 = 3333.3 ns, held as 3333. The tick becomes longer
            // than 1 ns and scales the 800 ticks of the second gate entry.
            vm.FrameRateKilohertz = 300;
            Assert.Equal(3333, vm.FramePeriodNanoseconds);
            Assert.True(vm.SdsgTickDurationNs > 1);
            Assert.Equal(vm.SdsgTickDurationNs * 800, vm.GatePattern[1].ActualTimeValue);

            // With an external frame start the tick goes back to 1 ns.
            vm.StartIsExternal = true;
            Assert.Equal(1, vm.SdsgTickDurationNs);
        }

        [Fact]
        public void InternalGateLowersTheRateWhenThePatternsDoNotFit()
        {
            ObmeToModel model = new ObmeToModel();
            // The external gate lets the pattern totalling 20020 be entered without touching the
            // rate. Switching back to internal lowers the rate to 49 kHz on the view model and on
            // the model.
            model.SignalConfigVm.GateIsExternal = true;
            model.SignalConfigVm.GatePatternFromArray(new() { 20, 20000 });
            model.SignalConfigVm.GateIsInternal = true;
            Assert.Equal(49, model.SignalConfigVm.FrameRateKilohertz);
            Assert.Equal(49, model.FrameRateKilohertz);
        }

        [Fact]
        public void ExternalSignalSettingsAreClamped()
        {
            SignalConfigViewModel vm = new SignalConfigViewModel();
            // The clamps: division factor 1 to 1000, start threshold at most 2.5, gate threshold
            // at least -2, burst count 0 to 65535.
            vm.ExternalStartDivisionFactor = 0;
            Assert.Equal(1, vm.ExternalStartDivisionFactor);
            vm.ExternalStartDivisionFactor = 5000;
            Assert.Equal(1000, vm.ExternalStartDivisionFactor);
            vm.ExtStartThreshold = 3;
            Assert.Equal(2.5, vm.ExtStartThreshold);
            vm.ExternalGateThreshold = -5;
            Assert.Equal(-2, vm.ExternalGateThreshold);
            vm.ExternalTriggerBurstCount = -1;
            Assert.Equal(0, vm.ExternalTriggerBurstCount);
            vm.ExternalTriggerBurstCount = 70000;
            Assert.Equal(65535, vm.ExternalTriggerBurstCount);
        }

        [Fact]
        public void CancelEditRestoresARowAfterBeginEditButNotAfterEndEdit()
        {
            SignalPatternEntry entry = new SignalPatternEntry(10);
            entry.BeginEdit();
            entry.ReqValue = 20;
            // CancelEdit after BeginEdit restores the snapshot, 10.
            entry.CancelEdit();
            Assert.Equal(10, entry.ReqValue);

            entry.BeginEdit();
            entry.ReqValue = 30;
            entry.EndEdit();
            // After EndEdit there is no pending edit, so CancelEdit keeps 30.
            entry.CancelEdit();
            Assert.Equal(30, entry.ReqValue);
        }

        [Fact]
        public void ImportSetsBothAuxiliaryInputModes()
        {
            SignalConfigViewModel vm = new SignalConfigViewModel();
            // Only the fields this test needs are set. The aux modes are stored as ints and must
            // come back as the enum values.
            SydadexSettings settings = new SydadexSettings
            {
                frameRate = 100000,
                externalStartDivisionFactor = 1,
                AuxInputASamplingMode = (int)SYDADEX_AuxInputMode.RISING_EDGE,
                AuxInputBSamplingMode = (int)SYDADEX_AuxInputMode.BOTH_EDGES,
                internalGatePattern = new() { 20, 800 },
                laserSyncPattern = new() { 100, 10 }
            };
            vm.ImportFromSettings(settings);
            Assert.Equal(SYDADEX_AuxInputMode.RISING_EDGE, vm.AuxInputASamplingMode);
            Assert.Equal(SYDADEX_AuxInputMode.BOTH_EDGES, vm.AuxInputBSamplingMode);
        }
    }
}
