/*
 * Runs whole acquisitions on the camera opened by serial and checks the files they leave. Acquire
 * keeps the call order the tests rely on: InitAcquisitionModes, PrepareExportedFiles and
 * StartAcquisition come first. It then polls status and GetData until the acquisition stops,
 * drains GetData and calls CloseDataFiles last. ReadDataFile splits each output file at its data
 * marker, takes a count from the text header and returns the binary part, whose length and sums
 * the tests check against that count. xUnit builds a new instance for each test, so every test
 * writes into its own temporary directory, which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static ObmeTo.SydadexBase;

namespace ObmeTo.Tests
{
    /// <summary>
    /// Acquisitions to files, run as ObmeToModel's acquisition loop runs them. Each enabled
    /// output allocates 1 GiB, so these tests stay in this one class.
    /// </summary>
    public class AcquisitionTests : IDisposable
    {
        /// <summary>
        /// Passed to both PrepareExportedFiles and CloseDataFiles, so the files of one acquisition
        /// are prepared and closed with the same version string.
        /// </summary>
        private const string Version = "1.0.0.0";
        /// <summary>
        /// The "N" format writes the GUID as 32 hex digits without hyphens, giving each test
        /// instance its own folder name.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), "ObmeToTests_" + Guid.NewGuid().ToString("N"));

        public AcquisitionTests()
        {
            Directory.CreateDirectory(directory);
        }

        public void Dispose()
        {
            // The delete is recursive, so every file an acquisition wrote goes with the folder.
            Directory.Delete(directory, true);
            // Forces a collection between tests, as each enabled output of an acquisition
            // allocates a large buffer, per the class summary.
            GC.Collect();
        }

        private static Sydadex OpenCamera()
        {
            Sydadex sydadex = new Sydadex();
            sydadex.OpenDeviceBySerial("SIM8X8-0001");
            return sydadex;
        }

        /// <summary>
        /// The do-while sleeps 5 ms and reads status before each GetData, so data are fetched at
        /// least once even if the acquisition has already ended. Once ongoing is 0, the second loop
        /// calls GetData until it returns 0, so nothing is left unread when CloseDataFiles runs.
        /// </summary>
        private static void Acquire(Sydadex sydadex, string basePath, bool liveOnly, bool frames, bool timeTags, bool histograms, bool raw, ulong maxFrames, int integPeriodFrames)
        {
            sydadex.InitAcquisitionModes(basePath, SYDADEX_PixelMode.COUNTING, liveOnly, frames, timeTags, histograms, raw);
            sydadex.PrepareExportedFiles(Version);
            sydadex.StartAcquisition(maxFrames, integPeriodFrames);
            SYDADEX_AcquisitionStatus status = new SYDADEX_AcquisitionStatus();
            do
            {
                Thread.Sleep(5);
                sydadex.GetAcquisitionStatus(ref status);
                sydadex.GetData();
            } while (status.ongoing != 0);
            while (sydadex.GetData() > 0) { }
            sydadex.CloseDataFiles(Version);
        }

        /// <summary>
        /// The count that the header gives under name, and the bytes after the header.
        /// </summary>
        private static (long count, byte[] data) ReadDataFile(string path, string name)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Latin-1 maps every byte to exactly one char, so an index into text is the same
            // offset into bytes.
            string text = Encoding.Latin1.GetString(bytes);
            int dataStart = text.IndexOf("*__DATA__*\n") + "*__DATA__*\n".Length;
            // The count must be exactly 13 digits followed by a semicolon and is searched only in
            // the header: "accumulatedFrameCount = 0000000000020;" gives 20.
            Match count = Regex.Match(text.Substring(0, dataStart), name + @" = (\d{13});");
            Assert.True(count.Success, name);
            return (long.Parse(count.Groups[1].Value), bytes.Skip(dataStart).ToArray());
        }

        [Fact]
        public void AcquisitionWritesEachOutputWithItsCountInTheHeader()
        {
            string basePath = Path.Combine(directory, "acq_001");
            // 2000 frames summed by 100 give 20 accumulated frames and 20 histograms. Each frame
            // holds 64 pixels of 4 bytes and each time tag takes 8 bytes. Each histogram holds 64
            // pixels × 4096 bins × 4 bytes = 1,048,576 bytes.
            Acquire(OpenCamera(), basePath, false, true, true, true, true, 2000, 100);

            (long frames, byte[] frameData) = ReadDataFile(basePath + ".Frames.dat", "accumulatedFrameCount");
            (long timeTags, byte[] timeTagData) = ReadDataFile(basePath + ".TimeTags.dat", "timeTagCount");
            (long histograms, byte[] histogramData) = ReadDataFile(basePath + ".Histograms.dat", "histogramCount");
            Assert.Equal(20, frames);
            Assert.Equal(frames * 64 * 4, frameData.Length);
            Assert.True(timeTags > 0);
            Assert.Equal(timeTags * 8, timeTagData.Length);
            Assert.Equal(20, histograms);
            Assert.Equal(histograms * 64 * 4096 * 4, histogramData.Length);

            // Every photon is counted once in the frames, once in the histograms and has one time tag.
            long photonsInFrames = Enumerable.Range(0, frameData.Length / 4).Sum(i => (long)BitConverter.ToUInt32(frameData, i * 4));
            long photonsInHistograms = Enumerable.Range(0, histogramData.Length / 4).Sum(i => (long)BitConverter.ToUInt32(histogramData, i * 4));
            Assert.Equal(timeTags, photonsInFrames);
            Assert.Equal(timeTags, photonsInHistograms);
            // The raw file must hold more than 4 bytes per recorded frame.
            Assert.True(new FileInfo(basePath + ".Raw.dat").Length > 2000 * 4);
        }

        [Fact]
        public void LiveOnlyAcquisitionShowsLiveDataAndWritesNoFile()
        {
            Sydadex sydadex = OpenCamera();
            // All outputs are requested, but liveOnly is true, so no file may appear. maxFrames is
            // 0, and the test ends the acquisition itself with StopAcquisition.
            sydadex.InitAcquisitionModes(Path.Combine(directory, "live_001"), SYDADEX_PixelMode.TIMING, true, true, true, true, true);
            sydadex.PrepareExportedFiles(Version);
            sydadex.StartAcquisition(0, 100);
            uint[] counts = new uint[64];
            uint[] histograms = new uint[64 * 4096];
            bool liveDataIsNew = false;
            // Up to 100 polls 10 ms apart, stopping at the first call that reports new live data.
            for (int i = 0; i < 100 && !liveDataIsNew; i++)
            {
                Thread.Sleep(10);
                liveDataIsNew = sydadex.GetLiveData(counts, histograms);
            }
            sydadex.StopAcquisition(false);
            Assert.Equal(0UL, sydadex.GetData());
            sydadex.CloseDataFiles(Version);

            Assert.True(liveDataIsNew);
            // The live counts per pixel and the live histograms must hold the same number of
            // photons.
            Assert.Equal(counts.Sum(c => (long)c), histograms.Sum(h => (long)h));
            Assert.Empty(Directory.GetFiles(directory));
        }

        [Fact]
        public void RawFileOpenedAsConverterGivesTheSameFrames()
        {
            string recorded = Path.Combine(directory, "rec_001");
            Sydadex camera = OpenCamera();
            // Records frames and raw data: 1000 frames summed by 10 give the 100 frames asserted
            // below.
            Acquire(camera, recorded, false, true, false, false, true, 1000, 10);
            camera.ExplicitSdkDestrCall();

            Sydadex converter = new Sydadex();
            // Opened on the raw file instead of a camera; its settings, such as the 1000 frames,
            // are read from that file.
            converter.OpenDeviceAsDataConverter(recorded + ".Raw.dat");
            Assert.Equal(1000UL, SdkTests.ReadSettings(converter).acqMaxFrames);
            string replayed = Path.Combine(directory, "replay_001");
            // Replays with the same frame settings but writes frames only, so the two frame files
            // must match byte for byte.
            Acquire(converter, replayed, false, true, false, false, false, 1000, 10);

            (long recordedFrames, byte[] recordedData) = ReadDataFile(recorded + ".Frames.dat", "accumulatedFrameCount");
            (long replayedFrames, byte[] replayedData) = ReadDataFile(replayed + ".Frames.dat", "accumulatedFrameCount");
            Assert.Equal(100, recordedFrames);
            Assert.Equal(recordedFrames, replayedFrames);
            Assert.Equal(recordedData, replayedData);
        }

        [Fact]
        public void ModelImportsTheSettingsOfAFramesFileHeader()
        {
            // Settings go straight to sydadex before recording; only ActivePixels goes through the
            // model. ConfigFrameStartInternal(50000) is read back as 50 kHz.
            ObmeToModel recorder = new ObmeToModel();
            recorder.sydadex.OpenDeviceBySerial("SIM8X8-0001");
            recorder.DeviceIsOpened = true;
            recorder.ActivePixels = 32;
            recorder.sydadex.SetSpadDeadTime(70);
            recorder.sydadex.ConfigFrameStartInternal(50000);
            recorder.sydadex.ConfigGateInternal(new[] { 30, 600 }, 2);
            string basePath = Path.Combine(directory, "header_001");
            Acquire(recorder.sydadex, basePath, false, true, false, false, false, 500, 50);

            // A second model on the same serial starts from its own defaults, so every asserted
            // value has to come from the header of the frames file.
            ObmeToModel model = new ObmeToModel();
            model.sydadex.OpenDeviceBySerial("SIM8X8-0001");
            model.DeviceIsOpened = true;
            model.ImportSydadexConfiguration(basePath + ".Frames.dat");

            Assert.Equal(70, model.DeadTimeNs);
            Assert.Equal(32, model.ActivePixels);
            Assert.Equal(500UL, model.FileFrames);
            Assert.Equal(50, model.IntegPeriodFrames);
            Assert.Equal(50, model.FrameRateKilohertz);
            Assert.Equal(new[] { 30, 600 }, model.SignalConfigVm.GatePattern.Select(e => e.ReqValue));
        }
    }
}
