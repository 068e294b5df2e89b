using System.Drawing;
using System.Windows.Forms;

namespace ZendeRio
{
    // The bar itself. Left back to defaults it is the system's blue-highlight strip, which is a
    // different surface lightness to the rest of the page, so the band above the main page's
    // grids showed as a separate rectangle.
    internal class DarkBarColors : DarkMenuColors
    {
        public override Color MenuStripGradientBegin { get { return Skin.Panel; } }
        public override Color MenuStripGradientEnd { get { return Skin.Panel; } }
        /// <summary>
        /// The border takes the same colour as the fill, so no outline separates the bar from the
        /// page.
        /// </summary>
        public override Color ToolStripBorder { get { return Skin.Panel; } }
    }
}
