/*
 * Builds and feeds three live displays of a pixel sensor: a WPF bitmap of per-pixel counts, an
 * OxyPlot histogram of TDC conversions and an OxyPlot trend of group count rates. UpdateLiveData
 * stores each frame under locks on the two plot models, from any thread, and queues ReplotLiveData
 * on the dispatcher. ReplotLiveData turns the counts into PixelsMap colours, sums the flagged
 * pixels' histograms into one area series per group, and adds one rate point per group to its
 * trend line. UpdateAllPlotSeries builds, in matching order, one histogram series, one trend
 * series and one pixel-flag list per group, and ReplotLiveData uses one index for all three. The
 * remaining public methods swap log and linear Y axes, rescale, clear and set the fill alpha.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Collections.ObjectModel;

namespace ObmeTo
{
    /// <summary>
    /// The constructor's rows and columns size the shared PixelsMap bitmap, and sensorPixels sets
    /// how many per-pixel histograms and counts each group can sum.
    /// </summary>
    public class LivePlotsModel
    {

        /// <summary>
        /// Also used as the trend line thickness in AddPlotsSeries; the histogram series use a
        /// literal 1.
        /// </summary>
        private const int HistogramStrokeThickness = 1;
        /// <summary>
        /// HistogramYAbsMin and HistogramYAbsMax bound how far the log Y axis can zoom, from 0.01
        /// up to 1e10.
        /// </summary>
        private const double HistogramYAbsMax = 1E10;
        private const double HistogramYAbsMin = 0.01;
        /// <summary>
        /// When true, UpdateLiveData adds each frame's histograms onto HistData instead of
        /// replacing them; set through SetHistoAccumulation.
        /// </summary>
        private bool Accumulation = false;
        private double[] _gatePattern;
        public double[] GatePattern { get => _gatePattern; set => _gatePattern = value; }

        #region Grids PlotModel definition

        /// <summary>
        /// Kept as fields so SetHistogramsLogY can swap the log and linear Y axes in and out of one
        /// slot, and the TDC axis handler can drive the nanosecond axis.
        /// </summary>
        LinearAxis histAxisLinearTdcX;
        LinearAxis histAxisLinearNanosecX;
        LogarithmicAxis histAxisLogY;
        LinearAxis histAxisLinearY;
        /// <summary>
        /// Alpha channel of the fill color of histogram plots.
        /// </summary>
        private byte HistogramAlpha { get; set; }

        public PlotModel HistogramPlotModel { get; private set; }
        public PlotController HistogramController { get; private set; }
        /// <summary>
        /// Tallest summed bin over all groups from the last ReplotLiveData. It is 0 until a flagged
        /// pixel has counts, and the autoscale methods then keep their current maxima.
        /// </summary>
        private UInt32 HistsAbsMaxValue { get; set; }


        public PlotModel TrendsPlotModel { get; private set; }
        public PlotController TrendsPlotController { get; private set; }

        /// <summary>
        /// Static, so all LivePlotsModel instances share one bitmap and each constructor replaces
        /// it.
        /// </summary>
        public static WriteableBitmap PixelsMap { get; set; }

        #endregion

        #region Pixel Map
        private int pixelRows;
        private int pixelColumns;


        /// <summary>
        /// Turns one count per pixel into one packed Bgra32 colour per pixel. Only the first
        /// ActivePixels entries are written, so later entries of normalized stay 0, which is a
        /// fully transparent pixel.
        /// </summary>
        private void IntensityNormalize<T>(T[] values, uint[] normalized, double min, double max, bool outOfRangeOverlayEnable)
        {
            for (int i = 0; i < ActivePixels; i++)
            {
                // Maps min..max linearly onto 0..255. For example, with min 0 and max 1000, a
                // count of 500 gives Math.Round(127.5) = 128, since Math.Round rounds halves to
                // even. Values beyond the range get the overshoot or undershoot colour instead of
                // grey. When min equals max, as at the start, the range counts as one count.
                double normVal = Math.Round((255 * (Convert.ToDouble(values[i]) - min)) / Math.Max(max - min, 1));
                // Colours out of range: MapOverShootColor is red by default, MapUnderShootColor
                // blue.
                if (normVal > 255)
                {
                    normalized[i] = ToBgra32(MapOverShootColor);
                }
                else if (normVal < 0)
                {
                    normalized[i] = ToBgra32(MapUnderShootColor);

                }
                else
                {
                    // normVal is already rounded and within 0..255, so the cast loses nothing;
                    // equal R, G and B give grey from black at min to white at max.
                    byte color = (byte)((int)normVal);
                    normalized[i] = ToBgra32(System.Windows.Media.Color.FromArgb(255, color, color, color));
                }
            }
        }

        /// <summary>
        /// Called by ReplotLiveData with DisplayCountsMin and DisplayCountsMax. With both at their
        /// default 0, the divisor is 1, so a count of 0 shows black, 1 gives 255 and shows white,
        /// and 2 gives 510 and shows the overshoot colour.
        /// </summary>
        public void UpdatePixelsMap(UInt32[] countsData, int min, int max)
        {
            UInt32[] normalizedValues = new UInt32[countsData.Length];
            IntensityNormalize(countsData, normalizedValues, min, max, true);

            byte[] bytes = normalizedValues.SelectMany(value => BitConverter.GetBytes(value)).ToArray();

            PixelsMap.Lock();

            // WritePixels copies the whole pixelColumns by pixelRows rectangle from the uint
            // array, one element per pixel, so normalizedValues must hold at least rows times
            // columns entries.
            PixelsMap.WritePixels(new System.Windows.Int32Rect(00, 00, pixelColumns, pixelRows), normalizedValues, PixelsMap.BackBufferStride, 0);
            PixelsMap.Unlock();
        }


        #endregion Pixel Map
        #region PixelGroups


        /// <summary>
        /// One list per group at the same position as its series; entry i says whether sensor pixel
        /// i belongs to the group.
        /// </summary>
        List<List<bool>> FlaggedPixelArrays { get; set; }
        public void AddPixelSet()
        {
        }

        #endregion

        #region Histograms
        public void AutoscaleHistogramY()
        {
            // Leaves headroom above the tallest bin: 1.5 times on the linear axis and one decade
            // on the log axis. For example, a peak of 200 gives 300 linear and 2000 log. The
            // maxima stay while no data has arrived, as a log axis has no range up to zero.
            if (HistsAbsMaxValue > 0)
            {
                histAxisLinearY.Maximum = 1.5 * HistsAbsMaxValue;
                histAxisLogY.Maximum = 10.0 * HistsAbsMaxValue;
            }
            // Reset drops any zoom or pan, so each axis shows its Minimum and Maximum again. Both
            // Y axes are reset because either can be the one swapped in.
            histAxisLinearY.Reset();
            histAxisLogY.Reset();
            HistogramPlotModel.InvalidatePlot(true);
        }
        public void AutoscaleHistogramX()
        {
            // Its AxisChanged handler then realigns the nanosecond axis on top.
            histAxisLinearTdcX.Reset();
            HistogramPlotModel.InvalidatePlot(true);
        }


        public void ResetHistogram()
        {
            // Cleared under the same lock UpdateLiveData takes to write HistData, so a frame
            // cannot be half cleared. With accumulation on, sums restart from zero.
            lock (HistogramPlotModel) Array.Clear(HistData, 0, HistData.Length);
            // Queued on the UI dispatcher, so the replot, which writes the bitmap and the series,
            // runs there even when this is called from another thread.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => ReplotLiveData()), new object[] { });
        }

        private void InitHistograms()
        {
            HistogramPlotModel = new PlotModel { PlotAreaBackground = OxyColor.FromRgb(255, 255, 255) };

            
            
            HistogramController = new PlotController();
            // All default mouse-down actions are removed first, so only the bindings below apply:
            // hover shows the tracker, left drag pans, right drag zooms a rectangle and a right
            // double-click resets the axes.
            HistogramController.UnbindMouseDown(OxyMouseButton.Left);
            HistogramController.UnbindMouseDown(OxyMouseButton.Right);
            HistogramController.UnbindMouseDown(OxyMouseButton.Middle);
            HistogramController.BindMouseEnter(PlotCommands.HoverTrack);
            HistogramController.BindMouseDown(OxyMouseButton.Left, PlotCommands.PanAt);

            HistogramController.BindMouseDown(OxyMouseButton.Right, PlotCommands.ZoomRectangle);
            HistogramController.BindMouseDown(OxyMouseButton.Right, OxyModifierKeys.None, 2, PlotCommands.ResetAt);

            // Bins are centred on whole conversions 0..4095, so the edges sit half a bin outside;
            // the absolute limits stop pan and zoom from leaving that range.
            histAxisLinearTdcX = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Minimum = -0.5,
                Maximum = 4095.5,
                AbsoluteMinimum = -0.5,
                AbsoluteMaximum = 4095.5,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColor.FromRgb(200, 200, 200),
                Title = "TDC conversion",
            };

            // Secondary scale at 0.3125 ns per conversion: -0.5 gives -0.15625 ns and 4095.5 gives
            // 1279.84375 ns. Zoom is off, so it moves only through the handler below.
            histAxisLinearNanosecX = new LinearAxis
            {
                Minimum = -0.15625,
                Maximum = 4095.5 * 0.3125,
                Position = AxisPosition.Top,
                TextColor = OxyColor.FromRgb(100, 100, 100),

                Title = "TDC time [ns]",
                TitleColor = OxyColor.FromRgb(100, 100, 100),
                IsZoomEnabled = false,
            };

            // Starts on the plot in slot 2 of Axes; SetHistogramsLogY replaces that slot with the
            // linear axis.
            histAxisLogY = new LogarithmicAxis
            {
                Position = AxisPosition.Left,
                AbsoluteMinimum = HistogramYAbsMin,
                AbsoluteMaximum = HistogramYAbsMax,
                Maximum = 1500,
                Minimum = 0.001,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColor.FromRgb(200, 200, 200),
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromRgb(245, 245, 245),
                PositionAtZeroCrossing = true,
                Base = 10,
                Title = "FREQUENCY",
                IsPanEnabled = false,
            };

            // Not added here; it only appears when SetHistogramsLogY(false) puts it in slot 2.
            histAxisLinearY = new LinearAxis
            {
                Position = AxisPosition.Left,
                AbsoluteMinimum = 0.001,
                Maximum = 15,
                Minimum = 0.001,
                MajorGridlineStyle = LineStyle.Solid, 
                MajorGridlineColor = OxyColor.FromRgb(200, 200, 200),
                MinorGridlineStyle = LineStyle.Solid, 
                MinorGridlineColor = OxyColor.FromRgb(245, 245, 245),
                PositionAtZeroCrossing = true,
                Title = "FREQUENCY",
                IsPanEnabled = false,
            };

            // Order matters: the AxisChanged handler and SetHistogramsLogY address these axes by
            // position 0, 1 and 2.
            HistogramPlotModel.Axes.Add(histAxisLinearTdcX);
            HistogramPlotModel.Axes.Add(histAxisLinearNanosecX);
            HistogramPlotModel.Axes.Add(histAxisLogY);

            //When the TDC axis (in conversion) rescales (for example after a pan or zoom), rescale the nanoseconds axis as well
            histAxisLinearTdcX.AxisChanged += (s, e) => { HistogramPlotModel.Axes[1].AbsoluteMinimum = HistogramPlotModel.Axes[0].ActualMinimum * 0.3125;
                // Example: a TDC view of 100..200 sets the nanosecond axis to 31.25..62.5, both as
                // its range and as its limits.
                HistogramPlotModel.Axes[1].AbsoluteMaximum = HistogramPlotModel.Axes[0].ActualMaximum * 0.3125;
                HistogramPlotModel.Axes[1].Minimum = HistogramPlotModel.Axes[0].ActualMinimum * 0.3125;
                HistogramPlotModel.Axes[1].Maximum = HistogramPlotModel.Axes[0].ActualMaximum * 0.3125; };

        }


        #region BUTTONS
        /// <summary>
        /// Automatically scale y axis of histigrams.
        /// </summary>
        public void AutoscaleHistograms()
        {
            // Unlike AutoscaleHistogramY, this sets the maxima without resetting the axes, so a
            // zoomed or panned view keeps its range; it does nothing while HistsAbsMaxValue is 0.
            if (HistsAbsMaxValue > 0)
            {
                histAxisLogY.Maximum = 10.0 * HistsAbsMaxValue;
                histAxisLinearY.Maximum = 1.5 * HistsAbsMaxValue;
                HistogramPlotModel.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Set the Y axis scale of histograms, that can be either linear or logarithmic.
        /// </summary>
        /// <param name="log"></param>
        public void SetHistogramsLogY(bool log)
        {
            if (log)
            {
                // Each Y axis object keeps its own Maximum while swapped out, so switching back
                // restores its last scale.
                HistogramPlotModel.Axes[2] = histAxisLogY;
            }
            else
            {
                HistogramPlotModel.Axes[2] = histAxisLinearY;
            }
            HistogramPlotModel.InvalidatePlot(true);
        }

        public void SetHistoAccumulation(bool acc)
        {
            // Read only by the next UpdateLiveData; data already in HistData is kept either way.
            Accumulation = acc; 
        }

        public void SetHistogramAlpha(byte alpha)
        {
            HistogramAlpha = alpha;
            // Histogram series are only added by AddPlotsSeries, as TwoColorAreaSeries, so the
            // cast in this loop holds.
            foreach (TwoColorAreaSeries series in HistogramPlotModel.Series)
            {
                OxyColor color = series.Color;
                // Keeps each series' line colour and changes only the alpha of its fill.
                OxyColor fill = OxyColor.FromArgb(HistogramAlpha, color.R, color.G, color.B);


                series.Fill = fill;
            }
            HistogramPlotModel.InvalidatePlot(true);
        }


        #endregion //BUTTONS

        #endregion Histograms

        #region Trends

        /// <summary>
        /// Width in seconds of the trend window: ReplotLiveData trims points this much or more
        /// older than the latest Time.
        /// </summary>
        public double TrendSeconds { get; set; } = 60;

        /// <summary>Formats a trend axis tick label, using the K and M suffixes for thousands and millions.</summary>
        /// <param name="d">The tick value.</param>
        /// <returns>The value as plain number, with a K or M suffix, or in exponential notation from 1e9 on.</returns>

        static string TrendTickFormatter(double d)
        {
            // Example: 850 gives "850", 1500 gives "1.5K", 2340000 gives "2.3M" and 3e9 gives
            // "3.00e+009".
            if (d < 1e3)
                return string.Format("{0:0.#}", d);
            else if (d >= 1e3 & d < 1e6)
                return string.Format("{0:0.#}K", d / 1e3);
            else if (d >= 1e6 && d < 1e9)
                return string.Format("{0:0.#}M", d / 1e6);
            else
                return d.ToString("e2");


        }




        /// <summary>
        /// SensorPixels bounds the per-pixel loops in ReplotLiveData and UpdateAllPlotSeries,
        /// ActivePixels bounds only IntensityNormalize, and MaxPlotSeries bounds only the series
        /// index check in ChangePixelInGrid.
        /// </summary>
        private int SensorPixels { get; set; } = 10;
        public int ActivePixels { get; set; } = 10;
        public int MaxPlotSeries { get; set; } = 10;

        /// <summary>
        /// Scatter plots model definition.
        /// </summary>
        #region Scatter Plotmodel definition
        List<OxyColor> SeriesColors = new List<OxyColor>();
        LinearAxis trendAxisLinearX;
        LogarithmicAxis trendAxisLogY;
        LinearAxis trendAxisLinearY;



        private void InitTrendsPlot()
        {
            TrendsPlotModel = new PlotModel { PlotAreaBackground = OxyColor.FromRgb(255, 255, 255) };
                      
            // Same mouse bindings as the histogram plot.
            TrendsPlotController = new PlotController();
            TrendsPlotController.UnbindMouseDown(OxyMouseButton.Left);
            TrendsPlotController.UnbindMouseDown(OxyMouseButton.Right);
            TrendsPlotController.UnbindMouseDown(OxyMouseButton.Middle);
            TrendsPlotController.BindMouseEnter(PlotCommands.HoverTrack);
            TrendsPlotController.BindMouseDown(OxyMouseButton.Left, PlotCommands.PanAt);

            TrendsPlotController.BindMouseDown(OxyMouseButton.Right, PlotCommands.ZoomRectangle);
            TrendsPlotController.BindMouseDown(OxyMouseButton.Right, OxyModifierKeys.None, 2, PlotCommands.ResetAt);

            // Only the lower limit is fixed, so the X range follows the acquisition Time of the
            // points.
            trendAxisLinearX = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Acquisition time [s]",
                AbsoluteMinimum = 0,
            };

            trendAxisLinearY = new LinearAxis
            {
                Position = AxisPosition.Left,
                AbsoluteMinimum = 0,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot,
                PositionAtZeroCrossing = true,
                Title = "GROUP RATE",
                LabelFormatter = TrendTickFormatter,
            };

            // AbsoluteMinimum 0.5 keeps the log scale above zero; this axis is only used after
            // SetTrendLogY(true).
            trendAxisLogY = new LogarithmicAxis
            {
                Position = AxisPosition.Left,
                AbsoluteMinimum = 0.5,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot,
                PositionAtZeroCrossing = true,
                Base = 10,
                Key = "logAxis",
            
                Title = "GROUP RATE",
                LabelFormatter = TrendTickFormatter,
            };

            // Position 1 is the Y slot that SetTrendLogY replaces.
            TrendsPlotModel.Axes.Add(trendAxisLinearX);
            TrendsPlotModel.Axes.Add(trendAxisLinearY);

        }

        public void ClearTrendsPlot()
        {
            // Points and Time are reset under the lock UpdateLiveData takes to store Time, so the
            // two writes do not interleave.
            lock (TrendsPlotModel){
                    foreach (LineSeries series in TrendsPlotModel.Series)
                {
                    series.Points.Clear();
                }
                TrendsPlotModel.ResetAllAxes();
                Time = -1;

            }
            TrendsPlotModel.InvalidatePlot(true);
        }

        public void ResetTrendsPlotAxes()
        {

            // Drops zoom and pan only; the points stay.
            TrendsPlotModel.ResetAllAxes();

        }

        public void SetTrendLogY(bool log)
        {
            if (log)
            {
                TrendsPlotModel.Axes[1] = trendAxisLogY;
            }
            else
            {
                TrendsPlotModel.Axes[1] = trendAxisLinearY;
            }
            TrendsPlotModel.InvalidatePlot(true);
        }

        #endregion Scatter Plotmodel definition

        #endregion Trends

        ////////////////////////////////////////
                                            ////

        /// <summary>
        /// Testing area for live pixel picture.
        /// </summary>

        #region TEST

        private void InitPixelsMap()
        {
            // Bgra32 stores four bytes per pixel, matching the uint values built by ToBgra32; at
            // 96 dpi one bitmap pixel is one device-independent unit.
            PixelsMap = new WriteableBitmap(pixelColumns, pixelRows, 96, 96, PixelFormats.Bgra32, null);
        }



        #endregion

        ////////////////////////////////////////
        /////                                 //

        /// <summary>
        /// Variables and methods for live plotting of data.
        /// </summary>
        #region LIVE

        public Color MapOverShootColor = Color.FromRgb(255, 0, 0);
        public Color MapUnderShootColor = Color.FromRgb(0, 0, 255);
        /// <summary>
        /// One 4096-bin histogram per sensor pixel, back to back: 256 * 2048 is 128 pixels of 4096
        /// bins, and pixel i's bin j is at i * 4096 + j.
        /// </summary>
        UInt32[] HistData = new UInt32[256 * 2048];
        /// <summary>
        /// Latest count per sensor pixel, read by the pixel map and the trend rates.
        /// </summary>
        UInt32[] CountsData = new UInt32[128];
        double Time;
        public int DisplayCountsMin = 0, DisplayCountsMax = 0;
        private double _timeScalingfactor = 1.0;
        private bool TimingMode = false;
        bool _normalizeForNumberOfPixels = false;

        /// <summary>
        /// Packs alpha, red, green and blue from the high byte down. Stored as a little-endian uint
        /// in a Bgra32 bitmap, the bytes land in B, G, R, A order. Example: opaque red (255, 255,
        /// 0, 0) gives 0xFFFF0000.
        /// </summary>
        private UInt32 ToBgra32(Color color)
        {
            return (UInt32)color.A << 24 | (UInt32)color.R << 16 | (UInt32)color.G << 8 | (UInt32)color.B;
        }


        /// <summary>
        /// Order matters: rows and columns must be set before InitPixelsMap sizes the bitmap, and
        /// both plot models must exist before UpdateAllPlotSeries adds series.
        /// </summary>
        public LivePlotsModel(int sensorPixels, int _pixelRows, int _pixelColumns)
        {
            SensorPixels = sensorPixels;
            pixelRows = _pixelRows;
            pixelColumns = _pixelColumns;
            FlaggedPixelArrays = new List<List<bool>>();
            InitPixelsMap();
            InitHistograms();
            InitTrendsPlot();
        }


        private void AddPlotsSeries(Color color)
        {
            // Adds one histogram series and one trend series with the same colour, so both models
            // gain a series at the same position.
            lock (HistogramPlotModel)
            {
                OxyColor colorA = OxyColor.FromArgb(color.A, color.R, color.G, color.B);
                OxyColor fill = OxyColor.FromArgb(HistogramAlpha, colorA.R, colorA.G, colorA.B);

                // Plotted values are 1e-6 plus a whole count, so only empty bins fall below Limit
                // 0.001 and take the series' second colour set. Interpolation and decimation are
                // off, so each step corner is drawn as given.
                TwoColorAreaSeries series = new TwoColorAreaSeries { 
                    Title = string.Format("Histogram Plot"),
                    Color = colorA,
                    Fill = fill,
                    StrokeThickness = 1,
                    Limit = 0.001,
                    InterpolationAlgorithm = null,
                    Decimator = null,
            };
                HistogramPlotModel.Series.Add(series);

                LineSeries TrendsSeries = new LineSeries()
                {
                    Title = string.Format("Counts Trend"),
                    Color = OxyColor.FromArgb(color.A, color.R, color.G, color.B),
                    StrokeThickness = HistogramStrokeThickness,
                    MarkerSize = 2,
                    MarkerStrokeThickness = 0,
                    MarkerFill = OxyColor.FromArgb(color.A, color.R, color.G, color.B),
                    MarkerType = MarkerType.Circle,
                };
                TrendsPlotModel.Series.Add(TrendsSeries);
                HistogramPlotModel.InvalidatePlot(true);
            }
        }

        public void ChangePixelInGrid(bool enable, int seriesIndex, int pixIndex)
        {

            if (seriesIndex >= 0 && seriesIndex < MaxPlotSeries && pixIndex >= 0 && pixIndex < SensorPixels)
            {
                FlaggedPixelArrays[seriesIndex][pixIndex] = enable;
            }

            // InvalidatePlot only redraws the points already there; the new flag shows in the sums
            // at the next ReplotLiveData.
            HistogramPlotModel.InvalidatePlot(true);

        }

        public void UpdateAllPlotSeries(ObservableCollection<PixelSelectionHandler.PixelGroup> PixelGroups)
        {
            // All series and flags are rebuilt from the groups, so any trend history drawn so far
            // is dropped.
            lock (HistogramPlotModel) HistogramPlotModel.Series.Clear();
            lock (TrendsPlotModel) TrendsPlotModel.Series.Clear();
            FlaggedPixelArrays.Clear();
            
            foreach (var pSet in PixelGroups)
            {

                // ****SERIES CREATION****  
                Color color = (Color)ColorConverter.ConvertFromString(pSet.PlotBrush);
                // PlotBrush goes through the WPF ColorConverter, so it must be a colour name or
                // hex string it can parse, or the call throws.
                AddPlotsSeries(color);

                // Copies the selection of the first SensorPixels entries into a new list; later
                // selection changes reach the plots only through ChangePixelInGrid or another call
                // here.
                var fpa = new List<bool>(new bool[SensorPixels]);
                for (int i = 0; i < SensorPixels; i++)
                {
                    fpa[i] = pSet.SelectablePixelArray[i].IsSelected;
                }

                // Added at the same position as the two series from AddPlotsSeries, which lets
                // ReplotLiveData use one index s for all three.
                FlaggedPixelArrays.Add(fpa);


            }
            TrendsPlotModel.InvalidatePlot(true);
            HistogramPlotModel.InvalidatePlot(true);

        }



        /// <summary>
        /// Setting this calls ReplotLiveData at once on the caller's thread, and that writes
        /// PixelsMap, so set it from the thread that owns the bitmap.
        /// </summary>
        public double TimeScalingFactor { get => _timeScalingfactor; set { _timeScalingfactor = value; ReplotLiveData(); } }

        public bool NormalizeForNumberOfPixels { get => _normalizeForNumberOfPixels; set { _normalizeForNumberOfPixels = value; ReplotLiveData(); } }
        


        /// <summary>
        /// Store the latest raw data, or add it to the accumulated histograms, and schedule a replot.
        /// </summary>
        /// <param name="histData"></param>
        /// <param name="countsData"></param>
        /// <param name="time"></param>
        /// <param name="timingMode"></param>
        public void UpdateLiveData(UInt32[] histData, UInt32[] countsData, double time, bool timingMode)
        {
            // Runs on the acquisition thread: the data is written under the locks that
            // ReplotLiveData and ResetHistogram take on the UI thread.
            lock (HistogramPlotModel)
            {
                //Accumulate data here
                if(!Accumulation) 
                histData.CopyTo(HistData, 0);
                else
                {
                    // Zip builds a new array as long as the shorter of the two, and HistData then
                    // refers to it.
                    HistData = HistData.Zip(histData, (x, y) => { return x + y; }).ToArray();
                }
            }
            lock (TrendsPlotModel)
            {
                // CopyTo writes from index 0 and throws if countsData has more than the 128 stored
                // counts; shorter input leaves the tail from earlier frames.
                countsData.CopyTo(CountsData, 0);
                Time = time;
            }
            // Read by the next replot: while it is false, histogram series are cleared and left
            // empty.
            TimingMode = timingMode;

            // ApplicationIdle priority runs the replot once the UI has no more urgent work; each
            // replot reads whatever data is stored by then.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => ReplotLiveData()));
        }



        /// <summary>
        /// Redraw the pixel map, the histograms and the trends from the stored live data.
        /// </summary>
        public void ReplotLiveData()
        {
            // Runs under the trends lock because that lock guards CountsData.
            lock (TrendsPlotModel) UpdatePixelsMap(CountsData, DisplayCountsMin, DisplayCountsMax);

            HistsAbsMaxValue = 0;
            int seriesCount = 0;

            lock (HistogramPlotModel)
            {
                seriesCount = HistogramPlotModel.Series.Count;

                // One row of 4096 summed bins per group.
                UInt32[,] series = new UInt32[seriesCount, 4096];

                // Projects the pixels histograms onto the corresponding series using the flagged matrix.
                for (int s = 0; s < seriesCount; s++)
                {

                    // only the pixels flagged for this series contribute to it
                    for (int i = 0; i < SensorPixels; i++)
                    {
                        if (FlaggedPixelArrays[s][i] == true)
                        {

                            for (int j = 0; j < 4096; j++)
                            {
                                // Example: pixel 3, bin 10 reads HistData[12298], since 3 * 4096 +
                                // 10 = 12298.
                                series[s, j] += HistData[i * 4096 + j];

                                if (series[s, j] > HistsAbsMaxValue) HistsAbsMaxValue = series[s, j];
                            }
                        }

                    }
                }

                // SyncRoot is the lock OxyPlot takes while rendering, so the points are not
                // replaced during a draw.
                lock (HistogramPlotModel.SyncRoot)
                {
                    for (int s = 0; s < seriesCount; s++)
                    {
                        if (HistogramPlotModel.Series[s] is TwoColorAreaSeries hSeries)
                        {
                            hSeries.Points.Clear();
                            if(TimingMode)
                            {
                                for (int x = 0; x < 4096; x++)
                                {
                                    // Two points per bin at its edges draw a flat-topped step from
                                    // x - 0.5 to x + 0.5, matching the TDC axis, whose ends sit on
                                    // half bins.
                                    hSeries.Points.Add(new DataPoint(x - 0.5, 1e-6 + series[s, x]));
                                    hSeries.Points.Add(new DataPoint(x + 0.5, 1e-6 + series[s, x]));
                                }
                            }
                           

                        }
                    }
                }
                
                HistogramPlotModel.InvalidatePlot(true);
            }
            lock (TrendsPlotModel)
            {
                double counts = 0;
                bool visiblePixPresent = false;

                for (int s = 0; s < seriesCount; s++)
                {
                    if (TrendsPlotModel.Series[s] is LineSeries tSeries)

                    {
                        counts = 0;
                        visiblePixPresent = false;

                        int visiblePix = 0;

                        for (int i = 0; i < SensorPixels; i++)
                        {
                            if (FlaggedPixelArrays[s][i] == true)
                            {
                                visiblePix++;
                                // Example: flagged pixels with 40 and 60 counts and a factor of 10
                                // give 1000, or 500 when normalised by the two pixels.
                                counts += CountsData[i] * TimeScalingFactor;
                                visiblePixPresent = true;
                            }

                        }

                        if (NormalizeForNumberOfPixels && visiblePix > 0)
                        {
                            counts = counts / visiblePix; 
                        }
                        // Drops the leading points that are TrendSeconds or more older than Time,
                        // up to the first point inside the window. Example with 60 s, Time 100 and
                        // points at 30, 39, 41 and 70: the first in-window point is 41 at index 2,
                        // so 30 and 39 go.
                        int idxToRemoveUpTo = 0;
                        lock (TrendsPlotModel.SyncRoot)
                        {
                            for (int c = 0; c < tSeries.Points.Count; c++)
                            {
                                if (Time - tSeries.Points[c].X < TrendSeconds)
                                {
                                    idxToRemoveUpTo = c;
                                    break;
                                }

                            }
                            tSeries.Points.RemoveRange(0, idxToRemoveUpTo);
                            // Time is -1 after ClearTrendsPlot, so no point is added until a new
                            // acquisition time arrives. Groups with no flagged pixel add nothing.
                            // A replot with no new data replaces the point at the same time.
                            if (visiblePixPresent && Time >= 0)
                            {
                                if (tSeries.Points.Count > 0 && tSeries.Points[tSeries.Points.Count - 1].X == Time) tSeries.Points.RemoveAt(tSeries.Points.Count - 1);
                                tSeries.Points.Add(new DataPoint(Time, counts));
                            }
                        }
                    }
                }
                // Redraws even when no point changed, such as when no group has a flagged pixel.
                TrendsPlotModel.InvalidatePlot(true);
            }
        }
        #endregion LIVE
        ////                                 /////
        ///////////////////////////////////////////
    }
}
