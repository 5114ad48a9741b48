/*
 * Checks ObmeToModel's two ways of keeping settings. SaveGuiConfiguration with
 * LoadConfigurationFromFile runs without a camera, and ExportSydadexConfiguration with
 * ImportSydadexConfiguration runs on a camera opened by ModelWithCamera. The other tests check
 * that ApplyDefaultSettings matches a newly built model, that the diagnostics and device texts
 * describe the camera, and that an open camera limits pixels and dead time. Files go to fixed
 * names in the temporary folder and are overwritten on each run.
 */
using System.IO;
using System.Linq;
using OxyPlot.Series;
using Xunit;
using static ObmeTo.SydadexBase;

namespace ObmeTo.Tests
{
    /// <summary>
    /// ObmeToModel's settings and configuration files. The tests open a camera through the model's
    /// Sydadex object: OpenDevice also builds the WPF plots.
    /// </summary>
    public class ModelTests
    {
        /// <summary>
        /// The camera is opened through sydadex rather than through the model, so DeviceIsOpened is
        /// set by hand.
        /// </summary>
        private static ObmeToModel ModelWithCamera()
        {
            ObmeToModel model = new ObmeToModel();
            model.sydadex.OpenDeviceBySerial("SIM8X8-0001");
            model.DeviceIsOpened = true;
            return model;
        }

        [Fact]
        public void GuiConfigurationSavedAndLoadedGivesBackTheSettings()
        {
            ObmeToModel saved = new ObmeToModel();
            saved.DeadTimeNs = 120;
            saved.CountingMode = false;
            saved.AcquisitionFileName = "sample";
            saved.AcqHistogramsEnable = true;
            saved.FileFrames = 12345;
            saved.AcquisitionFilesNumber = 3;
            saved.SignalConfigVm.StartIsInternal = false;
            saved.SignalConfigVm.Chan2Selection = 4;
            // The four entries alternate OFF and ON, starting with OFF. Their total, 40 + 700 + 20
            // + 100 = 860, is the X of the last point of the gate preview.
            saved.SignalConfigVm.GatePatternFromArray(new() { 40, 700, 20, 100 });
            string path = Path.Combine(Path.GetTempPath(), "ObmeToTests_gui.xml");
            saved.SaveGuiConfiguration(path);

            ObmeToModel loaded = new ObmeToModel();
            // A new model with no camera opened, so every asserted value has to come from the XML
            // file.
            loaded.LoadConfigurationFromFile(path);
            Assert.Equal(120, loaded.DeadTimeNs);
            Assert.False(loaded.CountingMode);
            Assert.Equal("sample", loaded.AcquisitionFileName);
            Assert.True(loaded.AcqHistogramsEnable);
            Assert.Equal(12345UL, loaded.FileFrames);
            Assert.Equal(3, loaded.AcquisitionFilesNumber);
            Assert.False(loaded.SignalConfigVm.StartIsInternal);
            Assert.Equal(4, loaded.SignalConfigVm.Chan2Selection);
            Assert.Equal(new[] { 40, 700, 20, 100 }, loaded.SignalConfigVm.GatePattern.Select(e => e.ReqValue));
            Assert.Equal(new[] { "OFF", "ON", "OFF", "ON" }, loaded.SignalConfigVm.GatePattern.Select(e => e.OnOffLabel));
            Assert.Equal(860, ((LineSeries)loaded.SignalConfigVm.PreviewPlotModelGate.Series[0]).Points.Last().X);
        }

