/*
 * Draws a progress bar by hand: a dark background, a red bar inset ten pixels from the top and
 * bottom, and white border lines. The bar width eases toward the current Value by one pixel per
 * paint. Because lastprogress is updated only after drawing, each paint shows the width stored on
 * the previous paint, and the bar keeps moving only while repaints keep coming.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FenteDex
{
	public class MyProgressBar:System.Windows.Forms.ProgressBar
	{
		/// <summary>
		/// 進度
		/// </summary>
        private int lastprogress;
        int baroffset;
        Bitmap indeximage = new System.Drawing.Bitmap(FenteDex.Properties.Resources.belvodex_btn_normal);
        public MyProgressBar()
		{

			baroffset = 0;
            // With UserPaint set, the control raises OnPaint for its whole surface instead of
            // letting the system draw the bar.
            this.SetStyle(ControlStyles.UserPaint, true);
            lastprogress = 0;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g1 = e.Graphics;
            Rectangle rec = new Rectangle(0, 0, this.Width, this.Height);
            if (baroffset> -5)
            {
                baroffset = this.Width- this.indeximage.Width;
            }
            using (SolidBrush back = new SolidBrush(Color.FromArgb(33, 27, 25))) g1.FillRectangle(back, 0, 0, rec.Width, rec.Height);
            using (SolidBrush bar = new SolidBrush(Color.FromArgb(207, 10, 44))) g1.FillRectangle(bar, 0, 10, lastprogress, rec.Height - 20);


            baroffset = baroffset + 5;
            Pen p = new Pen(Color.White,1);
            // This white marker sits at the bar's leading edge, at the same x where the red fill
            // ends.
            g1.DrawLine(p, lastprogress, 10, lastprogress, rec.Height - 10);
            g1.DrawLine(p, 0, 0, rec.Width, 0);
            g1.DrawLine(p, 0, 0, 0, 5);
            g1.DrawLine(p, rec.Width - 1, 0, rec.Width - 1, 5);
            g1.DrawLine(p, 0, rec.Height-1, rec.Width, rec.Height-1);
            g1.DrawLine(p, 0, rec.Height - 5, 0, rec.Height);
            g1.DrawLine(p, rec.Width - 1, rec.Height - 5, rec.Width-1, rec.Height);
            p.Dispose();
            
            
            
            // The bar grows one pixel per paint toward Width * Value / Maximum, for example 400 *
            // 50 / 100 = 200, and drops straight back when Value is lowered. A Maximum of zero
            // throws. The Graphics belongs to the paint event, which disposes it.
            int target = this.Width * this.Value / this.Maximum;
            if (lastprogress < target)
            {
                this.lastprogress++;
            }
            else
            {
                this.lastprogress = target;
            }
        }

    }
}
