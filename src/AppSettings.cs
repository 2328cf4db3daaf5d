/*
 * Keeps each setting as a named value under a per-user registry key whose name ends in the
 * assembly's product name. Load and Save open that key for one call and close it again. The typed
 * helpers store a colour as its ARGB integer and a theme as its enum name.
 */
using System;
using System.Drawing;
using Microsoft.Win32;

namespace ExpressMenu.Helpers
{
	/// <summary>The user's settings, kept under HKEY_CURRENT_USER\Software\(product name).</summary>
	public static class AppSettings
	{
		static RegistryKey OpenKey()
		{
			// CreateSubKey also opens an existing key, and creates a missing one, so Load works
			// before anything is saved.
			return Registry.CurrentUser.CreateSubKey(@"Software\" + AssemblyInformation.Attributes.GetProduct());
		}

		public static object Load(string name, object defaultValue)
		{
			using (RegistryKey key = OpenKey())
			{
				// GetValue gives defaultValue when the name is absent.
				return key.GetValue(name, defaultValue);
			}
		}

		public static void Save(string name, object value)
		{
			using (RegistryKey key = OpenKey())
			{
				key.SetValue(name, value);
			}
		}

		public static Color LoadCustomColor()
		{
			// Round trip: SaveCustomColor writes the ToArgb integer, and this reads it back into
			// the same colour.
			return Color.FromArgb((int)Load("CustomColor", Color.SteelBlue.ToArgb()));
		}

		public static void SaveCustomColor(Color color)
		{
			Save("CustomColor", color.ToArgb());
		}

		public static MenuTheme LoadTheme()
		{
			// The name is stored as text: "Dark" parses back to MenuTheme.Dark, and a missing
			// value gives "Light".
			return (MenuTheme)Enum.Parse(typeof(MenuTheme), (string)Load("Theme", MenuTheme.Light.ToString()));
		}

		public static void SaveTheme(MenuTheme theme)
		{
			Save("Theme", theme.ToString());
		}
	}
}
