/*
 * Wraps a ServiceMediator from AsRogAuraServiceLib. The constructor reads the capability XML into
 * DevList, then reads the status XML to rebuild SyncList and fill in each DevList entry's colour
 * and effect settings. QueryStatus updates only DevList entries whose id it finds, so QueryCap has
 * to run before it, as the constructor does. SyncSwitch changes only the in-memory synced flags
 * and makes no call to the mediator.
 */
using AsRogAuraServiceLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Xml.Linq;

namespace FenteDex
{
    public partial class ServiceHelper
    {
        //-----------------------------------
        // Global 
        //-----------------------------------

        //Got the service version
        public string GetServiceVersion()
        {
            // Returns the fixed string held in version, not a value read from the service.
            return version;
        }


        public int Power = 1;

        public int sync_mode;
        public double temperature_upper;
        public double temperature_lower;

        public int effect_speed;

        public int direction;
        public int music_index;

        public String getHostName()
        {
            // Returns the fixed string "AacDevice". SyncSwitch uses this name to keep that entry
            // synced.
            return HostName;
        }

        //[System Information]
        //Host Name
        private string HostName = "AacDevice";
        private string version = "1.1";


        /// <summary>
        /// DevList is cleared and refilled in place by QueryCap.
        /// </summary>
        public List<DeviceDetail> DevList;
        /// <summary>
        /// QueryStatus replaces SyncList with a new list on each call, so a reference taken earlier
        /// goes stale and, after the Clear, is empty.
        /// </summary>
        public List<SyncInfo> SyncList;

        //Service Object
        private AsRogAuraServiceLib.ServiceMediator ctrl;

        public bool SyncListChanged;

        // Constructor to get Device info and stuffs
        public ServiceHelper()
        {
            if (DevList == null)
                DevList = new List<DeviceDetail>();

            if (SyncList == null)
                SyncList = new List<SyncInfo>();

            if (ctrl == null)
                ctrl = new AsRogAuraServiceLib.ServiceMediator();
            RescanDevice();
            // Order matters: QueryStatus matches its leds against ids that QueryCap has just put
            // into DevList.
            QueryCap();
            QueryStatus();
            // These are set after the queries, so they come from here and not from the service
            // status.
            sync_mode = 4;
            effect_speed = 0;
        }

        /// <summary>
        ///  Query All capacity, including Boss Fan, RAM, Keyboard, System Cooling Fan, Graphic Card Fan...
        /// </summary>
        /// <returns>
        /// true : success fetch the device list
        /// false; Failed to fetch the device list
        /// </returns>
        public bool QueryCap()
        {
            DevList.Clear();

            string xmlCap = ctrl.QueryAllDeviceCap;

            // Returns false on an empty string, and DevList stays empty because it was already
            // cleared.
            if (xmlCap.Length <= 0)
            {
                Console.WriteLine("[Aura][ServiceHelper] Got  empty capability string");
                return false;
            }

            XElement root = XDocument.Parse(xmlCap).Root;
            if (root == null)
            {
                Console.WriteLine("[Aura][ServiceHelper] Root Element is NELL");
                return false;
            }

            // Only led elements inside a device whose key attribute is Group are taken. For
            // example, <device key="Group"><led
            // key="3"><locationname>X</locationname></led></device> adds an entry with name "X"
            // and id "3", plus the DeviceDetail defaults. A led with no locationname element
            // throws.
            foreach (XElement led in from device in root.Descendants("device")
                                     where (string)device.Attribute("key") == "Group"
                                     from led in device.Descendants("led")
                                     select led)
            {
                DeviceDetail dev = new DeviceDetail()
                {
                    name = led.Element("locationname").Value,
                    id = led.Attribute("key").Value
                };
                DevList.Add(dev);
            }
            return true;
        }

