/*
 * Runs a battery diagnostic that reads up to two batteries' data from the evvaFen library or from
 * an XML test file, marks which batteries are present, and passes each present battery through a
 * native functional test with retries. Main parses the options and stops unless three native
 * libraries pass a signature check. RunTest then gathers AC, adapter and battery-count state
 * before the test passes. Instance fields set from the options steer the data source and the
 * output path. ChargeControlSupported is computed in RunTest and may be cleared while batteries
 * are read. Results end up in an XML file or in the native logging library.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Management;
using evvaFen;

namespace BatteryTest
{
    /// <summary>
    /// One instance carries the option flags and the shared state that every step reads. Main
    /// creates it and hands it to RunTest, and the per-battery arrays are passed alongside rather
    /// than stored on it.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Per-battery results and derived flags, indexed by battery slot. The text fields and
        /// RemainingCapacity come from ParseBatteryData. The flags, ChargeCapacity, WarrantyLength
        /// and CalibrationType are filled in the state test only for a present battery whose read
        /// succeeded, so other slots keep their default values.
        /// </summary>
        struct BatteryData
        {
            /// <summary>
            /// Set only in RunTest, when the design voltage is one of six accepted values and the
            /// design capacity is non-zero. The log writers emit the p and v entries only when this
            /// is true.
            /// </summary>
            public bool Present;
            /// <summary>
            /// False when Temperature exceeds 45 or when the 0x1000 bit of StatusWord has set
            /// TempAlarm.
            /// </summary>
            public bool ChargeTempOk;
            /// <summary>
            /// True for a single battery, for several batteries with working charge control, or for
            /// several batteries without it when this battery's Current is non-zero.
            /// </summary>
            public bool MultiBatteryCharge;
            /// <summary>
            /// Per-battery flag passed to the functional test. It is separate from the program's
            /// ChargeTest option, which picks the charge-test path.
            /// </summary>
            public bool ChargeTest;
            /// <summary>
            /// True when any cell voltage lies between 1 and 2999; a reading of 0 is skipped.
            /// </summary>
            public bool DeepDischarge;
            /// <summary>
            /// True when RemainingCapacity times 100 divided by FullChargeCapacity, using integer
            /// division, exceeds 99.
            /// </summary>
            public bool FullCharge;
            /// <summary>
            /// Mirrors bit 0x20 of StatusWord.
            /// </summary>
            public bool FullChargeStatus;
            public bool TempAlarm;
            public string Manufacturer;
            public string SerialNumber;
            /// <summary>
            /// Read from the CTLabel element and only logged, as p 17.
            /// </summary>
            public string CTLabel;
            /// <summary>
            /// Returned by the native calibration lookup for this battery's Manufacturer and the
            /// board product ID.
            /// </summary>
            public ushort CalibrationType;
            /// <summary>
            /// Percentage derived from FullChargeCapacity over DesignCapacity, scaled by 95/100 and
            /// capped at 100.
            /// </summary>
            public ushort ChargeCapacity;
            /// <summary>
            /// Compared against FullChargeCapacity for the charge-test and full-charge decisions.
            /// </summary>
            public ushort RemainingCapacity;
            public ushort WarrantyLength;
            /// <summary>
            /// Zero after a successful read. Otherwise it holds a read error code from
            /// GetBatteryInfo, 0x0090 from the presence check, or the functional test's return
            /// value.
            /// </summary>
            public uint TestResult;
        }

        /// <summary>
        /// Raw readings for one battery, filled by ParseBatteryData. The struct is passed by value
        /// to the native functional test with C#'s default sequential layout, so the field order
        /// and the ushort widths form what the native side receives; reordering them changes that
        /// layout.
        /// </summary>
        public struct BatteryInfo
        {
            public ushort CellVoltage1;
            public ushort CellVoltage2;
            public ushort CellVoltage3;
            public ushort CellVoltage4;
            /// <summary>
            /// Unsigned, so any non-zero value passes the Current &gt; 0 check used for
            /// MultiBatteryCharge.
            /// </summary>
            public ushort Current;
            public ushort CycleCount;
            public ushort DesignCapacity;
            public ushort DesignVoltage;
            /// <summary>
            /// Filled from the LastFullChargeCapacity element.
            /// </summary>
            public ushort FullChargeCapacity;
            public ushort MaxError;
            /// <summary>
            /// In the state test, bit 0x1000 sets TempAlarm and bit 0x20 sets FullChargeStatus.
            /// </summary>
            public ushort StatusWord;
            public ushort Temperature;
            public ushort Voltage;
        }

        /// <summary>
        /// Charge states written into the Command byte of ChargeCommand and compared with the bytes
        /// read back from the charge-control status.
        /// </summary>
        enum ChargeStates : byte
        {
            Normal = 0,
            ForcedCharge = 1,
            ForcedDischarge = 2
        }

        /// <summary>
        /// Packs a battery index and a charge command into the single uint that
        /// Diags.BatteryChargeControl takes. The explicit offsets overlay the byte fields on Input,
        /// so writing SelectedBattery and Command changes Input. On a little-endian machine,
        /// battery 1 with ForcedCharge (1) gives an Input of 0x00000101.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        struct ChargeCommand
        {
            /// <summary>
            /// Lowest byte of Input on little-endian hardware.
            /// </summary>
            [FieldOffset(0)]
            public byte SelectedBattery;

            [FieldOffset(1)]
            public byte Command;

            /// <summary>
            /// Never written, so it stays zero from the struct's initialisation.
            /// </summary>
            [FieldOffset(2)]
            public short Reserved;

            /// <summary>
            /// Overlaps bytes 0 to 3 and is the value sent to the library.
            /// </summary>
            [FieldOffset(0)]
            public UInt32 Input;
        }

        /// <summary>
        /// Gates all console output through DebugPrint; set by -debug.
        /// </summary>
        bool DebugMode = false;
        /// <summary>
        /// Set only after a -test= file loads. It switches AC status, charge control and battery
        /// reads to the file's values.
        /// </summary>
        bool TestMode = false;
        /// <summary>
        /// Set by -cdm. It selects the native logging library for output, and it makes RunTest pass
        /// that library the arguments and end the test through it.
        /// </summary>
        bool CDM_Mode = false;
        /// <summary>
        /// Set by -subtest=chargetest. RunTest then runs BatteryChargeTest instead of the state
        /// test and writes no log.
        /// </summary>
        bool ChargeTest = false;
        /// <summary>
        /// Decided in RunTest from AC power and battery count. GetBatteryTestData clears it when a
        /// forced charge is not read back, and test mode replaces it with TestChargeControl.
        /// </summary>
        bool ChargeControlSupported = false;
        /// <summary>
        /// Number of battery devices found through WMI. It bounds every per-battery loop.
        /// </summary>
        uint SystemBatterySupport = 0;
        string TestInputFile;
        bool TestACStatus = false;
        /// <summary>
        /// ChargeControl value from the test file, returned in place of the library query in test
        /// mode.
        /// </summary>
        bool TestChargeControl = false;
        /// <summary>
        /// Battery data per slot from the test file: slot 0 holds device instance 1 and slot 1
        /// holds instance 2. A slot stays null when the file has no such device.
        /// </summary>
        System.Xml.XmlDocument[] TestBatteryXmlData = new System.Xml.XmlDocument[2];

        /// <summary>
        /// Called in the state test for each present battery whose read succeeded, with its
        /// Manufacturer and the board product ID from GetSystemID.
        /// </summary>
        [DllImport("HpBwcDecode.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        public static extern UInt16 SysDiagsBatteryGetCalibrationType(string Manufacturer, string SystemID);

        /// <summary>
        /// Takes the same inputs as the calibration lookup; its result is logged as v 2 for present
        /// batteries.
        /// </summary>
        [DllImport("HpBwcDecode.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        public static extern UInt16 SysDiagsBatteryGetWarrantyLength(string Manufacturer, string SystemID);

        /// <summary>
        /// Takes one battery's readings and the derived flags and returns the result code stored as
        /// TestResult. A result with any bit of 0xF0 set makes RunTest retry.
        /// </summary>
        [DllImport("HpBLogic.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        public static extern UInt16 BatteryFunctionalTest(BatteryInfo BattInfo,
            bool ACPowerOn, 
            UInt16 ChargeCapacity,
            bool ChargeTest,
            bool MultiBatteryCharge,
            bool TempCharge,
            bool DeepDischarge,
            bool FullCharge);

        /// <summary>
        /// The LPStr marshalling sends the text as a narrow ANSI string, overriding the Unicode
        /// CharSet for this parameter.
        /// </summary>
        [DllImport("HpBatteryCdm.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        public static extern void CDM_LogString([MarshalAs(UnmanagedType.LPStr)] string ResultString);

        /// <summary>
        /// Called once per battery slot with that slot's TestResult, before the element strings are
        /// logged.
        /// </summary>
        [DllImport("HpBatteryCdm.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        public static extern void CDM_LogResult(uint ResultCode);

        [DllImport("HpBatteryCdm.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        public static extern void CDM_LogStringDebug();
 
        /// <summary>
        /// Receives the program's arguments as an ANSI string array, their count and an empty
        /// sub-test name. RunTest calls it only in CDM mode.
        /// </summary>
        [DllImport("HpBatteryCdm.dll", SetLastError = false, CharSet = CharSet.Ansi)]
        public static extern void CDM_HandleCommandLineOptions(int argc, [MarshalAs(UnmanagedType.LPArray)] string[] argv, [MarshalAs(UnmanagedType.LPStr)] string SubTest);

        /// <summary>
        /// RunTest calls this with 0 as its last step in CDM mode, whatever the battery results.
        /// </summary>
        [DllImport("HpBatteryCdm.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        public static extern void CDM_EndTest(int Status);

        /// <summary>
        /// Managed copy of the WINTRUST_FILE_INFO structure. Its sequential layout is copied into
        /// unmanaged memory, so the field order must match the native structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WinTrustFileInfo
        {
            public UInt32 StructSize;
            /// <summary>
            /// Pointer to a Unicode path in unmanaged memory, allocated and freed by
            /// FileSignatureIsTrusted.
            /// </summary>
            public IntPtr FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// Managed copy of the WINTRUST_DATA structure, passed by reference to WinVerifyTrust.
        /// StructSize tells the API how large the copy is, and fields left at zero keep their
        /// default meaning.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WinTrustData
        {
            public UInt32 StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SIPClientData;
            public UInt32 UIChoice;
            public UInt32 RevocationChecks;
            public UInt32 UnionChoice;
            /// <summary>
            /// Points to the unmanaged copy of WinTrustFileInfo, which the file form selected by
            /// UnionChoice requires.
            /// </summary>
            public IntPtr FileInfo;
            public UInt32 StateAction;
            public IntPtr StateData;
            public IntPtr URLReference;
            public UInt32 ProvFlags;
            public UInt32 UIContext;
        }

        // WINTRUST_ACTION_GENERIC_VERIFY_V2: the Authenticode policy
        static readonly Guid AuthenticodeVerifyAction = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Returns 0 when the subject passes the policy named by the Guid. The Guid is marshalled
        /// as a pointer to its 16 bytes.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = false)]
        static extern int WinVerifyTrust(IntPtr Window, [MarshalAs(UnmanagedType.LPStruct)] Guid Action, ref WinTrustData Data);

        /// <summary>
        /// True when the file's Authenticode signature matches its content and its chain ends in a
        /// trusted root, without any user interface.
        /// </summary>
        static bool FileSignatureIsTrusted(string SignedFile)
        {
            // The path and the copied structure live in unmanaged memory. Both are released in the
            // finally block whether the call returns or throws.
            WinTrustFileInfo FileInfo = new WinTrustFileInfo();
            FileInfo.StructSize = (UInt32)Marshal.SizeOf(typeof(WinTrustFileInfo));
            // StringToHGlobalUni gives the wide-character path that the native structure expects.
            FileInfo.FilePath = Marshal.StringToHGlobalUni(SignedFile);

            WinTrustData Data = new WinTrustData();
            Data.StructSize = (UInt32)Marshal.SizeOf(typeof(WinTrustData));
            Data.UIChoice = 2;    // WTD_UI_NONE
            Data.UnionChoice = 1; // WTD_CHOICE_FILE
            // Sized from the managed struct, so StructureToPtr below fills the block exactly.
            Data.FileInfo = Marshal.AllocHGlobal((int)FileInfo.StructSize);
            try
            {
                // The last argument is false because the freshly allocated block holds no earlier
                // structure to release first.
                Marshal.StructureToPtr(FileInfo, Data.FileInfo, false);
                // Any non-zero status, whatever its reason, makes the method return false.
                return WinVerifyTrust(IntPtr.Zero, AuthenticodeVerifyAction, ref Data) == 0;
            }
            finally
            {
                // The unmanaged structure only held a copy of the path pointer, so the path block
                // is freed separately after it.
                Marshal.FreeHGlobal(Data.FileInfo);
                Marshal.FreeHGlobal(FileInfo.FilePath);
            }
        }

        /// <summary>
        /// Every diagnostic message goes through this method, so output appears only with -debug.
        /// </summary>
        void DebugPrint(string Message)
        {
            if (DebugMode)
            {
                Console.WriteLine(Message);
            }
        }

        /// <summary>
        /// Scans the arguments once, in order. Matching is case-insensitive through ToLower, and
        /// unknown arguments are ignored. A repeated -test= reloads from the newer path.
        /// </summary>
        void ParseCommandLineOptions(string[] args)
        {
            foreach (string arg in args)
            {
                if (arg.ToLower().Equals("-cdm"))
                {
                    CDM_Mode = true;
                }
                if (arg.ToLower().Equals("-subtest=chargetest"))
                {
                    ChargeTest = true;
                }
                if (arg.ToLower().Equals("-debug"))
                {
                    DebugMode = true;
                }
                if (arg.ToLower().StartsWith("-test="))
                {
                    // The argument is handled when it is met, so a -debug given later does not
                    // trace its loading.
                    TestInputFile = arg.Substring(6, arg.Length - 6);
                    ParseTestInputFile();
                }
            }

            // The start message depends on -cdm even when -cdm came after -debug, because it is
            // printed after the whole loop.
            if (CDM_Mode)
            {
                DebugPrint("CDM Mode Battery Test Started");
            }
            else
            {
                DebugPrint("Battery Test Started");
            }
        }

        /// <summary>
        /// Loads the file named by TestInputFile and copies its values into the test fields. A load
        /// failure returns before TestMode is set, so the run falls back to live data unless an
        /// earlier -test= already succeeded.
        /// </summary>
        void ParseTestInputFile()
        {
            DebugPrint("Using Test Input File: " + TestInputFile);

            System.Xml.XmlDocument XmlInputData;
            System.Xml.XmlNodeList XmlInputList;
            try
            {
                XmlInputData = new System.Xml.XmlDocument();
                // With no resolver, external resources that the document refers to are not fetched
                // while loading.
                XmlInputData.XmlResolver = null;
                XmlInputData.Load(TestInputFile);
            }
            catch (System.Exception e)
            {
                DebugPrint("Reading Test Input File threw an Exception: " + e.Message);
                return;
            }

            // Each lookup takes the first element with that tag. The file must contain ACStatus
            // and ChargeControl elements whose text Convert.ToBoolean accepts, such as True or
            // false.
            XmlInputList = XmlInputData.GetElementsByTagName("ACStatus");
            TestACStatus = Convert.ToBoolean(XmlInputList[0].InnerText);

            XmlInputList = XmlInputData.GetElementsByTagName("ChargeControl");
            TestChargeControl = Convert.ToBoolean(XmlInputList[0].InnerText);

            // Each device element needs an instance attribute. Instance 1 fills slot 0, instance 2
            // fills slot 1, and any other value is skipped. A later device with the same instance
            // replaces the earlier one.
            XmlInputList = XmlInputData.GetElementsByTagName("device");
            foreach (System.Xml.XmlNode node in XmlInputList)
            {
                if (node.Attributes["instance"].Value.Equals("1"))
                {
                    DebugPrint("Found Battery 0 test data");
                    TestBatteryXmlData[0] = new System.Xml.XmlDocument();
                    // LoadXml parses the element's inner markup as a new document, so the device's
                    // content needs a single root element holding the battery fields.
                    TestBatteryXmlData[0].LoadXml(node.InnerXml);
                }
                else if (node.Attributes["instance"].Value.Equals("2"))
                {
                    DebugPrint("Found Battery 1 test data");
                    TestBatteryXmlData[1] = new System.Xml.XmlDocument();
                    TestBatteryXmlData[1].LoadXml(node.InnerXml);
                }
            }

            // Set last, so a file that fails to load never switches the data sources.
            TestMode = true;
        }

        /// <summary>
        /// Returns the Product of the first Win32_BaseBoard instance that has one, or null when
        /// none does. The result goes to the native warranty and calibration lookups.
        /// </summary>
        string GetSystemID()
        {
            System.Management.ManagementObjectSearcher mos = new System.Management.ManagementObjectSearcher("Select * from Win32_BaseBoard");
            ManagementObjectCollection moc = mos.Get();
            PropertyDataCollection properties;
            foreach (ManagementObject mo in moc)
            {
                properties = mo.Properties;
                if (properties["Product"].Value != null)
                {
                    return properties["Product"].Value.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts a file only when the subject of its signing certificate contains a fixed company
        /// name and its Authenticode signature verifies through FileSignatureIsTrusted. Every other
        /// case, including a thrown exception, returns false.
        /// </summary>
        bool ValidateFileIsSignedByHP(string SignedFile)
        {
            try
            {
                // CreateFromSignedFile reads the signer certificate embedded in the file and
                // throws when there is none. The catch below treats that as unsigned.
                X509Certificate messageSignerCert = X509Certificate2.CreateFromSignedFile(SignedFile);
                if (messageSignerCert != null)
                {
                    // The signer is accepted when its subject contains this name and the file's
                    // signature and chain are trusted. A file that cannot be read or has no
                    // signature counts as unsigned.
                    if (messageSignerCert.Subject.Contains("MellaDor Company") && FileSignatureIsTrusted(SignedFile))
                    {
                        DebugPrint("File " + SignedFile + " is signed by HP!");
                        return true;
                    }
                    else
                    {
                        DebugPrint("File " + SignedFile + " is NOT signed by HP!");
                    }
                }
                else
                {
                    DebugPrint("File " + SignedFile + " is NOT digitally signed!");
                }
            }
            catch
            {
                DebugPrint("File " + SignedFile + " is NOT digitally signed!");
            }

            return false;
        }

        /// <summary>
        /// Checks the three native libraries in the executable's own folder and stops at the first
        /// one that fails. Main calls this before anything calls into them, so none of them has
        /// been called when one fails.
        /// </summary>
        bool ValidateSupportDlls()
        {
            // Location is the assembly file's full path, so this gives the folder that holds the
            // executable.
            string AppPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            if (!ValidateFileIsSignedByHP(AppPath + @"\HpBwcDecode.dll"))
            {
                return false;
            }

            if (!ValidateFileIsSignedByHP(AppPath + @"\HpBLogic.dll"))
            {
                return false;
            }

            if (!ValidateFileIsSignedByHP(AppPath + @"\HpBatteryCdm.dll"))
            {
                return false;
            }

            return true;
        }

        bool GetACPowerStatus()
        {
            // Test mode returns the file's ACStatus without querying the system.
            if (TestMode)
            {
                return TestACStatus;
            }

            // Only an explicit Offline counts as no AC, so an Unknown line status, or none to be
            // had (Mono does not implement it), is treated as powered.
            try
            {
                if (PowerLineStatus.Offline == SystemInformation.PowerStatus.PowerLineStatus)
                {
                    return false;
                }
            }
            catch (System.Exception e)
            {
                DebugPrint("PowerStatus threw an Exception: " + e.Message);
            }

            return true;
        }

        /// <summary>
        /// Returns false only when the library reports a status of 2 or 3. Status 0, status 1, any
        /// other value and a failed query all return true. The result only gates the per-battery
        /// ChargeTest flag and is logged as v 16.
        /// </summary>
        bool GetSmartAdapterStatus()
        {
            evvaFen.enReturnCode ReturnCode;
            uint SmartAdapterStatus;
            object SmartAdapter = null;

            // The status comes back boxed in SmartAdapter and is converted to uint from whatever
            // numeric type it holds.
            ReturnCode = evvaFen.Command.Get("SmartAdapter.Status", ref SmartAdapter);
            if (ReturnCode == enReturnCode.rcSuccess)
            {
                SmartAdapterStatus = Convert.ToUInt32(SmartAdapter);
                DebugPrint("Smart Adapter Status : " + SmartAdapterStatus);
                switch (SmartAdapterStatus)
                {
                    case (0):
	                    //No AC connect
	                    return true;
                    case (1):
	                    //Smart adapter
	                    return true;
                    case (2):
	                    //Non-smart adapter
	                    return false;
                    case (3):
	                    //Incompatible - low power adapter
	                    return false;
                    default:
	                    //default, functional
	                    return true; 
                }
            }
            //if the call fails, assume that it doesn't support the on-platform adapter determination
            return true;
        }

        /// <summary>
        /// Counts every Plug and Play device whose DeviceID contains PNP0C0A, skipping entries with
        /// no DeviceID. The count becomes SystemBatterySupport, the slot count for every later
        /// loop.
        /// </summary>
        uint GetSupportedBatteryCount()
        {
            ManagementObjectSearcher mos = new ManagementObjectSearcher("Select * from Win32_PnPEntity");
            ManagementObjectCollection moc = mos.Get();
            uint BatteryCount = 0;
            PropertyDataCollection properties;
            foreach (ManagementObject mo in moc)
            {
                properties = mo.Properties;
                if (properties["DeviceID"].Value != null)
                {
                    if (properties["DeviceID"].Value.ToString().Contains("PNP0C0A"))
                    {
                        BatteryCount++;
                    }
                }
            }
            return BatteryCount;
        }

        /// <summary>
        /// Returns 0 with the battery's XML document in DataOut, or a non-zero code that callers
        /// store as TestResult. DataOut starts as null, so a caller sees null after any test-mode
        /// failure.
        /// </summary>
        uint GetBatteryInfo(byte BatteryIndex, out object DataOut)
        {
            DataOut = null;
            if (TestMode)
            {
                // In test mode each call returns a fresh document parsed from the stored slot, so
                // changes to the returned copy never reach TestBatteryXmlData. An index other than
                // 0 or 1, or an empty slot, gives 0x0093.
                if (BatteryIndex == 0)
                {
                    if (TestBatteryXmlData[0] != null)
                    {
                        DataOut = new XmlDocument();
                        ((XmlDocument)DataOut).LoadXml(TestBatteryXmlData[0].InnerXml);
                        return 0;
                    }
                }
                else if (BatteryIndex == 1)
                {
                    if (TestBatteryXmlData[1] != null)
                    {
                        DataOut = new XmlDocument();
                        ((XmlDocument)DataOut).LoadXml(TestBatteryXmlData[1].InnerXml);
                        return 0;
                    }
                }
                return 0x0093;
            }

            evvaFen.enReturnCode ReturnCode;

            try
            {
                // BatteryIndex selects the battery. On success DataOut holds an XmlDocument, which
                // callers cast directly.
                ReturnCode = evvaFen.Command.Execute("Battery.Info", BatteryIndex, ref DataOut);
                if (ReturnCode == enReturnCode.rcSuccess)
                {
                    return 0;
                }
                else
                {
                    DebugPrint("Battery Info Index " + BatteryIndex.ToString() + " Call Failed: " + ReturnCode);

                    // Library failures are folded into four result codes. Both no-battery codes
                    // give 0x0060, busy gives 0x0092 and retry gives 0x0091. A validation error or
                    // any other code gives 0x0093.
                    if (ReturnCode == enReturnCode.rcValidationError)
                    {
                        DebugPrint("Battery Info failed due to Invalid HP Signature.");
                        return 0x0093;
                    }
                    else if (ReturnCode == enReturnCode.rcNoBattery)
                    {
                        DebugPrint("Battery Info failed (0x6) - No Battery Present.");
                        return 0x0060;
                    }
                    else if (ReturnCode == enReturnCode.rcNoBattery0)
                    {
                        DebugPrint("Battery Info failed (0x34) - No Battery Present.");
                        return 0x0060;
                    }
                    else if (ReturnCode == enReturnCode.rcBusy)
                    {
                        DebugPrint("Battery Info failed (0x36) - Battery Busy.");
                        return 0x0092;
                    }
                    else if (ReturnCode == enReturnCode.rcRetry)
                    {
                        DebugPrint("Battery Info failed (0x37) - Battery Not Communicating.");
                        return 0x0091;
                    }
                    else
                    {
                        DebugPrint("Battery Info failed due to unknown error.");
                        return 0x0093;
                    }
                }
            }
            catch (System.Exception e)
            {
                // An exception from the library is reported with the same code as an unknown
                // failure.
                DebugPrint("Battery.Info threw an Exception: " + e.Message);
                return 0x0093;
            }
        }

        /// <summary>
        /// Copies one battery's XML fields into BatteryData and BatteryInfo at the same index. An
        /// empty slot returns with both structs unchanged, so a slot that was never read keeps its
        /// zero defaults. Each field takes the first element with that tag. The numeric fields must
        /// be whole numbers from 0 to 65535 for Convert.ToUInt16 to accept them.
        /// </summary>
        void ParseBatteryData(byte BatteryIndex, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            if (BatteryXmlData[BatteryIndex] != null)
            {
                XmlNodeList XmlDataList = BatteryXmlData[BatteryIndex].GetElementsByTagName("Manufacturer");
                BatteryData[BatteryIndex].Manufacturer = XmlDataList[0].InnerText;
                XmlDataList = BatteryXmlData[BatteryIndex].GetElementsByTagName("SerialNumber");
                BatteryData[BatteryIndex].SerialNumber = XmlDataList[0].InnerText;
                XmlDataList = BatteryXmlData[BatteryIndex].GetElementsByTagName("CTLabel");
                BatteryData[BatteryIndex].CTLabel = XmlDataList[0].InnerText;
                XmlDataList = BatteryXmlData[BatteryIndex].GetElementsByTagName("RemainingCapacity");
                BatteryData[BatteryIndex].RemainingCapacity = Convert.ToUInt16(XmlDataList[0].InnerText);

                XmlDataList = BatteryXmlData[BatteryIndex].GetElementsByTagName("CellVoltage1");
                BatteryInfo[BatteryIndex].CellVoltage1 = Convert.ToUInt16(XmlDataList[0].InnerText);
                XmlDataList = BatteryXmlData[BatteryIndex].GetElementsByTagName("CellVoltage2");
                BatteryInfo[BatteryIndex].CellVoltage2 = Convert.ToUInt16(XmlDataList[0].InnerText);
                XmlDataList = BatteryXmlData[BatteryIndex].GetElementsByTagName("CellVoltage3");
                BatteryInfo[BatteryIndex].CellVoltage3 = Convert.ToUInt16(XmlDataList[0].InnerText);
                XmlDataList = BatteryXmlData[BatteryIndex].GetElementsByTagName("CellVoltage4");
                BatteryInfo[BatteryIndex].CellVoltage4 = Convert.ToUInt16(XmlDataList[0].InnerText);
                XmlDataList = BatteryXmlData[BatteryIndex].GetElementsByTagName("Current");
                BatteryInfo[BatteryIndex].Current = Convert.ToUInt16(XmlDataList[0].InnerText);
                XmlDataList = BatteryXmlData[BatteryIndex].GetElementsByTagName("CycleCount");
                BatteryInfo[BatteryIndex].CycleCount = Convert.ToUInt16(XmlDataList[0].InnerText);
                XmlDataList = BatteryXmlData[BatteryIndex].GetElementsByTagName("DesignCapacity");
                BatteryInfo[BatteryIndex].DesignCapacity = Convert.ToUInt16(XmlDataList[0].InnerText);
                XmlDataList = BatteryXmlData[BatteryIndex].GetElementsByTagName("DesignVoltage");
                BatteryInfo[BatteryIndex].DesignVoltage = Convert.ToUInt16(XmlDataList[0].InnerText);
                XmlDataList = BatteryXmlData[BatteryIndex].GetElementsByTagName("LastFullChargeCapacity");
                BatteryInfo[BatteryIndex].FullChargeCapacity = Convert.ToUInt16(XmlDataList[0].InnerText);
                XmlDataList = BatteryXmlData[BatteryIndex].GetElementsByTagName("MaxError");
                BatteryInfo[BatteryIndex].MaxError = Convert.ToUInt16(XmlDataList[0].InnerText);
                XmlDataList = BatteryXmlData[BatteryIndex].GetElementsByTagName("StatusWord");
                BatteryInfo[BatteryIndex].StatusWord = Convert.ToUInt16(XmlDataList[0].InnerText);
                XmlDataList = BatteryXmlData[BatteryIndex].GetElementsByTagName("Temperature");
                BatteryInfo[BatteryIndex].Temperature = Convert.ToUInt16(XmlDataList[0].InnerText);
                XmlDataList = BatteryXmlData[BatteryIndex].GetElementsByTagName("Voltage");
                BatteryInfo[BatteryIndex].Voltage = Convert.ToUInt16(XmlDataList[0].InnerText);
            }
        }

        /// <summary>
        /// Returns true with the controller's status word when the query succeeds, otherwise false
        /// with Status 0. Test mode returns TestChargeControl while leaving Status at 0.
        /// </summary>
        bool GetChargeControlStatus(out uint Status)
        {
            Status = 0;
            if (TestMode)
            {
                return TestChargeControl;
            }

            evvaFen.enReturnCode ReturnCode;
            object ChargeControl = null;

            try
            {
                ReturnCode = evvaFen.Command.Get("Diags.BatteryChargeControl", ref ChargeControl);
                if (ReturnCode == enReturnCode.rcSuccess)
                {
                    // The unboxing cast succeeds only when the library returns a boxed uint. Any
                    // other type throws InvalidCastException, which the catch below turns into
                    // false.
                    Status = (uint)ChargeControl;
                    return true;
                }
            }
            catch (System.Exception e)
            {
                DebugPrint("Diags.BatteryChargeControl threw an Exception: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Rereads battery data for the state and charge tests. With more than one present battery
        /// and charge control, it forces each battery in turn into charging, confirms the state
        /// took effect, reads that battery and returns it to normal. Otherwise it reads each slot
        /// directly. A read error is stored as the slot's TestResult and leaves the slot's earlier
        /// parsed values in place.
        /// </summary>
        void GetBatteryTestData(uint BatteryCount, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            uint InputValue, BatteryTestErrors;
            object XmlData; //XmlDocument
            evvaFen.enReturnCode rc;
            byte i;
            ChargeCommand BatteryCommand = new ChargeCommand();

            // BatteryCount counts present batteries, not slots, so a system with two slots but one
            // usable battery takes the direct path below.
            if ((BatteryCount > 1) && (ChargeControlSupported) )
            {
                // Clearing Input zeroes all four bytes, Reserved included, before the byte fields
                // are written.
                BatteryCommand.Input = 0;
                BatteryCommand.SelectedBattery = 0;
                BatteryCommand.Command = (byte)ChargeStates.Normal;
                // Both batteries are reset to Normal first, so the forced charge that follows is
                // the only override in effect. A failed Set is only logged and the sequence goes
                // on.
                rc = evvaFen.Command.Set("Diags.BatteryChargeControl", BatteryCommand.Input);
                if (rc != enReturnCode.rcSuccess)
                {
                    DebugPrint("Reset Charge State of Battery 0 Failed: " + rc);
                }
                BatteryCommand.SelectedBattery = 1;
                BatteryCommand.Command = (byte)ChargeStates.Normal;
                rc = evvaFen.Command.Set("Diags.BatteryChargeControl", BatteryCommand.Input);
                if (rc != enReturnCode.rcSuccess)
                {
                    DebugPrint("Reset Charge State of Battery 1 Failed: " + rc);
                }
                BatteryCommand.SelectedBattery = 0;
                BatteryCommand.Command = (byte)ChargeStates.ForcedCharge;
                rc = evvaFen.Command.Set("Diags.BatteryChargeControl", BatteryCommand.Input);
                if (rc != enReturnCode.rcSuccess)
                {
                    DebugPrint("Forced Charge of Battery 0 Failed: " + rc);
                }
                // Battery 0's state is expected in the low byte of the status. If the read fails
                // or that byte is not ForcedCharge, charge control counts as unsupported for the
                // rest of the run, which also changes MultiBatteryCharge and the logged v 6.
                if (!GetChargeControlStatus(out InputValue))
                {
                    DebugPrint("GetChargeControlStatus Failed.");
                    ChargeControlSupported = false;
                }
                else
                {
                    if ((InputValue&0xFF) != (uint)ChargeStates.ForcedCharge)
                    {
                        ChargeControlSupported = false;
                    }
                }
                // This read happens while battery 0 is forced to charge.
                BatteryTestErrors = GetBatteryInfo(0, out XmlData);
                if (BatteryTestErrors == 0)
                {
                    BatteryXmlData[0] = (XmlDocument)XmlData;
                    ParseBatteryData(0, BatteryXmlData, BatteryData, BatteryInfo);
                }
                else
                {
                    BatteryData[0].TestResult = BatteryTestErrors;
                }

                // Battery 0 returns to Normal before battery 1 is forced, so only one battery is
                // forced at a time.
                BatteryCommand.SelectedBattery = 0;
                BatteryCommand.Command = (byte)ChargeStates.Normal;
                rc = evvaFen.Command.Set("Diags.BatteryChargeControl", BatteryCommand.Input);
                if (rc != enReturnCode.rcSuccess)
                {
                    DebugPrint("Reset Charge State of Battery 0 Failed: " + rc);
                }
                BatteryCommand.SelectedBattery = 1;
                BatteryCommand.Command = (byte)ChargeStates.ForcedCharge;
                rc = evvaFen.Command.Set("Diags.BatteryChargeControl", BatteryCommand.Input);
                if (rc != enReturnCode.rcSuccess)
                {
                    DebugPrint("Forced Charge of Battery 1 Failed: " + rc);
                }
                if (!GetChargeControlStatus(out InputValue))
                {
                    DebugPrint("GetChargeControlStatus Failed.");
                    ChargeControlSupported = false;
                }
                else
                {
                    // Battery 1's state is expected in the second byte. ForcedCharge shifted left
                    // by 8 is 0x0100, which is compared with the status masked by 0xFF00.
                    if ((InputValue&0xFF00) != ((uint)ChargeStates.ForcedCharge << 8))
                    {
                        ChargeControlSupported = false;
                    }
                }
                BatteryTestErrors = GetBatteryInfo(1, out XmlData);
                if (BatteryTestErrors == 0)
                {
                    BatteryXmlData[1] = (XmlDocument)XmlData;
                    ParseBatteryData(1, BatteryXmlData, BatteryData, BatteryInfo);
                }
                else
                {
                    BatteryData[1].TestResult = BatteryTestErrors;
                }

                // Leaves battery 1 in Normal, so both batteries end the pass in their normal
                // charge state.
                BatteryCommand.SelectedBattery = 1;
                BatteryCommand.Command = (byte)ChargeStates.Normal;
                rc = evvaFen.Command.Set("Diags.BatteryChargeControl", BatteryCommand.Input);
                if (rc != enReturnCode.rcSuccess)
                {
                    DebugPrint("Reset Charge State of Battery 1 Failed: " + rc);
                }
            }
            else
            {
                // Reads every slot the system reports, present or not, so a slot that failed the
                // earlier presence check is still reread.
                for (i = 0; i < SystemBatterySupport; i++)
                {
                    BatteryTestErrors = GetBatteryInfo(i, out XmlData);
                    if (BatteryTestErrors == 0)
                    {
                        BatteryXmlData[i] = (XmlDocument)XmlData;
                        ParseBatteryData(i, BatteryXmlData, BatteryData, BatteryInfo);
                    }
                    else
                    {
                        BatteryData[i].TestResult = BatteryTestErrors;
                    }
                }
            }

            //used during XML Testing
            if (TestMode)
            {
                // With two present batteries in test mode, the checks above see a status of 0 and
                // clear the flag, so the file's value is put back here.
                ChargeControlSupported = TestChargeControl;
            }
        }

        /// <summary>
        /// Writes one element named Element with a single attribute and Data as its text. XmlWriter
        /// escapes the attribute value and the text.
        /// </summary>
        void WriteElementWithAttribute(XmlWriter textWriter, String Element, String AttributeName, String AttributeValue, String Data)
        {
            textWriter.WriteStartElement(Element);
            textWriter.WriteAttributeString(AttributeName, AttributeValue);
            textWriter.WriteString(Data);
            textWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes Battery.xml into a fixed folder under the common application data directory,
        /// creating the folder if needed. Each battery slot becomes a result element with seven r
        /// entries. The p entries (readings) and v entries (flags and context) follow only for a
        /// present battery. Any exception is logged and ends the write.
        /// </summary>
        void GenerateXmlLogFile(uint BatteryCount, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo, DateTime TestStartTime, DateTime TestCompleted, bool ACPowerOn, bool ACadapterOK)
        {
            byte i;

            string HspLogDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\HP Support Framework\Resources\Temp";

            try
            {
                Directory.CreateDirectory(HspLogDir);
                DebugPrint("Writing Log file: " + HspLogDir);

                XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
                xmlWriterSettings.Indent = true;

                // XmlWriter.Create on a path creates or overwrites the file, so each run replaces
                // the previous log.
                XmlWriter textWriter = XmlWriter.Create(HspLogDir + @"\Battery.xml", xmlWriterSettings);
                textWriter.WriteStartDocument();

                textWriter.WriteStartElement("BatteryTest");
                for (i = 0; i < SystemBatterySupport; i++)
                {
                    textWriter.WriteStartElement("result");
                    textWriter.WriteAttributeString("instance", i.ToString());
                    // The i attribute numbers the entries within each group. GenerateCdmLogFile
                    // uses the same numbering, so both outputs carry the same fields.
                    WriteElementWithAttribute(textWriter, "r", "i", "1", TestStartTime.ToString());
                    WriteElementWithAttribute(textWriter, "r", "i", "2", "Battery");
                    WriteElementWithAttribute(textWriter, "r", "i", "3", SystemBatterySupport.ToString());
                    WriteElementWithAttribute(textWriter, "r", "i", "4", BatteryCount.ToString());
                    WriteElementWithAttribute(textWriter, "r", "i", "5", i.ToString());
                    WriteElementWithAttribute(textWriter, "r", "i", "6", BatteryData[i].TestResult.ToString());
                    // Elapsed time of the whole run in seconds, including any fraction.
                    WriteElementWithAttribute(textWriter, "r", "i", "7", TestCompleted.Subtract(TestStartTime).TotalSeconds.ToString());
                    if (BatteryData[i].Present)
                    {
                        WriteElementWithAttribute(textWriter, "p", "i", "1", BatteryInfo[i].DesignCapacity.ToString());
                        WriteElementWithAttribute(textWriter, "p", "i", "2", BatteryInfo[i].FullChargeCapacity.ToString());
                        WriteElementWithAttribute(textWriter, "p", "i", "3", BatteryData[i].RemainingCapacity.ToString());
                        WriteElementWithAttribute(textWriter, "p", "i", "4", BatteryInfo[i].MaxError.ToString());
                        WriteElementWithAttribute(textWriter, "p", "i", "5", BatteryInfo[i].CycleCount.ToString());
                        WriteElementWithAttribute(textWriter, "p", "i", "6", BatteryInfo[i].Temperature.ToString());
                        WriteElementWithAttribute(textWriter, "p", "i", "7", BatteryInfo[i].Voltage.ToString());
                        WriteElementWithAttribute(textWriter, "p", "i", "8", BatteryInfo[i].Current.ToString());
                        WriteElementWithAttribute(textWriter, "p", "i", "9", BatteryInfo[i].DesignVoltage.ToString());
                        WriteElementWithAttribute(textWriter, "p", "i", "10", BatteryInfo[i].StatusWord.ToString());
                        WriteElementWithAttribute(textWriter, "p", "i", "11", BatteryInfo[i].CellVoltage1.ToString());
                        WriteElementWithAttribute(textWriter, "p", "i", "12", BatteryInfo[i].CellVoltage2.ToString());
                        WriteElementWithAttribute(textWriter, "p", "i", "13", BatteryInfo[i].CellVoltage3.ToString());
                        WriteElementWithAttribute(textWriter, "p", "i", "14", BatteryInfo[i].CellVoltage4.ToString());
                        WriteElementWithAttribute(textWriter, "p", "i", "15", BatteryData[i].SerialNumber);
                        WriteElementWithAttribute(textWriter, "p", "i", "16", BatteryData[i].Manufacturer);
                        WriteElementWithAttribute(textWriter, "p", "i", "17", BatteryData[i].CTLabel);
                        // The v group repeats the slot index, the battery counts and the AC state
                        // next to the flags the functional test received.
                        WriteElementWithAttribute(textWriter, "v", "i", "1", i.ToString());
                        WriteElementWithAttribute(textWriter, "v", "i", "2", BatteryData[i].WarrantyLength.ToString());
                        WriteElementWithAttribute(textWriter, "v", "i", "3", BatteryData[i].CalibrationType.ToString());
                        WriteElementWithAttribute(textWriter, "v", "i", "4", SystemBatterySupport.ToString());
                        WriteElementWithAttribute(textWriter, "v", "i", "5", BatteryCount.ToString());
                        WriteElementWithAttribute(textWriter, "v", "i", "6", ChargeControlSupported.ToString());
                        WriteElementWithAttribute(textWriter, "v", "i", "7", ACPowerOn.ToString());
                        WriteElementWithAttribute(textWriter, "v", "i", "8", BatteryData[i].ChargeTempOk.ToString());
                        WriteElementWithAttribute(textWriter, "v", "i", "9", BatteryData[i].MultiBatteryCharge.ToString());
                        WriteElementWithAttribute(textWriter, "v", "i", "10", BatteryData[i].ChargeTest.ToString());
                        WriteElementWithAttribute(textWriter, "v", "i", "11", BatteryData[i].ChargeCapacity.ToString());
                        WriteElementWithAttribute(textWriter, "v", "i", "12", BatteryData[i].TempAlarm.ToString());
                        WriteElementWithAttribute(textWriter, "v", "i", "13", BatteryData[i].DeepDischarge.ToString());
                        WriteElementWithAttribute(textWriter, "v", "i", "14", BatteryData[i].FullCharge.ToString());
                        WriteElementWithAttribute(textWriter, "v", "i", "15", BatteryData[i].FullChargeStatus.ToString());
                        WriteElementWithAttribute(textWriter, "v", "i", "16", ACadapterOK.ToString());
                    }
                    textWriter.WriteEndElement();
                }
                textWriter.WriteEndElement();

                textWriter.WriteEndDocument();
                textWriter.Close();

            }
            catch (System.Exception e)
            {
                DebugPrint("Writing XML Log threw an Exception: " + e.Message);
            }

        }

        /// <summary>
        /// Sends the results through the native logging library in CDM mode. It first logs each
        /// slot's TestResult as a result code, then the same element layout as GenerateXmlLogFile,
        /// one string per element built by concatenation.
        /// </summary>
        void GenerateCdmLogFile(uint BatteryCount, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo, DateTime TestStartTime, DateTime TestCompleted, bool ACPowerOn, bool ACadapterOK)
        {
            byte i;

            // Every slot's code is logged, including slots with no usable battery, whose codes
            // come from the read or presence checks.
            for (i = 0; i < SystemBatterySupport; i++)
            {
                CDM_LogResult(BatteryData[i].TestResult);
            }
            CDM_LogString("<BatteryTest>");
            for (i = 0; i < SystemBatterySupport; i++)
            {
                CDM_LogString("<result instance=\"" + i.ToString() + "\">");
                CDM_LogString("<r i=\"1\">" + TestStartTime.ToString() + "</r>");
                CDM_LogString("<r i=\"2\">Battery</r>");
                CDM_LogString("<r i=\"3\">" + SystemBatterySupport.ToString() + "</r>");
                CDM_LogString("<r i=\"4\">" + BatteryCount.ToString() + "</r>");
                CDM_LogString("<r i=\"5\">" + i.ToString() + "</r>");
                CDM_LogString("<r i=\"6\">" + BatteryData[i].TestResult.ToString() + "</r>");
                CDM_LogString("<r i=\"7\">" + TestCompleted.Subtract(TestStartTime).TotalSeconds.ToString() + "</r>");
                if (BatteryData[i].Present)
                {
                    CDM_LogString("<p i=\"1\">" + BatteryInfo[i].DesignCapacity.ToString() + "</p>");
                    CDM_LogString("<p i=\"2\">" + BatteryInfo[i].FullChargeCapacity.ToString() + "</p>");
                    CDM_LogString("<p i=\"3\">" + BatteryData[i].RemainingCapacity.ToString() + "</p>");
                    CDM_LogString("<p i=\"4\">" + BatteryInfo[i].MaxError.ToString() + "</p>");
                    CDM_LogString("<p i=\"5\">" + BatteryInfo[i].CycleCount.ToString() + "</p>");
                    CDM_LogString("<p i=\"6\">" + BatteryInfo[i].Temperature.ToString() + "</p>");
                    CDM_LogString("<p i=\"7\">" + BatteryInfo[i].Voltage.ToString() + "</p>");
                    CDM_LogString("<p i=\"8\">" + BatteryInfo[i].Current.ToString() + "</p>");
                    CDM_LogString("<p i=\"9\">" + BatteryInfo[i].DesignVoltage.ToString() + "</p>");
                    CDM_LogString("<p i=\"10\">" + BatteryInfo[i].StatusWord.ToString() + "</p>");
                    CDM_LogString("<p i=\"11\">" + BatteryInfo[i].CellVoltage1.ToString() + "</p>");
                    CDM_LogString("<p i=\"12\">" + BatteryInfo[i].CellVoltage2.ToString() + "</p>");
                    CDM_LogString("<p i=\"13\">" + BatteryInfo[i].CellVoltage3.ToString() + "</p>");
                    CDM_LogString("<p i=\"14\">" + BatteryInfo[i].CellVoltage4.ToString() + "</p>");
                    CDM_LogString("<p i=\"15\">" + BatteryData[i].SerialNumber + "</p>");
                    CDM_LogString("<p i=\"16\">" + BatteryData[i].Manufacturer + "</p>");
                    CDM_LogString("<p i=\"17\">" + BatteryData[i].CTLabel + "</p>");
                    CDM_LogString("<v i=\"1\">" + i.ToString() + "</v>");
                    CDM_LogString("<v i=\"2\">" + BatteryData[i].WarrantyLength.ToString() + "</v>");
                    CDM_LogString("<v i=\"3\">" + BatteryData[i].CalibrationType.ToString() + "</v>");
                    CDM_LogString("<v i=\"4\">" + SystemBatterySupport.ToString() + "</v>");
                    CDM_LogString("<v i=\"5\">" + BatteryCount.ToString() + "</v>");
                    CDM_LogString("<v i=\"6\">" + ChargeControlSupported.ToString() + "</v>");
                    CDM_LogString("<v i=\"7\">" + ACPowerOn.ToString() + "</v>");
                    CDM_LogString("<v i=\"8\">" + BatteryData[i].ChargeTempOk.ToString() + "</v>");
                    CDM_LogString("<v i=\"9\">" + BatteryData[i].MultiBatteryCharge.ToString() + "</v>");
                    CDM_LogString("<v i=\"10\">" + BatteryData[i].ChargeTest.ToString() + "</v>");
                    CDM_LogString("<v i=\"11\">" + BatteryData[i].ChargeCapacity.ToString() + "</v>");
                    CDM_LogString("<v i=\"12\">" + BatteryData[i].TempAlarm.ToString() + "</v>");
                    CDM_LogString("<v i=\"13\">" + BatteryData[i].DeepDischarge.ToString() + "</v>");
                    CDM_LogString("<v i=\"14\">" + BatteryData[i].FullCharge.ToString() + "</v>");
                    CDM_LogString("<v i=\"15\">" + BatteryData[i].FullChargeStatus.ToString() + "</v>");
                    CDM_LogString("<v i=\"16\">" + ACadapterOK + "</v>");
                }
                CDM_LogString("</result>");
            }
            CDM_LogString("</BatteryTest>");
        }

        /// <summary>
        /// Runs only on AC power with charge control available, and then only refreshes the battery
        /// data through GetBatteryTestData. It derives no flags and runs no functional test.
        /// RunTest does not use the returned bool and writes no log on this path.
        /// </summary>
        bool BatteryChargeTest(bool ACPowerOn, uint BatteryCount, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            if (!ACPowerOn)
            {
                DebugPrint("ChargeTest requires AC Power");
                return false;
            }

            if (!ChargeControlSupported)
            {
                DebugPrint("Charge Control is not supported, test only available with a single battery");
                return false;
            }

            GetBatteryTestData(BatteryCount, BatteryXmlData, BatteryData, BatteryInfo);

            return true;
        }

        /// <summary>
        /// Creates the shared state, parses the options, and returns 1 before the test when any
        /// native library fails its signature check. Otherwise it returns what RunTest returns. The
        /// arrays have two entries, for battery slots 0 and 1.
        /// </summary>
        static int Main(string[] args)
        {
            Program p = new Program();
            XmlDocument[] BatteryXmlData = new XmlDocument[2];
            BatteryData[] BatteryData = new BatteryData[2];
            BatteryInfo[] BatteryInfo = new BatteryInfo[2];

            // Taken before option parsing and the signature checks, so the logged duration covers
            // the whole run.
            DateTime TestStarted = DateTime.Now;

            p.ParseCommandLineOptions(args);
            // Read before the signature check; it uses only WMI, not the native libraries.
            string SystemID = p.GetSystemID();

            if (!p.ValidateSupportDlls())
            {
                p.DebugPrint("One or more support DLL is not signed.");
                return 1;
            }

            return RunTest(p, args, BatteryXmlData, BatteryData, BatteryInfo, TestStarted, SystemID);
        }

        /// <summary>
        /// The test itself, run once the support libraries have passed their signature check.
        /// </summary>
        static int RunTest(Program p, string[] args, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo, DateTime TestStarted, string SystemID)
        {
            // In CDM mode the logging library receives the arguments before any battery work
            // starts.
            if (p.CDM_Mode)
            {
                // The CDM library gets the full argument list only now that its signature has been checked.
                CDM_HandleCommandLineOptions(args.Length, args, "");
            }

            bool ACPowerOn = p.GetACPowerStatus();
            p.DebugPrint("AC Power            : " + ACPowerOn);

            // Read once, so the same value feeds every pass's ChargeTest flag and the logged v 16.
            bool ACadapterOK = p.GetSmartAdapterStatus();

            // Every per-battery loop below runs from slot 0 to this count minus one.
            p.SystemBatterySupport = p.GetSupportedBatteryCount();
            p.DebugPrint("Batteries Supported : " + p.SystemBatterySupport);

            object BatteryDataTemp;
            uint BatteryTestErrors;
            uint InputValue;
            byte i;

            // First read of each slot. A successful read stores the document for parsing. A failed
            // read stores its error code and leaves the slot's document null.
            for (i = 0; i < p.SystemBatterySupport; i++)
            {
                BatteryTestErrors = p.GetBatteryInfo(i, out BatteryDataTemp);
                if (BatteryTestErrors == 0)
                {
                    BatteryXmlData[i] = (XmlDocument)BatteryDataTemp;
                    p.DebugPrint("Raw dump of XML Data for Battery " + i);
                    p.DebugPrint(BatteryXmlData[i].InnerXml);
                    p.DebugPrint("...");
                }
                else
                {
                    BatteryData[i].TestResult = BatteryTestErrors;
                }
            }

            uint BatteryCount = 0;
            // Cleared before the presence check, which sets these only for accepted batteries.
            BatteryData[0].Present = false;
            BatteryData[1].Present = false;

            for (i = 0; i < p.SystemBatterySupport; i++)
            {
                // A slot with no document keeps all-zero readings, so its design voltage fails the
                // check below and its read error code is replaced by 0x0090.
                p.ParseBatteryData(i, BatteryXmlData, BatteryData, BatteryInfo);
                // A battery counts as present only when its design voltage is one of these six
                // values and its design capacity is non-zero. Any other slot is marked 0x0090.
                if ((BatteryInfo[i].DesignVoltage != 14400) && 
                    (BatteryInfo[i].DesignVoltage != 14800) && 
                    (BatteryInfo[i].DesignVoltage != 10800) && 
                    (BatteryInfo[i].DesignVoltage != 11100) && 
                    (BatteryInfo[i].DesignVoltage != 7200) && 
                    (BatteryInfo[i].DesignVoltage != 7400))
                {
                    BatteryData[i].TestResult = 0x0090;
                }
                else if (BatteryInfo[i].DesignCapacity == 0)
                {
                    BatteryData[i].TestResult = 0x0090;
                }
                else
                {
                    BatteryData[i].Present = true;
                    BatteryCount++;
                }
            }
            
            p.DebugPrint("Batteries Present   : " + BatteryCount);

            // With one present battery, AC power alone enables charge control. With zero or two
            // present batteries it is enabled only when AC is on and the charge-control status can
            // be read. Without AC it stays false in every case.
            p.ChargeControlSupported = false;
            if (BatteryCount == 1)
            {
                //one battery, charge control not required
                if (ACPowerOn)
                {
                    p.ChargeControlSupported = true;
                }
            }
            else
            {
                //2 batteries, charge control required to charge/test

                //Check for Charge Control
                if (ACPowerOn)
                {
                    p.ChargeControlSupported = p.GetChargeControlStatus(out InputValue);
                }
            }
            p.DebugPrint("Charge Control      : " + p.ChargeControlSupported);

            // The charge-test path ends after BatteryChargeTest and writes no log file.
            if (p.ChargeTest)
            {
                p.DebugPrint("Running ChargeTest...");
                p.BatteryChargeTest(ACPowerOn, BatteryCount, BatteryXmlData, BatteryData, BatteryInfo);
            }
            else
            {
                p.DebugPrint("Running StateTest...");

                // Allows up to four passes. RetryCount drops to 3, 2, 1 and 0 after successive
                // passes, and the loop stops when a pass needs no retry or the count reaches 0. A
                // five-second pause separates passes, so there are at most three pauses.
                uint RetryCount = 4;
                bool RetryTest;
                do
                {
                    RetryTest = false;
                    // A present battery's result is cleared before each read, so a read error of
                    // this pass stays its result and no functional test runs on older data.
                    for (i = 0; i < p.SystemBatterySupport; i++)
                    {
                        if (BatteryData[i].Present)
                        {
                            BatteryData[i].TestResult = 0;
                        }
                    }
                    // Every pass rereads the batteries, so each functional test works on fresh
                    // readings.
                    p.GetBatteryTestData(BatteryCount, BatteryXmlData, BatteryData, BatteryInfo);

                    for (i = 0; i < p.SystemBatterySupport; i++)
                    {
                        // Only a present battery whose read succeeded in this pass is evaluated.
                        // The flags below are recomputed from scratch on every pass.
                        if (BatteryData[i].Present && (BatteryData[i].TestResult == 0))
                        {
                            BatteryData[i].WarrantyLength = SysDiagsBatteryGetWarrantyLength(BatteryData[i].Manufacturer, SystemID);
                            BatteryData[i].CalibrationType = SysDiagsBatteryGetCalibrationType(BatteryData[i].Manufacturer, SystemID);
                            // Bit 0x1000 of StatusWord sets TempAlarm.
                            BatteryData[i].TempAlarm = (BatteryInfo[i].StatusWord & 0x1000) == 0x1000 ? true : false;
                            BatteryData[i].ChargeTempOk = true;
                            // Compared with the raw reading, so a value of 46 or above blocks
                            // charging, as does the alarm bit.
                            if ((BatteryInfo[i].Temperature > 45) || (BatteryData[i].TempAlarm))
                            {
                                BatteryData[i].ChargeTempOk = false;
                            }
                            BatteryData[i].MultiBatteryCharge = false;
                            // BatteryCount is at least 1 here because this battery is present. For
                            // example, two batteries without charge control give true only for a
                            // battery whose Current is non-zero.
                            if ((BatteryCount == 1) || 
                                ((BatteryCount > 1) && (p.ChargeControlSupported)) ||
                                ((BatteryCount > 1) && (!p.ChargeControlSupported) && (BatteryInfo[i].Current > 0)))
                            {
                                BatteryData[i].MultiBatteryCharge = true;
                            }

                            BatteryData[i].FullChargeStatus = false;
                            //Full Charge STATUS set
                            if ((BatteryInfo[i].StatusWord & 0x20) == 0x20)
                            {
                                BatteryData[i].FullChargeStatus = true;
                            }

                            //Start the charge test based on system configuration and battery status
                            BatteryData[i].ChargeTest = false;
                            // The charge test is only requested with AC power, a usable charge
                            // path, a safe temperature, no full-charge bit and less than 90%
                            // charge. For example, 4500 remaining of 5000 gives 90, which does not
                            // qualify. A FullChargeCapacity of 0 is not charge tested.
                            if ((ACPowerOn == true) &&
                                (BatteryData[i].MultiBatteryCharge == true) &&
                                (BatteryData[i].ChargeTempOk == true) &&
                                (BatteryData[i].FullChargeStatus == false) &&
                                (BatteryInfo[i].FullChargeCapacity != 0) &&
                                (((BatteryData[i].RemainingCapacity*100)/BatteryInfo[i].FullChargeCapacity) < 90))
                            {
                                //Full Charge not set
                                if (ACadapterOK)
                                {
                                    BatteryData[i].ChargeTest = true;
                                }
                            }

                            // Integer arithmetic in int. FullChargeCapacity 4000 and
                            // DesignCapacity 5000 give 100*4000/5000 = 80, then 80*95/100 = 76. A
                            // full-charge capacity of 6000 gives 120, then 114, which is capped to
                            // 100. The presence check required a non-zero DesignCapacity when it
                            // accepted this battery.
                            BatteryData[i].ChargeCapacity = (ushort)((100 * BatteryInfo[i].FullChargeCapacity / BatteryInfo[i].DesignCapacity) * 95 / 100);
                            if (BatteryData[i].ChargeCapacity > 100)
                            {
                                BatteryData[i].ChargeCapacity = 100;
                            }

                            BatteryData[i].FullCharge = false;
                            // Full means above 99% by integer division, so only a remaining
                            // capacity of at least the full-charge capacity counts as full, and a
                            // FullChargeCapacity of 0 never does.
                            if ((BatteryInfo[i].FullChargeCapacity != 0) && (((BatteryData[i].RemainingCapacity * 100) / BatteryInfo[i].FullChargeCapacity) > 99))
                            {
                                BatteryData[i].FullCharge = true;
                            }

                            // Cells reading 0 are treated as absent, and any other cell below 3000
                            // marks the battery deeply discharged. For example, readings of 3700,
                            // 2950, 0 and 0 set the flag through the second cell.
                            BatteryData[i].DeepDischarge = false;
                            if ((BatteryInfo[i].CellVoltage1 > 0) && (BatteryInfo[i].CellVoltage1 < 3000))
                            {
                                BatteryData[i].DeepDischarge = true;
                            }
                            if ((BatteryInfo[i].CellVoltage2 > 0) && (BatteryInfo[i].CellVoltage2 < 3000))
                            {
                                BatteryData[i].DeepDischarge = true;
                            }
                            if ((BatteryInfo[i].CellVoltage3 > 0) && (BatteryInfo[i].CellVoltage3 < 3000))
                            {
                                BatteryData[i].DeepDischarge = true;
                            }
                            if ((BatteryInfo[i].CellVoltage4 > 0) && (BatteryInfo[i].CellVoltage4 < 3000))
                            {
                                BatteryData[i].DeepDischarge = true;
                            }

                            // The native test receives the readings and every derived flag, and
                            // its return value replaces this pass's TestResult.
                            BatteryData[i].TestResult = BatteryFunctionalTest(BatteryInfo[i],
                                                                                ACPowerOn, 
                                                                                BatteryData[i].ChargeCapacity,
                                                                                BatteryData[i].ChargeTest,
                                                                                BatteryData[i].MultiBatteryCharge,
                                                                                BatteryData[i].ChargeTempOk,
                                                                                BatteryData[i].DeepDischarge,
                                                                                BatteryData[i].FullCharge);
                            // For example, a result of 0x25 masks to 0x20 and triggers another
                            // pass, while 0x05 masks to 0 and is kept.
                            if ((BatteryData[i].TestResult & 0xF0) != 0)
                            {
                                //Retry while any of the 0xF0 result bits is set
                                p.DebugPrint("Battery Test " + i + " Returned 0x" + Convert.ToString(BatteryData[i].TestResult,16) + " -- Retrying");
                                RetryTest = true;
                            }
                        }
                        else
                        {
                            // A battery slot without a usable battery, or whose read failed, also
                            // forces a retry, so a system reporting two slots with one battery
                            // always runs all four passes.
                            RetryTest = true;
                        }
                    }

                    // Decremented even after a pass that needs no retry. The pause uses the same
                    // test as the loop condition, so no pause follows the final pass.
                    RetryCount = RetryCount - 1;
                    if (RetryTest&&(RetryCount>0))
                    {
                        System.Threading.Thread.Sleep(5000);
                    }
                } while (RetryTest&&(RetryCount>0));

                // Taken after the last pass, so the logged duration includes the pauses between
                // passes.
                DateTime TestCompleted = DateTime.Now;

                // Final TestResult per slot: the last functional test result, or the read or
                // presence error for slots that were never tested.
                for (i = 0; i < p.SystemBatterySupport; i++)
                {
                    p.DebugPrint("Battery Test " + i + " Returned 0x" + Convert.ToString(BatteryData[i].TestResult, 16));
                }

                if (!p.CDM_Mode)
                {
                    //write to local Xml (text) file
                    p.GenerateXmlLogFile(BatteryCount, BatteryData, BatteryInfo, TestStarted, TestCompleted, ACPowerOn, ACadapterOK);
                }
                else
                {
                    //write to local Cdm (text) file
                    p.GenerateCdmLogFile(BatteryCount, BatteryData, BatteryInfo, TestStarted, TestCompleted, ACPowerOn, ACadapterOK);
                }
            }

            p.DebugPrint("Battery Test Complete");

            // The exit code and the CDM_EndTest status are 0 whatever the batteries' results,
            // which appear only in the logs.
            if (p.CDM_Mode)
            {
                CDM_EndTest(0);
            }

            return 0;
        }
    }
}
