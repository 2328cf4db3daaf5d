using System.Drawing;

namespace ExpressMenu
{
	/// <summary>Marks the menu's heading; ModernMenuRenderer draws its icon, which may be null, at the left.</summary>
	public class MenuHeading
	{
		public Bitmap Icon { get; private set; }

		public MenuHeading(Bitmap icon)
		{
			Icon = icon;
		}
	}
}
