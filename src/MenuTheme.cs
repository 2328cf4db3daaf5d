namespace ExpressMenu
{
	/// <summary>The menu's colours: Custom paints it in the chosen colour.</summary>
	public enum MenuTheme
	{
		Light,
		Dark,
		Custom
	}
}
