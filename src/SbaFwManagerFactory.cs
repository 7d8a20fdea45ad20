/*
 * Picks one firmware manager per process from the platform that PlatformFeatureManager reports,
 * caches it, and hands it out through the ISbaFwManager interface. There are four implementations.
 * A stub answers nearly every query with a fixed success. A stub subclass checks the CPU
 * signature. A full manager reaches the firmware two ways: through native MEILib.dll calls, and
 * through a WS-Management connection to the local loopback address. A development subclass of the
 * full manager always reports a suitable machine. In the full manager, most public operations
 * follow the same steps: lazily open one shared WS-Man connection, compare the caller's
 * credentials with those that opened it, then run the firmware call through a retry helper. Enroll
 * creates the digest user whose name and password those later WS-Man calls connect with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;

using Intel.Manageability;
using Intel.Manageability.ACL;
using Intel.Manageability.AgentPresence;
using Intel.Manageability.AlarmClock;
using Intel.Manageability.Events;
using Intel.Manageability.Exceptions;
using Intel.Manageability.PowerPackages;
using Intel.SBA.Common.Unsafe;
using Intel.SBA.Utils;
using AclRealm = Intel.Manageability.ACL.Realm;

namespace SynoLor
{
    public static class SbaFwManagerFactory   // Factory
    {                                         // Singleton
        /// <summary>
        /// Volatile, so that the unlocked read in Instance sees a reference that was fully
        /// published inside the lock. Null means no manager has been accepted yet. Every failing
        /// branch of the switch leaves it null, so the next read of Instance runs the platform
        /// selection again.
        /// </summary>
        private static volatile ISbaFwManager _instance = null;
        private static readonly object SyncObject = new object();

        /// <summary>
        /// Double-checked locking. Two threads that both see null at first both reach the lock. The
        /// first builds and publishes the manager. The second then finds it set and returns the
        /// same object. Exceptions thrown while choosing a manager go straight to the caller and
        /// nothing is cached.
        /// </summary>
        public static ISbaFwManager Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }
                lock (SyncObject)
                {
                    if (_instance != null)
                    {
                        return _instance;
                    }

                    SbaLogger.Instance.SupportInfo("Getting SBA instance");
                    // The platform value alone picks the implementation. Only the SBT and
                    // CloverTrail branches probe the hardware before publishing; the stub and
                    // development managers are published without any check.
                    switch (PlatformFeatureManager.Instance.MyPlatform)
                    {
                        case Platform.Sbt:
                            SbaLogger.Instance.Info("ISbaFwManager Instance is SbtFwManager");
                            // The manager is published only after IsSbt accepts it, so no caller
                            // on the fast path gets a machine that fails the check, and a later
                            // call probes again.
                            ISbaFwManager sbtManager = new SbtFwManager();
                            Status st;
                            // If the probe returned a failure, the exception message carries that
                            // probe status. If the probe threw, IsSbt reports Success, so the
                            // message reads that way even though the machine was rejected.
                            if (!IsSbt(sbtManager, out st))
                            {
                                throw new InvalidOperationException(st.ToString());
                            }
                            _instance = sbtManager;
                            break;
                        // The CPU signature is tested before any manager is created. On a mismatch
                        // the break leaves _instance null, and the null check below turns that
                        // into the "Platform is not compliant" exception.
                        case Platform.CloverTrail:
                            SbaLogger.Instance.Info("ISbaFwManager Instance is CloverTrail");
                            if (!CvtFwManager.IsCloverTrail())
                            {
                                break;
                            }
                            _instance = new CvtFwManager();
                            break;
                        // Unsupported platforms get the stub. It reports an SBA machine that is
                        // already configured and succeeds on almost every call without touching
                        // hardware.
                        case Platform.UnSupportedPlatform:
                            SbaLogger.Instance.Info("ISbaFwManager Instance is StubbedFwManager");
                            _instance = new StubbedFwManager();
                            break;
                        // The development manager shares all the real firmware code of
                        // SbtFwManager but forces the SBA and vPro checks to true.
                        case Platform.TabletTest:
                            SbaLogger.Instance.Info("ISbaFwManager Instance is DevSbtFwManager");
                            _instance = new DevSbtFwManager();
                            break;
                        case Platform.Undefined:
                            throw new InvalidOperationException("Platform is undefined");
                        default:
                            throw new InvalidOperationException("No manager for platform");
                    }
                    // Only the CloverTrail branch can reach this point with no manager. Every
                    // other branch either assigns _instance or throws.
                    if (_instance == null)
                    {
                        throw new InvalidOperationException("Platform is not compliant");
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Returns true only when the probe itself returns Success and also sets its flag. A
        /// non-success probe status is passed out unchanged through returnStatus with false. An
        /// exception from the probe is swallowed, giving false with Success.
        /// </summary>
        private static bool IsSbt(ISbaFwManager manager, out Status returnStatus)
        {
            try
            {
                bool isSbaMachine = false;
                Status st = manager.IsSbaMachine(out isSbaMachine);
                returnStatus = st;
                if (st == Status.Success)
                {
                    return isSbaMachine;
                }
            }
            catch (Exception)
            {
                returnStatus = Status.Success;
            }
            return false;
        }

        #region Base Class Definition
        /// <summary>
        /// Shared hardware-identification helpers used by the managers. Chipset SKU comes from WMI
        /// Plug and Play device IDs. The vPro signature comes from raw SMBIOS tables. CPU name and
        /// signature come from Win32_Processor. It also checks whether the service named by
        /// LmServiceName is installed. None of these helpers talk to the firmware interfaces that
        /// SbtFwManager uses.
        /// </summary>
        private class BaseFwManager
        {
            /// <summary>
            /// SMBIOS structure type numbers that GetSmbiosFlags compares against the first byte of
            /// each structure. 127 is the end-of-table type that stops the walk.
            /// </summary>
            protected const int SMBIOS_INTEL_OEM_TYPE_130 = 130;
            protected const int SMBIOS_INTEL_OEM_TYPE_131 = 131;
            protected const int SMBIOS_END_OF_TABLE_TYPE = 127;
            /// <summary>
            /// IsVpro(byte[]) reads four bytes starting at offset 56 of one structure copy, so the
            /// copy must hold at least IntelVproTableSize (60) bytes before the signature is read.
            /// </summary>
            protected const int VPRO_SIG_LOCATION = 56;
            protected const int IntelVproTableSize = 60;
            protected const int MaxAgents = 16;//according to Intel spec
            /// <summary>
            /// Also used as the fallback inactivity timeout when the current power package cannot
            /// be read during enrollment.
            /// </summary>
            protected const int MaxIdleTimeout = 65535;//according to Intel spec
            /// <summary>
            /// LmsIsRunning makes at most this many status checks and sleeps CheckForLmsTimeout
            /// between them. With 10 checks and 15 s that is 9 sleeps, a wait of up to 135 s.
            /// </summary>
            protected const int CheckForLmsRetries = 10;
            protected const string LmServiceName = "LMS";
            /// <summary>
            /// Keys are substrings searched case-insensitively inside a PnP device ID. Full keys
            /// are bracketed by '&amp;', so "&amp;DEV_1E47&amp;" only matches that exact device
            /// field. The last key is an open prefix and matches any device field that begins with
            /// those characters.
            /// </summary>
            protected static readonly Dictionary<string, ChipsetSKU> SkuDic = new Dictionary<string, ChipsetSKU>(StringComparer.OrdinalIgnoreCase)
                                                                              {
                                                                                  {"&DEV_8C4E&", ChipsetSKU.Q87},
                                                                                  {"&DEV_8C4F&", ChipsetSKU.QM87},
                                                                                  {"&DEV_8C4C&", ChipsetSKU.Q85},
                                                                                  {"&DEV_8C50&", ChipsetSKU.B85},
                                                                                  {"&DEV_8C4A&", ChipsetSKU.H87},
                                                                                  {"&DEV_8C4B&", ChipsetSKU.HM87},
                                                                                  {"&DEV_8C41&", ChipsetSKU.MobileSuperSKU},
                                                                                  {"&DEV_8C42&", ChipsetSKU.DesktopSuperSKU},
                                                                                  {"&DEV_1E47&", ChipsetSKU.Q77},
                                                                                  {"&DEV_1E49&", ChipsetSKU.B75},
                                                                                  {"&DEV_1E55&", ChipsetSKU.QM77},
                                                                                  {"&DEV_1E56&", ChipsetSKU.QS77},
                                                                                  {"&DEV_1E57&", ChipsetSKU.HM77},
                                                                                  {"&DEV_1E58&", ChipsetSKU.UM77},
                                                                                  {"&DEV_9C43&", ChipsetSKU.LPT_Premium},
                                                                                  {"&DEV_9C45&", ChipsetSKU.LPT_Mainstream},
                                                                                  {"&DEV_1C", ChipsetSKU.CougarPoint}};//just a prefix

            /// <summary>
            /// A snapshot of the dictionary keys. GetSpecificSKU scans it in order, and the first
            /// key found in the ID decides the SKU.
            /// </summary>
            protected static readonly List<String> SkuKeys = new List<String>(SkuDic.Keys);

            protected static readonly SbaLogger Logger = SbaLogger.Instance;

            protected static readonly TimeSpan CheckForLmsTimeout = TimeSpan.FromSeconds(15);

            /// <summary>
            /// Enumerates every installed service and compares names with an exact, case-sensitive
            /// string match. It returns true when the service exists, whatever its running state;
            /// LmsIsRunning is the method that waits for it to run.
            /// </summary>
            public static bool IsLmsInstalled()
            {
                var ser = ServiceController.GetServices().Where(s => s.ServiceName == LmServiceName).FirstOrDefault();

                if (ser == null)
                {
                    return false;
                }

                return true;
            }

            public enum Core
            {
                i3,
                i5,
                i7,
                LessThani3,
                PreProduction
            }

            /// <summary>
            /// Lowercases the CPU name and tests substrings in a fixed order: "genuine", then "i3",
            /// "i5", "i7". The first hit wins. For example, a name containing "i5-3470" gives
            /// Core.i5, and a name that matches none of them gives LessThani3. Name must not be
            /// null, because ToLower is called on it directly.
            /// </summary>
            protected static Core GetCoreType(CPUInfo cpuInfo)
            {
                if (cpuInfo.Name.ToLower().Contains("genuine"))
                {
                    return Core.PreProduction;
                }

                // Core.i3.ToString() yields the lowercase member name "i3", so it can be compared
                // with the lowercased CPU name without further case handling.
                if (cpuInfo.Name.ToLower().Contains(Core.i3.ToString()))
                {
                    return Core.i3;
                }
                
                if (cpuInfo.Name.ToLower().Contains(Core.i5.ToString()))
                {
                    return Core.i5;
                }
                
                if (cpuInfo.Name.ToLower().Contains(Core.i7.ToString()))
                {
                    return Core.i7;
                }
               
                return Core.LessThani3;
            }

            protected enum ChipsetSKU
            {
                Q77,
                B75,
                QM77,
                HM77,
                UM77,
                QS77,
                MobileSuperSKU,
                DesktopSuperSKU,
                QM87,
                Q87,
                Q85,
                B85,
                H87,
                HM87,
                LPT_Premium,
                LPT_Mainstream,
                NotSupported,
                CougarPoint
            }

            /// <summary>
            /// An ID without "&amp;DEV_" is rejected at once. Otherwise the first matching key in
            /// SkuKeys is looked up. For example, an ID such as
            /// "PCI\VEN_XXXX&amp;DEV_1E47&amp;SUBSYS_..." contains "&amp;DEV_1E47&amp;" and maps to
            /// Q77. An ID with an unknown device field gives NotSupported.
            /// </summary>
            protected static ChipsetSKU GetSpecificSKU(string id)
            {
                if (!(id.IndexOf("&DEV_", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return ChipsetSKU.NotSupported;
                }

                // The filter is lazy, so the foreach stops at the first matching key without
                // testing the remaining keys.
                var lst = SkuKeys.Where(k => (id.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0));
                foreach (var idSku in lst)
                {
                    return SkuDic[idSku];
                }

                return ChipsetSKU.NotSupported;
            }

            /// <summary>
            /// Scans every PnP entity that WMI returns and stops at the first device whose ID maps
            /// to a known SKU. Devices lacking either a Caption or a PNPDeviceID are skipped. When
            /// no device matches, the result is NotSupported.
            /// </summary>
            protected static ChipsetSKU GetChipset()
            {
                var systemDevices = new ManagementObjectSearcher("Select * from Win32_PnPEntity").Get().Cast<ManagementObject>();

                var chipsetSku = ChipsetSKU.NotSupported;

                foreach (var curSystemDevice in systemDevices)
                {
                    var caption = curSystemDevice["Caption"] as string;
                    var id = curSystemDevice["PNPDeviceID"] as string;

                    if (caption == null || id == null) continue;

                    // The variable is overwritten on each pass, so only the SKU of the device that
                    // stops the loop is logged and returned.
                    chipsetSku = GetSpecificSKU(id);
                    if (chipsetSku == ChipsetSKU.NotSupported)
                    {
                        continue;
                    }
                    Logger.SupportInfo("The chipset is " + chipsetSku);
                    return chipsetSku;
                }
                return ChipsetSKU.NotSupported;
            }

            #region Get Vpro Information

            /// <summary>
            /// use wmi to load information from the Bios System Info
            /// </summary>

            protected bool IsVpro()
            {
                // Reads every raw SMBIOS table blob that WMI exposes under root\WMI and walks each
                // one with GetSmbiosFlags, looking for a type-131 structure carrying the
                // signature. Any failure, including indexing errors from a malformed blob, is
                // logged and reported as false instead of thrown.
                try
                {
                    var wmiBiosSearcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM MSSMBios_RawSMBiosTables");
                    foreach (ManagementObject currentWmiBios in wmiBiosSearcher.Get())
                    {
                        var bios = (byte[])currentWmiBios["SMBiosData"];
                        if (GetSmbiosFlags(SMBIOS_INTEL_OEM_TYPE_131, bios))
                        {
                            return true;
                        }
                    }
                    return false;
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    return false;
                }
            }

            /// <summary>
            /// Copies bytes 56 to 59 of one structure, decodes them as ASCII and compares them
            /// case-sensitively with "vPro". A null array or one shorter than 60 bytes gives false
            /// without reading the bytes. For example, a 40-byte structure is rejected before any
            /// index is touched.
            /// </summary>
            private bool IsVpro(byte[] smbiosFlags)
            {
                try
                {
                    var retVal = false;

                    if (smbiosFlags != null && smbiosFlags.Length >= IntelVproTableSize)
                    {
                        var signature = Encoding.ASCII.GetString(new[] { smbiosFlags[VPRO_SIG_LOCATION], smbiosFlags[VPRO_SIG_LOCATION + 1], smbiosFlags[VPRO_SIG_LOCATION + 2], smbiosFlags[VPRO_SIG_LOCATION + 3] });
                        if (signature.Equals("vPro"))
                        {
                            retVal = true;
                        }
                    }
                    return retVal;
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    return false;
                }
            }

            /// <summary>
            /// Walks SMBIOS structures laid end to end. Each structure starts with a type byte and
            /// a length byte for its formatted part, followed by a string set that ends in two zero
            /// bytes. For example, with i = 0, len = 4 and strings "ab" followed by 0,0 at bytes 6
            /// and 7, the inner loop stops at j = 2. That gives strEnd = 7, adds 8 to scanned, and
            /// puts the next structure at i = 8. A blob that ends without the zero pair makes the
            /// indexing run past the array and throw, which the caller's catch turns into false.
            /// </summary>
            private bool GetSmbiosFlags(int type, byte[] smbiosTableData)
            {
                var i = 0;
                var scanned = 0;
                while (scanned < smbiosTableData.Length)
                {
                    // The formatted length counts the header itself, so i + len is the first byte
                    // of the string set.
                    var len = smbiosTableData[i + 1];
                    int strEnd;
                    int j = 0;
                    while (true)
                    {
                        // Searches for the double zero that ends the string set. A structure with
                        // no strings still ends in two zeros right after the formatted part,
                        // giving j = 0.
                        if (smbiosTableData[i + len + j] == 0 && smbiosTableData[i + len + j + 1] == 0)
                        {
                            scanned = scanned + len + j + 2;
                            strEnd = len + j + 1;
                            break;
                        }
                        j++;
                    }

                    // The end-of-table test runs after the size is computed, so the end structure
                    // is measured but never compared with the wanted type.
                    if (smbiosTableData[i] == SMBIOS_END_OF_TABLE_TYPE)
                    {
                        break;
                    }

                    if (smbiosTableData[i] == type)
                    {
                        // The copy holds the formatted part and the strings up to the first of the
                        // two closing zeros. That is enough for the 60-byte check when the
                        // formatted part is long enough.
                        var tableData = new byte[strEnd];
                        Array.Copy(smbiosTableData, i, tableData, 0, strEnd);
                        if (IsVpro(tableData))
                        {
                            return true;
                        }
                    }
                    // strEnd is the offset of the second closing zero, so adding one lands on the
                    // type byte of the next structure.
                    i += strEnd + 1;
                }
                return false;
            }
            #endregion Get Vpro Information

            #region CPU Related Methods

            /// <summary>
            /// Reads only the first Win32_Processor instance. First() throws when WMI returns none,
            /// and the cast to string throws if a property holds a non-string value.
            /// </summary>
            public static CPUInfo GetCpuInfo()
            {
                var cpu = new ManagementObjectSearcher("select * from Win32_Processor").Get().Cast<ManagementObject>().First();
                var cpuInfo = new CPUInfo
                {
                    ID = (string)cpu["ProcessorId"],
                    Name = (string)cpu["Name"]
                };

                cpuInfo.core = GetCoreType(cpuInfo);
                Logger.SupportInfo("The CPU core is " + cpuInfo.core);
                return cpuInfo;
            }

            public struct CPUInfo
            {
                public string ID;//EAX - Version Information
                public string Name;//Name
                public Core core;
            };

            /// <summary>
            /// ProcessorId is parsed as hexadecimal into 64 bits, and the cast keeps only the low
            /// 32 bits. For example, "BFEBFBFF000306A9" keeps 0x000306A9. A 16-digit value with its
            /// top bit set parses as a negative Int64 instead of overflowing, so the low half is
            /// still kept.
            /// </summary>
            protected static int GetEax(CPUInfo cpuInfo)
            {
                var res = Int64.Parse(cpuInfo.ID, NumberStyles.AllowHexSpecifier);
                //EAX contains most of the required CPU Feature bits & in a 32 bit foramt

                return (int)res;
            }

            /// <summary>
            /// Extracts three 4-bit fields from the low 32 bits and requires all three to equal the
            /// arguments. Stepping and the other bits are ignored. Worked example: 0x000306A9 gives
            /// model 0xA (10), family 6 and extended model 3, so it matches only the arguments (10,
            /// 6, 3).
            /// </summary>
            protected static bool IsCpu(CPUInfo cpuInfo, int otherModelNumber, int otherFamilyCode, int otherExtendedModel)
            {
                int lowerBit = GetEax(cpuInfo);

                //Bit field mapping of EAX (Version Information) 

                const int modelMask = 0x0F;
                const int familyCodeMask = 0x0F;
                const int extendedModelMask = 0x0F;

                //get model number(bits 4~7)
                var modelNumber = (lowerBit >> 4) & modelMask;
                //get family code (bits 8~11)
                var familyCode = (lowerBit >> 8) & familyCodeMask;
                //get extended model (bits 16~19)
                var extendedModel = (lowerBit >> 16) & extendedModelMask;

                if ((modelNumber == otherModelNumber) &&
                    (familyCode == otherFamilyCode) && (extendedModel == otherExtendedModel))
                {
                    return true;
                }
                return false;
            }

            #endregion
        }
        #endregion Base Class Definition

        #region Stubbed Manager
        /// <summary>
        /// Answers nearly every query with a fixed value and does no firmware or network I/O. It
        /// reports an SBA machine that is not vPro and is already configured. It reports
        /// provisioning mode None and power package Sx, returns empty agent, alarm and log lists,
        /// and returns null realms. Methods that take credentials or names still reject malformed
        /// input the same way SbtFwManager does. The virtual methods let CvtFwManager change only
        /// what differs.
        /// </summary>
        private class StubbedFwManager : BaseFwManager, ISbaFwManager
        {
            public virtual Status IsSbaMachine(out bool isSbaMachine)
            {
                isSbaMachine = true;
                return Status.Success;
            }

            public virtual Status IsVProMachine(out bool isVProMachine)
            {
                isVProMachine = false;
                return Status.Success;
            }

            public virtual Status IsFwConfigured(out bool isFwConfigured)
            {
                isFwConfigured = true;
                return Status.Success;
            }

            public virtual Status IsWsmanConfigured(Credentials sbaCred)
            {
                return Status.Success;
            }

            public virtual Status Enroll(Credentials adminCred, Credentials sbaCred)
            {
                return Status.Success;
            }

            public virtual Status UnConfigure()
            {
                return Status.Success;
            }

            /// <summary>
            /// Leaves the list null instead of empty. Callers that enumerate it must test for null,
            /// unlike with the SBT manager, which always returns a list.
            /// </summary>
            public virtual Status GetRequiredRealms(out List<Realm> realms)
            {
                realms = null;
                return Status.Success;
            }

            /// <summary>
            /// Not virtual, and it ignores the power package argument. Its result is whatever
            /// IsWsmanConfigured returns, so an override of that method changes this one too.
            /// </summary>
            public Status VerifyAccount(Credentials sbaCred, PowerPackage requieredPowerPackage)
            {
                return IsWsmanConfigured(sbaCred);
            }

            public virtual Status SynchNetworkTime(Credentials sbaCred)
            {
                return Status.Success;
            }

            public virtual Status CreateOrUpdateAlarmClockSettings(Credentials sbaCred, AlarmClockSettings alarmClockSettings)
            {
                return Status.Success;
            }

            public virtual Status UpgradeSbaAlarmClockNames(Credentials sbaCred, Version prevVersion)
            {
                return Status.Success;
            }

            public virtual Status DisableAlarmClockSettings(Credentials sbaCred, string alarmClockSettingsName)
            {
                return Status.Success;
            }

            public virtual Status GetPowerPackage(Credentials sbaCred, out PowerPackage powerPackage)
            {
                powerPackage = PowerPackage.Sx;
                return Status.Success;
            }

            public virtual Status GetAllAlarmClockSettings(Credentials sbaCred, out List<AlarmClockSettings> allAlarmClockSettings)
            {
                allAlarmClockSettings = new List<AlarmClockSettings>();
                return Status.Success;
            }

            /// <summary>
            /// The checks mirror SbtFwManager, so invalid input fails the same way on every
            /// platform even though nothing is stored.
            /// </summary>
            public virtual Status CreateOrUpdateAgentDefinition(Credentials sbaCred, Agent agentData, bool selfMonitoring)
            {
                if (sbaCred == null || !sbaCred.Ready || (agentData == null) || !agentData.Valid)
                {
                    return Status.WsManInvalidInput;
                }

                return Status.Success;
            }

            /// <summary>
            /// Names longer than Agent.MaxApplicationNameLength are rejected here, as in the
            /// firmware-backed version.
            /// </summary>
            public virtual Status DeleteAgent(Credentials sbaCred, string applicationName)
            {
                if (sbaCred == null || !sbaCred.Ready || String.IsNullOrEmpty(applicationName) || applicationName.Length > Agent.MaxApplicationNameLength)
                {
                    return Status.WsManInvalidInput;
                }

                return Status.Success;
            }

            public virtual Status DeleteAllAgents(Credentials sbaCred)
            {
                if (sbaCred == null || !sbaCred.Ready)
                {
                    return Status.WsManInvalidInput;
                }

                return Status.Success;
            }

            public virtual Status GetAllAgents(Credentials sbaCred, out List<Agent> agents)
            {
                agents = new List<Agent>();
                return Status.Success;
            }

            public virtual Status StartPresence(Credentials sbaCred, string applicationName)
            {
                if (sbaCred == null || !sbaCred.Ready || String.IsNullOrEmpty(applicationName) || applicationName.Length > Agent.MaxApplicationNameLength)
                {
                    return Status.WsManInvalidInput;
                }

                return Status.Success;
            }

            public Status GetFwLogs(Credentials sbaCred, out List<Record> records)
            {
                records = new List<Record>();
                return Status.Success;
            }

            public virtual Status ShutdownPresence(Credentials sbaCred, string applicationName)
            {
                if (sbaCred == null || !sbaCred.Ready || string.IsNullOrEmpty(applicationName) || applicationName.Length > Agent.MaxApplicationNameLength)
                {
                    return Status.WsManInvalidInput;
                }

                return Status.Success;
            }

            public virtual Status GetProvisioningMode(out ProvisioningMode provisioningMode)
            {
                provisioningMode = ProvisioningMode.None;
                return Status.Success;
            }

            /// <summary>
            /// Writes zeros to all four outputs and returns LmsIsNotInstalled rather than Success.
            /// This is one of the few stub methods that reports a failure.
            /// </summary>
            public Status GetHeciVersion(ref UInt32 majorHeciVersion, ref UInt32 minorHeciVersion, ref UInt32 heciHotfixVersion,
                ref UInt32 heciBuildVersion)
            {
                majorHeciVersion = 0;
                minorHeciVersion = 0;
                heciHotfixVersion = 0;
                heciBuildVersion = 0;
                return Status.LmsIsNotInstalled;
            }
        }
        #endregion StubbedFwManager

        #region CVT Manager
        /// <summary>
        /// Behaves like the stub except for the SBA check, which tests the CPU signature, and the
        /// power package, which is S0ix.
        /// </summary>
        private class CvtFwManager : StubbedFwManager
        {
            /// <summary>
            /// Compared by IsCpu with the model, family and extended-model fields of the processor
            /// signature.
            /// </summary>
            private const int CvtModelNumber = 5;
            private const int CvtFamilyCode = 6;
            private const int CvtExtendedModel = 3;

            /// <summary>
            /// Always returns Success, so a non-matching CPU is reported only through the flag.
            /// Exceptions from the WMI CPU query propagate to the caller.
            /// </summary>
            public override Status IsSbaMachine(out bool isSbaMachine)
            {
                isSbaMachine = IsCloverTrail();
                return Status.Success;
            }

            /// <summary>
            /// Called by the factory before it creates this manager and again by IsSbaMachine. When
            /// the platform's tablet-testing switch is on, it returns true before any WMI query
            /// runs.
            /// </summary>
            public static bool IsCloverTrail()
            {
                if (PlatformFeatureManager.Instance.TabletTesting())
                {
                    return true;
                }

                var cpuInfo = GetCpuInfo();
                return IsCpu(cpuInfo, CvtModelNumber, CvtFamilyCode, CvtExtendedModel);
            }

            public override Status GetPowerPackage(Credentials sbaCred, out PowerPackage powerPackage)
            {
                powerPackage = PowerPackage.S0ix;
                return Status.Success;
            }
        }
        #endregion CVT Manager

        #region SBT Manager
        /// <summary>
        /// Firmware-backed manager with two channels. The first is native MEI calls in
        /// NativeMethods, each made under MeiSyncObject, with their codes mapped through Mei2Sba.
        /// The second is WS-Man through _amt, which InitWsManConnection opens with caller
        /// credentials. The connection fields act as a cache: while _wsmanInitiated is true, later
        /// calls reuse _amt and are checked against _connectionCredentials. Clearing the flag, as
        /// Enroll, UnConfigure and VerifyAccount do, makes the next call reconnect with the
        /// credentials it brings.
        /// </summary>
        private class SbtFwManager : BaseFwManager, ISbaFwManager
        {
            #region members

            /// <summary>
            /// Connection details used to build _amt. Replaced together with _amt by
            /// InitWsManConnection.
            /// </summary>
            private ConnectionInfoEX _ci;
            private IAMTInstance _amt;
            private bool _wsmanInitiated;
            /// <summary>
            /// Whoever opens the connection sets these. Afterwards AuthorizedSbaFwUser accepts only
            /// callers presenting the same user name and password.
            /// </summary>
            private Credentials _connectionCredentials;
            /// <summary>
            /// Cached firmware major version. Zero means not yet read, so
            /// GetMajorCoreVersionUsingMei asks the firmware again.
            /// </summary>
            private UInt32 _majorCoreVersion;
            /// <summary>
            /// These four strings are matched against exception messages in
            /// ConvertExcpetionTriggeredByWsManCallToSynoLorStatus to turn generic manageability
            /// errors into specific statuses.
            /// </summary>
            private const string UnauthorizedWsMan = "HTTP status 401";
            private const string AdditionalUnauthorizedWsMan = "Unauthorized";
            private const string CredentialsProblem = "Problem with credentials";
            private const string InvalidAlarmClockInput = "please ensure the time and the interval are valid";
            private const string InvalidPassword = "InvalidPassword";
            private const int DefaultAlarmClockId = 0;

            /// <summary>
            /// Cached HECI version parts. A zero major version counts as not yet read.
            /// </summary>
            private UInt32 _majorHeciVersion;
            private UInt32 _minorHeciVersion;
            private UInt32 _heciHotfixVersion;
            private UInt32 _heciBuildVersion;

            /// <summary>
            /// Static, so native calls from every manager object in the process are serialized, not
            /// just calls made through one instance.
            /// </summary>
            private static readonly object MeiSyncObject = new object();

            #endregion members

            #region MeiDll Interface

            /// <summary>
            /// Both MeiRetryIfFail and WsmanRetryIfFail pass these same values to
            /// FwOperationRetryer.
            /// </summary>
            private const int FwNumOfRetries = 5;
            private static readonly TimeSpan FwRetryTimeout = TimeSpan.FromSeconds(6);
            /// <summary>
            /// Status codes returned by the native functions. Values not listed here are still cast
            /// to this enum and then fall through to MeiDllInternalError in
            /// ConvertMeiStatusToSynoLorStatus.
            /// </summary>
            private enum MeiDllStatus
            {
                //MeiWrp.dll statuses
                Success = 0x0,
                InvalidParameter = 0x8001,
                MemoryAllocationError = 0x8002,
                AmtConnectionError = 0x8003,
                AmtInternalError = 0x8004,
                AmtReturnMalformedData = 0x8005,
                AmtReturnStatusNotFound = 0x8006,
                AmtReturnStatusNotReady = 0x8007,
                AmtReturnStatusBlockingComponent = 0x8008,
            }
            /// <summary>
            /// Maps each known native code to the interface's Status. The conversion depends on
            /// this table, so a native code added to the enum also needs an entry here.
            /// </summary>
            private static readonly Dictionary<MeiDllStatus, Status> Mei2Sba = new Dictionary<MeiDllStatus, Status>
                                                                                {
                                                                                    {MeiDllStatus.Success, Status.Success},
                                                                                    {MeiDllStatus.InvalidParameter, Status.MeiDllInvalidParameter},
                                                                                    {MeiDllStatus.MemoryAllocationError, Status.MeiDllMemoryAllocationError},
                                                                                    {MeiDllStatus.AmtConnectionError, Status.MeiDllFwConnectionError},
                                                                                    {MeiDllStatus.AmtInternalError, Status.MeiDllInternalError},
                                                                                    {MeiDllStatus.AmtReturnMalformedData, Status.MeiDllFwReturnMalformedData},
                                                                                    {MeiDllStatus.AmtReturnStatusNotFound, Status.MeiDllFwReturnStatusNotFound},
                                                                                    {MeiDllStatus.AmtReturnStatusNotReady, Status.MeiDllFwReturnStatusNotReady},
                                                                                    {MeiDllStatus.AmtReturnStatusBlockingComponent, Status.MeiDllFwReturnStatusBlockingComponent}
                                                                                };

            /// <summary>
            /// MEI_GetSystemSku returns a number that Enum.Parse turns into this enum by position,
            /// so NoBrand is 0 through LocalMng at 4. Reordering the members changes how firmware
            /// values are read.
            /// </summary>
            private enum AmtBrands
            {
                NoBrand,
                Full,
                StandardMng,
                L3Mng,
                LocalMng
            }

            /// <summary>
            /// Filled the same way from the CPU value of MEI_GetSystemSku, by position from
            /// Unidentified at 0 through type_dont_care at 7.
            /// </summary>
            private enum AmtCpuBrands
            {
                Unidentified,
                Core,
                Vpro,
                Pentium,
                Celeron,
                Xeon,
                Xeon_vpro,
                type_dont_care
            }

            /// <summary>
            /// Numeric provisioning states. IsFwConfigured treats only Post (2) as configured.
            /// </summary>
            private enum AmtProvisioningStates
            {
                Pre,
                In,
                Post
            }

            /// <summary>
            /// Numeric provisioning modes. GetProvisioningMode translates them, and None (0) is the
            /// value passed to MEI_UnProvision.
            /// </summary>
            private enum AmtProvisioningModes
            {
                None,
                Enterprise,
                Smb
            }

            /// <summary>
            /// P/Invoke entry points into MEILib.dll, named with a relative path. A missing
            /// library, a wrong architecture or a missing export shows up as an exception on the
            /// first call. ConvertExcpetionTriggeredByMeiCallToSynoLorStatus turns that exception
            /// into a specific status.
            /// </summary>
            private static class NativeMethods
            {
                private const string MeiLibDll = ".\\MEILib.dll";

                /// <summary>
                /// The native side writes into the two buffers, so callers must give them capacity
                /// first; GetLocalSystemAccountUsingMei uses 33 characters each.
                /// </summary>
                [DllImport(MeiLibDll, EntryPoint = "MEI_GetLocalSystemAccount")]
                internal static extern UInt32 MEI_GetLocalSystemAccount(
                    StringBuilder username,
                    StringBuilder password);


                [DllImport(MeiLibDll, EntryPoint = "MEI_UnProvision")]
                internal static extern UInt32 MEI_UnProvision(UInt32 provisioningMode);


                /// <summary>
                /// The bool is passed by reference with default interop marshalling, which is the
                /// 4-byte Win32 BOOL.
                /// </summary>
                [DllImport(MeiLibDll, EntryPoint = "MEI_IsAlarmClockSupported")]
                internal static extern UInt32 MEI_IsAlarmClockSupported(ref bool supported);


                /// <summary>
                /// The first output feeds AmtBrands and the second feeds AmtCpuBrands in
                /// GetSystemBrandUsingMei.
                /// </summary>
                [DllImport(MeiLibDll, EntryPoint = "MEI_GetSystemSku")]
                internal static extern UInt32 MEI_GetSystemSku(ref UInt32 sku, ref UInt32 cpu);

                [DllImport(MeiLibDll, EntryPoint = "MEI_GetProvisioningState")]
                internal static extern UInt32 MEI_GetProvisioningState(ref UInt32 state);

                [DllImport(MeiLibDll, EntryPoint = "MEI_GetSystemMajorCoreVersion")]
                internal static extern UInt32 MEI_GetSystemMajorCoreVersion(ref UInt32 majorCoreVersion);

                [DllImport(MeiLibDll, EntryPoint = "MEI_GetProvisioningMode")]
                internal static extern UInt32 MEI_GetProvisioningMode(ref UInt32 mode);

                [DllImport(MeiLibDll, EntryPoint = "MEI_GetHeciVersion")]
                internal static extern UInt32 MEI_GetHeciVersion(ref UInt32 heciMajorVersion, ref UInt32 heciMinorVersion,
                    ref UInt32 heciHotfixNumber, ref UInt32 heciBuildNumber);
            }

            #endregion MeiDll Interface

            #region IsSbaMachine

            /// <summary>
            /// Construction touches no hardware, so the factory can create the object and then
            /// probe it through IsSbaMachine.
            /// </summary>
            public SbtFwManager()
            {
            }

            /// <summary>
            /// Milliseconds that HostBasedConfigPowerPackageAndCreateSbaFwUser waits after Setup
            /// before reconnecting with the admin credentials.
            /// </summary>
            private const int SleepRequiredAfterWsmanSetupTimeout = 6000;

            /// <summary>
            /// Runs in order: the admin check, the firmware and CPU brand via MEI, the CPU name via
            /// WMI, the CPU brand rule, the firmware brand rule, then the version and alarm-clock
            /// support. A machine that fails a rule gets Success with false. A failed firmware call
            /// returns its own status. An exception anywhere becomes IsSbaInternalError. Example:
            /// an i5 name, brand Full, major version 9 and alarm support give true.
            /// </summary>
            public virtual Status IsSbaMachine(out bool isSbaMachine)
            {
                Logger.Info("Starting IsSbaMachine");
                isSbaMachine = false;

                try
                {
                    // Non-admin processes stop here before any native call is made.
                    if (!ProcessUtils.IsUserAdmin)
                    {
                        return Status.UnAuthorizedSystemUser;
                    }

                    AmtBrands brand = AmtBrands.NoBrand;
                    AmtCpuBrands cpuBrand = AmtCpuBrands.Unidentified;

                    // The out values are captured by the lambda. After retries they hold what the
                    // last attempt wrote.
                    Status st = MeiRetryIfFail(
                        "GetSystemBrandUsingMei",
                        () => GetSystemBrandUsingMei(out brand, out cpuBrand));

                    if (st != Status.Success)
                    {
                        Logger.Error("Fail to GetSystemBrandUsingMei");
                        return st;
                    }

                    CPUInfo curCPUInfo = GetCpuInfo();
                    if (curCPUInfo.ID != null && curCPUInfo.Name != null)
                    {
                        string curCpuInfoAsString = String.Format("Cpu info(using windows api): ID={0} , Name={1} , Core={2}",  curCPUInfo.ID, curCPUInfo.Name, curCPUInfo.core);
                        Logger.Info(curCpuInfoAsString); 
                    }
                    else
                    {
                        Logger.Info("cpuInfo ID or Name is null");
                    }

                    // The CPU brand from firmware is consulted only when the WMI name does not
                    // classify as i3, i5, i7 or pre-production. Then only the Vpro and Core brands
                    // pass.
                    if (curCPUInfo.core == Core.LessThani3)
                    {
                        Logger.Info("Cpu Brand is : " + cpuBrand);
                        if (cpuBrand != AmtCpuBrands.Vpro &&
                            cpuBrand != AmtCpuBrands.Core)
                        {
                            Logger.Error("Cpu Brand " + cpuBrand + " not suitable to SBA");
                            return Status.Success;
                        }
                    }


                    Logger.Info("System Brand is : " + brand);
                    if (brand == AmtBrands.NoBrand)
                    {
                        Logger.Error("ME Brand " + brand + " not suitable to SBA");
                        return Status.Success;
                    }

                    // Seeded from the cache. GetMajorCoreVersionUsingMei returns a nonzero cached
                    // value at once without a native call.
                    UInt32 majorCoreVersion = _majorCoreVersion;
                    st = MeiRetryIfFail(
                        "GetMajorCoreVersionUsingMei",
                        () => GetMajorCoreVersionUsingMei(out majorCoreVersion));

                    if (st != Status.Success)
                    {
                        Logger.Error("Core version " + majorCoreVersion + " is Unknown");
                        return st;
                    }
                    Logger.Info("ME Version is : " + majorCoreVersion);

                    // Both conditions must hold. A version of 8 or more without alarm-clock
                    // support still leaves the flag false with Success.
                    if (majorCoreVersion >= 8 && IsFwSupportSbaFeatures())
                    {
                        Logger.Info("This machine is SBA compatible");
                        isSbaMachine = true;
                        return Status.Success;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("IsSbaMachine caught exception");
                    Logger.Error(ex);
                    return Status.IsSbaInternalError;
                }

                return Status.Success;
            }

            /// <summary>
            /// Only the flag decides the result. The native status code is not examined, so a
            /// failing call that leaves the flag false counts as unsupported. Load failures are
            /// logged and also give false.
            /// </summary>
            private static bool IsFwSupportSbaFeatures()
            {
                var supported = false;
                try
                {
                    lock (MeiSyncObject)
                    {
                        NativeMethods.MEI_IsAlarmClockSupported(ref supported);
                    }
                    Logger.Info("MEI supports Alarm Clock:" + supported);
                    return supported;
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
                return false;
            }

            /// <summary>
            /// Uses the firmware brand, not the SMBIOS signature that BaseFwManager.IsVpro reads.
            /// Full, L3Mng and StandardMng count as vPro. NoBrand and LocalMng do not, and they
            /// still return Success.
            /// </summary>
            public virtual Status IsVProMachine(out bool isVProMachine)
            {
                isVProMachine = false;

                if (!ProcessUtils.IsUserAdmin)
                {
                    return Status.UnAuthorizedSystemUser;
                }

                AmtBrands brand = AmtBrands.NoBrand;
                AmtCpuBrands cpuBrand = AmtCpuBrands.Unidentified;

                Status st = MeiRetryIfFail(
                    "GetSystemBrandUsingMei",
                    () => GetSystemBrandUsingMei(out brand, out cpuBrand));

                if (st != Status.Success)
                {
                    return st;
                }

                if (brand != AmtBrands.Full && brand != AmtBrands.L3Mng && brand != AmtBrands.StandardMng)
                {
                    return Status.Success;
                }

                isVProMachine = true;

                return Status.Success;
            }

            /// <summary>
            /// The flag is computed even when the call fails. state then keeps 0 (Pre) or whatever
            /// the last attempt wrote, so a failure normally reports false alongside the error
            /// status.
            /// </summary>
            public Status IsFwConfigured(out bool isFwConfigured)
            {
                isFwConfigured = false;

                if (!ProcessUtils.IsUserAdmin)
                {
                    return Status.UnAuthorizedSystemUser;
                }
                UInt32 state = 0;

                Status retVal = MeiRetryIfFail(
                    "GetProvisioningStateUsingMei",
                    () => GetProvisioningStateUsingMei(out state));

                isFwConfigured = (state == (UInt32)AmtProvisioningStates.Post);

                return retVal;
            }

            /// <summary>
            /// Opens the shared connection only if none exists. After that the check is the
            /// comparison with the stored credentials, so once a connection is open, different
            /// credentials fail here without another firmware round trip.
            /// </summary>
            public Status IsWsmanConfigured(Credentials sbaCred)
            {
                if (sbaCred == null || !sbaCred.Ready)
                {
                    return Status.WsManInvalidInput;
                }

                Status st = InitGeneralWsmanConnection(sbaCred);
                if (st != Status.Success)
                {
                    return st;
                }

                return AuthorizedSbaFwUser(sbaCred);
            }

            #endregion IsSbaMachine

            #region Enroll

            /// <summary>
            /// Enrollment runs in a fixed order and stops at the first failure. First it checks
            /// that both credentials are strong, that the conditions have not expired, that the
            /// caller is admin, that the service is running, that this is an SBA machine and that
            /// it is still unconfigured. Then it reads the local system account from MEI and
            /// performs host-based setup with it. Finally it syncs network time with the new SBA
            /// account.
            /// </summary>
            public Status Enroll(Credentials adminCred, Credentials sbaCred)
            {
                if (!IsCredentialStrong(adminCred) || !IsCredentialStrong(sbaCred))
                {
                    return Status.WsManInvalidInput;
                }

                if (Conditions.IsExpired())
                {
                    return Status.Expired;
                }

                if (!ProcessUtils.IsUserAdmin)
                {
                    return Status.UnAuthorizedSystemUser;
                }

                if (!LmsIsRunning())
                {
                    return Status.WsManManageabilityError;
                }

                bool isSbaMachine;
                // IsSbaMachine is virtual, so DevSbtFwManager skips the hardware check here while
                // keeping every other step.
                Status st = IsSbaMachine(out isSbaMachine);
                if (st != Status.Success)
                {
                    return st;
                }

                if (!isSbaMachine)
                {
                    return Status.MachineDoesNotSupportSba;
                }

                bool isConfigured;
                st = IsFwConfigured(out isConfigured);
                if (st != Status.Success)
                {
                    return st;
                }

                if (isConfigured)
                {
                    return Status.MachineIsAlreadyConfigured;
                }

                // Assigned inside the retry lambda. It stays null unless a native call succeeded.
                Credentials localCred = null;

                st = MeiRetryIfFail(
                    "GetLocalSystemAccountUsingMei",
                    () => GetLocalSystemAccountUsingMei(out localCred));
                if (st != Status.Success)
                {
                    return st;
                }

                st = HostBasedConfigPowerPackageAndCreateSbaFwUser(localCred, adminCred, sbaCred);
                if (st != Status.Success)
                {
                    return st;
                }

                // Clears the cached connection so that SynchNetworkTime reconnects with sbaCred.
                // That makes sbaCred the stored credentials, so its own authorization check then
                // passes.
                _wsmanInitiated = false;
                st = SynchNetworkTime(sbaCred);
                if (st == Status.Success)
                {
                    Logger.SupportInfo(SupportInfo.FwProvisionSuccess);
                }
                return st;
            }
			 
            /// <summary>
            /// Requires admin rights and a machine in the Post state. An unconfigured machine
            /// returns MachineIsAlreadyUnconfigured instead of calling the firmware.
            /// </summary>
            public Status UnConfigure()
            {
                if (!ProcessUtils.IsUserAdmin)
                {
                    return Status.UnAuthorizedSystemUser;
                }
                bool isConfigured = false;
                Status st = IsFwConfigured(out isConfigured);
                if (st != Status.Success)
                {
                    return st;
                }

                if (!isConfigured)
                {
                    return Status.MachineIsAlreadyUnconfigured;
                }

                st = MeiRetryIfFail(
                    "UnprovisionUsingMei",
                    UnprovisionUsingMei);

                // The connection is dropped whatever the result, so the next WS-Man operation
                // reconnects rather than reusing one opened before the unprovision attempt.
                _wsmanInitiated = false;
                if (st == Status.Success)
                {
                    Logger.SupportInfo(SupportInfo.FwUnProvisionSuccess);
                }
                else
                {
                    Logger.SupportInfo(SupportInfo.FWUnProvisionFails);
                }
                return st;
            }


            /// <summary>
            /// Returns a fresh list built from RequiredRealms, projected to the interface's Realm
            /// type. Changing the list does not affect the source.
            /// </summary>
            public Status GetRequiredRealms(out List<Realm> realms)
            {
                realms = RequiredRealms.Select<AclRealm, Realm>(rr => rr).ToList();
                return Status.Success;
            }

            /// <summary>
            /// Checks that an account can serve SBA. It can connect, its firmware digest user holds
            /// every required realm, and the firmware's power package equals the one requested.
            /// Each failed check is logged and reported as InsufficientPrivileges, except
            /// connection and authorization failures, which keep their own status.
            /// </summary>
            public Status VerifyAccount(Credentials sbaCred, PowerPackage requieredPowerPackage)
            {
                if (sbaCred == null || !sbaCred.Ready)
                {
                    return Status.WsManInvalidInput;
                }

                // Forces a reconnect with the supplied credentials. The comparison just below then
                // checks sbaCred against itself, so wrong credentials can only show up when the
                // following WS-Man calls fail and their exception is converted to a status.
                _wsmanInitiated = false;

                Status st = InitGeneralWsmanConnection(sbaCred);

                if (st != Status.Success)
                {
                    return st;
                }

                if (AuthorizedSbaFwUser(sbaCred) == Status.UnAuthorizedSbaFwUser)
                {
                    return Status.UnAuthorizedSbaFwUser;
                }

                List<AclRealm> fwRealms = null;
                st = WsmanRetryIfFail("GetCurrentRealms",
                    () => GetCurrentRealms(out fwRealms));

                if (st != Status.Success)
                {
                    return st;
                }

                // Extra realms on the firmware user are allowed; only required realms that are
                // absent count. The query is lazy and is evaluated once by Any and again when the
                // names are logged.
                var missingRealms = RequiredRealms.Where((reqRealm) => !fwRealms.Contains(reqRealm));
                var isAnyMissing = missingRealms.Any();
                if (isAnyMissing)
                {
                    StringBuilder realmsAsString = new StringBuilder();
                    missingRealms.ToList().ForEach(realm => realmsAsString.Append(" " + realm));

                    SbaLogger.Instance.Error(String.Format("Cannot set integration account -  realms are missing {0}", realmsAsString));
                    return Status.InsufficientPrivileges;
                }

                PowerPackage tmpPowerPackage = PowerPackage.S0;
                st = WsmanRetryIfFail("GetPowerPackageUsingWsman",
                    () => GetPowerPackageUsingWsman(out tmpPowerPackage));

                if (st != Status.Success)
                {
                    return st;
                }

                // GetPowerPackageUsingWsman yields only Sx or S0, so any other requested package
                // never matches.
                if (tmpPowerPackage != requieredPowerPackage)
                {
                    SbaLogger.Instance.Error(String.Format("Cannot set integration account -  the power package is not supported {0}", tmpPowerPackage));
                    return Status.InsufficientPrivileges;
                }

                return Status.Success;
            }

            #endregion Enroll

            #region Sync network time

            /// <summary>
            /// Connects if needed, requires the stored credentials, then asks the firmware to set
            /// its network time to UTC through the retry helper.
            /// </summary>
            public Status SynchNetworkTime(Credentials sbaCred)
            {
                if (sbaCred == null || !sbaCred.Ready)
                {
                    return Status.WsManInvalidInput;
                }

                Status st = InitGeneralWsmanConnection(sbaCred);
                if (st != Status.Success)
                {
                    return st;
                }

                if (AuthorizedSbaFwUser(sbaCred) == Status.UnAuthorizedSbaFwUser)
                {
                    return Status.UnAuthorizedSbaFwUser;
                }
                return SynchNetworkTimeUsingWsManWithRetrier();
            }

            #endregion Sync network time

            #region Alarm clock
            #region internal alarm clock (sba alarm clock)

            /// <summary>
            /// Reads the existing SBA alarms first. That call also connects and authorizes. The
            /// write is allowed when the name already exists, which is an update, or when the count
            /// is below AlarmClockSettings.MaxAlarmClockSettings. A new name with a full list
            /// returns MaxLimitReached without calling the firmware.
            /// </summary>
            public Status CreateOrUpdateAlarmClockSettings(Credentials sbaCred, AlarmClockSettings alarmClockSettings)
            {
                if (sbaCred == null || !sbaCred.Ready || alarmClockSettings == null || !alarmClockSettings.Valid)
                {
                    return Status.WsManInvalidInput;
                }

                Status st = InitGeneralWsmanConnection(sbaCred);
                if (st != Status.Success)
                {
                    return st;
                }

                List<AlarmClockSettings> allAlarmClockSettings;
                st = GetAllAlarmClockSettings(sbaCred, out allAlarmClockSettings);
                if (st != Status.Success)
                {
                    return st;
                }

                // The count comes from the prefix-filtered list that GetAllAlarmClockSettings
                // returns, so firmware alarms from other owners are not counted here.
                var areAllAlarmClockSettingsFilled = allAlarmClockSettings.Count == AlarmClockSettings.MaxAlarmClockSettings;
                var isCurAlarmClockSettingsExist =
                    allAlarmClockSettings.Any(
                        alarmSettings =>
                        alarmSettings.Name == alarmClockSettings.Name);
                var isCrateOrUpdateAvailable = isCurAlarmClockSettingsExist || !areAllAlarmClockSettingsFilled;

                if (isCrateOrUpdateAvailable)
                {
                    return WsmanRetryIfFail("CreateOrUpdateAlarmClockSettingsUsingWsMan",
                        () => CreateOrUpdateAlarmClockSettingsUsingWsMan(alarmClockSettings));
                }
                return Status.MaxLimitReached;
            }

            /// <summary>
            /// Renames firmware alarms that earlier versions created, for any prevVersion below
            /// 2.1. The default alarm becomes an optional alarm named SBAHealth0. Optional alarms
            /// named "0", "1" and "2" get the names from alarmNamesDic. Then all alarms are deleted
            /// and the renamed set is written back. For example, prevVersion 2.0 runs the rename,
            /// while 2.1 or 2.1.0 returns Success at once. A null prevVersion throws before the try
            /// block.
            /// </summary>
            public Status UpgradeSbaAlarmClockNames(Credentials sbaCred, Version prevVersion)
            {
                if (prevVersion.CompareTo(new Version("2.1")) >= 0)
                {
                    return Status.Success;
                }

                const string sbaAlarmClockName0 = "SBAHealth0";
                const string sbaAlarmClockName1 = "SBAHealth1";
                const string sbaAlarmClockName2 = "SBAEnergy";

                Logger.Info("In UpgradeSbaAlarmClockNames upgrade " );
                var alarmNamesDic = new Dictionary<string, string>
                                                 {
                                                     {"0", sbaAlarmClockName0},
                                                     {"1", sbaAlarmClockName1},
                                                     {"2", sbaAlarmClockName2}
                                                 };
                try
                {
					if (sbaCred == null || !sbaCred.Ready)
					{
						return Status.WsManInvalidInput;
					}

					Status st = InitGeneralWsmanConnection(sbaCred);
					if (st != Status.Success)
					{
						return st;
					}

					// AuthorizedSbaFwUser returns only Success or UnAuthorizedSbaFwUser, so this
					// test behaves like the equality tests elsewhere.
					if (AuthorizedSbaFwUser(sbaCred) != Status.Success)
					{
						return Status.UnAuthorizedSbaFwUser;
					}

                    AlarmClockList alarmSettingsCurr = _amt.AlarmClock.GetAllAlarmsSettings();

                    if (alarmSettingsCurr == null)
                    {
                        SbaFwManagerFactory.BaseFwManager.Logger.Error("Failed to get All Alarms Setting");
                        return Status.MeiDllFwInternalError;
                    }
                    var alarmClockList = new AlarmClockList();
                    if (alarmSettingsCurr.DefaultAlarm != null)
                    {
                        // A start time of DateTime.MinValue means no default alarm is set, so
                        // nothing is carried over for it.
                        if (alarmSettingsCurr.DefaultAlarm.Value.StartTime != DateTime.MinValue)
                        {
                            // Seconds are dropped, so an interval of 1 day 2 h 3 min 40 s is
                            // rewritten as 1 day 2 h 3 min.
                            var intervalFw = new TimeSpan(alarmSettingsCurr.DefaultAlarm.Value.Interval.Days, alarmSettingsCurr.DefaultAlarm.Value.Interval.Hours, alarmSettingsCurr.DefaultAlarm.Value.Interval.Minutes, 0);
                            alarmClockList.OptionalAlarms.Add(new OptionalAlarm(alarmNamesDic["0"], alarmSettingsCurr.DefaultAlarm.Value.StartTime, TimeZoneInfo.Utc, intervalFw));
                        }
                    }

                    foreach (var alarm in alarmSettingsCurr.OptionalAlarms)
                    {
                        // Any optional alarm whose name is not "0", "1" or "2" makes the
                        // dictionary lookup throw. The catch then returns a status and nothing has
                        // been deleted yet.
                        alarmClockList.OptionalAlarms.Add(new OptionalAlarm(alarmNamesDic[alarm.AlarmName], alarm.StartTime, alarm.TimeZone, alarm.Interval));
                    }

                    // With no alarms collected the firmware is left untouched. Otherwise the
                    // delete runs first, so the recreate starts from an empty alarm set.
                    if (alarmClockList.OptionalAlarms.Count > 0)
                    {
                        _amt.AlarmClock.DeleteAllAlarms();
                        _amt.AlarmClock.CreateOrUpdateAlarms(alarmClockList);
                    }
                }

                catch (Exception ex)
                {
                    SbaFwManagerFactory.BaseFwManager.Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }
                return Status.Success;
            }

            /// <summary>
            /// Deletes one SBA alarm by name. The name must appear in the prefix-filtered list;
            /// otherwise InputDataNotExistInFw is returned without a firmware write.
            /// </summary>
            public Status DisableAlarmClockSettings(Credentials sbaCred, string alarmClockSettingsName)
            {
                if (sbaCred == null || !sbaCred.Ready || StringUtils.IsNullOrEmpty(alarmClockSettingsName))
                {
                    return Status.WsManInvalidInput;
                }

                Status st = InitGeneralWsmanConnection(sbaCred);
                if (st != Status.Success)
                {
                    return st;
                }

                List<AlarmClockSettings> allAlarmClockSettings;
                st = GetAllAlarmClockSettings(sbaCred, out allAlarmClockSettings);
                if (st != Status.Success)
                {
                    return st;
                }

                var isCurAlarmClockSettingsExist =
                    allAlarmClockSettings.Any(
                        alarmSettings =>
                        alarmSettings.Name == alarmClockSettingsName);
                if (isCurAlarmClockSettingsExist)
                {
                    return WsmanRetryIfFail("DisableAlarmClockSettingsUsingWsMan",
                        () => DisableAlarmClockSettingsUsingWsMan(alarmClockSettingsName));
                }
                return Status.InputDataNotExistInFw;
            }

            /// <summary>
            /// Starts from S0, so every early return reports S0. After the WS-Man read, the value
            /// is whatever the last attempt produced, even when the returned status is a failure.
            /// </summary>
            public Status GetPowerPackage(Credentials sbaCred, out PowerPackage powerPackage)
            {
                powerPackage = PowerPackage.S0;
                if (sbaCred == null || !sbaCred.Ready)
                {
                    return Status.WsManInvalidInput;
                }

                Status st = InitGeneralWsmanConnection(sbaCred);
                if (st != Status.Success)
                {
                    return st;
                }

                if (AuthorizedSbaFwUser(sbaCred) != Status.Success)
                {
                    return Status.UnAuthorizedSbaFwUser;
                }

                var tmpPowerPackage = PowerPackage.S0;
                st = WsmanRetryIfFail("GetPowerPackageUsingWsman",
                    () => GetPowerPackageUsingWsman(out tmpPowerPackage));

                powerPackage = tmpPowerPackage;
                return st;
            }

            /// <summary>
            /// Returns only alarms whose names start with AlarmClockSettings.NamePrefix, using
            /// invariant-culture comparison. The filter also runs after a failed read, so the list
            /// then reflects the last attempt's partial result with the failure status.
            /// </summary>
            public Status GetAllAlarmClockSettings(Credentials sbaCred, out List<AlarmClockSettings> allAlarmClockSettings)
            {
                allAlarmClockSettings = new List<AlarmClockSettings>();
                if (sbaCred == null || !sbaCred.Ready)
                {
                    return Status.WsManInvalidInput;
                }

                Status st = InitGeneralWsmanConnection(sbaCred);
                if (st != Status.Success)
                {
                    return st;
                }

                if (AuthorizedSbaFwUser(sbaCred) != Status.Success)
                {
                    return Status.UnAuthorizedSbaFwUser;
                }

                var tmpAllAlarmClockSettings = new List<AlarmClockSettings>();

                st = WsmanRetryIfFail("GetAllAlarmClockSettingsUsingWsMan",
                    () => GetAllAlarmClockSettingsUsingWsMan(out tmpAllAlarmClockSettings));
                allAlarmClockSettings =
                    tmpAllAlarmClockSettings.Where(ac => ac.Name.StartsWith(AlarmClockSettings.NamePrefix, StringComparison.InvariantCulture)).ToList();
                return st;
            }

            #endregion internal alarm clock (sba alarm clock)
            #endregion Alarm clock

            #region Agent
            /// <summary>
            /// Reads all agents first; that call also authorizes. An entry with the same
            /// application name that compares equal under Agent's == operator ends with Success and
            /// no write. A same-named agent allows an update even when MaxAgents (16) are stored. A
            /// new name with 16 agents returns MaxLimitReached.
            /// </summary>
            public Status CreateOrUpdateAgentDefinition(Credentials sbaCred, Agent agentData, bool selfMonitoring)
            {
                if (sbaCred == null || !sbaCred.Ready || agentData == null || !agentData.Valid)
                {
                    return Status.WsManInvalidInput;
                }

                Status st = InitGeneralWsmanConnection(sbaCred);
                if (st != Status.Success)
                {
                    return st;
                }

                List<Agent> allAgents;
                st = GetAllAgents(sbaCred, out allAgents);
                if (st != Status.Success)
                {
                    return st;
                }

                var areAllAgentsFilled = allAgents.Count == MaxAgents;
                var isCurAgentExist = false;
                foreach (var agent in allAgents.Where(agent => agent.ApplicationName == agentData.ApplicationName))
                {
                    isCurAgentExist = true;
                    if (agentData == agent)
                    {
                        return Status.Success;
                    }
                }
                var isCrateOrUpdateAvailable = isCurAgentExist || !areAllAgentsFilled;

                if (isCrateOrUpdateAvailable)
                {
                    return WsmanRetryIfFail("CreateOrUpdateAgentDefinitionUsingWsMan",
                        () => CreateOrUpdateAgentDefinitionUsingWsMan(agentData, selfMonitoring));
                }
                return Status.MaxLimitReached;
            }

            /// <summary>
            /// Unlike StartPresence and ShutdownPresence, this does not check that the agent exists
            /// before asking the firmware to delete it.
            /// </summary>
            public Status DeleteAgent(Credentials sbaCred, string applicationName)
            {
                if (sbaCred == null || !sbaCred.Ready || String.IsNullOrEmpty(applicationName) || applicationName.Length > Agent.MaxApplicationNameLength)
                {
                    return Status.WsManInvalidInput;
                }

                Status st = InitGeneralWsmanConnection(sbaCred);
                if (st != Status.Success)
                {
                    return st;
                }

                if (AuthorizedSbaFwUser(sbaCred) == Status.Success)
                {
                    return WsmanRetryIfFail("DeleteAgentUsingWsMan",
                        () => DeleteAgentUsingWsMan(applicationName));
                }
                return Status.UnAuthorizedSbaFwUser;
            }

            public Status DeleteAllAgents(Credentials sbaCred)
            {
                if (sbaCred == null || !sbaCred.Ready)
                {
                    return Status.WsManInvalidInput;
                }

                Status st = InitGeneralWsmanConnection(sbaCred);
                if (st != Status.Success)
                {
                    return st;
                }

                if (AuthorizedSbaFwUser(sbaCred) == Status.Success)
                {
                    return WsmanRetryIfFail("DeleteAllAgentsUsingWsMan",
                        DeleteAllAgentsUsingWsMan);
                }
                return Status.UnAuthorizedSbaFwUser;
            }

            /// <summary>
            /// Input is validated first, then the connection is opened, then the credentials are
            /// authorized, and only then is the firmware read. On any early failure, agents stays
            /// the empty list set at the top.
            /// </summary>
            public Status GetAllAgents(Credentials sbaCred, out List<Agent> agents)
            {
                agents = new List<Agent>();
                if (sbaCred == null || !sbaCred.Ready)
                {
                    return Status.WsManInvalidInput;
                }

                Status st = InitGeneralWsmanConnection(sbaCred);
                if (st != Status.Success)
                {
                    return st;
                }

                var tmpAgents = new List<Agent>();

                if (AuthorizedSbaFwUser(sbaCred) != Status.Success)
                {
                    return Status.UnAuthorizedSbaFwUser;
                }

                st = WsmanRetryIfFail("GetAgentsUsingWsMan",
                    () => GetAgentsUsingWsMan(out tmpAgents));

                agents = tmpAgents;
                return st;
            }

            /// <summary>
            /// Checks through GetAllAgents, which connects and authorizes, that an agent with this
            /// name exists. The retry helper then sees Success at once, because
            /// StartPresenceUsingWsMan only queues the call; a failure of the real start is only
            /// logged.
            /// </summary>
            public Status StartPresence(Credentials sbaCred, string applicationName)
            {
                if (sbaCred == null || !sbaCred.Ready || String.IsNullOrEmpty(applicationName) || applicationName.Length > Agent.MaxApplicationNameLength)
                {
                    return Status.WsManInvalidInput;
                }

                List<Agent> allAgents;
                Status st = GetAllAgents(sbaCred, out allAgents);
                if (st != Status.Success)
                {
                    return st;
                }

                var isCurAgentExist =
                    !allAgents.All(agent => (agent.ApplicationName != applicationName));

                if (isCurAgentExist)
                {
                    return WsmanRetryIfFail("StartPresenceUsingWsMan",
                        () => StartPresenceUsingWsMan(applicationName));
                }
                return Status.InputDataNotExistInFw;
            }

            /// <summary>
            /// Same order as GetAllAgents. Firmware event log records are mapped to the interface's
            /// Record type.
            /// </summary>
            public Status GetFwLogs(Credentials sbaCred, out List<Record> records)
            {
                records = new List<Record>();
                if (sbaCred == null || !sbaCred.Ready)
                {
                    return Status.WsManInvalidInput;
                }

                Status st = InitGeneralWsmanConnection(sbaCred);
                if (st != Status.Success)
                {
                    return st;
                }

                var tmpRecords = new List<Record>();

                if (AuthorizedSbaFwUser(sbaCred) != Status.Success)
                {
                    return Status.UnAuthorizedSbaFwUser;
                }

                st = WsmanRetryIfFail("GetLogsUsingWsMan",
                    () => GetLogsUsingWsMan(out tmpRecords));

                records = tmpRecords;
                return st;
            }

            /// <summary>
            /// Requires an existing agent of this name, like StartPresence. Here the firmware call
            /// runs on the calling thread, so its failures come back as a status.
            /// </summary>
            public Status ShutdownPresence(Credentials sbaCred, string applicationName)
            {
                if (sbaCred == null || !sbaCred.Ready || string.IsNullOrEmpty(applicationName) || applicationName.Length > Agent.MaxApplicationNameLength)
                {
                    return Status.WsManInvalidInput;
                }

                List<Agent> allAgents;
                Status st = GetAllAgents(sbaCred, out allAgents);
                if (st != Status.Success)
                {
                    return st;
                }

                var isAgentExist =
                    !allAgents.All(agent => (agent.ApplicationName != applicationName));

                if (isAgentExist)
                {
                    return WsmanRetryIfFail("ShutdownPresenceUsingWsMan",
                        () => ShutdownPresenceUsingWsMan(applicationName));
                }
                return Status.InputDataNotExistInFw;
            }

            #endregion Agent
            /// <summary>
            /// Maps firmware modes. Enterprise (1) becomes ClientControlMode, Smb (2) becomes
            /// AdminControlMode, and any other value becomes None. For example, a firmware mode of
            /// 2 yields AdminControlMode with Success.
            /// </summary>
            public Status GetProvisioningMode(out ProvisioningMode provisioningMode)
            {
                provisioningMode = ProvisioningMode.None;

                if (!ProcessUtils.IsUserAdmin)
                {
                    return Status.UnAuthorizedSystemUser;
                }

                var mode = new UInt32();
                Status mystatus = MeiRetryIfFail(
                    "GetProvisioningModeMei",
                    () => GetProvisioningModeMei(out mode));

                if (mystatus != Status.Success)
                {
                    return mystatus;
                }

                switch (mode)
                {
                    case (uint)AmtProvisioningModes.Enterprise:
                        provisioningMode = ProvisioningMode.ClientControlMode;
                        break;
                    case (uint)AmtProvisioningModes.Smb:
                        provisioningMode = ProvisioningMode.AdminControlMode;
                        break;
                    default:
                        provisioningMode = ProvisioningMode.None;
                        break;
                }

                return mystatus;//as the status inside would be success
            }

            /// <summary>
            /// The ref arguments are written only on success. On failure the caller's values are
            /// left as they were passed in.
            /// </summary>
            public Status GetHeciVersion(ref UInt32 majorHeciVersion, ref UInt32 minorHeciVersion, ref UInt32 heciHotfixVersion,
                ref UInt32 heciBuildVersion)
            {
                var majorHeci = 0u;
                var minorHeci = 0u;
                var heciHotfix = 0u;
                var heciBuild = 0u;

                Status result = MeiRetryIfFail(
                    "GetHeciVersionUsingMei",
                    () => GetHeciVersionUsingMei(ref majorHeci, ref minorHeci, ref heciHotfix, ref heciBuild));
                if (result != Status.Success)
                {
                    return result;
                }

                majorHeciVersion = majorHeci;
                minorHeciVersion = minorHeci;
                heciHotfixVersion = heciHotfix;
                heciBuildVersion = heciBuild;
                return result;
            }

            #region Private Wsman methods

            /// <summary>
            /// Host-based setup in a fixed order. It connects with the local system account and
            /// runs Setup with the admin password, waits, and reconnects as admin. It then sets the
            /// S0 power package with the current inactivity timeout and creates the SBA digest user
            /// with the required realms. Last, it disables the network interface through
            /// NetworkAdmin. This uses local connection objects, so the cached _amt and its
            /// credentials are left alone.
            /// </summary>
            private Status HostBasedConfigPowerPackageAndCreateSbaFwUser(Credentials localCred, Credentials adminCred, Credentials sbaCred)
            {
                try
                {
                    if (!LmsIsRunning())
                    {
                        return Status.WsManManageabilityError;
                    }
                    ConnectionInfoEX ci = null;
                    IAMTInstance amt = null;
                    Status st = WsmanRetryIfFail("CreateOrUpdateWsManConnection",
                        () => CreateOrUpdateWsManConnection(localCred, out ci, out amt));

                    if (st != Status.Success)
                    {
                        return st;
                    }

                    st = WsmanRetryIfFail("SetupUsingWsman",
                        () => SetupUsingWsman(amt, adminCred));

                    if (st != Status.Success)
                    {
                        return st;
                    }

                    // Delays the admin reconnect by SleepRequiredAfterWsmanSetupTimeout (6000 ms)
                    // after Setup.
                    Thread.Sleep(SleepRequiredAfterWsmanSetupTimeout);

                    st = WsmanRetryIfFail("CreateOrUpdateWsManConnection",
                        () => CreateOrUpdateWsManConnection(adminCred, out ci, out amt));

                    if (st != Status.Success)
                    {
                        return st;
                    }

                    // Falls back to MaxIdleTimeout (65535) when the current package cannot be
                    // read. That way the new S0 package always gets a timeout value.
                    uint inactivityTimeOut = GetPowerPackageInactivityTimeOut(amt);
                    var powerPackageDetails = new PowerPackageDetails(inactivityTimeOut, SupportedSetPowerPackage.S0);

                    st = WsmanRetryIfFail("SetPowerPackageUsingWsman",
                        () => SetPowerPackageUsingWsman(amt, powerPackageDetails));

                    if (st != Status.Success)
                    {
                        return st;
                    }

                    // The digest user gets exactly the RequiredRealms that VerifyAccount later
                    // demands, with AccessPermission.NoAccess.
                    var entry = new DigestEntry(sbaCred.User, sbaCred.Password, RequiredRealms, AccessPermission.NoAccess);

                    st = WsmanRetryIfFail("CreateOrUpdateDigestUserUsingWsman",
                        () => CreateOrUpdateDigestUserUsingWsman(amt, entry));

                    if (st != Status.Success)
                    {
                        return st;
                    }

                    st = WsmanRetryIfFail("DisableOutOfBandUsingWsman",
                        () => DisableOutOfBandUsingWsman(amt));
                    if (st != Status.Success)
                    {
                        return st;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }

                return Status.Success;
            }

            private Status InitWsManConnection(Credentials sbaCred)
            {
                try
                {
                    if (!LmsIsRunning())
                    {
                        return Status.WsManManageabilityError;
                    }
                    _ci = new ConnectionInfoEX("127.0.0.1", sbaCred.User, sbaCred.Password, false, String.Empty,
                                                               ConnectionInfoEX.AuthMethod.Digest);
                    _amt = AMTInstanceFactory.CreateEX(_ci);
                    _connectionCredentials = sbaCred;
                    _wsmanInitiated = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }

                return Status.Success;
            }

            /// <summary>
            /// Reads the realms of the digest user named in the stored connection credentials, not
            /// those of the caller.
            /// </summary>
            private Status GetCurrentRealms(out List<AclRealm> realms)
            {
                realms = new List<AclRealm>();
                try
                {
                    realms = _amt.Config.ACL.GetDigestUser(_connectionCredentials.User).Realms;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }
                return Status.Success;
            }

            private Status SynchNetworkTimeUsingWsMan()
            {
                try
                {
                    _amt.TimeSynchronization.SetUtcNetworkTime();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }
                return Status.Success;
            }


            private Status SynchNetworkTimeUsingWsManWithRetrier()
            {
                return WsmanRetryIfFail("SynchNetworkTimeUsingWsMan", SynchNetworkTimeUsingWsMan);
            }

            /// <summary>
            /// First reads the firmware major version, which is usually cached, and aborts with
            /// that status if the read fails. With no interval, the alarm is single-shot and
            /// removed on firing. Otherwise it repeats with the interval cut to whole minutes.
            /// Start times are passed as UTC.
            /// </summary>
            private Status CreateOrUpdateAlarmClockSettingsUsingWsMan(AlarmClockSettings alarmClockSettings)
            {
                try
                {
                    UInt32 majorCoreVersion = 0;
                    Status st = GetMajorCoreVersionUsingMei(out majorCoreVersion);
                    if (st != Status.Success)
                    {
                        return st;
                    }

                    var optinalAlarmClockList = new List<OptionalAlarm>();

                    if (alarmClockSettings.AlarmInterval == null)
                    {
                        optinalAlarmClockList.Add(new OptionalAlarm(alarmClockSettings.Name,
                                                                alarmClockSettings.NextAlarmTime, TimeZoneInfo.Utc,
                                                                 DeleteOptions.DeleteOnEntry));
                    }
                    else
                    {
                        var optionalAlarmInterval = new TimeSpan(alarmClockSettings.AlarmInterval.Days, alarmClockSettings.AlarmInterval.Hours,
                            alarmClockSettings.AlarmInterval.Minutes, 0);
                        optinalAlarmClockList.Add(new OptionalAlarm(alarmClockSettings.Name,
                                                               alarmClockSettings.NextAlarmTime, TimeZoneInfo.Utc,
                                                               optionalAlarmInterval));
                    }

                    var alarmClockList = new AlarmClockList { OptionalAlarms = optinalAlarmClockList };
                    _amt.AlarmClock.CreateOrUpdateAlarms(alarmClockList);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }
                return Status.Success;
            }

            private Status DisableAlarmClockSettingsUsingWsMan(string alarmClockSettingsName)
            {
                try
                {
                    _amt.AlarmClock.DeleteOptionalAlarm(alarmClockSettingsName);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }
                return Status.Success;
            }

            /// <summary>
            /// A missing list gives an empty result with Success. Alarms whose start time is
            /// DateTime.MinValue are dropped. Each interval is converted to days, hours and
            /// minutes, so seconds are lost.
            /// </summary>
            private Status GetAllAlarmClockSettingsUsingWsMan(out List<AlarmClockSettings> allAlarmClockSettings)
            {
                allAlarmClockSettings = new List<AlarmClockSettings>();
                try
                {
                    AlarmClockList alarmList = _amt.AlarmClock.GetAllAlarmsSettings();

                    if (alarmList == null || alarmList.OptionalAlarms == null)
                    {
                        return Status.Success;
                    }

                    allAlarmClockSettings.AddRange(from oa in alarmList.OptionalAlarms
                                                   .Where(oa => oa.StartTime != DateTime.MinValue)
                                                   let alarmInterval = new AlarmInterval(oa.Interval.Days, oa.Interval.Hours, oa.Interval.Minutes)
                                                   select new AlarmClockSettings(oa.StartTime, alarmInterval, oa.AlarmName));
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }
                return Status.Success;
            }

            /// <summary>
            /// selfMonitoring picks which transition list the agent gets: Started to SelfStopped
            /// when true, Started to Stopped when false. Timeouts are copied from agentData.
            /// </summary>
            private Status CreateOrUpdateAgentDefinitionUsingWsMan(Agent agentData, bool selfMonitoring)
            {
                try
                {
                    List<AgentAction> actions = selfMonitoring ? SelfMonitoringAgentTransitions : RegularAgentTransitions;
                    var curAgent = new Intel.Manageability.AgentPresence.Agent(agentData.ApplicationName, actions, agentData.StartupTimeout, agentData.HeartbeatTimeout);
                    _amt.AgentPresence.Remote.CreateOrUpdateAgent(curAgent);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }
                return Status.Success;
            }

            private Status DeleteAgentUsingWsMan(string applicationName)
            {
                try
                {
                    _amt.AgentPresence.Remote.DeleteAgent(applicationName);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }
                return Status.Success;
            }

            private Status DeleteAllAgentsUsingWsMan()
            {
                try
                {
                    _amt.AgentPresence.Remote.DeleteAllAgents();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }
                return Status.Success;
            }

            /// <summary>
            /// Maps each firmware agent to the interface's Agent with its startup interval, timeout
            /// interval and current state.
            /// </summary>
            private Status GetAgentsUsingWsMan(out List<Agent> agents)
            {
                agents = new List<Agent>();
                try
                {
                    List<Intel.Manageability.AgentPresence.Agent> intelAgents = _amt.AgentPresence.Remote.GetAllAgents();

                    agents.AddRange(from curAgent in intelAgents
                                    select new Agent(curAgent.ApplicationName, curAgent.StartupInterval, curAgent.TimeoutInterval, curAgent.CurrentState));
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }
                return Status.Success;
            }

            private Status GetLogsUsingWsMan(out List<Record> records)
            {
                records = new List<Record>();
                try
                {
                    List<Intel.Manageability.Events.Record> intelRecords = _amt.Events.Log.GetAllRecords();

                    records.AddRange(from curRecord in intelRecords
                                     select new Record(curRecord.SensorType.Id, curRecord.EventType.Id, curRecord.EventData, curRecord.Message, curRecord.TimeStamp));
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }
                return Status.Success;
            }

            /// <summary>
            /// Queues the start on the thread pool and returns Success at once. Exceptions from the
            /// queued call are only logged, and the caller never learns whether the agent started.
            /// </summary>
            private Status StartPresenceUsingWsMan(string applicationName)
            {
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        _amt.AgentPresence.Local.StartPresence(applicationName);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                });

                return Status.Success;
            }

            private Status ShutdownPresenceUsingWsMan(string applicationName)
            {
                try
                {
                    _amt.AgentPresence.Local.ShutdownPresence(applicationName);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }
                return Status.Success;
            }


            /// <summary>
            /// Failures reported as AlreadyDisabled, ChecksumMismatch or Unknown count as success.
            /// Other NetworkAdminManageabilityException failures are converted to a status. Other
            /// exception types are not caught here and reach the catch in
            /// HostBasedConfigPowerPackageAndCreateSbaFwUser.
            /// </summary>
            private Status DisableOutOfBandUsingWsman(IAMTInstance amt)
            {
                try
                {
                    amt.Config.NetworkAdmin.DisableNetwork();
                }
                catch (NetworkAdminManageabilityException e)
                {
                    if ((e.Failure != NetworkAdminFailures.AlreadyDisabled)
                        && (e.Failure != NetworkAdminFailures.ChecksumMismatch)
                        && (e.Failure != NetworkAdminFailures.Unknown))
                    {
                        Logger.Error(e);
                        return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(e);
                    }
                }
                return Status.Success;
            }

            private Status CreateOrUpdateDigestUserUsingWsman(IAMTInstance amt, DigestEntry entry)
            {
                try
                {
                    amt.Config.ACL.CreateOrUpdateDigestUser(entry);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }
                return Status.Success;
            }

            private Status SetPowerPackageUsingWsman(IAMTInstance amt, PowerPackageDetails powerPackageDetails)
            {
                try
                {
                    amt.PowerPackages.SetPowerPackage(powerPackageDetails);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }
                return Status.Success;
            }

            /// <summary>
            /// The admin password leaves its SecureString as a plain string for the Setup call.
            /// </summary>
            private Status SetupUsingWsman(IAMTInstance amt, Credentials admin)
            {
                try
                {
                    amt.Config.Setup(SecurityUtils.ConvertToString(admin.Password));
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }
                return Status.Success;
            }

            private uint GetPowerPackageInactivityTimeOut(IAMTInstance amt)
            {
                try
                {
                    LegacyPowerPackageDetails curPowerPackageDetails = amt.PowerPackages.GetPowerPackage();
                    return curPowerPackageDetails.InactivityTimeout;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
                return MaxIdleTimeout;
            }

            /// <summary>
            /// The connection info is built before the service check, but amt stays null unless
            /// creation succeeds.
            /// </summary>
            private Status CreateOrUpdateWsManConnection(Credentials cred,
                out ConnectionInfoEX ci,
                out IAMTInstance amt)
            {
                ci = new ConnectionInfoEX("127.0.0.1", cred.User, cred.Password, false, String.Empty, ConnectionInfoEX.AuthMethod.Digest);
                amt = null;

                try
                {
                    if (!LmsIsRunning())
                    {
                        return Status.WsManManageabilityError;
                    }
                    amt = AMTInstanceFactory.CreateEX(ci);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }

                return Status.Success;
            }

            /// <summary>
            /// Only an Sx package from the firmware is reported as Sx. Every other firmware value
            /// is reported as S0.
            /// </summary>
            private Status GetPowerPackageUsingWsman(out PowerPackage powerPackage)
            {
                powerPackage = PowerPackage.S0;
                try
                {
                    if (_amt.PowerPackages.GetPowerPackage().PowerPackage == SupportedGetPowerPackages.Sx)
                    {
                        powerPackage = PowerPackage.Sx;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(ex);
                }
                return Status.Success;
            }

            #endregion Private methods
            #region Private Mei methods

            /// <summary>
            /// A cached nonzero version returns at once. The value read is cached whatever the
            /// native status, while a returned 0 leaves the cache empty so the next call asks
            /// again.
            /// </summary>
            private Status GetMajorCoreVersionUsingMei(out UInt32 majorCoreVersion)
            {
                majorCoreVersion = _majorCoreVersion;
                if (majorCoreVersion != 0)
                {
                    return Status.Success;
                }

                try
                {
                    lock (MeiSyncObject)
                    {
                        Status st = ConvertMeiStatusToSynoLorStatus(
                            NativeMethods.MEI_GetSystemMajorCoreVersion(ref majorCoreVersion));

                        _majorCoreVersion = majorCoreVersion;

                        return st;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByMeiCallToSynoLorStatus(ex);
                }
            }


            /// <summary>
            /// Enum.Parse accepts numeric strings and does not reject numbers outside the declared
            /// members. An unknown firmware value therefore becomes an unnamed enum value instead
            /// of an exception. Both values are parsed even when the native status is a failure.
            /// </summary>
            private Status GetSystemBrandUsingMei(out AmtBrands brand, out AmtCpuBrands cpuBrand)
            {
                brand = AmtBrands.NoBrand;
                cpuBrand = AmtCpuBrands.Unidentified;
                try
                {
                    uint tmpBrand = 0;
                    uint tmpCpuBrand = 0;

                    lock (MeiSyncObject)
                    {
                        Status st = ConvertMeiStatusToSynoLorStatus(
                            NativeMethods.MEI_GetSystemSku(ref tmpBrand, ref tmpCpuBrand));

                        brand = (AmtBrands)Enum.Parse(typeof(AmtBrands), tmpBrand.ToString(CultureInfo.CurrentCulture), true);
                        cpuBrand = (AmtCpuBrands)Enum.Parse(typeof(AmtCpuBrands), tmpCpuBrand.ToString(CultureInfo.CurrentCulture), true);

                        return st;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByMeiCallToSynoLorStatus(ex);
                }
            }


            /// <summary>
            /// Both buffers hold up to 33 characters for the native call. The password text is
            /// cleared from its StringBuilder once it has been copied into a SecureString. On any
            /// failure local stays null.
            /// </summary>
            private Status GetLocalSystemAccountUsingMei(out Credentials local)
            {
                local = null;
                try
                {
                    var username = new StringBuilder(33);
                    var password = new StringBuilder(33);
                    lock (MeiSyncObject)
                    {
                        Status st = ConvertMeiStatusToSynoLorStatus(NativeMethods.MEI_GetLocalSystemAccount(username, password));
                        if (st != Status.Success)
                        {
                            return st;
                        }
                    }

                    local = new Credentials(username.ToString(), SecurityUtils.ConvertToSecureString(password.ToString()));

                    password.Remove(0, password.Length);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByMeiCallToSynoLorStatus(ex);
                }
                return Status.Success;
            }


            /// <summary>
            /// Passes mode None (0) to the native unprovision call and returns its mapped status.
            /// </summary>
            private Status UnprovisionUsingMei()
            {
                try
                {
                    lock (MeiSyncObject)
                    {
                        return ConvertMeiStatusToSynoLorStatus(
                            NativeMethods.MEI_UnProvision((uint)AmtProvisioningModes.None));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByMeiCallToSynoLorStatus(ex);
                }
            }



            private Status GetProvisioningStateUsingMei(out UInt32 state)
            {
                state = 0;
                try
                {
                    lock (MeiSyncObject)
                    {
                        return ConvertMeiStatusToSynoLorStatus(
                            NativeMethods.MEI_GetProvisioningState(ref state));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByMeiCallToSynoLorStatus(ex);
                }
            }

            private Status GetProvisioningModeMei(out UInt32 mode)
            {
                mode = 0;
                try
                {
                    lock (MeiSyncObject)
                    {
                        return ConvertMeiStatusToSynoLorStatus(
                            NativeMethods.MEI_GetProvisioningMode(ref mode));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByMeiCallToSynoLorStatus(ex);
                }
            }

            /// <summary>
            /// A nonzero cached major version returns all four cached parts without a native call.
            /// After a call, the four values are cached whatever its status, so a failed call that
            /// wrote a nonzero major value is still reused later.
            /// </summary>
            private Status GetHeciVersionUsingMei(ref UInt32 majorHeciVersion, ref UInt32 minorHeciVersion, ref UInt32 heciHotfixVersion,
                ref UInt32 heciBuildVersion)
            {
                majorHeciVersion = _majorHeciVersion;
                if (majorHeciVersion != 0)
                {
                    minorHeciVersion = _minorHeciVersion;
                    heciHotfixVersion = _heciHotfixVersion;
                    heciBuildVersion = _heciBuildVersion;
                    return Status.Success;
                }

                try
                {
                    lock (MeiSyncObject)
                    {
                        Status st = ConvertMeiStatusToSynoLorStatus(NativeMethods.MEI_GetHeciVersion(ref majorHeciVersion, ref minorHeciVersion, ref heciHotfixVersion, ref heciBuildVersion));

                        _majorHeciVersion = majorHeciVersion;
                        _minorHeciVersion = minorHeciVersion;
                        _heciHotfixVersion = heciHotfixVersion;
                        _heciBuildVersion = heciBuildVersion;
                        return st;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return ConvertExcpetionTriggeredByMeiCallToSynoLorStatus(ex);
                }
            }
            #endregion Private methods

            /// <summary>
            /// Accepts the caller only when the user name is ordinally equal and the passwords
            /// match by SecureStringEqual against the credentials that opened the current
            /// connection. It is called only after the connection exists, so _connectionCredentials
            /// is set.
            /// </summary>
            private Status AuthorizedSbaFwUser(Credentials c)
            {
                if (c == null || !c.Ready)
                {
                    return Status.UnAuthorizedSbaFwUser;
                }
                if (c.User != _connectionCredentials.User)
                {
                    return Status.UnAuthorizedSbaFwUser;
                }
                if (!SecurityUtilsUnsafe.SecureStringEqual(c.Password, _connectionCredentials.Password))
                {
                    return Status.UnAuthorizedSbaFwUser;
                }
                return Status.Success;
            }

            /// <summary>
            /// Strength is judged by SecurePasswordCheck on the password alone; null or not-Ready
            /// credentials fail first.
            /// </summary>
            private bool IsCredentialStrong(Credentials c)
            {
                return c != null && c.Ready && SecurityUtilsUnsafe.SecurePasswordCheck(c.Password);
            }

            /// <summary>
            /// Any number is cast to the enum before lookup. For example, 0x8003 maps to
            /// MeiDllFwConnectionError, while an unlisted code such as 0x9000 gives
            /// MeiDllInternalError.
            /// </summary>
            private static Status ConvertMeiStatusToSynoLorStatus(UInt32 meiStatus)
            {
                Status retVal;
                if (!Mei2Sba.TryGetValue((MeiDllStatus)meiStatus, out retVal))
                {
                    return Status.MeiDllInternalError;
                }
                return retVal;
            }

            /// <summary>
            /// Load, format and export failures of the native library get their own statuses. Every
            /// other exception, and null, becomes MeiDllInternalError.
            /// </summary>
            private static Status ConvertExcpetionTriggeredByMeiCallToSynoLorStatus(Exception ex)
            {
                if (ex != null)
                {
                    if (ex is DllNotFoundException)
                    {
                        return Status.MeiDllNotFound;
                    }

                    if (ex is BadImageFormatException)
                    {
                        return Status.MeiDllBadFormat;
                    }

                    if (ex is EntryPointNotFoundException)
                    {
                        return Status.MeiDllFunctionNotFound;
                    }
                }

                return Status.MeiDllInternalError;
            }

            /// <summary>
            /// The order of tests matters, because later ones are broader. The order is
            /// feature-not-supported, then illegal input or messages about invalid passwords or
            /// alarm input, then unauthorized messages, then any other ManageabilityException, then
            /// everything else. For example, a ManageabilityException whose message contains "HTTP
            /// status 401" yields UnAuthorizedSbaFwUser. Message matching is case-sensitive.
            /// </summary>
            private static Status ConvertExcpetionTriggeredByWsManCallToSynoLorStatus(Exception ex)
            {
                if (ex != null)
                {
                    if (ex is ManageabilityFeatureNotSupportedException)
                    {
                        return Status.WsManFeatureNotSupportedByTheFw;
                    }

                    if (ex is ManageabilityIllegalInputException ||
                        (ex is ManageabilityException && (ex.Message.Contains(InvalidPassword) ||
                                                          ex.Message.Contains(InvalidAlarmClockInput))))
                    {
                        return Status.WsManInvalidInput;
                    }

                    if (ex is ManageabilityException &&
                        (ex.Message.Contains(UnauthorizedWsMan) || ex.Message.Contains(AdditionalUnauthorizedWsMan) || ex.Message.Contains(CredentialsProblem)))
                    {
                        return Status.UnAuthorizedSbaFwUser;
                    }

                    if (ex is ManageabilityException)
                    {
                        return Status.WsManManageabilityError;
                    }
                }
                return Status.WsManInternalError;
            }

            /// <summary>
            /// Returns true only if the service is seen running before the counter reaches
            /// CheckForLmsRetries. A service that is not installed makes the status read throw,
            /// which is logged and reported as false.
            /// </summary>
            private bool LmsIsRunning()
            {
                try
                {
                    var lmsController = new ServiceController(LmServiceName);
                    var retries = 0;
                    // ServiceController caches Status until refreshed, so a new controller is
                    // built after each wait to read the current state.
                    while (lmsController.Status != ServiceControllerStatus.Running && retries < CheckForLmsRetries)
                    {
                        // check not required after last try
                        if (++retries < CheckForLmsRetries)
                        {
                            Thread.Sleep(CheckForLmsTimeout);
                        }
                        // need to restart with instance
                        lmsController = new ServiceController(LmServiceName);
                    }

                    return retries != CheckForLmsRetries;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    return false;
                }
            }

            /// <summary>
            /// Same parameters as WsmanRetryIfFail; the two names keep native and WS-Man call sites
            /// apart in the code and logs.
            /// </summary>
            private Status MeiRetryIfFail(string operationName, Func<Status> fwOperation)
            {
                return FwOperationRetryer.RetryIfFail(operationName, fwOperation, FwRetryTimeout, FwNumOfRetries, Logger);
            }

            private Status WsmanRetryIfFail(string operationName, Func<Status> fwOperation)
            {
                return FwOperationRetryer.RetryIfFail(operationName, fwOperation, FwRetryTimeout, FwNumOfRetries, Logger);
            }

            /// <summary>
            /// Connects only when no connection is cached. Once connected, the credentials passed
            /// here are not used for the connection; callers then check them with
            /// AuthorizedSbaFwUser.
            /// </summary>
            private Status InitGeneralWsmanConnection(Credentials sbaCred)
            {
                if (!_wsmanInitiated)
                {
                    return WsmanRetryIfFail("InitWsManConnection",
                        () => InitWsManConnection(sbaCred));
                }
                return Status.Success;
            }

            /// <summary>
            /// Each access builds a new list, so the agent definitions never share a mutable
            /// instance.
            /// </summary>
            private static List<AgentAction> SelfMonitoringAgentTransitions
            {
                get
                {
                    return new List<AgentAction> 
                    { 
                        new AgentAction(AgentState.Started, AgentState.SelfStopped, true) 
                    };
                }
            }

            #region Agent static methods

            private static List<AgentAction> RegularAgentTransitions
            {
                get
                {
                    return new List<AgentAction>
                                     {
                                         new AgentAction(AgentState.Started, AgentState.Stopped, true)
                                     };
                }
            }

            /// <summary>
            /// The seven ACL realms granted to the SBA digest user during enrollment and required
            /// of it by VerifyAccount. A new list is built on each access.
            /// </summary>
            private static List<AclRealm> RequiredRealms
            {
                get
                {
                    return new List<AclRealm>
                                     {
                                         AclRealm.Ii,
                                         AclRealm.Ren,
                                         AclRealm.Ha,
                                         AclRealm.AgentPresence,
                                         AclRealm.Event,
                                         AclRealm.Sh
                                         ,AclRealm.Alarm
                                     };
                }
            }
            #endregion Agent static methods
        }
        #endregion SBT Manager
        #region DevSbtManager
        /// <summary>
        /// Keeps all real firmware behavior but answers the SBA and vPro checks with true. Through
        /// virtual dispatch, Enroll then skips the hardware suitability check while keeping its
        /// other steps.
        /// </summary>
        private class DevSbtFwManager : SbtFwManager
        {
            public override Status IsSbaMachine(out bool isSbaMachine)
            {
                isSbaMachine = true;
                return Status.Success;
            }

            public override Status IsVProMachine(out bool isVProMachine)
            {
                isVProMachine = true;
                return Status.Success;
            }
        }
        #endregion DevSbtManager
    }

}
