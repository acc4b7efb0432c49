using System.Drawing;

namespace Calsatec.Windows
{
    public static class ColorUtils
    {
        /// <summary>
        /// The colour key that makes white parts of a window transparent.
        /// </summary>
        public static readonly Color WhiteKey = Color.White;
    }
}
