using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using Microsoft.Win32;
using NUnit.Framework;

namespace FenteDex.Tests
{
    /// <summary>
    /// The machine the program runs on: the settings of the stand-ins in stubs/, the registry, the
    /// log folder and the files beside the program. Reset gives each test a new one: a device on
    /// firmware 22121001 that needs the update, AC on with 80 %, Windows 10.0.22631, board G513QR,
    /// three running lighting services and two running diagnosis services.
    /// </summary>
    static class Machine
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Settings = Path.Combine(Path.GetTempPath(), "fentedex-tests");
        static readonly string Services = Path.Combine(Settings, "services");
        // Where Mono, with MONO_IOMAP, writes C:\ProgramData\BRIVERIA\EvvoRoLog: under the working folder.
        const string LogFolder = "C:/ProgramData/BRIVERIA/EvvoRoLog";
        public static readonly string[] LightingServices = { "ArmouryCrateService", "ROG Live Service", "LightingService" };
        // The services the program stops and starts through CMD.exe.
        public static readonly string[] DiagnosisServices = { "asussystemdiagnosis", "asussystemanalysis" };

        public static void Prepare()
        {
            // The program reads TestFwFileName.txt from the working folder, as when started from its own.
            Directory.SetCurrentDirectory(Folder);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Settings, "registry"));
            Environment.SetEnvironmentVariable("FENTEDEX_POWER", Path.Combine(Settings, "power"));
            Environment.SetEnvironmentVariable("FENTEDEX_DEVICE", Path.Combine(Settings, "device"));
            Environment.SetEnvironmentVariable("FENTEDEX_SERVICES", Services);
        }

        public static void Reset()
        {
            if (Directory.Exists(LogFolder)) Directory.Delete(LogFolder, true);
            Directory.CreateDirectory(LogFolder);
            Directory.CreateDirectory(Services);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\BRIVERIA", false);
            File.Delete(Path.Combine(Folder, "fw.zip"));
            File.Delete("TestFwFileName.txt");
            Power(true, 80);
            Environment.SetEnvironmentVariable("FENTEDEX_OS_VERSION", "10.0.22631");
            Environment.SetEnvironmentVariable("FENTEDEX_PRODUCT", "G513QR");
            Device("22121001");
            foreach (string service in LightingServices.Concat(DiagnosisServices))
                File.WriteAllText(Path.Combine(Services, service), "Running");
        }

        public static void Power(bool ac, int battery) =>
            File.WriteAllText(Environment.GetEnvironmentVariable("FENTEDEX_POWER"), $"AC={(ac ? 1 : 0)}\nBattery={battery}\n");

        public static void Device(string firmware, bool eeprom = true, string ic = "100300", string mux = "MUX_00") =>
            File.WriteAllText(Environment.GetEnvironmentVariable("FENTEDEX_DEVICE"),
                $"FwVersion={firmware}\nIcVersion={ic}\nPdDevice=65994\nMuxVersion={mux}\nVendorID=1105\nEEPROM={(eeprom ? 1 : 0)}\n");

        public static string DeviceFirmware =>
            File.ReadAllLines(Environment.GetEnvironmentVariable("FENTEDEX_DEVICE")).Single(line => line.StartsWith("FwVersion=")).Substring(10);

        /// <summary>An image file name in the form the program parses, and the version it holds.</summary>
        public static (string name, string content) Image(string version = "230115_01", string device = "65994", string ic = "1003_00", string project = "G513Q", string mux = "00") =>
            ($"PD{version}_TPS{device}_IC{ic}_A_{project}_MUX_{mux}_X.bin", version.Replace("_", "") + "\n");

        /// <summary>fw.zip beside the program, with the password the program opens it with.</summary>
        public static void Firmware(params (string name, string content)[] images)
        {
            using (var zip = new ZipFile { Password = "ZIP_PASSWORD_PLACEHOLDER" })
            {
                foreach (var image in images)
                    zip.AddEntry(image.name, Encoding.ASCII.GetBytes(image.content));
                zip.Save(Path.Combine(Folder, "fw.zip"));
            }
        }

        public static string Value(string name) =>
            (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\PDFWVersion")?.GetValue(name) as string);

        public static string Log => string.Concat(Directory.GetFiles(LogFolder).Select(File.ReadAllText));

        public static string Service(string name) => File.ReadAllText(Path.Combine(Services, name));

        public static bool Wait(Func<bool> condition, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    /// <summary>The program as Program.Main starts it, on a thread of its own; the test drives its window.</summary>
    sealed class App : IDisposable
    {
        readonly Thread thread;
        Exception error;
        Form1 form;

        public App()
        {
            thread = new Thread(() =>
            {
                try { typeof(Form1).Assembly.EntryPoint.Invoke(null, null); }
                catch (Exception e) { error = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.That(Machine.Wait(() => (form = Application.OpenForms.OfType<Form1>().FirstOrDefault())?.Visible == true || !thread.IsAlive, 30), "the window did not open");
            Assert.That(error, Is.Null);
        }

        public T Get<T>(Func<Form1, T> read) => (T)form.Invoke(read, form);

        public Control this[string name] => Get(f => f.Controls[name]);

        /// <summary>Whether the control shows, false once the window is gone.</summary>
        public bool Shows(string name)
        {
            try { return thread.IsAlive && Get(f => f.Controls[name].Visible); }
            catch (Exception) { return false; }
        }

        public bool Enabled(string name) => Get(f => f.Controls[name].Enabled);

        public void Click(string button) => form.Invoke((Action)(() => ((Button)form.Controls[button]).PerformClick()));

        /// <summary>Raises a protected Control event method, as the window system would.</summary>
        public void Raise(Control target, string method, EventArgs args) =>
            form.Invoke((Action)(() => typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, new object[] { args })));

        public bool Closes(double seconds)
        {
            bool closed = thread.Join(TimeSpan.FromSeconds(seconds));
            Assert.That(error, Is.Null);
            return closed;
        }

        /// <summary>
        /// Closes the window unless it is updating: that one closes itself after its countdown, and
        /// closing it sooner ends the program. The machine is plugged in first so the watchers end,
        /// and the update thread, which goes on for a moment after the window closes, is waited for.
        /// </summary>
        public void Dispose()
        {
            Machine.Power(true, 100);
            foreach (string watcher in new[] { "checkacthread", "checkbatterythread" })
                Worker(watcher)?.Join(TimeSpan.FromSeconds(10));
            if (!Shows("updateButton")) thread.Join(TimeSpan.FromSeconds(120));
            if (thread.IsAlive) Close();
            thread.Join();
            Worker("flashthread")?.Join();
        }

        /// <summary>Closes the window as the user does: the window system's close, not the program's.</summary>
        public void Close() => form.Invoke((Action)form.Close);

        public Thread Worker(string field) => typeof(Form1).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form) as Thread;
    }
}