        [Fact]
        public void CameraConfigurationExportedAndImportedGivesBackTheSettings()
        {
            ObmeToModel exported = ModelWithCamera();
            exported.DeadTimeNs = 90;
            // With 16 pixels the imported MaxFrameRate is 800, and with 64 pixels it is 200 in a
            // later test; both pairs multiply to 12800.
            exported.ActivePixels = 16;
            exported.FrameRateKilohertz = 250;
            exported.SignalConfigVm.GatePatternFromArray(new() { 25, 1500 });
            exported.SignalConfigVm.Chan3Selection = 2;
            // The enum value must come back unchanged through export and import.
            exported.SignalConfigVm.AuxInputBSamplingMode = SYDADEX_AuxInputMode.FALLING_EDGE;
            exported.SignalConfigVm.AcquireOnExtTrigger = true;
            exported.SignalConfigVm.ExternalTriggerBurstCount = 9;
            string path = Path.Combine(Path.GetTempPath(), "ObmeToTests_camera.ccf");
            exported.ExportSydadexConfiguration(path);

            ObmeToModel imported = ModelWithCamera();
            imported.ImportSydadexConfiguration(path);
            Assert.Equal(90, imported.DeadTimeNs);
            Assert.Equal(16, imported.ActivePixels);
            Assert.Equal(800, imported.MaxFrameRate);
            Assert.Equal(250, imported.FrameRateKilohertz);
            Assert.Equal(new[] { 25, 1500 }, imported.SignalConfigVm.GatePattern.Select(e => e.ReqValue));
            Assert.Equal(2, imported.SignalConfigVm.Chan3Selection);
            Assert.Equal(SYDADEX_AuxInputMode.FALLING_EDGE, imported.SignalConfigVm.AuxInputBSamplingMode);
            Assert.True(imported.SignalConfigVm.AcquireOnExtTrigger);
            Assert.Equal(9, imported.SignalConfigVm.ExternalTriggerBurstCount);
        }

        [Fact]
        public void ApplyDefaultSettingsBringsBackTheDefaults()
        {
            ObmeToModel model = new ObmeToModel();
            model.DeadTimeNs = 300;
            model.FileFrames = 1;
            model.AcqFramesEnable = false;
            model.SignalConfigVm.FrameRateKilohertz = 20;
            model.SignalConfigVm.GatePatternFromArray(new() { 1000 });

            // The dead time and file frames are compared with a fresh model rather than with
            // literal values, while the rate and gate pattern are checked as 100 kHz and 20, 800.
            model.ApplyDefaultSettings();
            ObmeToModel fresh = new ObmeToModel();
            Assert.Equal(fresh.DeadTimeNs, model.DeadTimeNs);
            Assert.Equal(fresh.FileFrames, model.FileFrames);
            Assert.True(model.AcqFramesEnable);
            Assert.True(model.StartButtonEnable);
            Assert.Equal(100, model.FrameRateKilohertz);
            Assert.Equal(new[] { 20, 800 }, model.SignalConfigVm.GatePattern.Select(e => e.ReqValue));
        }

        [Fact]
        public void DiagnosticsAndDeviceInfoDescribeTheOpenCamera()
        {
            ObmeToModel model = ModelWithCamera();
            // Fills devInfo for the open serial before the texts are built and read.
            model.sydadex.devInfo = model.sydadex.GetDeviceInfo("SIM8X8-0001");
            model.UpdateDiagnostics();
            // The diagnostics text has 13 lines, one of them holding "Vspad: 24".
            Assert.Equal(13, model.DiagnosticsText.Split('\n').Length);
            Assert.Contains("Vspad: 24", model.DiagnosticsText);
            // Serial and sensor type sit on consecutive lines.
            Assert.Contains("Serial: SIM8X8-0001\nSensor: SYDADEX_8X8", model.DeviceInfoText);
        }

        [Fact]
        public void WithACameraOpenActivePixelsIsHeldToTheSensorAndSetsTheMaximumRate()
        {
            ObmeToModel model = ModelWithCamera();
            // 1000 is cut to the 64 pixels of the sensor and 0 is raised to 1. The value also
            // reaches sydadex.ActivePixels, and fewer pixels give a higher MaxFrameRate.
            model.ActivePixels = 1000;
            Assert.Equal(64, model.ActivePixels);
            Assert.Equal(200, model.MaxFrameRate);
            model.ActivePixels = 0;
            Assert.Equal(1, model.ActivePixels);
            Assert.True(model.MaxFrameRate > 200);
            Assert.Equal(1, model.sydadex.ActivePixels);

            // 1 is raised to DeadTimeMin, and SetSpadDeadTime must then accept that minimum
            // without throwing.
            model.DeadTimeNs = 1;
            Assert.Equal(model.DeadTimeMin, model.DeadTimeNs);
            model.sydadex.SetSpadDeadTime(model.DeadTimeMin);
        }
    }
}
