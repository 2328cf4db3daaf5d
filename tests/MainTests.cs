/*
 * Tests frmMain end to end on a fresh menu folder for each test. They cover startup, building the
 * menu from files, showing it by hotkey and tray click, launching items, opening the folder,
 * exiting and following folder changes. Handlers run by reflection through App. Tests that wait on
 * outside processes or on the folder watcher pump the message loop for up to five seconds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExpressMenu.Helpers;
using Xunit;

namespace ExpressMenu.Tests
{
	public class MainTests
	{
		[Fact]
		public void StartCreatesTheMenuFolderRegistersTheHotkeyAndWatchesTheParent()
		{
			using (var app = new App())
			{
				Assert.True(Directory.Exists(app.MenuPath));
				Assert.True(App.Held(app.Hotkey));
				// The watcher watches the menu folder's parent, not the folder itself.
				Assert.Equal(Path.GetDirectoryName(app.MenuPath), app.Get<FileSystemWatcher>("fileSystemWatcher1").Path);
				Assert.False(app.Form.Visible);
				Assert.True(app.Get<NotifyIcon>("notifyIcon1").Visible);
			}
		}

		[Fact]
		public void TheMenuListsTheFolderSortedWithUniqueAccessKeys()
		{
			using (var app = new App("Notepad.txt", "New Folder.txt", "Tom && Jerry.txt", ".hidden", @"Tools\Paint.txt"))
			{
				ToolStripItemCollection items = app.Menu.Items;
				// Expected items: ".hidden" is left out and extensions are dropped. Access keys
				// are unique in each menu: N goes to New Folder, so Notepad gets o; T goes to Tom;
				// Tools, with T and o taken, gets l. "&&" stays a literal ampersand, and the
				// submenu starts afresh with P.
				Assert.Equal(
					new[] { "Express Menu", "&New Folder", "N&otepad", "&Tom && Jerry", "Too&ls", "", "&Settings" },
					items.Cast<ToolStripItem>().Select(item => item.Text));
				Assert.IsType<MenuHeading>(items[0].Tag);
				Assert.IsType<ToolStripSeparator>(items[5]);
				Assert.Equal(MenuGlyph.Settings, items[6].Tag);
				Assert.NotNull(items[1].Image);
				ToolStripMenuItem tools = (ToolStripMenuItem)items[4];
				Assert.Equal(new[] { "&Paint" }, tools.DropDownItems.Cast<ToolStripItem>().Select(item => item.Text));
			}
		}

		[Fact]
		public void TheHotkeyAndALeftClickOnTheTrayIconShowTheMenuCentred()
		{
			using (var app = new App("Notepad.txt"))
			{
				// WM_HOTKEY with id 100, the id that App.Dispose unregisters.
				Message hotkey = Message.Create(app.Form.Handle, NativeWIN32.WM_HOTKEY, (IntPtr)100, IntPtr.Zero);
				app.Call("WndProc", hotkey);
				Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
				Rectangle bounds = app.Menu.Bounds;
				Assert.True(app.Menu.Visible);
				// The menu's centre must lie within 2 pixels across and 4 down of the centre of
				// the working area under the cursor.
				Assert.InRange(bounds.Left + bounds.Width / 2 - (area.Left + area.Width / 2), -2, 2);
				Assert.InRange(bounds.Top + bounds.Height / 2 - (area.Top + area.Height / 2), -4, 4);

				app.Menu.Close();
				// Only a left click opens the menu; a right click leaves it shut.
				app.Call("notifyIcon1_MouseClick", null, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0));
				Assert.False(app.Menu.Visible);
				app.Call("notifyIcon1_MouseClick", null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
				Assert.True(app.Menu.Visible);
			}
		}

		[Fact]
		public void EditMenuOpensTheMenuFolderWithExplorer()
		{
			string bin = App.NewFolder(), seen = Path.Combine(bin, "seen");
			string path = Environment.GetEnvironmentVariable("PATH");
			// Puts a folder at the front of PATH with a script named explorer.exe that writes its
			// first argument to seen. The colon is the Unix separator.
			Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
			try
			{
				using (var app = new App())
				{
					App.WriteFile(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\nprintf '%s' \"$1\" > \"" + seen + "\"\n");
					app.Call("mnuEdit_Click", null, EventArgs.Empty);
					// Waits for text, not just the file, since the shell creates the file before
					// printf writes into it.
					Assert.True(App.Pump(5000, () => File.Exists(seen) && File.ReadAllText(seen) != ""));
					Assert.Equal(app.MenuPath, File.ReadAllText(seen));
				}
			}
			finally
			{
				// PATH is restored even when the test fails.
				Environment.SetEnvironmentVariable("PATH", path);
			}
		}

		[Fact]
		public void ExitReleasesTheHotkeyAndHidesTheIcon()
		{
			using (var app = new App())
			{
				// The tray menu's Exit runs inside the message loop, which it ends.
				EventHandler exit = null;
				// The handler removes itself first so it runs once. Exit then ends
				// Application.Run, and the test goes on.
				exit = (s, e) => { Application.Idle -= exit; app.Call("menu_App_Exit", null, EventArgs.Empty); };
				Application.Idle += exit;
				Application.Run();
				Assert.False(App.Held(app.Hotkey));
				Assert.False(app.Get<NotifyIcon>("notifyIcon1").Visible);
			}
		}

		[Fact]
		public void AClickOnAnItemLaunchesItsFile()
		{
			string ran = Path.Combine(App.NewFolder(), "ran");
			using (var app = new App())
			{
				// The script is written after startup, so LoadMenu is called to pick it up.
				// Items[1] is the first entry after the heading.
				app.Write("Script.sh", "#!/bin/sh\ntouch \"" + ran + "\"\n");
				app.Call("LoadMenu");
				app.Menu.Items[1].PerformClick();
				Assert.True(App.Pump(5000, () => File.Exists(ran)));
			}
		}

		[Fact]
		public void AFileAddedToTheFolderShowsInTheMenuASecondLater()
		{
			using (var app = new App("Notepad.txt"))
			{
				app.Write("Paint.txt", "");
				// Five items: heading, Notepad, Paint, separator and Settings. Paint sorts after
				// Notepad, so it sits at index 2.
				Assert.True(App.Pump(5000, () => app.Menu.Items.Count == 5));
				Assert.Equal("&Paint", app.Menu.Items[2].Text);
			}
		}
	}
}
