using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ExpressMenu.Helpers;
using Xunit;

// The tests share the process's environment (XDG_DATA_HOME, PATH), the registry and the hotkey table.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExpressMenu.Tests
{
	/// <summary>frmMain as Main creates it, over a menu folder of the test's own.</summary>
	sealed class App : IDisposable
	{
		public const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

		public readonly frmMain Form;
		public readonly string MenuPath;

		public App(params string[] files)
		{
			string data = NewFolder();
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
			MenuPath = Path.Combine(data, @"Express Menu\Menu");
			foreach (string file in files)
			{
				Write(file, "");
			}
			Form = new frmMain();
		}

		public static string NewFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		}

		/// <summary>Writes a file into the menu folder.</summary>
		public string Write(string name, string text)
		{
			return WriteFile(Path.Combine(MenuPath, name), text);
		}

		/// <summary>Writes a file, made executable when the text starts with "#!".</summary>
		public static string WriteFile(string path, string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			if (text.StartsWith("#!"))
			{
				// chmod runs outside Mono, so it gets the path with the folders that MONO_IOMAP made of the backslash.
				Process.Start("chmod", "+x \"" + path.Replace('\\', '/') + "\"").WaitForExit();
			}
			return path;
		}

		public T Get<T>(string field)
		{
			return (T)typeof(frmMain).GetField(field, Private).GetValue(Form);
		}

		public object Call(string method, params object[] args)
		{
			return typeof(frmMain).GetMethod(method, Private).Invoke(Form, args);
		}

		public ContextMenuStrip Menu
		{
			get { return Get<ContextMenuStrip>("contextMenuStrip1"); }
		}

		public Hotkey Hotkey
		{
			get { return Get<Hotkey>("m_hotkey"); }
		}

		/// <summary>Whether a combination is taken: the user32 stand-in refuses it to another window.</summary>
		public static bool Held(Hotkey hotkey)
		{
			if (!NativeWIN32.RegisterHotKey((IntPtr)1, 1, hotkey.Modifiers, hotkey.Key))
				return true;
			NativeWIN32.UnregisterHotKey((IntPtr)1, 1);
			return false;
		}

		/// <summary>Runs the message loop until the condition holds or the time is up.</summary>
		public static bool Pump(int milliseconds, Func<bool> until)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!until())
			{
				if (watch.ElapsedMilliseconds > milliseconds)
					return false;
				Application.DoEvents();
				Thread.Sleep(20);
			}
			return true;
		}

		public void Dispose()
		{
			NativeWIN32.UnregisterHotKey(Form.Handle, 100);
			Menu.Close();
			Form.Dispose();
		}
	}
}
