/*
 * Checks which image in fw.zip the Update click flashes and when it declines. Every test sets the
 * device with Machine.Device and the zip with Machine.Firmware. Update then clicks, waits for the
 * latest-version or flash-end label and for the window to close, and the registry status gives the
 * outcome: 1 for a flash, 4 for none. Machine.Image's defaults match the device Reset leaves (PD
 * 65994, IC 1003_00 against 100300, project G513Q against board G513QR, mux 00 against MUX_00),
 * and each test varies one field.
 */
using NUnit.Framework;

namespace FenteDex.Tests
{
    /// <summary>
    /// The update through the Update button: which image in fw.zip the program picks for the device,
    /// and whether its version calls for a flash.
    /// </summary>
    public class ImageChoiceTests
    {
        [SetUp]
        public void NewMachine() => Machine.Reset();

        /// <summary>Clicks Update and waits for the window to close; true when the latest-version label showed.</summary>
        static bool Update()
        {
            bool latest = false;
            using (var app = new App())
            {
                app.Click("updateButton");
                // latest is set on every poll, so it holds what the last poll saw: true only when
                // the latest-version label ended the wait, false when the flash-end label did.
                Assert.That(Machine.Wait(() => (latest = app.Shows("latestversionlabel")) || app.Shows("flashend_label"), 60), Is.True);
                Assert.That(app.Closes(15), Is.True);
            }
            return latest;
        }

        static void AssertFlashed(string version, string previous)
        {
            Assert.That(Machine.Value("status"), Is.EqualTo("1"));
            Assert.That(Machine.Value("CurrentPDVersion"), Is.EqualTo(version));
            Assert.That(Machine.Value("PreviousVersion"), Is.EqualTo(previous));
        }

        static void AssertNotFlashed(string version)
        {
            Assert.That(Machine.Value("status"), Is.EqualTo("4"));
            Assert.That(Machine.DeviceFirmware, Is.EqualTo(version));
        }

        [Test]
        public void Newer_image_matching_device_version_mux_and_project_is_flashed()
        {
            Machine.Firmware(Machine.Image());
            Assert.That(Update(), Is.False);
            AssertFlashed("23011501", "22121001");
        }

        [Test]
        public void Images_differing_in_device_ic_version_mux_or_project_are_passed_over()
        {
            // Each image is newer than 22121001 and differs from the device in one field only, so
            // the version alone would have flashed it.
            Machine.Firmware(Machine.Image("240101_01", device: "65987"), Machine.Image("240101_01", ic: "1004_00"),
                Machine.Image("240101_01", mux: "01"), Machine.Image("240101_01", project: "G733Z"));
            Assert.That(Update(), Is.True);
            AssertNotFlashed("22121001");
        }

        [Test]
        public void For_the_GA402_project_the_project_name_is_not_compared()
        {
            // This is set after Reset, which restores G513QR for the next test.
            System.Environment.SetEnvironmentVariable("FENTEDEX_PRODUCT", "GA402RJ");
            Machine.Firmware(Machine.Image(project: "G513Q"));
            Update();
            AssertFlashed("23011501", "22121001");
        }

        [Test]
        public void Same_version_is_skipped_with_the_latest_version_label()
        {
            // The IC is 100301 here, not ending in 00, which would force the same version to be
            // flashed, as the next test shows.
            Machine.Device("23011501", ic: "100301");
            Machine.Firmware(Machine.Image(ic: "1003_01"));
            Assert.That(Update(), Is.True);
            AssertNotFlashed("23011501");
        }

        [Test]
        public void Ic_version_ending_00_forces_the_image_of_the_same_version()
        {
            Machine.Device("23011501");
            Machine.Firmware(Machine.Image());
            Update();
            AssertFlashed("23011501", "23011501");
            StringAssert.Contains("***  Notice ***", Machine.Log);
        }

        [Test]
        public void The_mux_version_of_a_65994_device_picks_its_image()
        {
            Machine.Device("22121001", mux: "MUX_01");
            // The 240101_01 image is newer but has mux 00; the older 230115_01 image with mux 01
            // matches the device's MUX_01 and is the one flashed.
            Machine.Firmware(Machine.Image("240101_01"), Machine.Image(mux: "01"));
            Update();
            AssertFlashed("23011501", "22121001");
        }

        [Test]
        public void Device_version_starting_00_forces_the_update_even_of_the_same_version()
        {
            Machine.Device("00000001");
            Machine.Firmware(Machine.Image("000000_01"));
            Update();
            AssertFlashed("00000001", "00000001");
        }

        [Test]
        public void Older_image_is_flashed_as_the_code_has_it()
        {
            Machine.Device("24010101");
            Machine.Firmware(Machine.Image());
            Update();
            // 23011501 replaces the newer 24010101, since no check refuses an older image.
            AssertFlashed("23011501", "24010101");
        }

        [Test]
        public void Rom_less_device_is_reported_up_to_date_and_not_flashed()
        {
            Machine.Device("22121001", eeprom: false);
            Machine.Firmware(Machine.Image());
            Assert.That(Update(), Is.True);
            AssertNotFlashed("22121001");
        }
    }
}
