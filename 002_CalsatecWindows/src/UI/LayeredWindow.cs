using System;
using System.Drawing;
using System.Windows.Forms;

namespace Calsatec.Windows
{
    /// <summary>
    /// A borderless window whose picture is drawn on <see cref="Canvas"/>, an off-screen bitmap of
    /// the window's size, and shown by <see cref="Update"/>.
    /// </summary>
    public class LayeredWindow : Form
    {
        private Bitmap canvasBitmap;
        private Graphics canvas;
        private byte alpha = 255;
        private bool useAlpha;
        private Color colorKey = Color.Empty;
        private bool useColorKey;

        public LayeredWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            CreateCanvas(Width, Height);
        }

        /// <summary>
        /// Gets the graphics of the off-screen picture.
        /// </summary>
        public Graphics Canvas
        {
            get { return canvas; }
        }

        /// <summary>
        /// Gets or sets the opacity of the window, from 0 to 255. It applies while UseAlpha is set.
        /// </summary>
        public byte Alpha
        {
            get { return alpha; }
            set
            {
                alpha = value;
                ApplyAlpha();
            }
        }

        public bool UseAlpha
        {
            get { return useAlpha; }
            set
            {
                useAlpha = value;
                ApplyAlpha();
            }
        }

        /// <summary>
        /// Gets or sets the transparent colour of the window. It applies while UseColorKey is set.
        /// </summary>
        public Color ColorKey
        {
            get { return colorKey; }
            set
            {
                colorKey = value;
                ApplyColorKey();
            }
        }

        public bool UseColorKey
        {
            get { return useColorKey; }
            set
            {
                useColorKey = value;
                ApplyColorKey();
            }
        }

        private void ApplyAlpha()
        {
            Opacity = useAlpha ? alpha / 255.0 : 1.0;
        }

        private void ApplyColorKey()
        {
            TransparencyKey = useColorKey ? colorKey : Color.Empty;
        }

        private void CreateCanvas(int width, int height)
        {
            ReleaseCanvas();
            canvasBitmap = new Bitmap(Math.Max(width, 1), Math.Max(height, 1));
            canvas = Graphics.FromImage(canvasBitmap);
        }

        private void ReleaseCanvas()
        {
            if (canvas != null)
            {
                canvas.Dispose();
                canvas = null;
            }
            if (canvasBitmap != null)
            {
                canvasBitmap.Dispose();
                canvasBitmap = null;
            }
        }

        /// <summary>
        /// Resizes the window and a new, empty canvas without drawing.
        /// </summary>
        public void SilentResize(int width, int height)
        {
            ClientSize = new Size(width, height);
            CreateCanvas(width, height);
        }

        /// <summary>
        /// Shows what the canvas holds.
        /// </summary>
        public new void Update()
        {
            Invalidate();
            base.Update();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (canvasBitmap != null)
                e.Graphics.DrawImageUnscaled(canvasBitmap, 0, 0);
            base.OnPaint(e);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                    ReleaseCanvas();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
