/*
 * Checks painting and width fitting on the menu frmMain builds, with the renderer read from the
 * form's private m_renderer field. Colours are checked by drawing the menu to a bitmap and
 * sampling one background pixel.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ExpressMenu.Tests
{
	public class LookTests
	{
		// A pixel at the bottom right, inside the border and clear of any text.
		static Color Background(ContextMenuStrip menu)
		{
			// Layout runs first so Width and Height are current before the bitmap is sized.
			menu.PerformLayout();
			using (var bitmap = new Bitmap(menu.Width, menu.Height))
			{
				menu.DrawToBitmap(bitmap, new Rectangle(Point.Empty, menu.Size));
				// 4 pixels from the right and 3 from the bottom, inside the one-pixel border drawn
				// by OnRenderToolStripBorder.
				return bitmap.GetPixel(menu.Width - 4, menu.Height - 3);
			}
		}

		[Fact]
		public void TheMenuIsPaintedInTheChosenTheme()
		{
			using (var app = new App("Notepad.txt"))
			{
				ModernMenuRenderer renderer = app.Get<ModernMenuRenderer>("m_renderer");
				renderer.Theme = MenuTheme.Dark;
				// Compared with ToArgb, because Color equality also compares how a colour was
				// named.
				Assert.Equal(Color.FromArgb(43, 43, 43).ToArgb(), Background(app.Menu).ToArgb());
				renderer.Theme = MenuTheme.Custom;
				renderer.CustomColor = Color.FromArgb(200, 30, 60);
				// Theme and CustomColor are read at each paint, so no reattaching is needed.
				Assert.Equal(renderer.CustomColor.ToArgb(), Background(app.Menu).ToArgb());
			}
		}

		[Fact]
		public void FitWidthGivesSubmenusTheTopMenusWidthMeasuredAfresh()
		{
			using (var app = new App("A rather long name for a menu item.txt", @"Tools\Paint.txt"))
			{
				ModernMenuRenderer renderer = app.Get<ModernMenuRenderer>("m_renderer");
				renderer.FitWidth(app.Menu);
				int wide = app.Menu.Width;
				// Index 2 is Tools: the heading is at 0, and the long name sorts before Tools at
				// 1.
				ToolStripDropDown tools = ((ToolStripMenuItem)app.Menu.Items[2]).DropDown;
				tools.PerformLayout();
				Assert.Equal(wide, tools.Width);

				File.Delete(Path.Combine(app.MenuPath, "A rather long name for a menu item.txt"));
				app.Call("LoadMenu");
				renderer.FitWidth(app.Menu);
				// FitWidth clears MinimumSize before measuring, so the menu narrows once the long
				// item is gone.
				Assert.True(app.Menu.MinimumSize.Width < wide);
			}
		}
	}
}
