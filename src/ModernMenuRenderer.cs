using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExpressMenu
{
	/// <summary>
	/// Paints the menu and its submenus flat in the chosen theme. Theme and CustomColor are read at each
	/// paint, so a change shows the next time the menu opens.
	/// </summary>
	public class ModernMenuRenderer : ToolStripProfessionalRenderer
	{
		float m_dpiScale;

		public MenuTheme Theme { get; set; }
		public Color CustomColor { get; set; }

		public ModernMenuRenderer(float dpiScale)
		{
			m_dpiScale = dpiScale;
		}

		Color BackColor
		{
			get
			{
				switch (Theme)
				{
					case MenuTheme.Dark: return Color.FromArgb(43, 43, 43);
					case MenuTheme.Custom: return CustomColor;
					default: return Color.FromArgb(249, 249, 249);
				}
			}
		}

		// Black or white, whichever reads on the background.
		Color TextColor
		{
			get
			{
				Color back = BackColor;
				return back.R * 299 + back.G * 587 + back.B * 114 < 128000 ? Color.White : Color.Black;
			}
		}

		// The background moved a share of the way towards the text colour.
		Color Blend(int percent)
		{
			Color back = BackColor, text = TextColor;
			return Color.FromArgb(
				back.R + (text.R - back.R) * percent / 100,
				back.G + (text.G - back.G) * percent / 100,
				back.B + (text.B - back.B) * percent / 100);
		}

		int Scale(int pixels)
		{
			return (int)Math.Round(pixels * m_dpiScale);
		}

		public void Attach(ToolStrip strip)
		{
			strip.Renderer = this;
		}

		/// <summary>
		/// Sets the menu's minimum width to its preferred width, and gives every submenu, at every depth, that
		/// same minimum width.
		/// </summary>
		public void FitWidth(ContextMenuStrip menu)
		{
			// Measured afresh, so a menu that got narrower after a reload shrinks. The width comes from a
			// fresh layout, since Mono's GetPreferredSize leaves out the image column.
			menu.MinimumSize = Size.Empty;
			menu.PerformLayout();
			int width = menu.Width;
			menu.MinimumSize = new Size(width, 0);
			FitDropDowns(menu.Items, width);
		}

		void FitDropDowns(ToolStripItemCollection items, int width)
		{
			foreach (ToolStripItem item in items)
			{
				ToolStripMenuItem menuItem = item as ToolStripMenuItem;
				if (menuItem != null && menuItem.HasDropDownItems)
				{
					menuItem.DropDown.MinimumSize = new Size(width, 0);
					FitDropDowns(menuItem.DropDownItems, width);
				}
			}
		}

		protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
		{
			using (var brush = new SolidBrush(BackColor))
			{
				e.Graphics.FillRectangle(brush, e.AffectedBounds);
			}
		}

		// The image column takes the background colour too.
		protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
		{
		}

		protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
		{
			using (var pen = new Pen(Blend(30)))
			{
				Rectangle bounds = new Rectangle(Point.Empty, e.ToolStrip.Size);
				e.Graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
			}
		}

		protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
		{
			if (e.Item.Selected && e.Item.Enabled)
			{
				using (var brush = new SolidBrush(Blend(15)))
				{
					e.Graphics.FillRectangle(brush, Scale(2), 0, e.Item.Width - Scale(4), e.Item.Height);
				}
			}
			if (e.Item.Tag is MenuGlyph)
			{
				DrawSettingsGlyph(e.Graphics, e.Item);
			}
		}

		// A ring with a dot, centred in the image column: the Settings glyph.
		void DrawSettingsGlyph(Graphics g, ToolStripItem item)
		{
			int size = Scale(10);
			int column = item.Owner.ImageScalingSize.Width;
			Rectangle ring = new Rectangle(Scale(4) + (column - size) / 2, (item.Height - size) / 2, size, size);
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			using (var pen = new Pen(TextColor, Scale(2)))
			using (var brush = new SolidBrush(TextColor))
			{
				g.DrawEllipse(pen, ring);
				ring.Inflate(-size / 3, -size / 3);
				g.FillEllipse(brush, ring);
			}
		}

		protected override void OnRenderLabelBackground(ToolStripItemRenderEventArgs e)
		{
			MenuHeading heading = e.Item.Tag as MenuHeading;
			if (heading != null && heading.Icon != null)
			{
				e.Graphics.DrawImage(heading.Icon, Scale(4), (e.Item.Height - heading.Icon.Height) / 2);
			}
		}

		protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
		{
			e.TextColor = TextColor;
			base.OnRenderItemText(e);
		}

		protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
		{
			e.ArrowColor = TextColor;
			base.OnRenderArrow(e);
		}

		protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
		{
			using (var pen = new Pen(Blend(30)))
			{
				int y = e.Item.Height / 2;
				e.Graphics.DrawLine(pen, Scale(4), y, e.Item.Width - Scale(4), y);
			}
		}
	}
}
