/*
 * Builds dark-themed context menus from a custom colour table and a few item helpers.
 * DarkMenuColors supplies the palette to a ToolStripProfessionalRenderer, and Make returns a
 * ContextMenuStrip that already uses it. Item and Header append to such a strip. Sub and Leaf
 * append to any item collection, which lets a caller build nested pickers. Sub restyles its
 * submenu with whatever renderer the caller passes, so one renderer can be shared across a menu
 * tree.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZendeRio
{
  /// <summary>
  /// Overrides only the colours listed. Selected and pressed gradients use Line for both ends, so
  /// highlights look flat, while the image margin and drop-down background stay Panel.
  /// </summary>
  internal class DarkMenuColors : ProfessionalColorTable
  {
    // Dark palette for menus drawn by the professional renderer.
    public override Color MenuItemSelected { get { return Skin.Line; } }
    public override Color MenuItemSelectedGradientBegin { get { return Skin.Line; } }
    public override Color MenuItemSelectedGradientEnd { get { return Skin.Line; } }
    public override Color MenuItemPressedGradientBegin { get { return Skin.Line; } }
    public override Color MenuItemPressedGradientEnd { get { return Skin.Line; } }
    public override Color MenuItemBorder { get { return Skin.Cyan; } }
    public override Color MenuBorder { get { return Skin.Line; } }
    public override Color ToolStripDropDownBackground { get { return Skin.Panel; } }
    public override Color ImageMarginGradientBegin { get { return Skin.Panel; } }
    public override Color ImageMarginGradientMiddle { get { return Skin.Panel; } }
    public override Color ImageMarginGradientEnd { get { return Skin.Panel; } }
    public override Color SeparatorDark { get { return Skin.Line; } }
    public override Color SeparatorLight { get { return Skin.Panel; } }
    // The check mark wells are plain solid colours.
    public override Color CheckBackground { get { return Skin.Cyan; } }
    public override Color CheckSelectedBackground { get { return Skin.Cyan; } }
    public override Color CheckPressedBackground { get { return Skin.Cyan; } }
  }

  internal static class DarkMenu
  {
    /// <summary>
    /// Both fonts are static and shared by every menu built through these helpers.
    /// </summary>
    private static readonly Font ItemFont = new Font("Segoe UI", 11.5f);
    private static readonly Font HeadFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);

    // A context menu with the dark renderer, colours and font.
    public static ContextMenuStrip Make()
    {
      ContextMenuStrip m = new ContextMenuStrip();
      // Each strip gets its own renderer and colour table. Sub takes a renderer from the caller
      // instead.
      m.Renderer = new ToolStripProfessionalRenderer(new DarkMenuColors());
      m.BackColor = Skin.Panel;
      m.ForeColor = Skin.Text;
      m.Font = ItemFont;
      // The image margin stays on so checked items have a column for their check mark.
      m.ShowImageMargin = true;
      return m;
    }

    // Adds a padded, optionally checked item with its click handler.
    public static ToolStripMenuItem Item(ContextMenuStrip m, string text, bool isChecked, EventHandler onClick)
    {
      ToolStripMenuItem it = new ToolStripMenuItem(text);
      it.Checked = isChecked;
      it.ForeColor = Skin.Text;
      it.Padding = new Padding(0, Skin.S(4), 0, Skin.S(4));
      // A null handler is allowed and leaves the item with no click action.
      if (onClick != null) it.Click += onClick;
      m.Items.Add((ToolStripItem)it);
      return it;
    }

    private static void Style(ToolStripDropDown d, ToolStripRenderer r)
    {
      d.Renderer = r;
      d.BackColor = Skin.Panel;
      d.ForeColor = Skin.Text;
      d.Font = ItemFont;
    }

    // Picker parents: the renderer and colours are reassigned here, since the
    // constructor builds its own DropDown before anything hands it ours.
    public static ToolStripMenuItem Sub(ToolStripItemCollection into, string text, ToolStripRenderer renderer)
    {
      ToolStripMenuItem it = new ToolStripMenuItem(text);
      it.ForeColor = Skin.Text;
      it.Padding = new Padding(0, Skin.S(4), 0, Skin.S(4));
      // Without this, the submenu would keep the default look of the drop-down the item created
      // for itself.
      Style(it.DropDown, renderer);
      into.Add((ToolStripItem)it);
      return it;
    }

    // Picker leaves: a plain padded item, for where Item()'s check-mark column
    // is just empty space.
    public static ToolStripMenuItem Leaf(ToolStripItemCollection into, string text, EventHandler onClick)
    {
      ToolStripMenuItem it = new ToolStripMenuItem(text);
      it.ForeColor = Skin.Text;
      it.Padding = new Padding(0, Skin.S(4), 0, Skin.S(4));
      if (onClick != null) it.Click += onClick;
      into.Add((ToolStripItem)it);
      return it;
    }

    public static void Header(ContextMenuStrip m, string text)
    {
      // The header is disabled so it cannot be clicked. It shows the text upper-cased, in a
      // smaller bold Dim font, as a section label.
      ToolStripMenuItem h = new ToolStripMenuItem(text.ToUpperInvariant());
      h.Enabled = false;
      h.ForeColor = Skin.Dim;
      h.Font = HeadFont;
      m.Items.Add((ToolStripItem)h);
    }
  }
}
