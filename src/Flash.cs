/*
 * Exposes native entry points from two libraries, OEM_Library.dll and ODM_Q_Library.dll, as static
 * extern methods that cover device presence checks, firmware version and configuration reads, and
 * a set of update, status, progress, reset and end calls. An instance method reads battery charge
 * through WMI. Every import uses the Cdecl calling convention and default ANSI marshalling, so
 * string arguments reach native code as single-byte strings and byte arrays are passed as pointers
 * to buffers the caller allocates.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

namespace FenteDex
{
    class Flash
    {
        /// <summary>
        /// A Boolean return is marshalled by default as a 4-byte Win32 BOOL, and any nonzero value
        /// becomes true. The same applies to every Boolean import below.
        /// </summary>
        [DllImport("OEM_Library.dll", EntryPoint = "InitBRIVERIADll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean InitBRIVERIADll();

        [DllImport("OEM_Library.dll", EntryPoint = "IsUpdatePDFinish", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean IsUpdatePDFinish(string filename);

        /// <summary>
        /// The native function receives only a pointer to the first array element and no length.
        /// The caller must therefore allocate an array large enough for whatever gets written, or
        /// memory past the array is overwritten. The same holds for every byte[] parameter in this
        /// class.
        /// </summary>
        [DllImport("OEM_Library.dll", EntryPoint = "GetMUXICVersion", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetMUXICVersion(byte[] muxver);

        [DllImport("OEM_Library.dll", EntryPoint = "ColdResetRequest", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ColdResetRequest();

        [DllImport("OEM_Library.dll", EntryPoint = "PDPortDevice", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PDPortDevice(byte[] checkdevice);

        [DllImport("OEM_Library.dll", EntryPoint = "CheckEEPROMPresence", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean CheckEEPROMPresence();

        [DllImport("OEM_Library.dll", EntryPoint = "OEM_GetPDICInfo", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern void OEM_GetPDICInfo(byte[] fwver);

        [DllImport("OEM_Library.dll", EntryPoint = "GetKBType", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetKBType();

        [DllImport("OEM_Library.dll", EntryPoint = "GetVenderID", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetVenderID();

        [DllImport("OEM_Library.dll", EntryPoint = "OEM_GetBRIVERIADevice", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean OEM_GetBRIVERIADevice(int checktype);

        [DllImport("OEM_Library.dll", EntryPoint = "OEM_GetITEDevice", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean OEM_GetITEDevice(int checktype);

        [DllImport("OEM_Library.dll", EntryPoint = "OEM_GetFWVersion", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern void OEM_GetFWVersion(byte[] fwver);

        [DllImport("OEM_Library.dll", EntryPoint = "OEM_PreupdateStatus", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean OEM_PreupdateStatus();

        /// <summary>
        /// The path string is converted to a null-terminated ANSI copy for the duration of the
        /// call, so characters outside the current code page may not survive the conversion.
        /// </summary>
        [DllImport("OEM_Library.dll", EntryPoint = "OEM_MainUpdateTask", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OEM_MainUpdateTask(string path);

        [DllImport("OEM_Library.dll", EntryPoint = "OEM_FlashStatus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OEM_FlashStatus();

        [DllImport("OEM_Library.dll", EntryPoint = "OEM_FlashStatusPsnt", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OEM_FlashStatusPsnt();

        [DllImport("OEM_Library.dll", EntryPoint = "OEM_FlashProgress", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OEM_FlashProgress(int status);

        [DllImport("OEM_Library.dll", EntryPoint = "OEM_FlashReset", CallingConvention = CallingConvention.Cdecl)]
        public static extern void OEM_FlashReset();

        [DllImport("OEM_Library.dll", EntryPoint = "OEM_EndUpdateTask", CallingConvention = CallingConvention.Cdecl)]
        public static extern void OEM_EndUpdateTask();

        [DllImport("OEM_Library.dll", EntryPoint = "OEM_GetKBType", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern void OEM_GetKBType(byte[] kbtype);

        [DllImport("OEM_Library.dll", EntryPoint = "OEM_GetFWConfig", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern void OEM_GetFWConfig(byte[] kbtype);

        [DllImport("OEM_Library.dll", EntryPoint = "OEM_GetLedConfig", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern void OEM_GetLedConfig(byte[] ledconfig);

        [DllImport("OEM_Library.dll", EntryPoint = "OEM_WriteConfig", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern void OEM_WriteConfig(int kbtype, int ledconfig);

        /// <summary>
        /// These imports come from the second library and mostly take no arguments, unlike the OEM
        /// versions that accept a check type or an output buffer.
        /// </summary>
        [DllImport("ODM_Q_Library.dll", EntryPoint = "ODM_Q_GetBRIVERIADevice", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean ODM_Q_GetBRIVERIADevice();
        [DllImport("ODM_Q_Library.dll", EntryPoint = "ODM_Q_GetITEDevice", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean ODM_Q_GetITEDevice();
        /// <summary>
        /// A raw pointer is returned rather than a filled buffer. The caller has to convert it, for
        /// example with Marshal.PtrToStringAnsi, and nothing in this class frees it.
        /// </summary>
        [DllImport("ODM_Q_Library.dll", EntryPoint = "ODM_Q_GetFWVersion", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ODM_Q_GetFWVersion();
        [DllImport("ODM_Q_Library.dll", EntryPoint = "ODM_Q_GetFWVersion_OEM", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ODM_Q_GetFWVersion_OEM();
        /// <summary>
        /// Unlike OEM_PreupdateStatus, this result comes back as a single raw byte, not a
        /// marshalled Boolean.
        /// </summary>
        [DllImport("ODM_Q_Library.dll", EntryPoint = "ODM_Q_PreupdateStatus", CallingConvention = CallingConvention.Cdecl)]
        public static extern byte ODM_Q_PreupdateStatus();
        [DllImport("ODM_Q_Library.dll", EntryPoint = "ODM_Q_MainUpdateTask", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ODM_Q_MainUpdateTask(string path);
        [DllImport("ODM_Q_Library.dll", EntryPoint = "ODM_Q_FlashStatus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ODM_Q_FlashStatus();
        [DllImport("ODM_Q_Library.dll", EntryPoint = "ODM_Q_FlashProgress", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ODM_Q_FlashProgress(int status);
        [DllImport("ODM_Q_Library.dll", EntryPoint = "ODM_Q_FlashReset", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ODM_Q_FlashReset();

        /// <summary>
        /// Returns the estimated charge percentage reported by WMI, or -1 when no battery instance
        /// exists or no value can be parsed.
        /// </summary>
        public int battery()
        {
            int estimateBatteryPower = -1;
            // Win32_Battery yields one instance per battery. A desktop with no battery produces an
            // empty collection, and the result stays -1.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * FROM Win32_Battery");
            foreach (ManagementObject mo in searcher.Get())
            {
                // Every property of every instance is scanned for EstimatedChargeRemaining. With
                // two batteries, the value parsed last overwrites the first.
                foreach (PropertyData data in mo.Properties)
                {
                    if (data.Name == "EstimatedChargeRemaining")
                    {
                        Console.WriteLine("estimate power");
                        int charge;
                        // The WMI value is formatted to text and then parsed. For example, a
                        // UInt16 of 87 becomes "87" and then 87. A null value formats to an empty
                        // string, TryParse fails, and the previous result is kept.
                        if (Int32.TryParse(String.Format("{0}", data.Value), out charge))
                        {
                            estimateBatteryPower = charge;
                        }
                    }
                }
            }
            return estimateBatteryPower;
        }
    }
}
