/*
 * Wraps a native camera SDK in SYDADEX_SDK.dll through P/Invoke. The constructor asks the SDK to
 * create an instance and keeps the returned handle, and nearly every public method passes that
 * handle to one native function, then hands the returned code to CreateException. Any code other
 * than NO_ERR becomes a SydadexException, with a severity and help text looked up from the code,
 * so callers handle exceptions rather than return values. The nested structs mirror native layouts
 * field by field and are filled in place by the SDK through ref or out parameters. The last
 * returned code is kept in one field that each call overwrites, and the native instance stays
 * alive until ExplicitSdkDestrCall runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ObmeTo
{
    public class SydadexBase
    {
        /// <summary>
        /// Every import declares this enum as its return type, so each member value must equal the
        /// integer the native side returns; zero is success, and all FPGA-prefixed codes are
        /// negative. Renumbering a member silently changes which severity and help text
        /// CreateException picks.
        /// </summary>
        public enum SYDADEX_Return
        {
            NO_ERR = 0,
            DEVICE_NOT_FOUND = 1,
            LOGIC_VERSION_FAIL = 2,
            DEVICE_NOT_OPEN = 3,
            DEVICE_ALREADY_OPEN = 4,
            DEVICE_OPEN_AS_CONVERTER = 5,
            INVALID_DATA_FILE = 6,
            SENSOR_FAILED = 7,
            POWER_FAILED = 8,
            INVALID_PIXEL_NUMBER = 9,
            INVALID_DEAD_TIME = 10,
            INVALID_HALVES_CONFIG = 11,
            INVALID_START_RATE = 12,
            INVALID_DIVISION_FACTOR = 13,
            INVALID_FRAME_BURST_COUNT = 14,
            INVALID_GATE_LENGHT = 15,
            INVALID_LASER_SYNC_LENGHT = 16,
            INVALID_CONFIG = 17,
            INVALID_THRESHOLD = 18,
            NO_SUCH_FILE_OR_DIRECTORY = 19,
            ACQ_ONGOING = 20,
            ACQ_EXT_TRIG_TIMEOUT = 21,
            RAM_FULL = 22,
            NULL_POINTER = 23,
            PATTERN_TOO_LONG = 24,
            INVALID_CHANNEL = 25,
            INVALID_ENUM = 26,
            FPGA_FAILED = -1,
            FPGA_TIMEOUT = -2,
            FPGA_DONE_NOT_HIGH = -3,
            FPGA_TRANSFER_ERROR = -4,
            FPGA_COMMUNICATION_ERROR = -5,
            FPGA_INVALID_BIT_STREAM = -6,
            FPGA_FILE_ERROR = -7,
            FPGA_DEVICE_NOT_OPEN = -8,
            FPGA_INVALID_ENDPOINT = -9,
            FPGA_INVALID_BLOCK_SIZE = -10,
            FPGA_I2C_RESTRICTED_ADDRESS = -11,
            FPGA_I2C_BIT_ERROR = -12,
            FPGA_I2C_NACK = -13,
            FPGA_I2C_UNKNOWN_STATUS = -14,
            FPGA_UNSUPPORTED_FEATURE = -15,
            FPGA_FIFO_UNDERFLOW = -16,
            FPGA_FIFO_OVERFLOW = -17,
            FPGA_DATA_ALIGNMENT_ERROR = -18,
            FPGA_INVALID_RESET_PROFILE = -19,
            FPGA_INVALID_PARAMETER = -20
        }

        /// <summary>
        /// FALLING_EDGE and BOTH_EDGES take the implicit values 2 and 3 after RISING_EDGE = 1. The
        /// enum is passed by value to SYDADEX_ConfigAuxiliaryInputs and also appears in
        /// SydadexCameraSettings, so its values must match the native numbering.
        /// </summary>
        public enum SYDADEX_AuxInputMode
        {
            OFF = 0,
            RISING_EDGE = 1,
            FALLING_EDGE,
            BOTH_EDGES
        }

        /// <summary>
        /// Written by SYDADEX_GetSensorType and carried in SYDADEX_DeviceInfo.SensorType; UNKNOWN
        /// is -1, so the underlying type has to stay a signed int.
        /// </summary>
        public enum SYDADEX_SensorType
        {
            SYDADEX_8X8 = 0,
            SYDADEX_128X1 = 1,
            SYDADEX_32X32 = 2,
            UNKNOWN = -1
        }

        /// <summary>
        /// COUNTING takes the implicit value 1; the mode is passed to SYDADEX_ConfigAcquisition and
        /// read back in SydadexCameraSettings.countingMode.
        /// </summary>
        public enum SYDADEX_PixelMode
        {
            TIMING = 0,
            COUNTING
        }

        /// <summary>
        /// Filled by GetAcquisitionInfo through a ref parameter. DateTime is laid out as an inline
        /// 100-element array, the same size as MAX_DATETIME_LENGTH, so the SizeConst must match the
        /// native struct exactly or acquiredFramesCount lands at the wrong offset.
        /// </summary>
        public struct SYDADEX_AcquisitionInfo
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
            public char[] DateTime;
            public UInt64 acquiredFramesCount;
        }

        /// <summary>
        /// C# structs use sequential layout by default, and the SDK writes this one through a ref
        /// parameter, so the field order and types here must follow the native declaration. ongoing
        /// and deviceRamFull are single bytes, not bools, so callers test them against zero.
        /// </summary>
        public struct SYDADEX_AcquisitionStatus
        {
            public double acquisitionTime;      //us
            public Int64 capturedFrameCount;
            public Int64 decodedFrameCount;
            public Int64 deviceRamUsageBytes;
            public Int64 downloadedBytes;
            public Int64 hostAllocatedBytes;
            public Int64 availableRawCount;
            public Int64 availableFramesCount;  
            public Int64 availableTimeTagsCount;
            public Int64 availableHistogramCount;
            public Int64 auxBitACount;
            public Int64 auxBitBCount;
            public byte ongoing;
            public byte deviceRamFull;
        };

        /// <summary>
        /// SensorType comes first as a 4-byte enum. Serial is marshalled as 20 one-byte characters
        /// (U1), matching MAX_SERIAL_LENGTH, so each native byte becomes one char. The version and
        /// speed ints follow in native order.
        /// </summary>
        public struct SYDADEX_DeviceInfo
        {
            public SYDADEX_SensorType SensorType;
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 20)]
            public char[] Serial;
            public int FwMajorVersion;
            public int FwMinorVersion;
            public int FwPatchVersion;
            public int SdkMajorVersion;
            public int SdkMinorVersion;
            public int SdkPatchVersion;
            public int UsbSpeed;
        };

        /// <summary>
        /// Returned whole by GetCameraSettings. Each bool carries MarshalAs I1 so it occupies one
        /// byte as the native side expects; without it a bool marshals as a 4-byte value and shifts
        /// every later field. The two pattern arrays are inline blocks of MAX_PATTERN_SIZE UInt16
        /// values: 8192 × 2 = 16384 bytes each, 32768 bytes together.
        /// </summary>
        public struct SydadexCameraSettings
        {
            public Int32 deadTimeNs;
            public Int32 activePixels;
            [MarshalAs(UnmanagedType.I1)]
            public bool half1Enable;
            [MarshalAs(UnmanagedType.I1)]
            public bool half2Enable;
            public SYDADEX_PixelMode countingMode;
            public Int32 integPeriodFrames;
            public UInt64 acqMaxFrames;
            [MarshalAs(UnmanagedType.I1)]
            public bool startIsExternal;
            public double frameRate;
            public double externalStartThreshold;
            [MarshalAs(UnmanagedType.I1)]
            public bool externalStartPosedge;
            public Int32 externalStartDivisionFactor;
            [MarshalAs(UnmanagedType.I1)]
            public bool gateIsExternal;
            public double externalGateThreshold;
            [MarshalAs(UnmanagedType.I1)]
            public bool externalGateInvert;
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U2, SizeConst = SydadexBase.MAX_PATTERN_SIZE)]
            public UInt16[] internalGatePattern;
            public Int32 internalGatePatternLenght;
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U2, SizeConst = SydadexBase.MAX_PATTERN_SIZE)]
            public UInt16[] laserSyncPattern;
            public Int32 laserSyncPatternLenght;
            public Int32 chan1Selection;
            public Int32 chan2Selection;
            public Int32 chan3Selection;
            [MarshalAs(UnmanagedType.I1)]
            public bool acquireOnExtTrigger;
            public Int32 externalTriggerBurstCount;
            public SYDADEX_AuxInputMode AuxInputASamplingMode;
            public SYDADEX_AuxInputMode AuxInputBSamplingMode;
        };

        /// <summary>
        /// hwTdcSubtractionEnable is a plain Byte, one byte in the layout, rather than an
        /// I1-marshalled bool as in SydadexCameraSettings.
        /// </summary>
        public struct SydadexDebugConfiguration
        {
            public Byte hwTdcSubtractionEnable;
            public double tdcSi514Frequency;
            public double sdsgSi514Frequency;
            public Int32 chan1Selection;
            public Int32 chan2Selection;
            public Int32 chan3Selection;
            public Int64 hostAllocatedBytesCap;
            public Int32 holdoffDacCode;
            public Int32 vpDacCode;
            public Int32 vtdcresetDacCode;
        };

        /// <summary>
        /// Filled by UTIL_GetStatus; units follow the inline comments. With default packing, the
        /// UInt16 failingChannel is followed by padding so failingValue sits on an 8-byte boundary,
        /// and the native struct must use the same layout.
        /// </summary>
        public struct SydadexDiagnosticsData
        {
            //LTC2991
            public double T_ltc2991; //°C
            public double Vcc; //V
            public double Vspad; //V
            
            //AD5593R
            public double Vpwr5; //V
            public double Vpwr12; //V
            public double Vpwr33; //V
            public double Ispad; //A
            public double Ipwr5; //A
            public double Ipwr12; //A
            public double Ipwr33; //A
            public double T_ad5593R; //°C

            //External NTC
            public double T_spad_ext_ntc; //°C
            public double T_spad_int_ntc; //°C

            //Debug signals
            public double dbgExtStartFreq;
            public double dbgExtGateFreq;
            public double dbgExtTrigFreq;

            //Soft Protections
            public UInt16 failingChannel;
            public double failingValue;
            [MarshalAs(UnmanagedType.I1)]
            public bool supplyfailure;
        };

        const string DLL_PATH = "SYDADEX_SDK.dll"; //unused define

        /// <summary>
        /// This is used as SizeConst in SydadexCameraSettings, so changing it changes the marshalled
        /// struct size.
        /// </summary>
        const int MAX_PATTERN_SIZE = 8192;
        /// <summary>
        /// Same values as the SizeConst literals on SYDADEX_DeviceInfo.Serial and
        /// SYDADEX_AcquisitionInfo.DateTime; those attributes use literals rather than these
        /// constants, so changing a constant does not resize either field.
        /// </summary>
        const int MAX_SERIAL_LENGTH = 20;
        const int MAX_DATETIME_LENGTH = 100;

        /// <summary>
        /// Public minimums with no units given here; no method in this class compares a pattern
        /// against them before passing it to the SDK.
        /// </summary>
        public const int MIN_GATE_OFF = 12;
        public const int MIN_GATE_ON = 5;

        /// <summary>
        /// Each SydadexBase instance holds its own native instance handle.
        /// </summary>
        IntPtr sydadex;
        /// <summary>
        /// Code from the most recent native call. Each wrapper overwrites it before checking it,
        /// and after ConfigFrameStartInternal it can hold a nonzero code that did not throw. It
        /// belongs to the instance, so overlapping calls on one instance replace each other's
        /// value.
        /// </summary>
        private SYDADEX_Return errCode;

        /// <summary>
        /// All imports use the Cdecl convention and name the library as a literal. String
        /// parameters use the default DllImport marshalling, which passes them as ANSI character
        /// strings. The SDK writes the new instance pointer into the ref slot, and the constructor
        /// stores it in sydadex.
        /// </summary>
        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_Constr(ref IntPtr sydadex);

        /// <summary>
        /// Called only from ExplicitSdkDestrCall; its code is not checked there.
        /// </summary>
        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_Destr(IntPtr sydadex);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_GetDeviceInfo(IntPtr sydadex, string serial, ref SYDADEX_DeviceInfo deviceInfo);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_GetAcquisitionInfo(IntPtr sydadex, ref SYDADEX_AcquisitionInfo acqInfo);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_GetDeviceCount(IntPtr sydadex, ref int count);

        /// <summary>
        /// Only a raw pointer is passed, with no length, so the SDK writes into whatever
        /// GetDeviceSerial allocated, which is 32 bytes.
        /// </summary>
        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_GetDeviceSerial(IntPtr sydadex, int deviceIndex, IntPtr buf);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_OpenDeviceBySerial(IntPtr sydadex, string serial);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_OpenDeviceAsDataConverter(IntPtr sydadex, string rawFilePath);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_SetSpadDeadTime(IntPtr sydadex, Int32 deadTimeNs);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_GetSensorType(IntPtr sydadex, ref SYDADEX_SensorType sensorType);

        /// <summary>
        /// The half enables go across as bytes that the wrappers produce with Convert.ToByte,
        /// giving 1 or 0. The SDK reports a frequency back through the final ref parameter.
        /// </summary>
        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_ConfigSensor(IntPtr sydadex, Int32 activePixels, byte half1Enable, byte half2Enable, ref double maxFrameStartFrequency);

        /// <summary>
        /// Takes five enable flags as 0/1 bytes, followed by the output path for raw data.
        /// </summary>
        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_ConfigAcquisition(IntPtr sydadex, SYDADEX_PixelMode mode, byte framesEnable, byte histogramsEnable, byte timeTagsEnable, byte liveEnable, byte rawEnable, string rawDataOutPath);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_StartAcquisition(IntPtr sydadex, UInt64 acqMaxFrames, Int32 integPeriodFrames);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_StopAcquisition(IntPtr sydadex, byte force);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_GetAcquisitionStatus(IntPtr sydadex, ref SYDADEX_AcquisitionStatus status);

        /// <summary>
        /// uint[] is blittable, so the array is pinned for the call and the SDK writes straight
        /// into the managed storage. Only a pointer crosses, so capacity is the sole bound the
        /// native side sees.
        /// </summary>
        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_GetFramesData(IntPtr sydadex, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] uint[] buf, UInt64 capacity, ref UInt64 copiedLen);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_GetTimeTagsData(IntPtr sydadex, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] ulong[] dataBuf, UInt64 capacity, ref UInt64 copiedLen);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_GetHistogramData(IntPtr sydadex, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] uint[] buf, UInt64 capacity, ref UInt64 copiedLen);

        /// <summary>
        /// Neither buffer is given a length, so the native side relies on both arrays already being
        /// large enough for what it writes.
        /// </summary>
        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_GetLiveData(IntPtr sydadex, [MarshalAs(UnmanagedType.LPArray)] uint[] countsBuf, [MarshalAs(UnmanagedType.LPArray)] uint[] histogramBuf, ref byte dataIsNew);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_ConfigFrameStartExternal(IntPtr sydadex, double frameRate, double threshold, byte externalStartPosedge, Int32 divFactor);

        /// <summary>
        /// The SDK writes a bin size back into actualBin.
        /// </summary>
        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_ConfigFrameStartInternal(IntPtr sydadex, double frameRate, ref double actualBin);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_ConfigGateExternal(IntPtr sydadex, double threshold, byte externalGateInvert);

        /// <summary>
        /// Patterns are passed as Int32 arrays here, while SydadexCameraSettings returns them as
        /// UInt16.
        /// </summary>
        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_ConfigGateInternal(IntPtr sydadex, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] Int32[] pattern, Int32 patternLen);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_ConfigLaserSync(IntPtr sydadex, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] Int32[] pattern, Int32 patternLen);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_ConfigOutputs(IntPtr sydadex, Int32 chan1Selection, Int32 chan2Selection, Int32 chan3Selection);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_ConfigAuxiliaryInputs(IntPtr sydadex, SYDADEX_AuxInputMode bitModeA, SYDADEX_AuxInputMode bitModeB, double bitAThreshold);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_ConfigTriggerExternal(IntPtr sydadex, Int32 frameBurstCount);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_ConfigTriggerInternal(IntPtr sydadex);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_LoadSettingsFromFile(IntPtr sydadex, string path);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_SaveSettingsToFile(IntPtr sydadex, string path);

        /// <summary>
        /// Declared out, so the marshaller builds a fresh struct, including both 8192-element
        /// pattern arrays, from what the SDK writes.
        /// </summary>
        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_GetCameraSettings(IntPtr sydadex, out SydadexCameraSettings settings);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_UTIL_GetStatus(IntPtr sydadex, ref SydadexDiagnosticsData diagnosticsData);

        [DllImport("SYDADEX_SDK.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern SYDADEX_Return SYDADEX_UTIL_SaveFileHeader(IntPtr sydadex, string filename);

        /// <summary>
        /// Thrown by CreateException whenever a native call returns something other than NO_ERR. It
        /// carries the enum name, a numeric severity and a help message taken from the two tables
        /// below.
        /// </summary>
        public class SydadexException : Exception
        {
            /// <summary>
            /// Left at 0 by the parameterless constructor; the SYDADEX_Return constructor sets it
            /// from errorSeverity or falls back to 2.
            /// </summary>
            public int Severity = 0;

            /// <summary>
            /// Severity scale: 0 means no error, 1 a parameter, file or acquisition-state problem,
            /// 2 a device, sensor or FPGA communication problem, and 3 a power supply failure.
            /// </summary>
            Dictionary<SYDADEX_Return, int> errorSeverity = new Dictionary<SYDADEX_Return, int>()
            {
                {SYDADEX_Return.NO_ERR , 0 }, 
                {SYDADEX_Return.DEVICE_NOT_FOUND, 2},
                {SYDADEX_Return.LOGIC_VERSION_FAIL, 2 },
                {SYDADEX_Return.DEVICE_NOT_OPEN,   2  },                          
                {SYDADEX_Return.DEVICE_ALREADY_OPEN, 2 },
                {SYDADEX_Return.DEVICE_OPEN_AS_CONVERTER, 1 },
                {SYDADEX_Return.INVALID_DATA_FILE, 1 },                           
                {SYDADEX_Return.SENSOR_FAILED , 2 },                              
                {SYDADEX_Return.POWER_FAILED, 3 }, 
                {SYDADEX_Return.INVALID_PIXEL_NUMBER, 1 },    
                {SYDADEX_Return.INVALID_DEAD_TIME, 1 },
                {SYDADEX_Return.INVALID_HALVES_CONFIG , 1 },                     
                {SYDADEX_Return.INVALID_START_RATE , 1 },    
                {SYDADEX_Return.INVALID_DIVISION_FACTOR, 1 },    
                {SYDADEX_Return.INVALID_FRAME_BURST_COUNT, 1 }, 
                {SYDADEX_Return.INVALID_GATE_LENGHT , 1 }, 
                {SYDADEX_Return.INVALID_LASER_SYNC_LENGHT , 1 },
                {SYDADEX_Return.INVALID_CONFIG , 1 },                          
                {SYDADEX_Return.INVALID_THRESHOLD, 1 },
                {SYDADEX_Return.NO_SUCH_FILE_OR_DIRECTORY, 1 },              
                {SYDADEX_Return.ACQ_ONGOING , 1 },                     
                {SYDADEX_Return.ACQ_EXT_TRIG_TIMEOUT, 1},              
                {SYDADEX_Return.RAM_FULL , 1 }, 
                {SYDADEX_Return.NULL_POINTER, 1}, 
                {SYDADEX_Return.PATTERN_TOO_LONG, 1 }, 
                {SYDADEX_Return.INVALID_CHANNEL, 1 }, 
                {SYDADEX_Return.INVALID_ENUM, 1 }, 
                {SYDADEX_Return.FPGA_FAILED , 2 },                               
                {SYDADEX_Return.FPGA_TIMEOUT , 2 },                              
                {SYDADEX_Return.FPGA_DONE_NOT_HIGH, 2 },                         
                {SYDADEX_Return.FPGA_TRANSFER_ERROR , 2 },                      
                {SYDADEX_Return.FPGA_COMMUNICATION_ERROR , 2 },                 
                {SYDADEX_Return.FPGA_INVALID_BIT_STREAM , 2 },             
                {SYDADEX_Return.FPGA_FILE_ERROR , 2 },                      
                {SYDADEX_Return.FPGA_DEVICE_NOT_OPEN, 2 },                      
                {SYDADEX_Return.FPGA_INVALID_ENDPOINT, 2 },                     
                {SYDADEX_Return.FPGA_INVALID_BLOCK_SIZE, 2 },              
                {SYDADEX_Return.FPGA_I2C_RESTRICTED_ADDRESS, 2},          
                {SYDADEX_Return.FPGA_I2C_BIT_ERROR, 2},                          
                {SYDADEX_Return.FPGA_I2C_NACK, 2},                               
                {SYDADEX_Return.FPGA_I2C_UNKNOWN_STATUS, 2},                
                {SYDADEX_Return.FPGA_UNSUPPORTED_FEATURE, 2},              
                {SYDADEX_Return.FPGA_FIFO_UNDERFLOW, 2},                    
                {SYDADEX_Return.FPGA_FIFO_OVERFLOW, 2},                          
                {SYDADEX_Return.FPGA_DATA_ALIGNMENT_ERROR, 2},             
                {SYDADEX_Return.FPGA_INVALID_RESET_PROFILE, 2},            
                {SYDADEX_Return.FPGA_INVALID_PARAMETER, 2}
            };
            /// <summary>
            /// Same keys as errorSeverity. Several codes map to null, for example DEVICE_NOT_OPEN
            /// and ACQ_ONGOING, so Message is null for those exceptions. Both tables are rebuilt
            /// for every exception instance because they are instance fields.
            /// </summary>
            Dictionary<SYDADEX_Return, string> errorHelpStrings = new Dictionary<SYDADEX_Return, string>()
            {
                {SYDADEX_Return.NO_ERR  ,          null },                        
                {SYDADEX_Return.DEVICE_NOT_FOUND,  "Device not found! Check connections."},                   
                {SYDADEX_Return.LOGIC_VERSION_FAIL,"The software version does not match the firmware version. Please check you are using the correct software"},        
                {SYDADEX_Return.DEVICE_NOT_OPEN,   null},        
                {SYDADEX_Return.DEVICE_ALREADY_OPEN, null},      
                {SYDADEX_Return.DEVICE_OPEN_AS_CONVERTER, null}, 
                {SYDADEX_Return.INVALID_DATA_FILE, "Please select a valid RAW SYDADEX data file." },             
                {SYDADEX_Return.SENSOR_FAILED ,    "Sensor non recognized. Please check camera power supply and data connections. If error persists call PELTARIA support." },           
                {SYDADEX_Return.POWER_FAILED,      "Internal power supply failure. Please disconnect the camera from the supply and retry. If error persists call PELTARIA support." },               
                {SYDADEX_Return.INVALID_PIXEL_NUMBER, "Please provide a valid pixel number, according to the current frame start frequency." },   
                {SYDADEX_Return.INVALID_DEAD_TIME, "Please provide a valid SPAD dead time." },
                {SYDADEX_Return.INVALID_HALVES_CONFIG , null },                  
                {SYDADEX_Return.INVALID_START_RATE , "Please provide a valid frame start frequency or a valid frame start period, according to the current pixel number." },   
                {SYDADEX_Return.INVALID_DIVISION_FACTOR,   "Please provide a valid external frame start division factor." },
                {SYDADEX_Return.INVALID_FRAME_BURST_COUNT, "Please provide a valid frame burst count." },
                {SYDADEX_Return.INVALID_GATE_LENGHT , "Please modify the gate pattern to accomodate the maximum lenght (frame period and no more than 65536 ticks)"},                   
                {SYDADEX_Return.INVALID_LASER_SYNC_LENGHT , "Please modify the laser sync pattern to accomodate the maximum lenght (frame period and no more than 65536 ticks)" },     
                {SYDADEX_Return.INVALID_CONFIG , "Loaded configuration is not valid. Check it and try again" },                          
                {SYDADEX_Return.INVALID_THRESHOLD, "Please provide a valid threshold voltage." },
                {SYDADEX_Return.NO_SUCH_FILE_OR_DIRECTORY,  "Please select a valid path."},             
                {SYDADEX_Return.ACQ_ONGOING , null },                     
                {SYDADEX_Return.ACQ_EXT_TRIG_TIMEOUT, null},              
                {SYDADEX_Return.RAM_FULL , "Please lower the overall SPAD event rate (by either lowering the illumination, the frame rate or the number of active SPADs)." },   
                {SYDADEX_Return.NULL_POINTER, null },
                {SYDADEX_Return.PATTERN_TOO_LONG, null },
                {SYDADEX_Return.INVALID_CHANNEL, null },
                {SYDADEX_Return.INVALID_ENUM, null },
                {SYDADEX_Return.FPGA_FAILED , "Camera not responding. Please check camera power supply and data connections." },                                
                {SYDADEX_Return.FPGA_TIMEOUT , "Communication timeout. Please check camera power supply and data connections. If using external FrameStart, do not remove the signal for more than 10s during an acquisition." },                               
                {SYDADEX_Return.FPGA_DONE_NOT_HIGH, "Please check camera power supply and data connections." },                                   
                {SYDADEX_Return.FPGA_TRANSFER_ERROR , "Please check camera power supply and data connections." },                                
                {SYDADEX_Return.FPGA_COMMUNICATION_ERROR , "Please check camera power supply and data connections." },                                   
                {SYDADEX_Return.FPGA_INVALID_BIT_STREAM , "Please check camera power supply and data connections." },                                 
                {SYDADEX_Return.FPGA_FILE_ERROR , "Sydadex Fpga condiguration file not found." },                                         
                {SYDADEX_Return.FPGA_DEVICE_NOT_OPEN, "Please check camera power supply and data connections." },                                    
                {SYDADEX_Return.FPGA_INVALID_ENDPOINT, "Please check camera power supply and data connections." },                                 
                {SYDADEX_Return.FPGA_INVALID_BLOCK_SIZE, "Please check camera power supply and data connections." },                                   
                {SYDADEX_Return.FPGA_I2C_RESTRICTED_ADDRESS, "Please check camera power supply and data connections."},                       
                {SYDADEX_Return.FPGA_I2C_BIT_ERROR, "Please check camera power supply and data connections." },                                   
                {SYDADEX_Return.FPGA_I2C_NACK, "Please check camera power supply and data connections." },                                    
                {SYDADEX_Return.FPGA_I2C_UNKNOWN_STATUS, "Please check camera power supply and data connections."},                       
                {SYDADEX_Return.FPGA_UNSUPPORTED_FEATURE, "Please check camera power supply and data connections."},                       
                {SYDADEX_Return.FPGA_FIFO_UNDERFLOW, "Please check camera power supply and data connections."},                       
                {SYDADEX_Return.FPGA_FIFO_OVERFLOW, "Please check camera power supply and data connections."},                       
                {SYDADEX_Return.FPGA_DATA_ALIGNMENT_ERROR, "Please check camera power supply and data connections."},                       
                {SYDADEX_Return.FPGA_INVALID_RESET_PROFILE, "Please check camera power supply and data connections."},                       
                {SYDADEX_Return.FPGA_INVALID_PARAMETER, "Please check camera power supply and data connections."}
                
            };
            /// <summary>
            /// Starts as "", so an exception made with the parameterless constructor reports an
            /// empty Message. The other constructor may replace it with null from the table.
            /// </summary>
            private string _message { get; set; } = "";
            /// <summary>
            /// Overrides Exception.Message, so the base class message is never reported.
            /// </summary>
            public override string Message => _message;

            /// <summary>
            /// Holds the enum member name, for example "RAM_FULL" for code 22. For a number with no
            /// member, such as 99, Enum.ToString yields "99".
            /// </summary>
            public string CodeString = "";

            public SydadexException() { }
            /// <summary>
            /// Severity and message are looked up separately, but one catch covers both lookups. A
            /// code missing from the tables, such as a number outside the enum, ends with Severity
            /// 2 and "UNKNOWN ERROR!".
            /// </summary>
            public SydadexException(SYDADEX_Return sdkErr)
            {
                // Set before the lookups, so it is filled even when the code falls into the catch.
                CodeString = sdkErr.ToString();

                try
                {
                    Severity = errorSeverity[sdkErr];
                    _message = errorHelpStrings[sdkErr];
                }
                catch (KeyNotFoundException)
                {
                    Severity = 2;
                    _message = "UNKNOWN ERROR!";
                }
            }
        }

        /// <summary>
        /// Throws instead of returning an exception object, and returns normally only for NO_ERR.
        /// Example: RAM_FULL (22) throws with Severity 1 and the message about lowering the SPAD
        /// event rate; FPGA_TIMEOUT (-2) throws with Severity 2.
        /// </summary>
        public void CreateException(SYDADEX_Return errCode)
        {
            if (errCode != SYDADEX_Return.NO_ERR)
            {
                throw new SydadexException(errCode);
            }
        }

        /// <summary>
        /// The struct starts zeroed and is filled by the SDK. On failure CreateException throws
        /// before the return, so a partly filled value never reaches the caller.
        /// </summary>
        public SYDADEX_DeviceInfo GetDeviceInfo(string serial)
        {
            SYDADEX_DeviceInfo deviceInfo = new SYDADEX_DeviceInfo();
            errCode = SYDADEX_GetDeviceInfo(sydadex, serial, ref deviceInfo);
            CreateException(errCode);
            return deviceInfo;
        }

        /// <summary>
        /// count starts at 0 and is returned only when the SDK reports NO_ERR.
        /// </summary>
        public int GetDeviceCount()
        {
            int count = 0;
            errCode = SYDADEX_GetDeviceCount(sydadex, ref count);
            CreateException(errCode);
            return count;
        }

        /// <summary>
        /// Reads the serial for a device index into an unmanaged buffer, converts it to a managed
        /// string, and frees the buffer on every path. The result is the kind of value
        /// OpenDeviceBySerial and GetDeviceInfo take.
        /// </summary>
        public string GetDeviceSerial(int deviceIndex)
        {
            // 32 bytes of unmanaged memory; charBufToString reads exactly this many bytes, so the
            // two sizes must change together.
            IntPtr charPtr = Marshal.AllocHGlobal(32);
            try
            {
                errCode = SYDADEX_GetDeviceSerial(sydadex, deviceIndex, charPtr);
                CreateException(errCode);

                // The bytes are copied into a managed string here, before the finally block
                // releases the buffer.
                return charBufToString(charPtr, 32);
            }
            finally
            {
                // Runs both after the return and when CreateException throws, so the 32-byte
                // buffer is released on each path.
                Marshal.FreeHGlobal(charPtr);
            }
        }

        public void OpenDeviceBySerial(string serial)
        {
            errCode = SYDADEX_OpenDeviceBySerial(sydadex, serial);
            CreateException(errCode);
        }

        /// <summary>
        /// Opens the instance against a raw data file instead of hardware; an unsuitable file
        /// surfaces as INVALID_DATA_FILE with Severity 1.
        /// </summary>
        public void OpenDeviceAsDataConverter(string rawFilePath)
        {
            errCode = SYDADEX_OpenDeviceAsDataConverter(sydadex, rawFilePath);
            CreateException(errCode);
        }

        /// <summary>
        /// The value is in nanoseconds; a value the SDK rejects comes back as INVALID_DEAD_TIME and
        /// throws with Severity 1.
        /// </summary>
        public void SetSpadDeadTime(Int32 deadTimeNs)
        {
            errCode = SYDADEX_SetSpadDeadTime(sydadex, deadTimeNs);
            CreateException(errCode);
        }

        /// <summary>
        /// The caller's variable is passed by ref and overwritten by the SDK, so its initial value
        /// does not matter.
        /// </summary>
        public void GetSensorType(ref SYDADEX_SensorType st)
        {
            errCode = SYDADEX_GetSensorType(sydadex, ref st);
            CreateException(errCode);
        }

        /// <summary>
        /// Returns the frequency the SDK writes through the last parameter of SYDADEX_ConfigSensor,
        /// named maxFrameStartFrequency in the import. Each bool becomes a 0/1 byte via
        /// Convert.ToByte.
        /// </summary>
        public double ConfigSensor(Int32 activePixels, bool half1Enable, bool half2Enable)
        {
            double refreshRate = 0;
            errCode = SYDADEX_ConfigSensor(sydadex, activePixels, Convert.ToByte(half1Enable), Convert.ToByte(half2Enable), ref refreshRate);
            CreateException(errCode);
            return refreshRate;

        }

        /// <summary>
        /// Each Boolean becomes a 0/1 byte for the native call; rawDataOutPath is passed along with
        /// the flags as an ANSI string.
        /// </summary>
        public void ConfigAcquisition(SYDADEX_PixelMode mode, Boolean framesEnable, Boolean histogramsEnable, Boolean timeTagsEnable, Boolean liveEnable, Boolean rawEnable, string rawDataOutPath)
        {
            errCode = SYDADEX_ConfigAcquisition(sydadex, mode, Convert.ToByte(framesEnable), Convert.ToByte(histogramsEnable), Convert.ToByte(timeTagsEnable), Convert.ToByte(liveEnable), Convert.ToByte(rawEnable), rawDataOutPath);
            CreateException(errCode);
        }

        /// <summary>
        /// Passes both limits straight to the SDK. A start refused with ACQ_ONGOING throws with
        /// Severity 1 and a null Message.
        /// </summary>
        public void StartAcquisition(UInt64 acqMaxFrames, Int32 integPeriodFrames)
        {
            errCode = SYDADEX_StartAcquisition(sydadex, acqMaxFrames, integPeriodFrames);
            CreateException(errCode);
        }

        /// <summary>
        /// force becomes 1 or 0.
        /// </summary>
        public void StopAcquisition(Boolean force)
        {
            errCode = SYDADEX_StopAcquisition(sydadex, Convert.ToByte(force));
            CreateException(errCode);
        }

        /// <summary>
        /// The SDK fills the caller's struct in place; on failure the exception is raised after the
        /// struct may already have been written.
        /// </summary>
        public void GetAcquisitionStatus(ref SYDADEX_AcquisitionStatus status)
        {
            errCode = SYDADEX_GetAcquisitionStatus(sydadex, ref status);
            CreateException(errCode);
        }

        /// <summary>
        /// The SDK copies up to capacity values into buf and reports how many through copiedLen.
        /// Only a pointer to buf crosses, so capacity must not exceed buf.Length.
        /// </summary>
        public void GetFramesData(UInt32[] buf, UInt64 capacity, ref UInt64 copiedLen)
        {
            errCode = SYDADEX_GetFramesData(sydadex, buf, capacity, ref copiedLen);
            CreateException(errCode);
        }

        /// <summary>
        /// Same contract as GetFramesData: capacity must not exceed buf.Length, and copiedLen
        /// receives the count written.
        /// </summary>
        public void GetHistogramData(UInt32[] buf, UInt64 capacity, ref UInt64 copiedLen)
        {
            errCode = SYDADEX_GetHistogramData(sydadex, buf, capacity, ref copiedLen);
            CreateException(errCode);
        }

        /// <summary>
        /// Same contract with 64-bit elements: capacity counts UInt64 entries and must not exceed
        /// dataBuf.Length.
        /// </summary>
        public void GetTimeTagsData(UInt64[] dataBuf, UInt64 capacity, ref UInt64 copiedLen)
        {
            errCode = SYDADEX_GetTimeTagsData(sydadex, dataBuf, capacity, ref copiedLen);
            CreateException(errCode);
        }

        /// <summary>
        /// Fills both caller buffers and reports whether they hold new data. Any nonzero flag, such
        /// as 1 or 255, returns true.
        /// </summary>
        public Boolean GetLiveData(UInt32[] countsBuf, UInt32[] histogramBuf)
        {
            byte dataIsNew = 0;
            errCode = SYDADEX_GetLiveData(sydadex, countsBuf, histogramBuf, ref dataIsNew);
            CreateException(errCode);
            return dataIsNew == 0 ? false : true;
        }



        public void ConfigFrameStartExternal(double frameRate, double threshold, bool externalStartPosedge, Int32 divFactor)
        {
            errCode = SYDADEX_ConfigFrameStartExternal(sydadex, frameRate, threshold, Convert.ToByte(externalStartPosedge), divFactor);
            CreateException(errCode);
        }

        /// <summary>
        /// Unlike the other wrappers, INVALID_GATE_LENGHT and INVALID_LASER_SYNC_LENGHT do not
        /// throw here, although errCode still holds them. The help texts tie those two codes to a
        /// pattern longer than the frame period. Every other nonzero code throws.
        /// </summary>
        public void ConfigFrameStartInternal(double frameRate)
        {
            // Overwritten by the SDK; the value stays local to this method.
            double actualBinSize = 1;

            errCode = SYDADEX_ConfigFrameStartInternal(sydadex, frameRate, ref actualBinSize);
            if ((errCode != SYDADEX_Return.INVALID_GATE_LENGHT) && (errCode != SYDADEX_Return.INVALID_LASER_SYNC_LENGHT))
                CreateException(errCode);
        }

        public void ConfigGateExternal(double threshold, bool externalGateInvert)
        {
            errCode = SYDADEX_ConfigGateExternal(sydadex, threshold, Convert.ToByte(externalGateInvert));
            CreateException(errCode);
        }

        /// <summary>
        /// Only a pointer is passed with patternLen, so patternLen must not exceed pattern.Length.
        /// A length the SDK rejects throws with Severity 1.
        /// </summary>
        public void ConfigGateInternal(Int32[] pattern, Int32 patternLen)
        {
            errCode = SYDADEX_ConfigGateInternal(sydadex, pattern, patternLen);
            CreateException(errCode);
        }

        /// <summary>
        /// Same contract as ConfigGateInternal: patternLen must not exceed pattern.Length.
        /// </summary>
        public void ConfigLaserSync(Int32[] pattern, Int32 patternLen)
        {
            errCode = SYDADEX_ConfigLaserSync(sydadex, pattern, patternLen);
            CreateException(errCode);
        }

        public void ConfigOutputs(Int32 chan1Selection, Int32 chan2Selection, Int32 chan3Selection)
        {
            errCode = SYDADEX_ConfigOutputs(sydadex, chan1Selection, chan2Selection, chan3Selection);
            CreateException(errCode);
        }

        /// <summary>
        /// Only one threshold is passed, and by its name it applies to input A; both modes go
        /// across as their enum integers.
        /// </summary>
        public void ConfigAuxiliaryInputs(SYDADEX_AuxInputMode bitModeA, SYDADEX_AuxInputMode bitModeB, double bitAThreshold)
        {
            errCode = SYDADEX_ConfigAuxiliaryInputs(sydadex, bitModeA, bitModeB, bitAThreshold);
            CreateException(errCode);
        }

        /// <summary>
        /// A rejected count throws INVALID_FRAME_BURST_COUNT with Severity 1.
        /// </summary>
        public void ConfigTriggerExternal(Int32 frameBurstCount)
        {
            errCode = SYDADEX_ConfigTriggerExternal(sydadex, frameBurstCount);
            CreateException(errCode);
        }

        public void ConfigTriggerInternal()
        {
            errCode = SYDADEX_ConfigTriggerInternal(sydadex);
            CreateException(errCode);
        }


        /// <summary>
        /// A file the SDK rejects throws INVALID_CONFIG, and a bad path throws
        /// NO_SUCH_FILE_OR_DIRECTORY, both with Severity 1.
        /// </summary>
        public void LoadSettingsFromFile(string path)
        {
            errCode = SYDADEX_LoadSettingsFromFile(sydadex, path);
            CreateException(errCode);
        }

        public void SaveSettingsToFile(string path)
        {
            errCode = SYDADEX_SaveSettingsToFile(sydadex, path);
            CreateException(errCode);
        }

        /// <summary>
        /// Returns the struct with both 8192-entry pattern arrays allocated by the marshaller. On
        /// failure the exception replaces the result, so the caller never reads settings.
        /// </summary>
        public void GetCameraSettings(out SydadexCameraSettings settings)
        {
            errCode = SYDADEX_GetCameraSettings(sydadex, out settings);
            CreateException(errCode);
        }

        /// <summary>
        /// Starts from a zeroed struct, whose DateTime array is null until the SDK call fills it
        /// through ref.
        /// </summary>
        public SYDADEX_AcquisitionInfo GetAcquisitionInfo()
        {
            SYDADEX_AcquisitionInfo acqInfo = new SYDADEX_AcquisitionInfo();
            errCode = SYDADEX_GetAcquisitionInfo(sydadex, ref acqInfo);
            CreateException(errCode);
            return acqInfo;
        }

        /// <summary>
        /// The SDK fills the caller's struct in place; voltages, currents and temperatures use the
        /// units in SydadexDiagnosticsData.
        /// </summary>
        public void UTIL_GetStatus(ref SydadexDiagnosticsData diagnosticsData)
        {
            errCode = SYDADEX_UTIL_GetStatus(sydadex, ref diagnosticsData);
            CreateException(errCode);
            return;
        }

        public void SaveHeader(String filename)
        {
            errCode = SYDADEX_UTIL_SaveFileHeader(sydadex, filename);
            CreateException(errCode);
        }

        /// <summary>
        /// Copies size bytes from unmanaged memory and decodes the bytes before the first zero byte
        /// as UTF-8. Example: bytes 'A','B',0,… give safeLen 2 and "AB". When no zero byte occurs
        /// in the 32 bytes, all 32 are decoded.
        /// </summary>
        private static string charBufToString(IntPtr char_ptr, int size)
        {
            byte[] buf = new byte[size];

            Marshal.Copy(char_ptr, buf, 0, size);
            int safeLen = 0;

            for (safeLen = 0; safeLen < size; safeLen++)
            {
                if (buf[safeLen] == '\0')
                    break;
            }

            return Encoding.UTF8.GetString(buf, 0, safeLen);
        }

        /// <summary>
        /// Creates the native instance. If the SDK returns an error, the constructor throws, no
        /// object reference exists, and ExplicitSdkDestrCall cannot be called for it.
        /// </summary>
        public SydadexBase()
        {
            // The slot starts at zero and is filled by SYDADEX_Constr through ref.
            sydadex = new System.IntPtr(0);
            errCode = SYDADEX_Constr(ref sydadex);
            CreateException(errCode);
        }

        /// <summary>
        /// The only place the native instance is destroyed; the class declares no finalizer or
        /// Dispose. The returned code is discarded and sydadex is not cleared, so later calls on
        /// this object still pass the same handle.
        /// </summary>
        public void ExplicitSdkDestrCall()
        {
            SYDADEX_Destr(sydadex);
        }
    }
}
