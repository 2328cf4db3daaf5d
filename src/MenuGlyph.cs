namespace ExpressMenu
{
	/// <summary>A glyph that ModernMenuRenderer draws in an item's image column.</summary>
	public enum MenuGlyph
	{
		Settings
	}
}
