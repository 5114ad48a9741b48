/*
 * Opens a camera, or a raw data file through the SDK's converter, and takes the sensor geometry
 * from the reported sensor type. OpenDevice must succeed before ActivePixels is clamped and sent
 * to the sensor, and before the live plots and pixel groups exist. StartAcquisition sends every
 * setting on the calling thread and then runs AcquisitionLoop on a background thread. That thread
 * shares the sydadex wrapper, the stop, abort and force-exit flags and the lastLiveCounts snapshot
 * with the UI. CloseDevice stops and joins that thread, then replaces the wrapper. Settings are
 * saved and loaded as XML, and SDK errors are shown through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using static ObmeTo.PixelSelectionHandler;

namespace ObmeTo
{
    using static SydadexBase;

    /// <summary>
    /// The view model that every window binds to. It holds the camera, the settings that are sent
    /// to it before each acquisition, the acquisition loop, the live plots and the pixel groups.
    /// WPF types (message boxes, colours, plots) are used only inside the methods that need them,
    /// so the rest also runs where WPF does not.
    /// </summary>
    public class ObmeToModel : ViewModelNotifyBase
    {
        /// <summary>
        /// IDLE is the only state in which StartAcquisition starts a run. ACQUIRING is set at the
        /// start of each file, FINALIZING_ACQUISITION while the remaining data is drained, and
        /// ERROR_RECOVERABLE while an SDK error box is open.
        /// </summary>
        public enum SydadexGuiStatus
        {
            IDLE,
            ACQUIRING,
            FINALIZING_ACQUISITION,
            ERROR_RECOVERABLE
        }

        /// <summary>
        /// The lowest dead time that the SDK accepts.
        /// </summary>
        public int DeadTimeMin { get; } = 10;

        /// <summary>
        /// The settings hold no threshold for auxiliary input A, so it gets the thresholds' common
        /// default.
        /// </summary>
        private const double AuxInputAThreshold = 0.5;

        /// <summary>
        /// The largest frame count that the files' fixed 13-digit header fields hold.
        /// </summary>
        private const ulong FileFramesMax = 9999999999999;

        /// <summary>
        /// Live histogram entries per pixel: for a 32x32 sensor the live buffer holds 1024 * 4096 =
        /// 4194304 values.
        /// </summary>
        private const int TdcFullScale = 4096;
        /// <summary>
        /// Sleep before each status and data poll, so one file gets at most about 20 polls a
        /// second, plus the time the calls take.
        /// </summary>
        private const int AcquisitionPollingMs = 50;

        /// <summary>
        /// One colour for each of LivePlotsModel.MaxPlotSeries groups, written as the brushes of
        /// PixelSelectionHandler print them.
        /// </summary>
        private static readonly string[] PixelGroupColors =
        {
            "#FF1F77B4", "#FFFF7F0E", "#FF2CA02C", "#FFD62728", "#FF9467BD",
            "#FF8C564B", "#FFE377C2", "#FF7F7F7F", "#FFBCBD22", "#FF17BECF"
        };

        /// <summary>
        /// Replaced by a new instance in CloseDevice, so other code must read this field again
        /// rather than keep the old reference.
        /// </summary>
        internal Sydadex sydadex;
        /// <summary>
        /// Null until InitPixelSelection runs after an open, and null again after CloseDevice.
        /// </summary>
        private PixelSelectionHandler pixelSelectionHandler;
        /// <summary>
        /// A background thread, so it does not keep the process alive when the windows close.
        /// </summary>
        private Thread acquisitionThread;
        /// <summary>
        /// Written on the UI thread and read by the drain loop on the acquisition thread; it ends
        /// only that drain loop and does not stop polling.
        /// </summary>
        private volatile bool abortRequested;
        /// <summary>
        /// A copy of the live counts, so AutosetPixelIntensity reads a finished array while the
        /// loop keeps writing into its own buffer.
        /// </summary>
        private uint[] lastLiveCounts;
        /// <summary>
        /// Passes ActivePixels and TrendsPlotPoints on to LivePlots while it exists. The setters
        /// call it rather than name LivePlots, so that they also run where WPF does not.
        /// </summary>
        private Action updateLivePlotsSettings;
        /// <summary>
        /// Set by OpenDevice from the sensor type. Until then both are 0, and they size the live
        /// buffers and the plots.
        /// </summary>
        private int pixelRows;
        private int pixelColumns;

        public SignalConfigViewModel SignalConfigVm { get; private set; }

        public ObmeToModel()
        {
            sydadex = new Sydadex();
            // SignalConfigVm must exist before ApplyDefaultSettings, which calls into it. No
            // device is open yet, so ActivePixels keeps the unclamped 64.
            SignalConfigVm = new SignalConfigViewModel();
            SignalConfigVm.parent = this;
            ApplyDefaultSettings();
        }

        #region status
        private SydadexGuiStatus _guiStatus = SydadexGuiStatus.IDLE;
        /// <summary>
        /// Raises its notification on whichever thread sets it, including the acquisition thread.
        /// </summary>
        public SydadexGuiStatus GuiStatus { get { return _guiStatus; } set { _guiStatus = value; OnPropertyChanged("GuiStatus"); } }

        /// <summary>
        /// Ends the drain loop in FINALIZING_ACQUISITION early. StartAcquisition clears it before
        /// each run.
        /// </summary>
        public bool ForceExit { get; set; }

        /// <summary>
        /// Volatile because the UI sets it and the acquisition thread polls it. The loop's finally
        /// sets it back to false.
        /// </summary>
        private volatile bool _requestStop;
        public bool RequestStop { get { return _requestStop; } set { _requestStop = value; } }

        /// <summary>
        /// Passed to PrepareExportedFiles and CloseDataFiles for each file.
        /// </summary>
        public string GuiVersionFormatted
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }
        #endregion

        #region device
        private List<string> _availableDevices = new List<string>();
        public List<string> AvailableDevices { get { return _availableDevices; } set { _availableDevices = value; OnPropertyChanged("AvailableDevices"); } }

        private string _selectedDeviceSerial;
        public string SelectedDeviceSerial { get { return _selectedDeviceSerial; } set { _selectedDeviceSerial = value; OnPropertyChanged("SelectedDeviceSerial"); } }

        public bool FileReaderMode { get; set; }
        public string ReaderModeRawDataPath { get; set; }

        private bool _deviceIsOpened;
        /// <summary>
        /// Also notifies DeviceInfoText, whose getter depends on this flag.
        /// </summary>
        public bool DeviceIsOpened { get { return _deviceIsOpened; } set { _deviceIsOpened = value; OnPropertyChanged("DeviceIsOpened"); OnPropertyChanged("DeviceInfoText"); } }

        private string _inputSourceDescription = "";
        public string InputSourceDescription { get { return _inputSourceDescription; } set { _inputSourceDescription = value; OnPropertyChanged("InputSourceDescription"); } }

        /// <summary>
        /// Builds a new list and assigns it whole, so bindings see one change. On an SDK error the
        /// previous list stays.
        /// </summary>
        public void GetAvailableDevices()
        {
            try
            {
                List<string> devices = new List<string>();
                int count = sydadex.GetDeviceCount();
                for (int i = 0; i < count; i++)
                {
                    devices.Add(sydadex.GetDeviceSerial(i));
                }
                AvailableDevices = devices;
            }
            catch (SydadexException ex)
            {
                ShowSydadexException(ex);
            }
        }

        /// <summary>
        /// Opens the selected camera, or the raw data file in reader mode, and builds the plots
        /// for its sensor. Returns false after showing the SDK's error.
        /// </summary>
        public bool OpenDevice()
        {
            // One SydadexException from any step is caught and shown, and the method returns
            // false.
            try
            {
                if (FileReaderMode)
                {
                    sydadex.OpenDeviceAsDataConverter(ReaderModeRawDataPath);
                }
                else
                {
                    sydadex.OpenDeviceBySerial(SelectedDeviceSerial);
                }

                // The SDK fills sensorType by reference. If it leaves UNKNOWN, the default branch
                // applies.
                SYDADEX_SensorType sensorType = SYDADEX_SensorType.UNKNOWN;
                sydadex.GetSensorType(ref sensorType);
                switch (sensorType)
                {
                    case SYDADEX_SensorType.SYDADEX_128X1:
                        pixelRows = 1; pixelColumns = 128;
                        break;
                    case SYDADEX_SensorType.SYDADEX_32X32:
                        pixelRows = 32; pixelColumns = 32;
                        break;
                    // Every other type, UNKNOWN included, is treated as 8x8, so 64 pixels.
                    default:
                        pixelRows = 8; pixelColumns = 8;
                        break;
                }
                // A converter reports the camera that recorded the file.
                sydadex.devInfo = sydadex.GetDeviceInfo(FileReaderMode ? null : SelectedDeviceSerial);

                // Must come before ActivePixels is set, so the setter clamps and calls
                // ConfigSensor. ActivePixelsMax is set first so that the clamp uses the new
                // sensor's limit, e.g. 128 for a 128x1 sensor.
                DeviceIsOpened = true;
                ActivePixelsMax = pixelRows * pixelColumns;
                // A raw file brings its own active pixels with the rest of its settings.
                if (FileReaderMode)
                {
                    // The settings are read back from the converter and go through the same
                    // setters as a camera's settings.
                    sydadex.FileSydadexSettings = new SydadexSettings();
                    ApplyCameraSettings(sydadex.FileSydadexSettings);
                }
                else
                {
                    ActivePixels = ActivePixelsMax;
                }

                // Created after ActivePixels is set, so updateLivePlotsSettings is still null
                // inside that setter. The explicit call below pushes the current values.
                LivePlots = new LivePlotsModel(pixelRows * pixelColumns, pixelRows, pixelColumns);
                // The closure reads LivePlots when it runs, so it follows a later assignment to
                // that property.
                updateLivePlotsSettings = () =>
                {
                    LivePlots.ActivePixels = ActivePixels;
                    LivePlots.TrendSeconds = TrendsPlotPoints;
                };
                updateLivePlotsSettings();
                OnPropertyChanged("PixelsMap");
                // Needs LivePlots, which is why it comes after the plots are built.
                InitPixelSelection();

                // For a camera this reads like the serial followed by "(SYDADEX_32X32)". In reader
                // mode it is the file path.
                InputSourceDescription = FileReaderMode ? ReaderModeRawDataPath : SelectedDeviceSerial + " (" + sensorType + ")";
                return true;
            }
            catch (SydadexException ex)
            {
                ShowSydadexException(ex);
                return false;
            }
        }

        /// <summary>
        /// The SDK has no close call: releasing it and creating a new one frees the camera.
        /// </summary>
        public void CloseDevice()
        {
            // Skips the join when called on the acquisition thread itself, which would never
            // return. Otherwise the loop sees RequestStop at its next poll and drains before the
            // join returns.
            if (acquisitionThread != null && acquisitionThread.IsAlive && acquisitionThread != Thread.CurrentThread)
            {
                RequestStop = true;
                acquisitionThread.Join();
            }
            sydadex.ExplicitSdkDestrCall();
            sydadex = new Sydadex();

            // Clears every per-device object. The two notifications follow because those getters
            // now return null.
            LivePlots = null;
            updateLivePlotsSettings = null;
            pixelSelectionHandler = null;
            lastLiveCounts = null;
            OnPropertyChanged("PixelSelectionGroups");
            OnPropertyChanged("DisplaySelectablePixels");
            DeviceIsOpened = false;
        }
        #endregion

        #region settings
        private int _deadTimeNs;
        /// <summary>
        /// Values below DeadTimeMin are raised to it, e.g. 5 becomes 10.
        /// </summary>
        public int DeadTimeNs { get { return _deadTimeNs; } set { _deadTimeNs = Math.Max(value, DeadTimeMin); OnPropertyChanged("DeadTimeNs"); } }

        private int _activePixelsMax = 64;
        public int ActivePixelsMax { get { return _activePixelsMax; } set { _activePixelsMax = value; OnPropertyChanged("ActivePixelsMax"); } }

        private double _maxFrameRate = 100;
        /// <summary>
        /// In kHz: ConfigSensor's maximum frame start frequency for the active pixels.
        /// </summary>
        public double MaxFrameRate { get { return _maxFrameRate; } set { _maxFrameRate = value; OnPropertyChanged("MaxFrameRate"); } }

        private int _activePixels = 64;
        /// <summary>
        /// Before an open the value is stored as given. After an open it is clamped to
        /// 1..ActivePixelsMax, so 200 on a 128x1 sensor becomes 128.
        /// </summary>
        public int ActivePixels
        {
            get { return _activePixels; }
            set
            {
                _activePixels = value;
                if (DeviceIsOpened)
                {
                    _activePixels = Math.Clamp(value, 1, ActivePixelsMax);
                    try
                    {
                        // ConfigSensor's return is divided by 1000 to get the kHz that
                        // MaxFrameRate holds.
                        MaxFrameRate = sydadex.ConfigSensor(_activePixels, true, true) / 1000;
                    }
                    catch (SydadexException ex)
                    {
                        ShowSydadexException(ex);
                    }
                    // Runs even after a ConfigSensor error has been shown, so the wrapper and the
                    // plots still get the clamped count.
                    sydadex.ActivePixels = _activePixels;
                    updateLivePlotsSettings?.Invoke();
                }
                OnPropertyChanged("ActivePixels");
            }
        }

        private bool _countingMode;
        public bool CountingMode { get { return _countingMode; } set { _countingMode = value; OnPropertyChanged("CountingMode"); } }

        private int _integPeriodFrames;
        public int IntegPeriodFrames { get { return _integPeriodFrames; } set { _integPeriodFrames = value; OnPropertyChanged("IntegPeriodFrames"); } }

        /// <summary>
        /// The value is stored in SignalConfigVm. This property only forwards it and raises its own
        /// notification.
        /// </summary>
        public double FrameRateKilohertz
        {
            get { return SignalConfigVm.FrameRateKilohertz; }
            set { SignalConfigVm.FrameRateKilohertz = value; OnPropertyChanged("FrameRateKilohertz"); }
        }

        private string _acquisitionFilesDirectory;
        public string AcquisitionFilesDirectory { get { return _acquisitionFilesDirectory; } set { _acquisitionFilesDirectory = value; OnPropertyChanged("AcquisitionFilesDirectory"); } }

        private string _acquisitionFileName;
        public string AcquisitionFileName { get { return _acquisitionFileName; } set { _acquisitionFileName = value; OnPropertyChanged("AcquisitionFileName"); } }

        private bool _acqFramesEnable;
        public bool AcqFramesEnable { get { return _acqFramesEnable; } set { _acqFramesEnable = value; OnPropertyChanged("AcqFramesEnable"); } }

        private bool _acqTimeTagsEnable;
        public bool AcqTimeTagsEnable { get { return _acqTimeTagsEnable; } set { _acqTimeTagsEnable = value; OnPropertyChanged("AcqTimeTagsEnable"); } }

        private bool _acqHistogramsEnable;
        public bool AcqHistogramsEnable { get { return _acqHistogramsEnable; } set { _acqHistogramsEnable = value; OnPropertyChanged("AcqHistogramsEnable"); } }

        private bool _acqRawEnable;
        public bool AcqRawEnable { get { return _acqRawEnable; } set { _acqRawEnable = value; OnPropertyChanged("AcqRawEnable"); } }

        private bool _startButtonEnable;
        public bool StartButtonEnable { get { return _startButtonEnable; } set { _startButtonEnable = value; OnPropertyChanged("StartButtonEnable"); } }

        /// <summary>
        /// Frames per file. A live-only run passes 0 to the SDK instead.
        /// </summary>
        private ulong _fileFrames;
        public ulong FileFrames { get { return _fileFrames; } set { _fileFrames = value; OnPropertyChanged("FileFrames"); } }

        private int _acquisitionFilesNumber;
        public int AcquisitionFilesNumber { get { return _acquisitionFilesNumber; } set { _acquisitionFilesNumber = value; OnPropertyChanged("AcquisitionFilesNumber"); } }

        private double _trendsPlotPoints;
        /// <summary>
        /// The trend window in seconds.
        /// </summary>
        public double TrendsPlotPoints
        {
            get { return _trendsPlotPoints; }
            // Forwards the new window to LivePlots.TrendSeconds while the plots exist. Before an
            // open it is only stored.
            set
            {
                _trendsPlotPoints = value;
                updateLivePlotsSettings?.Invoke();
                OnPropertyChanged("TrendsPlotPoints");
            }
        }

        public void SetFileFramesToMax()
        {
            // The largest count that the files' header fields can hold.
            FileFrames = FileFramesMax;
        }

        /// <summary>
        /// Defaults for a first acquisition: three seconds of frames at the default 100 kHz, one
        /// frame and one histogram set every 10000 frames.
        /// </summary>
        public void ApplyDefaultSettings()
        {
            DeadTimeNs = 50;
            // With a camera open this clamps the count and reconfigures the sensor. Before an open
            // it stores the 64 default.
            ActivePixels = ActivePixelsMax;
            CountingMode = true;
            IntegPeriodFrames = 10000;
            AcquisitionFilesDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            AcquisitionFileName = "Acquisition";
            AcqFramesEnable = true;
            AcqTimeTagsEnable = false;
            AcqHistogramsEnable = false;
            AcqRawEnable = false;
            // Consistent with AcqFramesEnable being the only output enabled.
            StartButtonEnable = true;
            FileFrames = 300000;
            AcquisitionFilesNumber = 1;
            TrendsPlotPoints = 60;
            SignalConfigVm.ApplyDefaultSettings();
        }

        /// <summary>
        /// Projects each pattern entry to its ReqValue. The SDK calls also get the array's length.
        /// </summary>
        private static int[] ReqValues(IEnumerable<SignalPatternEntry> pattern)
        {
            return pattern.Select(entry => entry.ReqValue).ToArray();
        }

        /// <summary>
        /// Sends every setting to the camera, before each acquisition and before an export.
        /// </summary>
        private void SendSettingsToDevice()
        {
            // Fixed order: dead time, sensor, frame start, gate, laser sync, outputs, auxiliary
            // inputs, trigger. A SydadexException ends the sequence with the earlier calls already
            // applied, and the callers catch it.
            sydadex.SetSpadDeadTime(DeadTimeNs);
            // Refreshed here because ConfigSensor returns the maximum rate for the current pixel
            // count.
            MaxFrameRate = sydadex.ConfigSensor(ActivePixels, true, true) / 1000;

            // kHz to Hz, e.g. 100 kHz becomes 100000.
            double frameRateHz = SignalConfigVm.FrameRateKilohertz * 1000;
            if (SignalConfigVm.StartIsInternal)
                sydadex.ConfigFrameStartInternal(frameRateHz);
            else
                sydadex.ConfigFrameStartExternal(frameRateHz, SignalConfigVm.ExtStartThreshold, SignalConfigVm.ExternalStartPosedge, SignalConfigVm.ExternalStartDivisionFactor);

            if (SignalConfigVm.GateIsInternal)
            {
                int[] gate = ReqValues(SignalConfigVm.GatePattern);
                sydadex.ConfigGateInternal(gate, gate.Length);
            }
            else
            {
                sydadex.ConfigGateExternal(SignalConfigVm.ExternalGateThreshold, SignalConfigVm.ExternalGateInvert);
            }

            int[] laserSync = ReqValues(SignalConfigVm.LaserSyncOutPattern);
            sydadex.ConfigLaserSync(laserSync, laserSync.Length);
            sydadex.ConfigOutputs(SignalConfigVm.Chan1Selection, SignalConfigVm.Chan2Selection, SignalConfigVm.Chan3Selection);
            // Input A uses the fixed threshold constant, and input B gets only its sampling mode.
            sydadex.ConfigAuxiliaryInputs(SignalConfigVm.AuxInputASamplingMode, SignalConfigVm.AuxInputBSamplingMode, AuxInputAThreshold);

            if (SignalConfigVm.AcquireOnExtTrigger)
                sydadex.ConfigTriggerExternal(SignalConfigVm.ExternalTriggerBurstCount);
            else
                sydadex.ConfigTriggerInternal();
        }

        /// <summary>
        /// Takes the camera's current settings into the view models.
        /// </summary>
        private void ApplyCameraSettings(SydadexSettings settings)
        {
            // The camera's current settings come out as the SDK struct, and FromSDKConfig converts
            // them into settings.
            sydadex.GetCameraSettings(out SydadexCameraSettings sdkSettings);
            settings.FromSDKConfig(sdkSettings);

            DeadTimeNs = settings.deadTimeNs;
            // With a device open this runs the ActivePixels setter's clamp and calls ConfigSensor
            // again.
            ActivePixels = settings.activePixels;
            CountingMode = settings.countingMode;
            FileFrames = settings.acqMaxFrames;
            IntegPeriodFrames = settings.integPeriodFrames;
            SignalConfigVm.ImportFromSettings(settings);
            // Redraws the signal plots from the imported patterns.
            SignalConfigVm.UpdatePlots();
        }
        #endregion

        #region acquisition
        public void StartAcquisition(bool liveOnly)
        {
            // Ignored unless a device is open and the status is IDLE, so a second start during a
            // run or a drain does nothing.
            if (!DeviceIsOpened || GuiStatus != SydadexGuiStatus.IDLE) return;
            try
            {
                // Runs on the calling thread. On an SDK error no thread starts and the status
                // stays IDLE.
                SendSettingsToDevice();
            }
            catch (SydadexException ex)
            {
                ShowSydadexException(ex);
                return;
            }

            // Clears the flags left by the previous run, so an old stop or abort cannot end the
            // new one.
            RequestStop = false;
            ForceExit = false;
            abortRequested = false;
            // Set before the thread starts, so a quick second start already fails the IDLE check.
            GuiStatus = SydadexGuiStatus.ACQUIRING;
            acquisitionThread = new Thread(() => AcquisitionLoop(liveOnly));
            acquisitionThread.IsBackground = true;
            acquisitionThread.Start();
        }

        public void StopAcquisition()
        {
            // The loop checks this after each poll and before each file, stops the camera, drains,
            // and skips the remaining files.
            RequestStop = true;
        }

        public void AbortAcquisition()
        {
            // Affects only the drain after the polling ends. Polling continues until the
            // acquisition ends or RequestStop is set.
            abortRequested = true;
        }

        /// <summary>
        /// One pass per file: polls the camera for live data and saves what it sends until the
        /// acquisition ends or is stopped, then drains what remains and closes the files.
        /// </summary>
        private void AcquisitionLoop(bool liveOnly)
        {
            Exception error = null;
            // A live-only run always uses one file, with a frame count of 0.
            int filesNumber = liveOnly ? 1 : AcquisitionFilesNumber;
            SYDADEX_PixelMode pixelMode = CountingMode ? SYDADEX_PixelMode.COUNTING : SYDADEX_PixelMode.TIMING;
            // Allocated once per run and reused on every poll. The histogram buffer is pixels *
            // TdcFullScale entries.
            uint[] liveCounts = new uint[pixelRows * pixelColumns];
            uint[] liveHistograms = new uint[pixelRows * pixelColumns * TdcFullScale];
            try
            {
                // RequestStop is checked before each file, so a stop during file 1 of 3 skips
                // files 2 and 3.
                for (int n = 1; n <= filesNumber && !RequestStop; n++)
                {
                    GuiStatus = SydadexGuiStatus.ACQUIRING;
                    try
                    {
                        // The number is padded to three digits, e.g. Acquisition_001 and
                        // Acquisition_012 in the chosen directory.
                        string basePath = Path.Combine(AcquisitionFilesDirectory, AcquisitionFileName + "_" + n.ToString("D3"));
                        // Modes, then the file headers, then the start. The files are prepared
                        // before StartAcquisition.
                        sydadex.InitAcquisitionModes(basePath, pixelMode, liveOnly, AcqFramesEnable, AcqTimeTagsEnable, AcqHistogramsEnable, AcqRawEnable);
                        sydadex.PrepareExportedFiles(GuiVersionFormatted);
                        sydadex.StartAcquisition(liveOnly ? 0 : FileFrames, IntegPeriodFrames);

                        SYDADEX_AcquisitionStatus status = new SYDADEX_AcquisitionStatus();
                        // Sleeps first, then reads the status, any new live data and saved data,
                        // so a run gets at least one poll.
                        do
                        {
                            Thread.Sleep(AcquisitionPollingMs);
                            sydadex.GetAcquisitionStatus(ref status);
                            // New live data is copied for AutosetPixelIntensity, then plotted.
                            if (sydadex.GetLiveData(liveCounts, liveHistograms))
                            {
                                lastLiveCounts = (uint[])liveCounts.Clone();
                                // acquisitionTime divided by 1e6 is passed as seconds, e.g.
                                // 2500000 becomes 2.5.
                                UpdateLivePlots(liveHistograms, liveCounts, status.acquisitionTime / 1e6);
                            }
                            // Called on every poll, with or without new live data.
                            sydadex.GetData();
                        } while (status.ongoing != 0 && !RequestStop);

                        // Only a requested stop calls StopAcquisition here. A natural end goes
                        // straight to the drain.
                        if (RequestStop) sydadex.StopAcquisition(false);

                        GuiStatus = SydadexGuiStatus.FINALIZING_ACQUISITION;
                        // Reads data until GetData returns 0, or until ForceExit or an abort ends
                        // the drain early.
                        while (!ForceExit && !abortRequested && sydadex.GetData() > 0) { }
                    }
                    finally
                    {
                        // Runs for each file, also when an exception leaves the block.
                        sydadex.CloseDataFiles(GuiVersionFormatted);
                    }
                }
            }
            catch (Exception ex) when (ex is SydadexException || ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                error = ex;
                try { sydadex.StopAcquisition(true); } catch (SydadexException) { }
            }
            finally
            {
                // Reached on success and on a caught error, so the status returns to IDLE before
                // any message is queued.
                GuiStatus = SydadexGuiStatus.IDLE;
                RequestStop = false;
            }

            // Shown after the finally. ShowSydadexException then sets ERROR_RECOVERABLE on the UI
            // thread.
            if (error is SydadexException sdkError)
                ShowSydadexException(sdkError);
            else if (error != null)
                ShowError("ACQUISITION ERROR", error.Message);
        }

        private void UpdateLivePlots(uint[] histograms, uint[] counts, double timeSeconds)
        {
            // LivePlots is checked because CloseDevice can set it to null. !CountingMode tells the
            // plots that timing mode is used.
            if (LivePlots != null) LivePlots.UpdateLiveData(histograms, counts, timeSeconds, !CountingMode);
        }
        #endregion

        #region pixel groups and plots
        private LivePlotsModel _livePlots;
        public LivePlotsModel LivePlots { get { return _livePlots; } set { _livePlots = value; OnPropertyChanged("LivePlots"); } }

        public WriteableBitmap PixelsMap
        {
            // Static on LivePlotsModel, so only OpenDevice raises this property's notification.
            get { return LivePlotsModel.PixelsMap; }
        }

        public ObservableCollection<PixelGroup> PixelSelectionGroups
        {
            // Null before the first open and after CloseDevice.
            get { return pixelSelectionHandler?.PixelGroups; }
        }

        /// <summary>
        /// -1 means that no group is selected.
        /// </summary>
        private int _selectedPixelGroupIndex = -1;
        public int SelectedPixelGroupIndex
        {
            get { return _selectedPixelGroupIndex; }
            set
            {
                _selectedPixelGroupIndex = value;
                OnPropertyChanged("SelectedPixelGroupIndex");
                OnPropertyChanged("DisplaySelectablePixels");
            }
        }

        public List<SelectablePixel> DisplaySelectablePixels
        {
            get
            {
                // Null with no handler or an index out of range, e.g. index 2 when there are two
                // groups.
                if (PixelSelectionGroups == null || SelectedPixelGroupIndex < 0 || SelectedPixelGroupIndex >= PixelSelectionGroups.Count)
                    return null;
                return PixelSelectionGroups[SelectedPixelGroupIndex].SelectablePixelArray;
            }
        }

        /// <summary>
        /// A new handler drops any earlier groups. One group is added and selected, so the pixel
        /// view has something to show.
        /// </summary>
        public void InitPixelSelection()
        {
            if (LivePlots == null) return;
            pixelSelectionHandler = new PixelSelectionHandler(pixelRows, pixelColumns);
            OnPropertyChanged("PixelSelectionGroups");
            AddPixelSelectionGroup();
            SelectedPixelGroupIndex = 0;
        }

        public void AddPixelSelectionGroup()
        {
            if (LivePlots == null || pixelSelectionHandler == null) return;
            ObservableCollection<PixelGroup> groups = pixelSelectionHandler.PixelGroups;
            // Capped at LivePlots.MaxPlotSeries groups.
            if (groups.Count >= LivePlots.MaxPlotSeries) return;

            // The first colour that no group uses. With colours 0 and 2 in use, the new group gets
            // "#FFFF7F0E".
            string brush = PixelGroupColors.First(color => !groups.Any(group => group.PlotBrush == color));
            pixelSelectionHandler.AddGrid((Color)ColorConverter.ConvertFromString(brush));
            // Every plot series is rebuilt from the group list.
            LivePlots.UpdateAllPlotSeries(groups);
        }

        public void DeletePixelSelectionGroup(int index)
        {
            if (LivePlots == null || pixelSelectionHandler == null) return;
            // The index goes to the handler unchecked.
            pixelSelectionHandler.DeleteGridAt(index);
            LivePlots.UpdateAllPlotSeries(pixelSelectionHandler.PixelGroups);
        }

        public void AutosetPixelIntensity()
        {
            // A local copy, so the null check and Min/Max read the same array even if the loop
            // replaces the field.
            uint[] counts = lastLiveCounts;
            if (LivePlots == null || counts == null) return;
            // Sets the display range from the last frame, e.g. counts {3, 40, 17} give 3 to 40.
            LivePlots.DisplayCountsMin = (int)counts.Min();
            LivePlots.DisplayCountsMax = (int)counts.Max();
            LivePlots.ReplotLiveData();
        }
        #endregion

        #region configuration files
        /// <summary>
        /// Plain snapshot of the GUI settings for XmlSerializer.
        /// </summary>
        public class SavableGuiConfigData
        {
            /// <summary>
            /// Public get and set on every member, as XmlSerializer needs.
            /// </summary>
            public int DeadTimeNs { get; set; }
            public int ActivePixels { get; set; }
            public bool CountingMode { get; set; }
            public int IntegPeriodFrames { get; set; }
            public string AcquisitionFilesDirectory { get; set; }
            public string AcquisitionFileName { get; set; }
            public bool AcqFramesEnable { get; set; }
            public bool AcqTimeTagsEnable { get; set; }
            public bool AcqHistogramsEnable { get; set; }
            public bool AcqRawEnable { get; set; }
            public ulong FileFrames { get; set; }
            public int AcquisitionFilesNumber { get; set; }
            public double TrendsPlotPoints { get; set; }
            /// <summary>
            /// The signal settings are nested as their own serialisable object.
            /// </summary>
            public SignalConfigViewModel.SavableSignalConfigData SignalConfig { get; set; }
        }

        public void SaveGuiConfiguration(string path)
        {
            // A snapshot of the current property values, taken before the file is opened.
            SavableGuiConfigData data = new()
            {
                DeadTimeNs = DeadTimeNs,
                ActivePixels = ActivePixels,
                CountingMode = CountingMode,
                IntegPeriodFrames = IntegPeriodFrames,
                AcquisitionFilesDirectory = AcquisitionFilesDirectory,
                AcquisitionFileName = AcquisitionFileName,
                AcqFramesEnable = AcqFramesEnable,
                AcqTimeTagsEnable = AcqTimeTagsEnable,
                AcqHistogramsEnable = AcqHistogramsEnable,
                AcqRawEnable = AcqRawEnable,
                FileFrames = FileFrames,
                AcquisitionFilesNumber = AcquisitionFilesNumber,
                TrendsPlotPoints = TrendsPlotPoints,
                SignalConfig = SignalConfigVm.GetSettings()
            };
            try
            {
                // StreamWriter(path) replaces an existing file.
                using (StreamWriter writer = new StreamWriter(path))
                {
                    new XmlSerializer(typeof(SavableGuiConfigData)).Serialize(writer, data);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ShowError("CONFIGURATION ERROR", ex.Message);
            }
        }

        public void LoadConfigurationFromFile(string path)
        {
            SavableGuiConfigData data;
            try
            {
                using (StreamReader reader = new StreamReader(path))
                {
                    data = (SavableGuiConfigData)new XmlSerializer(typeof(SavableGuiConfigData)).Deserialize(reader);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
            {
                ShowError("CONFIGURATION ERROR", ex.Message);
                return;
            }

            // Goes through the setters, so the same clamps apply: DeadTimeNs to at least 10, and
            // ActivePixels to the sensor while one is open.
            DeadTimeNs = data.DeadTimeNs;
            ActivePixels = data.ActivePixels;
            CountingMode = data.CountingMode;
            IntegPeriodFrames = data.IntegPeriodFrames;
            AcquisitionFilesDirectory = data.AcquisitionFilesDirectory;
            AcquisitionFileName = data.AcquisitionFileName;
            AcqFramesEnable = data.AcqFramesEnable;
            AcqTimeTagsEnable = data.AcqTimeTagsEnable;
            AcqHistogramsEnable = data.AcqHistogramsEnable;
            AcqRawEnable = data.AcqRawEnable;
            // Derived rather than loaded: false when all four outputs are off.
            StartButtonEnable = AcqFramesEnable || AcqTimeTagsEnable || AcqHistogramsEnable || AcqRawEnable;
            FileFrames = data.FileFrames;
            AcquisitionFilesNumber = data.AcquisitionFilesNumber;
            TrendsPlotPoints = data.TrendsPlotPoints;

            SignalConfigVm.ApplySettings(data.SignalConfig);
        }

        public void ExportSydadexConfiguration(string path)
        {
            try
            {
                // Sends the current settings first, so the file holds what the view models show.
                SendSettingsToDevice();
                sydadex.SaveSettingsToFile(path);
            }
            catch (SydadexException ex)
            {
                ShowSydadexException(ex);
            }
        }

        /// <summary>
        /// Reads a .ccf file, or the header of a .dat file, into the camera and then into the
        /// view models.
        /// </summary>
        public void ImportSydadexConfiguration(string path)
        {
            try
            {
                // The file goes into the camera first, then back out through ApplyCameraSettings
                // into the view models.
                sydadex.LoadSettingsFromFile(path);
                ApplyCameraSettings(new SydadexSettings());
            }
            catch (SydadexException ex)
            {
                ShowSydadexException(ex);
            }
        }
        #endregion

        #region diagnostics and about
        private string _diagnosticsText = "";
        public string DiagnosticsText { get { return _diagnosticsText; } set { _diagnosticsText = value; OnPropertyChanged("DiagnosticsText"); } }

        public void UpdateDiagnostics()
        {
            // Skipped with no device or in reader mode, where there is no hardware to read.
            if (!DeviceIsOpened || FileReaderMode) return;
            SydadexDiagnosticsData d = new SydadexDiagnosticsData();
            try
            {
                sydadex.UTIL_GetStatus(ref d);
            }
            catch (SydadexException ex)
            {
                ShowSydadexException(ex);
                return;
            }
            // The currents are multiplied by 1000 for mA, e.g. an Ispad of 0.0123 prints as 12.300
            // mA.
            DiagnosticsText =
                $"Vcc: {d.Vcc:F3} V\n" +
                $"Vspad: {d.Vspad:F3} V\n" +
                $"Vpwr5: {d.Vpwr5:F3} V\n" +
                $"Vpwr12: {d.Vpwr12:F3} V\n" +
                $"Vpwr33: {d.Vpwr33:F3} V\n" +
                $"Ispad: {d.Ispad * 1000:F3} mA\n" +
                $"Ipwr5: {d.Ipwr5 * 1000:F1} mA\n" +
                $"Ipwr12: {d.Ipwr12 * 1000:F1} mA\n" +
                $"Ipwr33: {d.Ipwr33 * 1000:F1} mA\n" +
                $"T LTC2991: {d.T_ltc2991:F1} °C\n" +
                $"T AD5593R: {d.T_ad5593R:F1} °C\n" +
                $"T SPAD external NTC: {d.T_spad_ext_ntc:F1} °C\n" +
                $"T SPAD internal NTC: {d.T_spad_int_ntc:F1} °C";
        }

        public string DeviceInfoText
        {
            get
            {
                if (!DeviceIsOpened) return "No camera open";
                SYDADEX_DeviceInfo info = sydadex.devInfo;
                // The serial is a char array padded with NUL characters, which are trimmed off.
                return $"Serial: {new string(info.Serial).TrimEnd('\0')}\n" +
                    $"Sensor: {info.SensorType}\n" +
                    $"Firmware: {info.FwMajorVersion}.{info.FwMinorVersion}.{info.FwPatchVersion}\n" +
                    $"SDK: {info.SdkMajorVersion}.{info.SdkMinorVersion}.{info.SdkPatchVersion}\n" +
                    $"USB speed: {info.UsbSpeed}";
            }
        }
        #endregion

        #region errors
        /// <summary>
        /// Shows the error on the UI thread. The status is ERROR_RECOVERABLE while the box is open;
        /// from severity 2 on the camera is closed and must be opened again.
        /// </summary>
        private void ShowSydadexException(SydadexException ex)
        {
            // BeginInvoke queues the box without waiting, so the acquisition thread can call this
            // and carry on.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                GuiStatus = SydadexGuiStatus.ERROR_RECOVERABLE;
                MessageBox.Show(ex.CodeString + "\n" + ex.Message, "SYDADEX ERROR", MessageBoxButton.OK, ex.Severity >= 2 ? MessageBoxImage.Error : MessageBoxImage.Warning);
                // Back to IDLE only if nothing else changed the status while the box was open.
                if (GuiStatus == SydadexGuiStatus.ERROR_RECOVERABLE) GuiStatus = SydadexGuiStatus.IDLE;
                // From severity 2 on, the camera is closed after the box is dismissed.
                if (ex.Severity >= 2) CloseDevice();
            }));
        }

        private void ShowError(string title, string message)
        {
            // Queued on the UI thread like SDK errors, but leaves the status unchanged.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error)));
        }
        #endregion
    }
}
