/*
 * Holds the editable signal timing and routing configuration and keeps the derived values in step
 * as properties change. Frame rate, frame period and a clock-derived tick scale are recomputed
 * together whenever the rate, the period or the start source is set. Each such change rescales the
 * pattern times through UpdateActualTimeValues, and the rate and period setters also redraw the
 * preview waveforms through UpdatePlots. Gate and laser sync patterns are ordered lists of clock
 * counts that alternate low and high, starting low. Every notification raised through this class
 * marks the configuration dirty via ConfigChanged. Settings move in and out through
 * SavableSignalConfigData snapshots and a SydadexSettings import, and the constructor applies
 * defaults before building the two linked preview plots.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using static OxyPlot.Axes.Axis;
using static OxyPlot.Series.DataPointSeries;

namespace ObmeTo
{
    using static SydadexBase;

    // ---------------------------------------------------------------------------
    public class SignalConfigViewModel : ViewModelNotifyBase
    {
        /// <summary>
        /// Backing fields start at the same values ApplyDefaultConfig assigns; the tick scale
        /// starts at 1.0, the value also used when start is external.
        /// </summary>
        private bool _startIsInternal = true;
        private bool _gateIsInternal = true;
        private double _extStartThreshold = 0.5;
        private bool _ExternalStartPosedge = true;
        private int _ExternalStartDivisionFactor = 1;
        private double _externalGateThreshold = 0.5;
        private double _sdsgTickDurationNs = 1.0;

        /// <summary>
        /// Owning model, read only by the GateIsInternal setter; the constructor leaves it null, so
        /// the frame-rate cap there is skipped until a caller assigns it.
        /// </summary>
        public ObmeToModel parent;

        // ---------------------------------------------------------------------------
        public Dictionary<string, int> Chan1OutputSignals { get; set; } = new()
        {
            { "[0] LASER SYNC OUT", 0 },
            { "[1] 10 MHz REF", 1 },
            { "[2] BUSY", 2 },
            { "[3] EXTERNAL START", 3 },
            { "[4] TRIGGER IN", 4 },
            { "[5] AUX IN A SAMPLE", 5 },
            { "[6] AUX IN B SAMPLE", 6 },
            { "[7] OFF", 7 },
        };
        /// <summary>
        /// The three channel tables map display labels to selector indices 0 to 7. They differ only
        /// in what index 0 selects, and index 7 is OFF on every channel. Chan1Selection to
        /// Chan3Selection hold the chosen index, not the label.
        /// </summary>
        public Dictionary<string, int> Chan2OutputSignals { get; set; } = new()
        {
            { "[0] FRAME START", 0 },
            { "[1] 10 MHz REF", 1 },
            { "[2] BUSY", 2 },
            { "[3] EXTERNAL START", 3 },
            { "[4] TRIGGER IN", 4 },
            { "[5] AUX IN A SAMPLE", 5 },
            { "[6] AUX IN B SAMPLE", 6 },
            { "[7] OFF", 7 },
        };
        public Dictionary<string, int> Chan3OutputSignals { get; set; } = new()
        {
            { "[0] GATE", 0 },
            { "[1] 10 MHz REF", 1 },
            { "[2] BUSY", 2 },
            { "[3] EXTERNAL START", 3 },
            { "[4] TRIGGER IN", 4 },
            { "[5] AUX IN A SAMPLE", 5 },
            { "[6] AUX IN B SAMPLE", 6 },
            { "[7] OFF", 7 },
        };

        /// <summary>
        /// Maps display labels to the sampling modes stored in AuxInputASamplingMode and
        /// AuxInputBSamplingMode.
        /// </summary>
        public Dictionary<string, SYDADEX_AuxInputMode> AuxBitModeSelections { get; set; } = new()
        {
            { "OFF", SYDADEX_AuxInputMode.OFF },
            { "RISING EDGE", SYDADEX_AuxInputMode.RISING_EDGE },
            { "FALLING EDGE", SYDADEX_AuxInputMode.FALLING_EDGE },
            { "BOTH EDGES", SYDADEX_AuxInputMode.BOTH_EDGES },
        };

        // ---------------------------------------------------------------------------
        private bool _configChanged;
        /// <summary>
        /// Dirty flag set by every notification that passes through this class's OnPropertyChanged.
        /// Assigning false raises its own notification without setting the flag again.
        /// </summary>
        public bool ConfigChanged
        {
            get
            {
                return _configChanged;
            }
            set
            {
                _configChanged = value;
                OnPropertyChanged();
            }
        }
        // ---------------------------------------------------------------------------
        protected new void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // Because this method hides the base one with new rather than overriding it, only
            // notifications raised from this class's own code reach the dirty-flag logic.
            // Listeners are notified before the flag is raised.
            base.OnPropertyChanged(name);
            if (name == null)
                return;

            // avoid reacting to our own dirty flag change
            if (name == nameof(ConfigChanged))
                return;

            // Without the ConfigChanged check above, this assignment would call back into this
            // method and recurse without end.
            ConfigChanged = true;
        }




        // ---------------------------------------------------------------------------
        private double _FramePeriodNanoseconds;
        /// <summary>
        /// Zero until a rate or period is assigned; the constructor sets 100 kHz through
        /// ApplyDefaultConfig.
        /// </summary>
        private double _FrameRateKilohertz;

        public double FramePeriodNanoseconds
        {
            get { return _FramePeriodNanoseconds; }
            set
            {
                // The period is stored as given, while the rate derived from it is floored to
                // whole kilohertz, so the two need not be exact reciprocals. For example, 3000 ns
                // gives 333 kHz, whose own period would be about 3003 ns.
                _FramePeriodNanoseconds = value;

                _FrameRateKilohertz = Math.Floor(1e6 / _FramePeriodNanoseconds);

                // With a 125e6 clock, a rate of R kHz needs 125e6/(1000·R) clock counts per frame,
                // and the ratio of that exact count to its whole part becomes SdsgTickDurationNs.
                // At 100 kHz the count is exactly 1250, so the scale is 1.0; at 333 kHz it is
                // 375.375/375, about 1.001. The same block appears in the start-source and rate
                // setters.
                double sdsgclk = 125e6;
                double maxClkCount = sdsgclk / (1000 * _FrameRateKilohertz);
                int clkcount = (int)Math.Floor(maxClkCount);

                // With an external start the scale is fixed at 1 whatever the rate.
                if (StartIsExternal)
                {
                    SdsgTickDurationNs = 1;
                }
                else
                {
                    SdsgTickDurationNs = maxClkCount / clkcount;
                }

                // Bound views re-read the patterns and the scale. UpdateActualTimeValues then
                // rescales every entry, and UpdatePlots redraws using the period as the plot's
                // right edge.
                OnPropertyChanged("GatePattern");
                OnPropertyChanged("LaserSyncOutPattern");
                OnPropertyChanged("SdsgTickDurationNs");
                OnPropertyChanged("FramePeriodNanoseconds");
                OnPropertyChanged("FrameRateKilohertz");

                UpdateActualTimeValues();
                UpdatePlots();
            }
        }

        // ---------------------------------------------------------------------------
        public bool StartIsInternal
        {
            get
            {
                return _startIsInternal;
            }
            set
            {
                // Changing the start source changes the tick scale, so it is recomputed from the
                // current rate and the pattern times are rescaled. The plots are not redrawn here.
                _startIsInternal = value;
                OnPropertyChanged("StartIsInternal");
                OnPropertyChanged("StartIsExternal");

                double sdsgclk = 125e6;
                double maxClkCount = sdsgclk / (1000 * _FrameRateKilohertz);
                int clkcount = (int)Math.Floor(maxClkCount);

                if(StartIsExternal)
                {
                    SdsgTickDurationNs = 1;
                }
                else
                {
                    SdsgTickDurationNs = maxClkCount / clkcount;
                }

                OnPropertyChanged("SdsgTickDurationNs");
                UpdateActualTimeValues();
            }
        }
        /// <summary>
        /// Inverse view of _startIsInternal. Setting either property runs the same recomputation
        /// and raises both notifications.
        /// </summary>
        public bool StartIsExternal
        {
            get
            {
                return !_startIsInternal;
            }
            set
            {
                _startIsInternal = !value;
                OnPropertyChanged("StartIsInternal");
                OnPropertyChanged("StartIsExternal");

                double sdsgclk = 125e6;
                double maxClkCount = sdsgclk / (1000 * _FrameRateKilohertz);
                int clkcount = (int)Math.Floor(maxClkCount);

                if (StartIsExternal)
                {
                    SdsgTickDurationNs = 1;
                }
                else
                {
                    SdsgTickDurationNs = maxClkCount / clkcount;
                }

                OnPropertyChanged("SdsgTickDurationNs");
                UpdateActualTimeValues();
            }
        }

        // ---------------------------------------------------------------------------
        public bool GateIsInternal
        {
            get
            {
                return _gateIsInternal;
            }
            set
            {
                _gateIsInternal = value;
                // Switching the gate to internal caps the frame rate against the pattern lengths.
                // GateIsExternal reads the field just set, so it is false here, and the branch
                // below depends only on StartIsExternal. From the constructor this block is not
                // reached, because parent is still null and the patterns do not yet exist.
                if (value && parent != null)
                {
                    // Both sums are in clock counts, taken from the current ReqValue of each
                    // entry.
                    int gateFromStart = 0, gateFromLaserSync = 0, maxPeriods = 0;
                    foreach (SignalPatternEntry e in GatePattern)
                    {
                        gateFromStart += e.ReqValue;
                    }
                    foreach (SignalPatternEntry e in LaserSyncOutPattern)
                    {
                        gateFromLaserSync += e.ReqValue;
                    }

                    // With an external start only the laser sync length counts; otherwise the
                    // longer of the two patterns counts. One is added, and the result is raised to
                    // at least 1e6 / parent.MaxFrameRate. With the default patterns and an
                    // internal start this gives max(820, 110) + 1 = 821.
                    if (StartIsExternal || GateIsExternal)
                    {
                        maxPeriods = gateFromLaserSync + 1;
                        maxPeriods = Math.Max(maxPeriods, (int)(1e6 / parent.MaxFrameRate));
                    }
                    else
                    {
                        maxPeriods = Math.Max(gateFromStart, gateFromLaserSync) + 1;
                        maxPeriods = Math.Max(maxPeriods, (int)(1e6 / parent.MaxFrameRate));
                    }

                    // If the current rate exceeds 1e6 / maxPeriods, the floored limit is written
                    // to parent.FrameRateKilohertz, not to this object. For example, 1e6/821 ≈
                    // 1218.03, so a rate of 2000 leads to 1218.
                    if (FrameRateKilohertz > 1e6 / maxPeriods)
                    {
                        parent.FrameRateKilohertz = Math.Floor(1e6 / maxPeriods);
                    }

                    // These are raised whether or not the rate was capped, so bound views re-read
                    // the rate and the estimate properties.
                    OnPropertyChanged("FrameRateKilohertz");
                    OnPropertyChanged("FramePeriodNanoseconds");
                    OnPropertyChanged("EstimatedAcqMaxFramesTime");
                    OnPropertyChanged("EstimatedIntegPeriodFramesTime");
                }
                // Raised for both true and false, after any rate cap.
                OnPropertyChanged("GateIsInternal");
                OnPropertyChanged("GateIsExternal");
            }
        }
        public bool GateIsExternal
        {
            get
            {
                return !_gateIsInternal;
            }
            set
            {
                // Setting the gate external skips the rate check in GateIsInternal; only the two
                // notifications are raised.
                _gateIsInternal = !value;
                OnPropertyChanged("GateIsInternal");
                OnPropertyChanged("GateIsExternal");
            }
        }

        // ---------------------------------------------------------------------------
        public double FrameRateKilohertz
        {
            get { return _FrameRateKilohertz; }
            set
            {
                _FrameRateKilohertz = value;
                // The period is derived by rounding to whole nanoseconds. 100 kHz gives 10000 ns;
                // 333 kHz gives about 3003.003, stored as 3003.
                _FramePeriodNanoseconds = Math.Round(1e6 / _FrameRateKilohertz, 0);

                // This is the same tick-scale calculation as in FramePeriodNanoseconds. It reads
                // StartIsExternal, so the start source must be set first; ApplySettings and
                // ImportFromSettings set it before the rate.
                double sdsgclk = 125e6;
                double maxClkCount = sdsgclk / (1000 * _FrameRateKilohertz);
                int clkcount = (int)Math.Floor(maxClkCount);

                if (StartIsExternal)
                {
                    SdsgTickDurationNs = 1;
                }
                else
                {
                    SdsgTickDurationNs = maxClkCount / clkcount;
                }

                OnPropertyChanged("GatePattern");
                OnPropertyChanged("LaserSyncOutPattern");
                OnPropertyChanged("SdsgTickDurationNs");
                OnPropertyChanged("FrameRateKilohertz");
                OnPropertyChanged("FramePeriodNanoseconds");

                // Rescaling and redrawing come last so both use the new rate, scale and period.
                UpdateActualTimeValues();
                UpdatePlots();
            }
        }

        // ---------------------------------------------------------------------------
        public double ExtStartThreshold
        {
            get
            {
                return _extStartThreshold;
            }
            set
            {
                // Clamped to the range -2 to 2.5: 3.0 is stored as 2.5 and -5 as -2.
                if (value > 2.5)
                    _extStartThreshold = 2.5;
                else if (value < -2)
                    _extStartThreshold = -2;
                else
                    _extStartThreshold = value;

                OnPropertyChanged("ExtStartThreshold");
            }
        }
        // ---------------------------------------------------------------------------
        public bool ExternalStartPosedge
        {
            get
            {
                return _ExternalStartPosedge;
            }
            set
            {
                // ExternalStartPosedge and ExtStartNegedge share this one field, so each setter
                // notifies both.
                _ExternalStartPosedge = value;
                OnPropertyChanged("ExternalStartPosedge");
                OnPropertyChanged("ExtStartNegedge");
            }
        }
        public bool ExtStartNegedge
        {
            get
            {
                return !_ExternalStartPosedge;
            }
            set
            {
                _ExternalStartPosedge = !value;
                OnPropertyChanged("ExternalStartPosedge");
                OnPropertyChanged("ExtStartNegedge");
            }
        }
        // ---------------------------------------------------------------------------
        public int ExternalStartDivisionFactor
        {
            get
            {
                return _ExternalStartDivisionFactor;
            }
            set
            {
                // Kept within 1 to 1000; 0 or any negative value becomes 1, and 5000 becomes 1000.
                if (value < 1)
                    _ExternalStartDivisionFactor = 1;
                else if (value > 1000)
                    _ExternalStartDivisionFactor = 1000;
                else
                    _ExternalStartDivisionFactor = value;

                OnPropertyChanged("ExternalStartDivisionFactor");
            }
        }

        // ---------------------------------------------------------------------------
        public double ExternalGateThreshold
        {
            get
            {
                return _externalGateThreshold;
            }
            set
            {
                // Uses the same -2 to 2.5 clamp as ExtStartThreshold.
                if (value > 2.5)
                    _externalGateThreshold = 2.5;
                else if (value < -2)
                    _externalGateThreshold = -2;
                else
                    _externalGateThreshold = value;

                OnPropertyChanged("ExternalGateThreshold");
            }
        }
        // ---------------------------------------------------------------------------
        private bool _ExternalGateInvert;
        public bool ExternalGateInvert
        {
            get
            {
                return _ExternalGateInvert;
            }
            set
            {
                _ExternalGateInvert = value;
                OnPropertyChanged("ExternalGateInvert");
            }
        }
        // ---------------------------------------------------------------------------
        private bool _acquireOnExtTrigger;
        public bool AcquireOnExtTrigger
        {
            get
            {
                return _acquireOnExtTrigger;
            }
            set
            {
                _acquireOnExtTrigger = value;
                OnPropertyChanged("AcquireOnExtTrigger");
            }
        }
        // ---------------------------------------------------------------------------
        private int _ExternalTriggerBurstCount;
        public int ExternalTriggerBurstCount
        {
            get
            {
                return _ExternalTriggerBurstCount;
            }
            set
            {
                // The raw value is stored first and then clamped to 0..65535, the range of an
                // unsigned 16-bit count; 70000 is stored as 65535 and -3 as 0.
                _ExternalTriggerBurstCount = value;
                if (value < 0)
                    _ExternalTriggerBurstCount = 0;
                if (value >= 65536)
                    _ExternalTriggerBurstCount = 65535;
                OnPropertyChanged("ExternalTriggerBurstCount");
            }
        }

        // ---------------------------------------------------------------------------
        public double SdsgTickDurationNs
        {
            get { return _sdsgTickDurationNs; }
            set
            {
                // Written by the frame-rate, period and start-source setters.
                // UpdateActualTimeValues multiplies each entry's count by it.
                _sdsgTickDurationNs = value;
                OnPropertyChanged("SdsgTickDurationNs");
            }
        }

        // ---------------------------------------------------------------------------
        private int _chan1Selection;
        public int Chan1Selection
        {
            get
            {
                return _chan1Selection;
            }
            set
            {
                // Stores an index from Chan1OutputSignals, not its label; the same holds for the
                // other two channels.
                _chan1Selection = value;
                OnPropertyChanged("Chan1Selection");
            }
        }

        private int _chan2Selection;
        public int Chan2Selection
        {
            get
            {
                return _chan2Selection;
            }
            set
            {
                _chan2Selection = value;
                OnPropertyChanged("Chan2Selection");
            }
        }

        private int _chan3Selection;
        public int Chan3Selection
        {
            get
            {
                return _chan3Selection;
            }
            set
            {
                _chan3Selection = value;
                OnPropertyChanged("Chan3Selection");
            }
        }

        // ---------------------------------------------------------------------------
        private SYDADEX_AuxInputMode _AuxInputASamplingMode;
        public SYDADEX_AuxInputMode AuxInputASamplingMode
        {
            get
            {
                return _AuxInputASamplingMode;
            }
            set
            {
                // Stores one of the AuxBitModeSelections values; input B below works the same way.
                _AuxInputASamplingMode = value;
                OnPropertyChanged("AuxInputASamplingMode");
            }
        }

        private SYDADEX_AuxInputMode _AuxInputBSamplingMode;
        public SYDADEX_AuxInputMode AuxInputBSamplingMode
        {
            get
            {
                return _AuxInputBSamplingMode;
            }
            set
            {
                _AuxInputBSamplingMode = value;
                OnPropertyChanged("AuxInputBSamplingMode");
            }
        }


        // ---------------------------------------------------------------------------
        public ObservableCollection<SignalPatternEntry> GatePattern { get; set; }
        /// <summary>
        /// Sum of the gate entries' ReqValue counts after minimum lengths are applied. Only
        /// UpdateActualTimeValues recomputes it, so it is not kept in step on its own.
        /// </summary>
        public int GatePatternLen { get; set; }

        /// <summary>
        /// ApplySettings and ApplyDefaultConfig replace both patterns by plain assignment, with no
        /// notification from the property itself. Their callers raise the notification or call
        /// UpdateActualTimeValues, which does.
        /// </summary>
        public ObservableCollection<SignalPatternEntry> LaserSyncOutPattern { get; set; }
        public int LaserSyncOutLen { get; set; }

        public void GatePatternFromArray(List<int> arr)
        {
            // Each element of arr becomes one entry with that count. The existing collection is
            // cleared rather than replaced, so GatePattern must already be set, and any snapshot
            // holding the same collection sees the change. The final call applies the gate
            // minimums and the time values.
            GatePattern.Clear();
            foreach (int sample in arr)
            {
                SignalPatternEntry e = new SignalPatternEntry();
                e.ReqValue = sample;
                GatePattern.Add(e);
            }
            UpdateActualTimeValues();
        }
        public void LaserSyncOutPatternFromArray(List<int> arr)
        {
            // Works like GatePatternFromArray, for the laser sync pattern, which has no minimum
            // lengths.
            LaserSyncOutPattern.Clear();
            foreach (int sample in arr)
            {
                SignalPatternEntry e = new SignalPatternEntry();
                e.ReqValue = sample;
                LaserSyncOutPattern.Add(e);
            }
            UpdateActualTimeValues();
        }
        public void UpdateActualTimeValues()
        {
            // Walks each pattern, marking entries alternately low and high starting with low. It
            // converts each count to a time with the tick scale and sums the counts into the
            // length properties. A null pattern is skipped.
            bool IsHigh = false;
            if (LaserSyncOutPattern != null)
            {
                LaserSyncOutLen = 0;
                foreach (SignalPatternEntry e in LaserSyncOutPattern)
                {
                    // For example, a count of 100 at scale 1.001 gives 100.1.
                    e.ActualTimeValue = e.ReqValue * SdsgTickDurationNs;
                    e.IsOnEntry = IsHigh;
                    IsHigh = !IsHigh;
                    LaserSyncOutLen += e.ReqValue;
                }
                OnPropertyChanged("LaserSyncOutPattern");
                OnPropertyChanged("LaserSyncOutLen");
            }
            IsHigh = false;
            if (GatePattern != null)
            {
                GatePatternLen = 0;
                int p = 0;
                foreach (SignalPatternEntry e in GatePattern)
                {
                    // Gate entries are corrected in place before their time is computed. A high
                    // entry of 1 to 4 counts is raised to 5. A low entry of 1 to 11 counts is
                    // raised to 12 unless it is the first entry. Zero is left as it is in both
                    // cases.
                    e.IsOnEntry = IsHigh;
                    IsHigh = !IsHigh;

                    if (e.IsOnEntry && e.ReqValue < 5 && e.ReqValue != 0)
                    {
                        e.ReqValue = 5;
                    }
                    // p is the entry index, so the leading low interval is exempt. For example,
                    // [20, 3, 8] becomes [20, 5, 12], with a length of 37.
                    if (!e.IsOnEntry && p != 0 && e.ReqValue < 12 && e.ReqValue != 0)
                    {
                        e.ReqValue = 12;
                    }

                    // Time and length use the corrected count, so GatePatternLen and the plot
                    // match what was stored back into ReqValue.
                    e.ActualTimeValue = e.ReqValue * SdsgTickDurationNs;
                    GatePatternLen += e.ReqValue;
                    p++;
                }
                OnPropertyChanged("GatePattern");
                OnPropertyChanged("GatePatternLen");
            }
        }

        // ---------------------------------------------------------------------------
        // PlotModel used for OxyPlot ploting
        public PlotModel PreviewPlotModelGate { get; private set; }
        public PlotModel PreviewPlotModelLaserSync { get; private set; }

        // ---------------------------------------------------------------------------
        private static string SignalYFormatter(double val)
        {
            // Values below 0.000001, including the -0.1 margin, read OFF; all others read ON.
            if (val < 0.000001)
            {
                return "OFF";
            }
            return "ON";
        }
        private LinearAxis XAxisGate;
        private LinearAxis XAxisLaserSync;
        /// <summary>
        /// Guards the two AxisChanged handlers below against each other.
        /// </summary>
        private bool isInternalAxisChange;
        private void InitPreviewPlot()
        {
            // Builds one plot model per pattern. Each has a bottom time axis and a fixed,
            // non-zoomable left axis from -0.1 to 1.1, so the 0 and 1 levels sit inside a small
            // margin. Until this runs, the models are null and UpdatePlots draws nothing.
            PreviewPlotModelGate = new PlotModel();
            PreviewPlotModelLaserSync = new PlotModel();

            XAxisGate = new()
            {
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColor.FromRgb(200, 200, 200),
                // Major gridlines color, alpha = 255,            R = 200, G = 200, B = 200
                MinorGridlineStyle = LineStyle.Dash,
                MinorGridlineColor = OxyColor.FromRgb(230, 230, 230),
                // Minor gridlines color, alpha = 255,            R = 230, G = 230, B = 230
                Title = "Time [ns]",
                TitleFontWeight = OxyPlot.FontWeights.Bold,
                // Bold
            };
            XAxisLaserSync = new()
            {
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColor.FromRgb(200, 200, 200),
                // Major gridlines color, alpha = 255,            R = 200, G = 200, B = 200
                MinorGridlineStyle = LineStyle.Dash,
                MinorGridlineColor = OxyColor.FromRgb(230, 230, 230),
                // Minor gridlines color, alpha = 255,            R = 230, G = 230, B = 230
                Title = "Time [ns]",
                TitleFontWeight = OxyPlot.FontWeights.Bold,
                // Bold
            };

            PreviewPlotModelGate.Axes.Add(XAxisGate);
            PreviewPlotModelGate.Axes.Add(new LinearAxis()
            {
                // Horizontally zoomable but not vertcally
                IsZoomEnabled = false,
                AbsoluteMaximum = 1.1,
                AbsoluteMinimum = -0.1,
                Maximum = 1.1,
                Minimum = -0.1,
                MinorTickSize = 0.0f,
                MajorTickSize = 1.0f,
                LabelFormatter = SignalYFormatter,
                Position = OxyPlot.Axes.AxisPosition.Left,
                Title = "GATE",
            });

            PreviewPlotModelLaserSync.Axes.Add(XAxisLaserSync);
            PreviewPlotModelLaserSync.Axes.Add(new LinearAxis()
            {
                IsZoomEnabled = false,
                AbsoluteMaximum = 1.1,
                AbsoluteMinimum = -0.1,
                Maximum = 1.1,
                Minimum = -0.1,
                MinorTickSize = 0.0f,
                MajorTickSize = 1.0f,
                LabelFormatter = SignalYFormatter,
                Position = OxyPlot.Axes.AxisPosition.Left,
                Title = "LASER SYNC OUT",
            });


            // Zooming or panning either time axis zooms the other to the same visible range. The
            // flag stays set around the call, so the other axis's handler, fired by Zoom, returns
            // at once instead of zooming back and looping.
            XAxisGate.AxisChanged += (s, e) =>
            {
                if (isInternalAxisChange)
                {
                    return;
                }

                isInternalAxisChange = true;
                XAxisLaserSync.Zoom(XAxisGate.ActualMinimum, XAxisGate.ActualMaximum);
                PreviewPlotModelLaserSync.InvalidatePlot(false);
                isInternalAxisChange = false;
            };
            XAxisLaserSync.AxisChanged += (s, e) =>
            {
                if (isInternalAxisChange && isInternalAxisChange)
                {
                    return;
                }

                isInternalAxisChange = true;
                XAxisGate.Zoom(XAxisLaserSync.ActualMinimum, XAxisLaserSync.ActualMaximum);
                PreviewPlotModelGate.InvalidatePlot(false);
                isInternalAxisChange = false;
            };
        }

        // ---------------------------------------------------------------------------
        private void AddSeries(ObservableCollection<SignalPatternEntry> pattern, PlotModel plotModel, OxyColor color)
        {
            // Draws one pattern as a step waveform across one frame. A solid series traces the
            // pattern itself, and a dashed series holds the line low from the pattern's end to the
            // frame's end.
            if (plotModel == null || pattern == null)
            {
                return;
            }

            // The frame period is the right edge of the plot, and entries are clipped to it.
            double framePeriod = FramePeriodNanoseconds;

            LineSeries lineSeries = new()
            {
                Color = color,
                StrokeThickness = 2,
                LineStyle = LineStyle.Solid,
            };
            // flag is the level of the current entry, starting low to match IsOnEntry in
            // UpdateActualTimeValues; sum is the time where the entry starts.
            int flag = 0;
            double sum = 0;

            foreach (SignalPatternEntry e in pattern)
            {
                double v = e.ActualTimeValue;
                // Each entry adds two points at the same level. Consecutive points at the same x
                // with different levels draw the vertical edges.
                lineSeries.Points.Add(new DataPoint(sum, flag));

                if (sum + v <= framePeriod) // if in bounds, extend
                {
                    lineSeries.Points.Add(new DataPoint(sum + v, flag));
                    sum += v;
                }
                else // extend to the end and then truncate
                {
                    // An entry that runs past the frame is cut at the frame period. Adding the
                    // period to sum leaves it at or above framePeriod, so the dashed tail below is
                    // not drawn.
                    lineSeries.Points.Add(new DataPoint(framePeriod, flag));
                    sum += framePeriod;
                    break;
                }

                if (flag == 0)
                    flag = 1;
                else
                    flag = 0;
            }

            LineSeries lineSeriesDotted = new()
            {
                Color = color,
                StrokeThickness = 2,
                LineStyle = LineStyle.Dash,
            };

            // After a full pass, flag was already toggled past the last entry, so toggling back
            // gives the last entry's level, where the dashed line starts.
            if (flag == 0)
                flag = 1;
            else
                flag = 0;

            // With the default gate at 100 kHz and scale 1.0, the solid points are (0,0), (20,0),
            // (20,1), (820,1), and the dashed points are (820,1), (820,0), (10000,0). An empty
            // pattern gives only the dashed line from (0,0) to the frame end.
            if (sum < framePeriod)
            {
                if (pattern.Count > 0)
                {
                    lineSeriesDotted.Points.Add(new DataPoint(sum, flag));
                }
                lineSeriesDotted.Points.Add(new DataPoint(sum, 0));
                lineSeriesDotted.Points.Add(new DataPoint(framePeriod, 0));
            }
            // Both series are added even when empty.
            plotModel.Series.Add(lineSeries);
            plotModel.Series.Add(lineSeriesDotted);


            plotModel.InvalidatePlot(true);
        }

        // ---------------------------------------------------------------------------
        public void UpdatePlots()
        {
            // Rebuilds the previews from scratch: it clears their series and adds fresh ones from
            // the current patterns and frame period. It is called from the rate and period
            // setters, ApplySettings, ApplyDefaultSettings and the constructor.
            if (PreviewPlotModelGate != null)
            {
                PreviewPlotModelGate.Series.Clear();
                AddSeries(GatePattern, PreviewPlotModelGate, OxyColor.FromArgb(0xFF, 0x3B, 0xA3, 0xA7));
                PreviewPlotModelGate.InvalidatePlot(true);
            }
            if (PreviewPlotModelGate != null)
            {
                PreviewPlotModelLaserSync.Series.Clear();
                AddSeries(LaserSyncOutPattern, PreviewPlotModelLaserSync, OxyColor.FromArgb(0xFF, 0xB4, 0x10, 0x87));
                PreviewPlotModelGate.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Flat snapshot used by GetSettings and ApplySettings. externalGateThreshold is the one
        /// member in lower case; the other names match the view model properties.
        /// </summary>
        public class SavableSignalConfigData
{
        public bool GateIsInternal { get; set; }
	public bool StartIsInternal { get; set; }
	public double FrameRateKilohertz { get; set; }
	public double ExtStartThreshold { get; set; }
	public bool ExternalStartPosedge { get; set; }
	public int ExternalStartDivisionFactor { get; set; }
	public double externalGateThreshold { get; set; }
	public bool ExternalGateInvert { get; set; }
	public bool AcquireOnExtTrigger { get; set; }
	public int ExternalTriggerBurstCount { get; set; }
	public int Chan1Selection { get; set; }
	public int Chan2Selection { get; set; }
	public int Chan3Selection { get; set; }
	public SYDADEX_AuxInputMode AuxInputASamplingMode { get; set; }
	public SYDADEX_AuxInputMode AuxInputBSamplingMode { get; set; }
	public ObservableCollection<SignalPatternEntry> GatePattern { get; set; }
	public ObservableCollection<SignalPatternEntry> LaserSyncOutPattern { get; set; }
}


        public SavableSignalConfigData GetSettings()
        {
            // The two patterns are references to the live collections, not copies. Later edits to
            // them, including GatePatternFromArray, therefore show up in a snapshot already taken.
            SavableSignalConfigData dat = new()
            {
                GateIsInternal = GateIsInternal,
                StartIsInternal = StartIsInternal,
                FrameRateKilohertz = FrameRateKilohertz,
                ExtStartThreshold = ExtStartThreshold,
                ExternalStartPosedge = ExternalStartPosedge,
                ExternalStartDivisionFactor = ExternalStartDivisionFactor,
                externalGateThreshold = ExternalGateThreshold,
                ExternalGateInvert = ExternalGateInvert,
                AcquireOnExtTrigger = AcquireOnExtTrigger,
                ExternalTriggerBurstCount = ExternalTriggerBurstCount,
                GatePattern = GatePattern,
                LaserSyncOutPattern = LaserSyncOutPattern,
                Chan1Selection = Chan1Selection,
                Chan2Selection = Chan2Selection,
                Chan3Selection = Chan3Selection,
                AuxInputASamplingMode = AuxInputASamplingMode,
                AuxInputBSamplingMode = AuxInputBSamplingMode
            };
            return dat;
        }

        public void ApplySettings(SavableSignalConfigData data)
        {
            // Order matters: the start source is set before the rate, so the FrameRateKilohertz
            // setter computes the tick scale for the restored start mode. The GateIsInternal
            // setter runs with the current, not the restored, patterns.
            GateIsInternal = data.GateIsInternal;
            StartIsInternal = data.StartIsInternal;
            FrameRateKilohertz = data.FrameRateKilohertz;
            ExtStartThreshold = data.ExtStartThreshold;
            ExternalStartPosedge = data.ExternalStartPosedge;
            ExternalStartDivisionFactor = data.ExternalStartDivisionFactor;
            ExternalGateThreshold = data.externalGateThreshold;
            ExternalGateInvert = data.ExternalGateInvert;
            AcquireOnExtTrigger = data.AcquireOnExtTrigger;
            ExternalTriggerBurstCount = data.ExternalTriggerBurstCount;

            // Patterns are swapped in by reference after the rate is restored.
            // UpdateActualTimeValues then applies the gate minimums and time values at the
            // restored scale, and UpdatePlots redraws. A null pattern is skipped by both.
            GatePattern = data.GatePattern;
            LaserSyncOutPattern = data.LaserSyncOutPattern;
            UpdateActualTimeValues();
            UpdatePlots();

            // These setters only store and notify, so their place in the order does not affect
            // timing.
            Chan1Selection = data.Chan1Selection;
            Chan2Selection = data.Chan2Selection;
            Chan3Selection = data.Chan3Selection;
            AuxInputASamplingMode = data.AuxInputASamplingMode;
            AuxInputBSamplingMode = data.AuxInputBSamplingMode;
        }

        public void ImportFromSettings(SydadexSettings settings)
        {
            // The external flags are set first so the rate setter below uses the imported start
            // mode.
            StartIsExternal = settings.startIsExternal;
            GateIsExternal = settings.gateIsExternal;
            // The value is scaled by 0.001 into FrameRateKilohertz, so 100000 becomes 100.
            FrameRateKilohertz = settings.frameRate * 0.001;
            ExtStartThreshold = settings.externalStartThreshold;
            ExternalStartPosedge = settings.externalStartPosedge;
            ExternalStartDivisionFactor = settings.externalStartDivisionFactor;
            ExternalGateThreshold = settings.externalGateThreshold;
            ExternalGateInvert = settings.externalGateInvert;
            AcquireOnExtTrigger = settings.acquireOnExtTrigger;
            ExternalTriggerBurstCount = settings.externalTriggerBurstCount;
            Chan1Selection = settings.chan1Selection;
            Chan2Selection = settings.chan2Selection;
            Chan3Selection = settings.chan3Selection;
            // The settings values are cast to the enum as they stand.
            AuxInputASamplingMode = (SYDADEX_AuxInputMode)settings.AuxInputASamplingMode;
            AuxInputBSamplingMode = (SYDADEX_AuxInputMode)settings.AuxInputBSamplingMode;
            // The FromArray methods rebuild the patterns in place and also apply the gate minimums
            // and time values.
            GatePatternFromArray(settings.internalGatePattern);
            LaserSyncOutPatternFromArray(settings.laserSyncPattern);
        }

        // ---------------------------------------------------------------------------
        private void ApplyDefaultConfig()
        {
            // Every assignment goes through a setter, so each raises notifications and leaves
            // ConfigChanged true. 100 kHz gives a 10000 ns period and a scale of 1.0. On the first
            // call the patterns do not exist yet when the rate is set, so that setter's rescale
            // and redraw skip them.
            StartIsInternal = true;
            GateIsInternal = true;
            FrameRateKilohertz = 100.0;
            ExtStartThreshold = 0.5;
            ExternalStartPosedge = true;
            ExternalStartDivisionFactor = 1;
            ExternalGateThreshold = 0.5;
            ExternalGateInvert = false;
            AcquireOnExtTrigger = false;
            ExternalTriggerBurstCount = 1;

            Chan1Selection = 0;
            Chan2Selection = 0;
            Chan3Selection = 0;

            // The default gate is 20 counts low then 800 high; the default laser sync is 100 low
            // then 10 high. New collections replace any existing ones instead of clearing them.
            GatePattern = new ObservableCollection<SignalPatternEntry>();
            GatePattern.Add(new SignalPatternEntry(20));
            GatePattern.Add(new SignalPatternEntry(800));

            LaserSyncOutPattern = new ObservableCollection<SignalPatternEntry>();
            LaserSyncOutPattern.Add(new SignalPatternEntry(100));
            LaserSyncOutPattern.Add(new SignalPatternEntry(10));
        }
        // ---------------------------------------------------------------------------
        public void ApplyDefaultSettings()
        {
            // Unlike the first call from the constructor, the plots already exist here, so the new
            // patterns are announced and drawn at once.
            ApplyDefaultConfig();
            OnPropertyChanged("GatePattern");
            OnPropertyChanged("LaserSyncOutPattern");

            UpdatePlots();
        }

        // ---------------------------------------------------------------------------
        public SignalConfigViewModel()
        {
            // Defaults come first so the patterns exist when the first UpdatePlots draws into the
            // models InitPreviewPlot creates.
            ApplyDefaultConfig();
            InitPreviewPlot();
            UpdatePlots();
        }

    }

}
