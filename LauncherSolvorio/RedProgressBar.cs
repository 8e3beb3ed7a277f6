/*
 * A flat progress control that paints a dark background and then a red bar. The bar's width is
 * Value's share of the Minimum to Maximum range, and setting Value repaints it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TalbeDor
{
    public class RedProgressBar : Control
    {
        private int _value;

        public int Minimum;
        public int Maximum = 100;

        public RedProgressBar()
        {
            this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        public int Value
        {
            get { return _value; }
            set
            {
                _value = value;
                this.Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.FromArgb(35, 35, 35));

            int range = Maximum - Minimum;
            if (range <= 0)
                return;

            // The long arithmetic keeps value times width from overflowing. For example, Value 25
            // in a 0..100 range on a 200-pixel control fills 50 pixels.
            int filled = (int)((long)(_value - Minimum) * this.Width / range);
            if (filled > 0)
            {
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(200, 10, 10)))
                    e.Graphics.FillRectangle(brush, 0, 0, filled, this.Height);
            }
        }
    }
}