        /// <summary>
        ///  Query All Status, including Boss Fan, RAM, Keyboard, System Cooling Fan, Graphic Card Fan...
        /// Relationship to fetch speed, mode, color...
        /// </summary>
        public bool QueryStatus()
        {
            string xmlStatus = ctrl.QueryAllDeviceStatus;

            if (xmlStatus.Length <= 0)
            {
                Console.WriteLine("[Aura][ServiceHelper] Got  empty status string");
                return false;
            }

            XElement root = XDocument.Parse(xmlStatus).Root;
            if (root == null)
            {
                Console.WriteLine("[Aura][ServiceHelper] Root Element is NELL");
                return false;
            }

            // Get Connected Device First
            SyncList.Clear();
            // Each connecteddevice element gives its key attribute as name and its text, parsed as
            // a 16-bit integer, as order. Text that is not a number throws FormatException.
            SyncList = root.Descendants("connecteddevice").Select(node => new SyncInfo()
            {
                name = (String)node.Attribute("key"),
                order = Convert.ToInt16(node.Value),
            }).ToList();

            // Each new entry starts with synced false, and becomes true only if some ingroupdevice
            // element carries the same key.
            foreach (XElement result in root.Descendants("ingroupdevice"))
            {
                foreach (SyncInfo item in SyncList)
                {
                    if (item.name == (String)result.Attribute("key"))
                    {
                        item.synced = true;
                    }
                }
            }

            // Before change, we need to know device connected info
            foreach (XElement led in root.Descendants("device")
                                         .First(device => (string)device.Attribute("key") == "Group")
                                         .Descendants("led"))
            {
                // In the outer query, First throws InvalidOperationException when the status XML
                // has no device with key Group. A led whose key matches a DevList id overwrites
                // that entry's settings, and leds with no match are ignored.
                foreach (DeviceDetail item in DevList)
                {
                    if (led.Attribute("key").Value == item.id)
                    {
                        // These parses use the current thread culture, so number formats in the
                        // XML must match it.
                        item.color = int.Parse(led.Element("color").Value);
                        item.hue = float.Parse(led.Element("hue").Value);
                        item.saturation = Convert.ToDouble(led.Element("saturation").Value);
                        item.lightness = Convert.ToDouble(led.Element("lightness").Value);
                        item.hue2 = Convert.ToDouble(led.Element("hue2").Value);
                        item.speed = Convert.ToInt32(led.Element("speed").Value);
                        item.direction = Convert.ToInt32(led.Element("direction").Value);
                        // hashue2 is read as an integer and turned into a bool by non-zero test:
                        // "0" gives false, while "1" or "2" gives true.
                        item.hashue2 = Convert.ToBoolean(Convert.ToInt16(led.Element("hashue2").Value));
                    }
                }
            }

            return true;
        }
        // Synchronize
        public void SyncSwitch(bool isSync)
        {
            // Passing true marks every entry synced. Passing false unsyncs every entry except the
            // one named "AacDevice", which keeps its current flag.
            foreach (SyncInfo item in SyncList)
            {
                if (!isSync)
                {
                    if (item.name != getHostName())
                    {
                        item.synced = false;
                    }
                }
                else
                {
                    item.synced = true;
                }
            }
        }
        //-----------------------------------
        //                 SyncInfo
        //-----------------------------------
        public class SyncInfo
        {
            public String name;//Name of Board
            /// <summary>
            /// Taken from the connecteddevice element text.
            /// </summary>
            public int order;//The order of board when wround when service start
            /// <summary>
            /// True when the status XML listed this name as an ingroupdevice, or after SyncSwitch
            /// sets it.
            /// </summary>
            public bool synced;
            public SyncInfo()
            {
            }
        }


        //---------------------------------
        //       Device Object
        //---------------------------------
        public class DeviceDetail
        {
            public string name { set; get; }//"Device Name"
            public string id { set; get; }// "Device Id"
            public bool sync { set; get; } // Is it syncroniziation
            public int color { set; get; }
            public double hue { set; get; }
            public double saturation { set; get; }
            public double lightness { set; get; }
            public int speed { set; get; }
            public int direction { set; get; }
            public bool hashue2 { set; get; }
            public double hue2 { set; get; }
            public int mode { set; get; }
            public int power { set; get; }

            /// <summary>
            /// QueryStatus overwrites direction and speed for matched leds, but mode and power keep
            /// these starting values.
            /// </summary>
            public DeviceDetail()
            {
                mode = 1;
                direction = 1;
                speed = 2;
            }
        }
    }
}
