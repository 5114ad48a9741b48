/*
 * Drives the Sydadex wrapper directly. The tests list and open both cameras and check the code,
 * severity and message of SydadexException. They also check settings that go to the camera and
 * come back from it and from a saved settings file. ReadSettings turns the SDK's
 * SydadexCameraSettings into SydadexSettings through FromSDKConfig, and AcquisitionTests uses it
 * too. AssertChangedSettings holds the expected values, so the camera and the file are checked
 * against the same list.
 */
using System.IO;
using Xunit;
using static ObmeTo.SydadexBase;

namespace ObmeTo.Tests
{
    /// <summary>
    /// The SDK wrapper and its error reporting, driven as the program drives them.
    /// </summary>
    public class SdkTests
    {
        [Fact]
        public void ListsAndOpensEachCamera()
        {
            Sydadex sydadex = new Sydadex();
            Assert.Equal(2, sydadex.GetDeviceCount());
            string[] serials = { sydadex.GetDeviceSerial(0), sydadex.GetDeviceSerial(1) };
            Assert.Equal(new[] { "SIM8X8-0001", "SIM128X1-0001" }, serials);

            SYDADEX_SensorType[] expected = { SYDADEX_SensorType.SYDADEX_8X8, SYDADEX_SensorType.SYDADEX_128X1 };
            for (int i = 0; i < serials.Length; i++)
            {
                // A new Sydadex object is created for each serial.
                sydadex = new Sydadex();
                sydadex.OpenDeviceBySerial(serials[i]);
                SYDADEX_SensorType sensor = SYDADEX_SensorType.UNKNOWN;
                sydadex.GetSensorType(ref sensor);
                Assert.Equal(expected[i], sensor);
                // GetDeviceInfo(null) describes the open device. Serial is a char array padded
                // with NUL characters, which TrimEnd removes before the comparison.
                Assert.Equal(serials[i], new string(sydadex.GetDeviceInfo(null).Serial).TrimEnd('\0'));
            }
        }

        [Fact]
        public void UnknownSerialIsReportedAsDeviceNotFound()
        {
            Sydadex sydadex = new Sydadex();
            // An unknown serial throws instead of returning a code. Its severity 2 is the one
            // codes outside the enum get below, while parameter errors get 1.
            SydadexException ex = Assert.Throws<SydadexException>(() => sydadex.OpenDeviceBySerial("NO-SUCH-CAMERA"));
            Assert.Equal("DEVICE_NOT_FOUND", ex.CodeString);
            Assert.Equal(2, ex.Severity);
            Assert.Equal("Device not found! Check connections.", ex.Message);
        }

        [Fact]
        public void ParameterErrorsHaveSeverityOne()
        {
            Assert.Equal(1, new SydadexException(SYDADEX_Return.PATTERN_TOO_LONG).Severity);
            SydadexException deadTime = new SydadexException(SYDADEX_Return.INVALID_DEAD_TIME);
            Assert.Equal(1, deadTime.Severity);
            Assert.NotEqual("UNKNOWN ERROR!", deadTime.Message);
        }

        [Fact]
        public void CodeOutsideTheEnumIsAnUnknownError()
        {
            // 42 has no enum name, so CodeString falls back to the number itself.
            SydadexException ex = new SydadexException((SYDADEX_Return)42);
            Assert.Equal(2, ex.Severity);
            Assert.Equal("UNKNOWN ERROR!", ex.Message);
            Assert.Equal("42", ex.CodeString);
        }

        [Fact]
        public void SettingsComeBackFromTheCameraAndFromASettingsFile()
        {
            Sydadex sydadex = new Sydadex();
            sydadex.OpenDeviceBySerial("SIM8X8-0001");
            // Each call below sets one group of values that AssertChangedSettings checks.
            // ConfigAuxiliaryInputs' 0.5 and ConfigSensor's two flags are not among them.
            sydadex.SetSpadDeadTime(75);
            sydadex.ConfigSensor(40, true, true);
            sydadex.ConfigFrameStartExternal(80000, 1.25, false, 4);
            sydadex.ConfigGateInternal(new[] { 30, 500, 40, 200 }, 4);
            sydadex.ConfigLaserSync(new[] { 200, 20 }, 2);
            sydadex.ConfigOutputs(1, 5, 7);
            // RISING_EDGE and BOTH_EDGES are read back as the ints 1 and 3.
            sydadex.ConfigAuxiliaryInputs(SYDADEX_AuxInputMode.RISING_EDGE, SYDADEX_AuxInputMode.BOTH_EDGES, 0.5);
            sydadex.ConfigTriggerExternal(12);

            SydadexSettings fromCamera = ReadSettings(sydadex);
            AssertChangedSettings(fromCamera);

            string path = Path.Combine(Path.GetTempPath(), "ObmeToTests_settings.ccf");
            sydadex.SaveSettingsToFile(path);
            // A new object reopens the camera before the file is loaded.
            sydadex = new Sydadex();
            sydadex.OpenDeviceBySerial("SIM8X8-0001");
            sydadex.LoadSettingsFromFile(path);
            AssertChangedSettings(ReadSettings(sydadex));
        }

        [Fact]
        public void InternalFrameStartLetsAPatternTooLongForTheNewPeriodThrough()
        {
            Sydadex sydadex = new Sydadex();
            sydadex.OpenDeviceBySerial("SIM8X8-0001");
            // The pattern 20, 8000 is accepted with the current frame period.
            sydadex.ConfigGateInternal(new[] { 20, 8000 }, 2);
            // The frame start is set to 200000 and read back as such, even though the gate pattern
            // already set stays unchanged.
            sydadex.ConfigFrameStartInternal(200000);
            Assert.Equal(200000, ReadSettings(sydadex).frameRate);

            // Sending the same pattern again now fails the gate length check.
            SydadexException ex = Assert.Throws<SydadexException>(() => sydadex.ConfigGateInternal(new[] { 20, 8000 }, 2));
            Assert.Equal("INVALID_GATE_LENGHT", ex.CodeString);
        }

        /// <summary>
        /// Internal so that AcquisitionTests can read the settings of its data converter.
        /// </summary>
        internal static SydadexSettings ReadSettings(Sydadex sydadex)
        {
            sydadex.GetCameraSettings(out SydadexCameraSettings sdkSettings);
            SydadexSettings settings = new SydadexSettings();
            settings.FromSDKConfig(sdkSettings);
            return settings;
        }

        private static void AssertChangedSettings(SydadexSettings settings)
        {
            Assert.Equal(75, settings.deadTimeNs);
            Assert.Equal(40, settings.activePixels);
            Assert.True(settings.startIsExternal);
            Assert.Equal(80000, settings.frameRate);
            Assert.Equal(1.25, settings.externalStartThreshold);
            Assert.False(settings.externalStartPosedge);
            Assert.Equal(4, settings.externalStartDivisionFactor);
            Assert.Equal(new[] { 30, 500, 40, 200 }, settings.internalGatePattern);
            Assert.Equal(new[] { 200, 20 }, settings.laserSyncPattern);
            Assert.Equal((1, 5, 7), (settings.chan1Selection, settings.chan2Selection, settings.chan3Selection));
            Assert.Equal((1, 3), (settings.AuxInputASamplingMode, settings.AuxInputBSamplingMode));
            Assert.True(settings.acquireOnExtTrigger);
            Assert.Equal(12, settings.externalTriggerBurstCount);
        }
    }
}
