using System.Windows.Forms;

namespace ExpressMenu.Helpers
{
	/// <summary>A key with its modifiers, as RegisterHotKey takes them.</summary>
	public class Hotkey
	{
		public Keys Key { get; private set; }
		public NativeWIN32.KeyModifiers Modifiers { get; private set; }

		public Hotkey(Keys key, NativeWIN32.KeyModifiers modifiers)
		{
			Key = key;
			Modifiers = modifiers;
		}

		/// <summary>The saved hotkey, or Ctrl+Alt+M when none is saved.</summary>
		public static Hotkey Load()
		{
			return new Hotkey(
				(Keys)AppSettings.Load("HotkeyKey", (int)Keys.M),
				(NativeWIN32.KeyModifiers)AppSettings.Load("HotkeyModifiers", (int)(NativeWIN32.KeyModifiers.Control | NativeWIN32.KeyModifiers.Alt))
			);
		}

		public void Save()
		{
			AppSettings.Save("HotkeyKey", (int)Key);
			AppSettings.Save("HotkeyModifiers", (int)Modifiers);
		}

		/// <summary>As a person reads it, e.g. "Ctrl+Alt+M".</summary>
		public override string ToString()
		{
			string text = "";
			if ((Modifiers & NativeWIN32.KeyModifiers.Control) != 0) text += "Ctrl+";
			if ((Modifiers & NativeWIN32.KeyModifiers.Shift) != 0) text += "Shift+";
			if ((Modifiers & NativeWIN32.KeyModifiers.Alt) != 0) text += "Alt+";
			if ((Modifiers & NativeWIN32.KeyModifiers.Windows) != 0) text += "Win+";
			return text + Key;
		}
	}
}
