// Stand-in for WMI (System.Management) where the program does not run on Windows: Mono's throws
// NotImplementedException. A plain host: only the types and members the program calls, and the
// three classes it asks for, with values from the run's settings:
//   Win32_BaseBoard.Product                   FENTEDEX_PRODUCT (unset: none)
//   Win32_OperatingSystem.Version             FENTEDEX_OS_VERSION (unset: 10.0.19045)
//   Win32_Battery.EstimatedChargeRemaining    the battery of kernel32's GetSystemPowerStatus
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path) { }
    }

    public class ObjectQuery
    {
        // "SELECT * FROM Win32_Battery" asks for Win32_Battery.
        public ObjectQuery(string query) { ClassName = query.Split(' ').Last(); }

        /// <summary>
        /// Only the last word of the query is kept, so a WHERE clause is dropped, unlike WMI, which
        /// filters by it.
        /// </summary>
        internal string ClassName { get; }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }

        public string Name { get; }
        public object Value { get; }
    }

    public class ManagementObject
    {
        readonly Dictionary<string, object> values;

        internal ManagementObject(Dictionary<string, object> values) { this.values = values; }

        public object this[string propertyName] => values[propertyName];

        public IEnumerable<PropertyData> Properties => values.Select(value => new PropertyData(value.Key, value.Value));

        struct SYSTEM_POWER_STATUS
        {
            public byte ACLineStatus, BatteryFlag, BatteryLifePercent, Reserved1;
            public int BatteryLifeTime, BatteryFullLifeTime;
        }

        [DllImport("kernel32")]
        static extern bool GetSystemPowerStatus(ref SYSTEM_POWER_STATUS status);

        internal static ManagementObject[] Instances(string className)
        {
            var values = new Dictionary<string, object>();
            switch (className.ToLowerInvariant())
            {
                case "win32_baseboard":
                    values["Product"] = Environment.GetEnvironmentVariable("FENTEDEX_PRODUCT");
                    break;
                case "win32_operatingsystem":
                    values["Version"] = Environment.GetEnvironmentVariable("FENTEDEX_OS_VERSION") ?? "10.0.19045";
                    break;
                case "win32_battery":
                    var status = new SYSTEM_POWER_STATUS();
                    GetSystemPowerStatus(ref status);
                    values["EstimatedChargeRemaining"] = (ushort)status.BatteryLifePercent;
                    break;
                default:
                    throw new NotSupportedException("Not stood in: " + className);
            }
            // This is always one instance, even for Win32_Battery on a machine with no battery,
            // where WMI returns none; GetSystemPowerStatus then reports 255 (unknown) as the
            // charge.
            return new[] { new ManagementObject(values) };
        }
    }

    public class ManagementClass
    {
        readonly string path;

        public ManagementClass(string path) { this.path = path; }

        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(ManagementObject.Instances(path));
    }

    public class ManagementObjectSearcher
    {
        readonly ObjectQuery query;

        public ManagementObjectSearcher(string queryString) : this(null, new ObjectQuery(queryString)) { }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { this.query = query; }

        public ManagementObjectCollection Get() => new ManagementObjectCollection(ManagementObject.Instances(query.ClassName));
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly ManagementObject[] objects;

        internal ManagementObjectCollection(ManagementObject[] objects) { this.objects = objects; }

        public IEnumerator GetEnumerator() => objects.GetEnumerator();
    }
}
