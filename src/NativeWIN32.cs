using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ExpressMenu.Helpers
{
	/// <summary>The Windows calls that the program makes, in the forms in which it makes them.</summary>
	public static class NativeWIN32
	{
		public const int WM_HOTKEY = 0x0312;

		// The MOD_ values that RegisterHotKey takes.
		[Flags]
		public enum KeyModifiers
		{
			None = 0,
			Alt = 1,
			Control = 2,
			Shift = 4,
			Windows = 8
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct SHFILEINFO
		{
			public IntPtr hIcon;
			public int iIcon;
			public uint dwAttributes;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string szDisplayName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
			public string szTypeName;
		}

		[DllImport("user32.dll")]
		public static extern bool RegisterHotKey(IntPtr hWnd, int id, KeyModifiers fsModifiers, Keys vk);

		[DllImport("user32.dll")]
		public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

		[DllImport("user32.dll")]
		public static extern bool DestroyIcon(IntPtr hIcon);

		// A negative value while the key is held; FormSettings reads the Windows keys with it.
		[DllImport("user32.dll")]
		public static extern short GetKeyState(int nVirtKey);

		[DllImport("shell32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);
	}
}
