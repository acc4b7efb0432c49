/*
 * Builds layered windows whose size and look come from an embedded image: a subclass supplies a
 * resource name, and SetupWindow loads it through Background, resizes the window to the image,
 * sets alpha 230, draws the image onto Canvas and calls Update. The name must be set before
 * SetupWindow runs. Dispose(true) releases the loaded image.
 */
using System.Drawing;
using System.ComponentModel;

namespace Calsatec.Windows.UI {
    [ToolboxItem(false), CalsatecWindow("Base class for embedded semitransparent windows")]
    public class PredefinedWindow : LayeredWindow {
        private Image background = null;
        private string resourceName = null;

        /// <summary>
        /// The name is stored first because SetupWindow reads the image through Background, which
        /// needs it.
        /// </summary>
        protected PredefinedWindow(string resourceName) {
            SetResourceName(resourceName);
            SetupWindow();
        }

        private void LoadBackgroundImage() {
            // A null or empty name leaves background null, so SetupWindow returns early and the
            // window keeps its default size.
            if (string.IsNullOrEmpty(resourceName)) return;
            background = new Bitmap(typeof(ToolboxImages), resourceName);
        }

        public Image Background {
            get {
                // Loads only on first read; an image assigned through the setter is returned as
                // is.
                if (background == null) LoadBackgroundImage();
                return background;
            }
            set {
                background = value;
            }
        }

        protected override void Dispose(bool disposing) {
            try {
                if (disposing && background != null) {
                    background.Dispose();
                    background = null;
                }
            } finally {
                base.Dispose(disposing);
            }
        }

        protected void SetResourceName(string resourceName) { this.resourceName = resourceName; }

        /// <summary>
        /// Sets no resource name, so a subclass using this constructor must call SetResourceName
        /// and SetupWindow itself.
        /// </summary>
        protected PredefinedWindow() : base() { }

        protected void SetupWindow() {

            // This read of Background triggers the lazy load; the field is used directly after it.
            if (Background == null) return;

            SilentResize(background.Width, background.Height);
            Alpha = 230;
            UseAlpha = true;
            
            ColorKey = ColorUtils.WhiteKey;
            UseColorKey = false;
            
            Canvas.DrawImage(background, 0, 0, background.Width, background.Height);
            Update();

        }
    }

    [CalsatecWindow("Window with glass emulation surface")]
    public sealed class GlassWindow : PredefinedWindow {
        public GlassWindow() {
            // The parameterless base constructor ran without a name, so the name is set and setup
            // is done here.
            SetResourceName("Calsatec.Windows.Images.frame04.png");
            SetupWindow();
        }
    }

    [CalsatecWindow("Window for the avatars")]
    public sealed class PhotoFrameWindow : PredefinedWindow {
        public PhotoFrameWindow() : base("Calsatec.Windows.Images.frame00.png") { }
    }

    [CalsatecPurpose("Window"), CalsatecWindow("Vista glass style window")]
    public sealed class VistaWindow : PredefinedWindow {
        public VistaWindow() : base("Calsatec.Windows.Images.frame03.png") { }
    }

    [CalsatecWindow("Window with sunken border")]
    public sealed class SunkenWindow : PredefinedWindow {
        public SunkenWindow() : base("Calsatec.Windows.Images.frame02.png") { }
    }

    [CalsatecWindow("Suitable for widgets")]
    public sealed class DefaultWindow : PredefinedWindow {
        public DefaultWindow() : base("Calsatec.Windows.Images.frame01.png") { }
    }

}
