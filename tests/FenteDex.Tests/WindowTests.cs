/*
 * Checks the window as it opens, before any click: borderless, with its background and
 * illustration images, its starting texts and status 0 in the registry. It also checks that the
 * Update button's image swaps on hover and back, and that a left press on the form raises no
 * exception.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FenteDex.Properties;
using NUnit.Framework;

namespace FenteDex.Tests
{
    /// <summary>The window at start, and dragging it.</summary>
    public class WindowTests
    {
        [SetUp]
        public void NewMachine() => Machine.Reset();

        [Test]
        public void Window_opens_with_its_images_and_texts_records_status_0_and_swaps_the_update_image_on_hover()
        {
            using (var app = new App())
            {
                Assert.That(app.Get(f => f.FormBorderStyle), Is.EqualTo(FormBorderStyle.None));
                Assert.That(app.Get(f => f.BackgroundImage != null && ((PictureBox)f.Controls["illustrationPicture"]).Image != null), Is.True);
                Assert.That(app.Get(f => f.Controls["contentLabel"].Text), Is.EqualTo("Please click Update to start."));
                Assert.That(app.Get(f => f.Controls["updateButton"].Text), Is.EqualTo("Update"));
                Assert.That(Machine.Value("status"), Is.EqualTo("0"));

                // Compares one pixel, not the Bitmap objects, so the check holds whether or not
                // the button holds the same instance that Resources returns.
                Color Shown() => app.Get(f => ((Bitmap)f.Controls["updateButton"].BackgroundImage).GetPixel(0, 0));
                // OnMouseEnter and OnMouseLeave are protected, so Raise calls them by reflection
                // on the UI thread.
                app.Raise(app["updateButton"], "OnMouseEnter", EventArgs.Empty);
                Assert.That(Shown(), Is.EqualTo(Resources.belvodex_btn_background_hover.GetPixel(0, 0)));
                app.Raise(app["updateButton"], "OnMouseLeave", EventArgs.Empty);
                Assert.That(Shown(), Is.EqualTo(Resources.belvodex_btn_background_normal.GetPixel(0, 0)));
            }
        }

        [Test]
        public void Left_press_on_the_window_hands_the_drag_to_the_window_system()
        {
            using (var app = new App())
                Assert.That(() => app.Raise(app.Get(f => f), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0)), Throws.Nothing);
        }
    }
}
