/*
 * Drives the update that the program starts at load, with no click, when TestFwFileName.txt names
 * an image in fw.zip. Each test builds the zip and the name file through Machine, runs the program
 * through App and polls its controls, then reads the registry values and service files it left
 * once App.Dispose has waited the program out. The cases are a full flash (status 1), a named
 * image absent from the zip (status 3) and content that disagrees with its name (status 5), plus
 * Writelog called from two threads at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace FenteDex.Tests
{
    /// <summary>The update that TestFwFileName.txt starts at load, and how it ends.</summary>
    public class FlashTests
    {
        [SetUp]
        public void NewMachine() => Machine.Reset();

        static string Status(App app) => app.Get(f => f.Controls["statusLabel"].Text);

        [Test]
        public void Named_image_is_flashed_verified_and_recorded_then_the_end_button_closes_and_restarts_the_services()
        {
            var image = Machine.Image();
            Machine.Firmware(image);
            // The name is written with a trailing newline and the flash is still expected, so the
            // program has to match the name without it.
            File.WriteAllText("TestFwFileName.txt", image.name + "\n");
            using (var app = new App())
            {
                // By the time progress passes 15, every lighting and diagnosis service that Reset
                // marked Running must already be stopped.
                Assert.That(Machine.Wait(() => app.Get(f => ((ProgressBar)f.Controls["myProgressBar1"]).Value) > 15, 30), Is.True);
                foreach (string service in Machine.LightingServices.Concat(Machine.DiagnosisServices))
                    Assert.That(Machine.Service(service), Is.EqualTo("Stopped"));

                Assert.That(Machine.Wait(() => app.Shows("endbutton"), 30), Is.True);
                Assert.That(app.Shows("flashend_label"), Is.True);
                app.Click("endbutton");
                Assert.That(app.Closes(10), Is.True);
            }
            // Image() strips the underscore from 230115_01, so the flashed version is 23011501;
            // the previous one is the 22121001 that Reset put on the device.
            Assert.That(Machine.Value("CurrentPDVersion"), Is.EqualTo("23011501"));
            Assert.That(Machine.Value("PreviousVersion"), Is.EqualTo("22121001"));
            Assert.That(Machine.Value("status"), Is.EqualTo("1"));
            foreach (string service in Machine.LightingServices)
                Assert.That(Machine.Service(service), Is.EqualTo("Running"));
            // The program does not wait for CMD.exe.
            foreach (string service in Machine.DiagnosisServices)
                Assert.That(Machine.Wait(() => Machine.Service(service) == "Running", 10), Is.True);
        }

        [Test]
        public void Log_keeps_every_line_when_the_update_and_polling_threads_write_at_once()
        {
            string log = Path.Combine(Path.GetTempPath(), "fentedex-tests", "two-writers.log");
            File.Delete(log);
            using (var app = new App())
            {
                Form1 form = app.Get(f => f);
                Exception error = null;
                var writers = Enumerable.Range(0, 2).Select(n => new Thread(() =>
                {
                    try { for (int i = 0; i < 200; i++) form.Writelog(log, "line " + n); }
                    catch (Exception e) { error = e; }
                })).ToList();
                // Both threads start before either is joined, so their writes overlap; either one
                // stores its exception in error, and any exception fails the test.
                writers.ForEach(writer => writer.Start());
                writers.ForEach(writer => writer.Join());
                Assert.That(error, Is.Null);
            }
            // Two writers times 200 lines each gives 400.
            Assert.That(File.ReadAllLines(log).Length, Is.EqualTo(400));
        }

        [Test]
        public void Named_image_missing_from_the_zip_shows_file_lost_records_status_3_and_closes()
        {
            Machine.Firmware(Machine.Image());
            File.WriteAllText("TestFwFileName.txt", Machine.Image("240101_01").name);
            using (var app = new App())
            {
                Assert.That(Machine.Wait(() => Status(app) == app["updatefileloselabel"].Text, 15), Is.True);
                Assert.That(app.Closes(15), Is.True);
            }
            Assert.That(Machine.Value("status"), Is.EqualTo("3"));
            Assert.That(Machine.DeviceFirmware, Is.EqualTo("22121001"));
        }

        [Test]
        public void Image_not_holding_the_version_it_is_named_after_fails_verification_with_status_5()
        {
            var image = Machine.Image();
            // The name promises version 23011501, but the image holds 23011599.
            Machine.Firmware((image.name, "23011599\n"));
            File.WriteAllText("TestFwFileName.txt", image.name);
            using (var app = new App())
            {
                Assert.That(Machine.Wait(() => Status(app) == app["checkdevicefaillabel"].Text, 40), Is.True);
                Assert.That(app.Closes(15), Is.True);
            }
            Assert.That(Machine.Value("status"), Is.EqualTo("5"));
        }
    }
}
