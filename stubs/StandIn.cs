// Control of the stand-ins for tests: resets the device and sets its facts, processor and services.
using System;
using System.Management;
using System.ServiceProcess;

using Intel.Manageability;

namespace Stubs
{
    public static class StandIn
    {
        /// <summary>
        /// The default device: a new ME (MEILib.c), an empty firmware, one Core i5 and LMS running.
        /// </summary>
        public static void Reset()
        {
            MeiDevice.Set("Reset", 0);
            Firmware.Reset();
            WmiRepository.Reset();
            ServiceController.Reset();
        }

        /// <summary>
        /// Sets one fact of the ME: Brand, CpuBrand, MajorCoreVersion, AlarmClockSupported,
        /// ProvisioningState or ProvisioningMode.
        /// </summary>
        public static void SetMeFact(string fact, uint value)
        {
            MeiDevice.Set(fact, value);
        }

        public static void SetProcessor(string name, string processorId)
        {
            WmiRepository.SetProcessor(name, processorId);
        }

        public static void UninstallService(string name)
        {
            ServiceController.Uninstall(name);
        }

        /// <summary>
        /// The UTC time the firmware clock was last set to; null until it is set.
        /// </summary>
        public static DateTime? FirmwareClock
        {
            get
            {
                lock (Firmware.Sync)
                {
                    return Firmware.Clock;
                }
            }
        }
    }
}
