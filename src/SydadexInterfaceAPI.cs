/*
 * Records a detector acquisition to disk as frame, time-tag and histogram files, and keeps a plain
 * copy of the SDK camera settings. Sydadex builds on SydadexBase. The calls must come in this
 * order: InitAcquisitionModes picks the outputs and base path, PrepareExportedFiles allocates the
 * buffers and opens the files, GetData is then called repeatedly to drain SDK data into them, and
 * CloseDataFiles rewrites each header with the final counts. Every output file begins with the
 * device header text that ReadRawMetadata collects into RawHeader, followed by a trailer with a
 * zero-padded count and the "*__DATA__*" marker, then binary data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.IO;
using System.Runtime.CompilerServices;

namespace ObmeTo
{
    /// <summary>
    /// Holds the camera settings as plain fields (bools, ints and lists) rather than SDK types,
    /// filled from an SDK settings struct by FromSDKConfig.
    /// </summary>
    public class SydadexSettings
    {
        private const int cfgVersion = 1;

        public string serial;
        public int deadTimeNs;
        public int sensorType;
        public int activePixels;
        public bool half1Enable;
        public bool half2Enable;
        public bool countingMode;
        public ulong acqMaxFrames;
        public int integPeriodFrames;
        public bool startIsExternal;
        public double frameRate;
        public double externalStartThreshold;
        public bool externalStartPosedge;
        public int externalStartDivisionFactor;
        public bool gateIsExternal;
        public double externalGateThreshold;
        public bool externalGateInvert;
        public List<int> internalGatePattern;
        public List<int> laserSyncPattern;
        public int chan1Selection;
        public int chan2Selection;
        public int chan3Selection;
        public bool acquireOnExtTrigger;
        public int externalTriggerBurstCount;
        public int AuxInputASamplingMode;
        public int AuxInputBSamplingMode;

        /// <summary>
        /// Copies each SDK setting into the matching field. Flags go through Convert.ToBoolean, so
        /// a numeric SDK value becomes true when it is nonzero. The two pattern lists are rebuilt
        /// from scratch on each call and take only the first internalGatePatternLenght or
        /// laserSyncPatternLenght entries of the SDK arrays. The aux sampling modes are boxed and
        /// converted with Convert.ToInt32, which stores the underlying integer value rather than
        /// the SDK type.
        /// </summary>
        public void FromSDKConfig(SydadexBase.SydadexCameraSettings SDKSettings)
        {
            deadTimeNs = SDKSettings.deadTimeNs;
            activePixels = SDKSettings.activePixels;
            half1Enable = Convert.ToBoolean(SDKSettings.half1Enable);
            half2Enable = Convert.ToBoolean(SDKSettings.half2Enable);
            // countingMode is true only for SYDADEX_PixelMode.COUNTING. Every other mode maps to
            // false.
            countingMode = (SDKSettings.countingMode == SydadexBase.SYDADEX_PixelMode.COUNTING);
            acqMaxFrames = SDKSettings.acqMaxFrames;
            integPeriodFrames = SDKSettings.integPeriodFrames;
            startIsExternal = Convert.ToBoolean(SDKSettings.startIsExternal);
            frameRate = SDKSettings.frameRate;
            externalStartThreshold = SDKSettings.externalStartThreshold;
            externalStartPosedge = Convert.ToBoolean(SDKSettings.externalStartPosedge);
            externalStartDivisionFactor = SDKSettings.externalStartDivisionFactor;
            gateIsExternal = Convert.ToBoolean(SDKSettings.gateIsExternal);
            externalGateThreshold = SDKSettings.externalGateThreshold;
            externalGateInvert = Convert.ToBoolean(SDKSettings.externalGateInvert);
            // A fresh list replaces any earlier one, so calling this twice does not append to the
            // old pattern.
            internalGatePattern = new List<int>();
            for (int i = 0; i < SDKSettings.internalGatePatternLenght; i++)
            {
                internalGatePattern.Add((int)SDKSettings.internalGatePattern[i]);
            }
            laserSyncPattern = new List<int>();
            for (int i = 0; i < SDKSettings.laserSyncPatternLenght; i++)
            {
                laserSyncPattern.Add((int)SDKSettings.laserSyncPattern[i]);
            }
            chan1Selection = SDKSettings.chan1Selection;
            chan2Selection = SDKSettings.chan2Selection;
            chan3Selection = SDKSettings.chan3Selection;
            acquireOnExtTrigger = Convert.ToBoolean(SDKSettings.acquireOnExtTrigger);
            externalTriggerBurstCount = SDKSettings.externalTriggerBurstCount;
            // Casting to object makes Convert use the value's IConvertible path instead of needing
            // an int overload for the SDK type.
            AuxInputASamplingMode = Convert.ToInt32((object)SDKSettings.AuxInputASamplingMode);
            AuxInputBSamplingMode = Convert.ToInt32((object)SDKSettings.AuxInputBSamplingMode);
        }



    }

    /// <summary>
    /// Acquisition session on top of SydadexBase. The flags set in InitAcquisitionModes decide
    /// which buffers PrepareExportedFiles allocates, which of them GetData fills, and which files
    /// CloseDataFiles finalizes.
    /// </summary>
    class Sydadex : SydadexBase
    {
        public SydadexSettings FileSydadexSettings;

        private string acquisitionBasePath = "";

        /// <summary>
        /// Values per frame. Both the buffer sizes and the copy loops in GetData are computed from
        /// it, so it must hold its final value before PrepareExportedFiles and must not change
        /// until the files are closed.
        /// </summary>
        public long ActivePixels { get; set; } = 64;

        /* Data size information */
        ulong oneGiB = 1073741824;

        /* Frames buffers */
        private bool sdkLivePreviewEnable;
        /// <summary>
        /// Output selections set by InitAcquisitionModes. Raw recording is passed to the SDK only
        /// and opens no file in this class.
        /// </summary>
        private bool sdkFramesEnable = false;
        private bool sdkTimeTagsEnable = false;
        private bool sdkHistogramsEnable = false;
        private bool sdkRawEnable = false;
        /// <summary>
        /// Capacity is counted in frames and length in UInt32 values, which is capacity times
        /// ActivePixels.
        /// </summary>
        private ulong framesBufCapacity = 0;
        private ulong framesBufLen = 0;
        public UInt32[] framesDataBuf = null;

        private ulong ttBufLen;
        private ulong ttBufCapacity;
        public UInt64[] ttDataBuf = null;

        /// <summary>
        /// Bins per pixel in one histogram, used as a multiplier in histogram sizing and copying.
        /// </summary>
        private ulong SYDADEX_TDC_FULL_SCALE = 4096;

        private ulong histogramsBufCapacity = 0;
        private ulong histogramsBufLen = 0;
        public UInt32[] histogramsDataBuf = null;

        // The writer that will save the data block to the output file
        FileStream framesFileStream = null;
        BinaryWriter framesBinaryWriter = null;
        /// <summary>
        /// Running count of frames written. It goes into the header when CloseDataFiles rewrites
        /// it.
        /// </summary>
        private ulong totalAccumulatedFrames = 0;

        /// <summary>
        /// Byte offset where the trailer starts, just after RawHeader, recorded for each file type.
        /// </summary>
        private long frameHeaderLength;

        FileStream ttFileStream = null;
        BinaryWriter ttBinaryWriter = null;
        private ulong totalTimeTags = 0;
        private long timeTagHeaderLength;

        FileStream histogramsFileStream = null;
        BinaryWriter histogramsBinaryWriter = null;
        private ulong totalHistograms = 0;
        private long histogramHeaderLength;
        /// <summary>
        /// Device header text rebuilt by ReadRawMetadata, written at the start of every exported
        /// file.
        /// </summary>
        public string RawHeader { get; set; } = "";


        public SYDADEX_AcquisitionInfo acquisitionInfo;
        public SYDADEX_DeviceInfo devInfo;


        /// <summary>
        /// Rebuilds RawHeader from a file. It takes the first 9 bytes as ISO-8859-1 text, then
        /// appends each following line plus "\n" until a line containing "*__DATA__*". The marker
        /// line is left out. If no marker is found, it reads to the end of the file. It uses
        /// ISO-8859-1 because that encoding maps each byte to one char, so byte values pass through
        /// unchanged. The file is opened with FileShare.ReadWrite, so a writer may still hold it.
        /// </summary>
        public void ReadRawMetadata(string rawFilePath)
        {
            FileStream bufFile = File.Open(rawFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // Create a buffered(!!) stream reader with ISO encoding
            BufferedStream bufferedStream = new BufferedStream(bufFile);
            StreamReader reader = new StreamReader(bufferedStream, Encoding.GetEncoding("ISO-8859-1"));
            BinaryReader bufferedBinaryReader = new BinaryReader(bufferedStream);


            byte[] firstLine = new byte[9];
            string header = "";

            firstLine = bufferedBinaryReader.ReadBytes(9);
            header = Encoding.GetEncoding("ISO-8859-1").GetString(firstLine);

            String datFileLine;
            while ((datFileLine = reader.ReadLine()) != null)
            {
                if (datFileLine.Contains("*__DATA__*")) //Saving up to the delimitation symbol "*__DATA__*"
                {
                    break;
                }
                header += datFileLine + "\n";
            }

            RawHeader = header;

            // Closing the FileStream releases the handle so the caller can delete the temporary
            // file right after.
            bufFile.Close();

        }

        /// <summary>
        /// Drains whatever the SDK has buffered for each enabled output into its open file and adds
        /// the amounts to the running totals. It returns the sum of frames, time tags and histogram
        /// sets fetched in this call. These units differ, so the result only shows whether anything
        /// arrived: zero means nothing did. The buffers and writers from PrepareExportedFiles must
        /// exist for every enabled output.
        /// </summary>
        public ulong GetData()
        {
            ulong framesDataLen = 0;
            ulong ttDataLen = 0;
            ulong histogramsDataLen = 0;

            long debug = 0;

            /* Get the data */
            if (sdkFramesEnable)
            {
                GetFramesData(framesDataBuf, framesBufCapacity, ref framesDataLen);
                // The SDK reports whole frames, so the number of values copied is frames times
                // ActivePixels. For example, 10 frames at 64 pixels is 640 UInt32 writes.
                for (ulong i = 0; i < (ulong)framesDataLen * (ulong)ActivePixels; i++)
                {
                    framesBinaryWriter.Write(framesDataBuf[i]);
                }
                totalAccumulatedFrames += framesDataLen;
            }

            if (sdkTimeTagsEnable)
            {
                GetTimeTagsData(ttDataBuf, ttBufCapacity, ref ttDataLen);
                for (ulong i = 0; i < ttDataLen; i++)
                {
                    ttBinaryWriter.Write(ttDataBuf[i]);
                }
                totalTimeTags += ttDataLen;
            }

            if (sdkHistogramsEnable)
            {
                GetHistogramData(histogramsDataBuf, histogramsBufCapacity, ref histogramsDataLen);
                // Each histogram block holds ActivePixels * SYDADEX_TDC_FULL_SCALE values, so this
                // loop bound must match the buffer sizing in PrepareExportedFiles.
                for (ulong i = 0; i < (ulong)histogramsDataLen * (ulong)ActivePixels * (ulong)SYDADEX_TDC_FULL_SCALE; i++)
                {
                    histogramsBinaryWriter.Write(histogramsDataBuf[i]);
                }
                totalHistograms += histogramsDataLen;
            }

            ulong totalDataLen = framesDataLen + ttDataLen + histogramsDataLen + (ulong)debug;

            //This variable indicates how many blocks have been (correctly) processed
            return totalDataLen;
        }


        /// <summary>
        /// Chooses the outputs and the base file path, then passes them to ConfigAcquisition. Live
        /// preview is always on. With _liveOnlyOverride set, all four outputs are off whatever the
        /// other flags say. Buffers are dropped here, so PrepareExportedFiles must run again before
        /// GetData.
        /// </summary>
        public void InitAcquisitionModes(string _acquisitionBasePath, SYDADEX_PixelMode pixelMode, bool _liveOnlyOverride, bool _acqFramesEnable, bool _acqTimeTagsEnable, bool _acqHistogramsEnable, bool _acqRawEnable)
        {
            sdkLivePreviewEnable = true;
            acquisitionBasePath = _acquisitionBasePath;

            if (_liveOnlyOverride)
            {
                sdkFramesEnable = false;
                sdkTimeTagsEnable = false;
                sdkHistogramsEnable = false;
                sdkRawEnable = false;
            }
            else
            {
                sdkFramesEnable = _acqFramesEnable;
                sdkTimeTagsEnable = _acqTimeTagsEnable;
                sdkHistogramsEnable = _acqHistogramsEnable;
                sdkRawEnable = _acqRawEnable;
            }

            /* PUBLIC sdk variables */
            framesDataBuf = null;
            ttDataBuf = null;
            histogramsDataBuf = null;

            String rawFilePath = null;
            // When raw recording is off, ConfigAcquisition receives a null path.
            if (sdkRawEnable)
                rawFilePath = acquisitionBasePath + ".Raw.dat";
            
            //Then configure the transfer modes, the raw recording and the pixel mode. Nothing is sent to the camera yet
            ConfigAcquisition(pixelMode, sdkFramesEnable, sdkHistogramsEnable, sdkTimeTagsEnable, sdkLivePreviewEnable, sdkRawEnable, rawFilePath);

        }

        /// <summary>
        /// Opens one output file for each enabled output, overwriting any existing file of that
        /// name, and allocates a transfer buffer of about 1 GiB for each. It first asks SaveHeader
        /// to write the device header to a temporary file, reads it back into RawHeader and deletes
        /// it. Raw-only acquisitions skip this step because they open no file here.
        /// </summary>
        public void PrepareExportedFiles(string GuiVersionFormatted)
        {
            if (sdkFramesEnable || sdkHistogramsEnable || sdkTimeTagsEnable)
            {
                SaveHeader(acquisitionBasePath + ".tmp");
                ReadRawMetadata(acquisitionBasePath + ".tmp");
                File.Delete(acquisitionBasePath + ".tmp");
            }

            if(sdkFramesEnable)
            {
                // Capacity is in frames. At 64 pixels: 1073741824 / 4 / 64 = 4194304 frames, and
                // times 64 that gives 268435456 UInt32 values, which is 1 GiB.
                framesBufCapacity = oneGiB / 4 / (ulong)ActivePixels;
                framesBufLen = framesBufCapacity * (ulong)ActivePixels;
                framesDataBuf = new UInt32[framesBufLen];

                /* The following is the initialization of the data saving routine, and is independent of the device */
                // Create a file to write to, and ensure we have permission to do so.
                framesFileStream = File.Open(acquisitionBasePath + ".Frames.dat", FileMode.Create);
                framesBinaryWriter = new BinaryWriter(framesFileStream);
                totalAccumulatedFrames = 0;
                framesBinaryWriter.Write(Encoding.GetEncoding("ISO-8859-1").GetBytes(RawHeader));
                frameHeaderLength = framesFileStream.Position;
                // The count is written as 13 zero-padded digits, so 0 becomes "0000000000000". The
                // trailer therefore has the same width as the final one CloseDataFiles writes over
                // it, for example "0000000001500".
                framesBinaryWriter.Write(Encoding.GetEncoding("ISO-8859-1").GetBytes("converter = ObmeTo ver. " + GuiVersionFormatted + ";\n" +
                    "convertedFileType = frames;\n" +
                    "accumulatedFrameCount = " + totalAccumulatedFrames.ToString("D13") + ";\n" +
                    "*__DATA__*\n"));
            }

            if(sdkTimeTagsEnable)
            {
                // 1073741824 / 8 = 134217728 UInt64 tags, which fills 1 GiB.
                ttBufLen = oneGiB / 8;
                ttBufCapacity = ttBufLen; //Necessary for the SDK
                ttDataBuf = new UInt64[ttBufLen];

                /* The following is the initialization of the data saving routine, and is independent of the device */
                // Create a file to write to, and ensure we have permission to do so.
                ttFileStream = File.Open(acquisitionBasePath + ".TimeTags.dat", FileMode.Create);
                ttBinaryWriter = new BinaryWriter(ttFileStream);
                totalTimeTags = 0;
                ttBinaryWriter.Write(Encoding.GetEncoding("ISO-8859-1").GetBytes(RawHeader));
                timeTagHeaderLength = ttFileStream.Position;
                ttBinaryWriter.Write(Encoding.GetEncoding("ISO-8859-1").GetBytes("converter = ObmeTo ver. " + GuiVersionFormatted + ";\n" +
                    "convertedFileType = timeTag;\n" +
                    "timeTagCount = " + totalTimeTags.ToString("D13") + ";\n" +
                    "*__DATA__*\n"));
            }

            if(sdkHistogramsEnable)
            {
                // Capacity is counted in histogram sets of SYDADEX_TDC_FULL_SCALE bins per pixel.
                // For example, with 64 pixels: 1073741824 / 4 / (4096 * 64) = 1024 sets, which is
                // 268435456 UInt32 values or 1 GiB. Integer division truncates toward zero.
                histogramsBufCapacity = oneGiB / 4 / (SYDADEX_TDC_FULL_SCALE * (ulong)ActivePixels);
                histogramsBufLen = histogramsBufCapacity * (SYDADEX_TDC_FULL_SCALE * (ulong)ActivePixels);
                histogramsDataBuf = new UInt32[histogramsBufLen];

                /* The following is the initialization of the data saving routine, and is independent of the device */
                // Create a file to write to, and ensure we have permission to do so.
                histogramsFileStream = File.Open(acquisitionBasePath + ".Histograms.dat", FileMode.Create);
                histogramsBinaryWriter = new BinaryWriter(histogramsFileStream);
                totalHistograms = 0;
                histogramsBinaryWriter.Write(Encoding.GetEncoding("ISO-8859-1").GetBytes(RawHeader));
                histogramHeaderLength = histogramsFileStream.Position;
                histogramsBinaryWriter.Write(Encoding.GetEncoding("ISO-8859-1").GetBytes("converter = ObmeTo ver. " + GuiVersionFormatted + ";\n" +
                    "convertedFileType = histograms;\n" +
                    "histogramCount = " + totalHistograms.ToString("D13") + ";\n" +
                    "*__DATA__*\n"));
            }
        }

        /// <summary>
        /// Finishes each open output file. It refreshes RawHeader through the same temporary-file
        /// round trip, seeks to the start, writes the header and trailer again with the final
        /// count, then closes the stream. Because the count field is fixed-width, the rewrite lands
        /// on the placeholder without moving the data after it, as long as RawHeader keeps its
        /// length. Setting each stream to null makes a second call do nothing.
        /// </summary>
        public void CloseDataFiles(string GuiVersionFormatted)
        {
            if ((framesFileStream != null) || (histogramsFileStream != null) || (ttFileStream != null))
            {
                SaveHeader(acquisitionBasePath + ".tmp");
                ReadRawMetadata(acquisitionBasePath + ".tmp");
                File.Delete(acquisitionBasePath + ".tmp");
            }

            if (framesFileStream != null)
            {
                framesFileStream.Seek(0, SeekOrigin.Begin);
                framesBinaryWriter.Write(Encoding.GetEncoding("ISO-8859-1").GetBytes(RawHeader));
                framesBinaryWriter.Write(Encoding.GetEncoding("ISO-8859-1").GetBytes("converter = ObmeTo ver. " + GuiVersionFormatted + ";\n" +
                    "convertedFileType = frames;\n" +
                    "accumulatedFrameCount = " + totalAccumulatedFrames.ToString("D13") + ";\n" +
                    "*__DATA__*\n"));

                // Closing the stream also ends use of its BinaryWriter. A new PrepareExportedFiles
                // call is needed before GetData can write again.
                framesFileStream.Close();
                framesFileStream = null;
            }
            if (ttFileStream != null)
            {
                ttFileStream.Seek(0, SeekOrigin.Begin);
                ttBinaryWriter.Write(Encoding.GetEncoding("ISO-8859-1").GetBytes(RawHeader));
                ttBinaryWriter.Write(Encoding.GetEncoding("ISO-8859-1").GetBytes("converter = ObmeTo ver. " + GuiVersionFormatted + ";\n" +
                    "convertedFileType = timeTag;\n" +
                    "timeTagCount = " + totalTimeTags.ToString("D13") + ";\n" +
                    "*__DATA__*\n"));

                ttFileStream.Close();
                ttFileStream = null;
            }
            if (histogramsFileStream != null)
            {
                histogramsFileStream.Seek(0, SeekOrigin.Begin);
                histogramsBinaryWriter.Write(Encoding.GetEncoding("ISO-8859-1").GetBytes(RawHeader));
                histogramsBinaryWriter.Write(Encoding.GetEncoding("ISO-8859-1").GetBytes("converter = ObmeTo ver. " + GuiVersionFormatted + ";\n" +
                    "convertedFileType = histograms;\n" +
                    "histogramCount = " + totalHistograms.ToString("D13") + ";\n" +
                    "*__DATA__*\n"));

                histogramsFileStream.Close();
                histogramsFileStream = null;
            }

        }
    }
}
