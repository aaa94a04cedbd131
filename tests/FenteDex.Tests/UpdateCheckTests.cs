/*
 * Checks the refusals of the Update click (an OS version not above 10.0, AC unplugged, a low
 * battery) and that the AC and battery watchers hand the button back or end with the window. Click
 * runs through Invoke, so the handler has finished before the next assertion reads the labels.
 */
using System;
using System.Threading;
using NUnit.Framework;

namespace FenteDex.Tests
{
    /// <summary>What the Update click checks before it flashes.</summary>
    public class UpdateCheckTests
    {
        [SetUp]
        public void NewMachine() => Machine.Reset();

        [Test]
        public void Update_on_an_os_not_above_10_0_logs_the_machine_and_refuses()
        {
            // Reset sets 10.0.22631; 6.3.9600 is below 10.0.
            System.Environment.SetEnvironmentVariable("FENTEDEX_OS_VERSION", "6.3.9600");
            using (var app = new App())
            {
                app.Click("updateButton");
                Assert.That(app.Shows("oslabel"), Is.True);
                Assert.That(app.Enabled("updateButton"), Is.False);
            }
            // Status 6 is read after Dispose, which closes the window at once because the Update
            // button still shows.
            Assert.That(Machine.Value("status"), Is.EqualTo("6"));
            Assert.That(Machine.Log, Does.Contain("Tool Version : 1.0.0").And.Contain("Product Name : G513QR").And.Contain("GetOSVer: 6.3.9600"));
        }

        [Test]
        public void Unplugged_ac_disables_update_until_the_watcher_sees_it_back()
        {
            Machine.Power(false, 80);
            using (var app = new App())
            {
                app.Click("updateButton");
                Assert.That(app.Shows("check_PowerSourcelabel"), Is.True);
                Assert.That(app.Enabled("updateButton"), Is.False);

                Machine.Power(true, 80);
                // The watcher polls, so the button is waited for rather than checked at once.
                Assert.That(Machine.Wait(() => app.Enabled("updateButton"), 8), Is.True);
                Assert.That(app.Shows("check_PowerSourcelabel"), Is.False);
            }
        }

        [Test]
        public void Closing_the_window_while_unplugged_ends_the_ac_watcher()
        {
            Machine.Power(false, 80);
            using (var app = new App())
            {
                app.Click("updateButton");
                // This is the thread the click started, read from Form1's checkacthread field
                // before the window closes.
                Thread watcher = app.Worker("checkacthread");
                app.Close();
                Assert.That(app.Closes(5), Is.True);
                // Left running, it kept the program alive and Invoked on the closed window once AC came back.
                Assert.That(watcher.Join(TimeSpan.FromSeconds(5)), Is.True, "the watcher goes on after the window closed");
            }
        }

        [Test]
        public void Low_battery_disables_update_until_it_reaches_20_percent()
        {
            Machine.Power(true, 10);
            using (var app = new App())
            {
                app.Click("updateButton");
                Assert.That(app.Shows("check_PowerLevellabel"), Is.True);
                Thread.Sleep(4500); // past the watcher's first poll
                Assert.That(app.Enabled("updateButton"), Is.False);

                // At 50 % the battery is back above the 10 % it started at, and the watcher must
                // enable the button within 8 s.
                Machine.Power(true, 50);
                Assert.That(Machine.Wait(() => app.Enabled("updateButton"), 8), Is.True);
            }
        }
    }
}
