/*
 * A tray application that builds a popup menu from the files and subfolders of a per-user folder.
 * The menu appears centred on the screen when a global hotkey is pressed or the tray icon is
 * left-clicked. LoadMenu scans the folder into an XML DOM, sorts it by caption with an XSLT, and
 * turns it into ToolStrip items whose Tag holds their XML node; ClickItem later reads FileName,
 * Arguments and WorkingDirectory from that node to launch the item. A FileSystemWatcher restarts a
 * one-second timer on each change, so a burst of edits leads to one reload. The hotkey is
 * registered on this form's window under a single id and arrives as WM_HOTKEY in WndProc.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using ExpressMenu.Helpers;

namespace ExpressMenu
{
	public class frmMain : Form
	{
		// The unique id for our hotkey.
		const int HotkeyId = 100;
		NotifyIcon notifyIcon1;
		private ContextMenu cmnuSysTray;
		private MenuItem mnuSeparator;
		
		IContainer components;
		
		// Define our Hotkey structure.
		Hotkey m_hotkey;
		/// <summary>
		/// Non-null only while the settings dialog is open; it guards against opening a second one.
		/// </summary>
		FormSettings m_settingsForm;
		private MenuItem mnuAbout;
		private MenuItem mnuExit;
		private MenuItem mnuShow;
		private MenuItem mnuEdit;
		private MenuItem mnuHotkey;
		private System.IO.FileSystemWatcher fileSystemWatcher1;
		private ContextMenuStrip contextMenuStrip1;
		private System.Windows.Forms.Timer timerReload;
		/// <summary>
		/// Replaced with a new document on every LoadMenu, so nodes held in item Tags belong to the
		/// latest load.
		/// </summary>
		XmlDocument m_menuDom;
		const int BaseIconSize = 20;
		ModernMenuRenderer m_renderer;
		/// <summary>
		/// Cached across reloads; it stays null if extraction fails and is retried on the next
		/// load.
		/// </summary>
		Bitmap m_appIcon;
		/// <summary>
		/// Pixel size of menu icons, scaled from BaseIconSize in the constructor before any menu is
		/// built.
		/// </summary>
		int m_iconSize = BaseIconSize;
		
		public frmMain()
		{
			InitializeComponent();

			// Scale up the menu icons for high-DPI displays.
			float dpiScale;
			using (var screenDpi = this.CreateGraphics())
			{
				dpiScale = screenDpi.DpiX / 96f;
			}
			// For example, at 144 DPI dpiScale is 1.5, so m_iconSize = round(20 × 1.5) = 30
			// pixels.
			m_iconSize = (int)Math.Round(BaseIconSize * dpiScale);
			notifyIcon1.Icon = new Icon(notifyIcon1.Icon, SystemInformation.SmallIconSize);
			this.contextMenuStrip1.ImageScalingSize = new Size(m_iconSize, m_iconSize);
			m_renderer = new ModernMenuRenderer(dpiScale);
			m_renderer.CustomColor = AppSettings.LoadCustomColor();
			m_renderer.Theme = AppSettings.LoadTheme();
			m_renderer.Attach(contextMenuStrip1);

			m_menuDom = new XmlDocument();

			// Must follow the renderer and icon-size setup, because AddHeading and PopulateMenu
			// use m_renderer and m_iconSize.
			LoadMenu();

			// Don't show, just load it hidden.
			Visible = false;

			m_hotkey = Hotkey.Load();
			// Uses Handle, which the window must have before RegisterHotKey can target it.
			RegisterHotkey(m_hotkey);
			
			string sPath = this.GetMenuPath();
			
			// Watches the parent of the menu folder with subdirectories included, so a change
			// anywhere in the menu tree raises Changed.
			fileSystemWatcher1.Path = Path.GetDirectoryName(sPath);
			fileSystemWatcher1.Filter = "*.*";
			fileSystemWatcher1.IncludeSubdirectories = true;
			fileSystemWatcher1.NotifyFilter = (
				NotifyFilters.FileName 
				| NotifyFilters.DirectoryName 
				| NotifyFilters.LastWrite 
				| NotifyFilters.LastAccess
			);

			fileSystemWatcher1.EnableRaisingEvents = true;
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
			this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
			this.cmnuSysTray = new System.Windows.Forms.ContextMenu();
			this.mnuShow = new System.Windows.Forms.MenuItem();
			this.mnuAbout = new System.Windows.Forms.MenuItem();
			this.mnuEdit = new System.Windows.Forms.MenuItem();
			this.mnuHotkey = new System.Windows.Forms.MenuItem();
			this.mnuSeparator = new System.Windows.Forms.MenuItem();
			this.mnuExit = new System.Windows.Forms.MenuItem();
			this.fileSystemWatcher1 = new System.IO.FileSystemWatcher();
			this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.timerReload = new System.Windows.Forms.Timer(this.components);
			((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher1)).BeginInit();
			this.SuspendLayout();
			// 
			// notifyIcon1
			// 
			this.notifyIcon1.ContextMenu = this.cmnuSysTray;
			this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
			this.notifyIcon1.Text = "Express Menu";
			this.notifyIcon1.Visible = true;
			this.notifyIcon1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseClick);
			// 
			// cmnuSysTray
			// 
			this.cmnuSysTray.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mnuShow,
            this.mnuAbout,
            this.mnuEdit,
            this.mnuHotkey,
            this.mnuSeparator,
            this.mnuExit});
			// 
			// mnuShow
			// 
			this.mnuShow.Index = 0;
			this.mnuShow.Text = "Show";
			this.mnuShow.Click += new System.EventHandler(this.OnShow);
			// 
			// mnuAbout
			// 
			this.mnuAbout.Index = 1;
			this.mnuAbout.Text = "About";
			this.mnuAbout.Click += new System.EventHandler(this.menu_App_About);
			// 
			// mnuEdit
			// 
			this.mnuEdit.Index = 2;
			this.mnuEdit.Text = "Edit Menu";
			this.mnuEdit.Click += new System.EventHandler(this.mnuEdit_Click);
			// 
			// mnuHotkey
			// 
			this.mnuHotkey.Index = 3;
			this.mnuHotkey.Text = "Hot Key...";
			this.mnuHotkey.Click += new System.EventHandler(this.mnuHotkey_Click);
			// 
			// mnuSeparator
			// 
			this.mnuSeparator.Index = 4;
			this.mnuSeparator.Text = "-";
			// 
			// mnuExit
			// 
			this.mnuExit.Index = 5;
			this.mnuExit.Text = "Exit";
			this.mnuExit.Click += new System.EventHandler(this.menu_App_Exit);
			// 
			// fileSystemWatcher1
			// 
			this.fileSystemWatcher1.EnableRaisingEvents = true;
			this.fileSystemWatcher1.SynchronizingObject = this;
			this.fileSystemWatcher1.Changed += new System.IO.FileSystemEventHandler(this.fileSystemWatcher1_Changed);
			// 
			// contextMenuStrip1
			// 
			this.contextMenuStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
			this.contextMenuStrip1.Name = "contextMenuStrip1";
			this.contextMenuStrip1.Size = new System.Drawing.Size(61, 4);
			// 
			// timerReload
			// 
			this.timerReload.Interval = 1000;
			this.timerReload.Tick += new System.EventHandler(this.timerReload_Tick);
			// 
			// frmMain
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.ClientSize = new System.Drawing.Size(156, 106);
			this.ControlBox = false;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Location = new System.Drawing.Point(10, 10);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmMain";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "Express Menu";
			this.Load += new System.EventHandler(this.frmMain_Load);
			((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher1)).EndInit();
			this.ResumeLayout(false);

		}
				
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// The form is created but not passed to Run, so it stays hidden; the loop runs until
			// ExitApp calls Application.Exit.
			Application.EnableVisualStyles();

			new frmMain();

			Application.Run();
		}

		private void frmMain_Load(object sender, System.EventArgs e)
		{
			// Keeps the form invisible on the brief occasions ShowMenu shows it to take focus.
			this.Opacity = 0;
			this.timerReload.Stop();
		}

		private void ClickItem(object sender, EventArgs e)
		{
			// Only folder-built items carry an XmlNode Tag; for any other tag, "as" gives null and
			// the click is ignored.
			XmlNode menuItem = ((ToolStripMenuItem)sender).Tag as XmlNode;
			if(menuItem==null)
				return;

			Process process = new Process();
			// Shell execution lets FileName be a shortcut or document opened by its associated
			// program, not only an executable.
			process.StartInfo.UseShellExecute = true;
			
			if(menuItem.SelectSingleNode("FileName")==null)
			{
				MessageBox.Show(
					"No filename was specified for this menu item.", 
					Application.ProductName, 
					MessageBoxButtons.OK,
					MessageBoxIcon.Information
				);
				return;
			}
			
			process.StartInfo.FileName = (menuItem.SelectSingleNode("FileName")).InnerText;
			if(menuItem.SelectSingleNode("Arguments")!=null)
			{
				process.StartInfo.Arguments = (menuItem.SelectSingleNode("Arguments")).InnerText;
			}
			if(menuItem.SelectSingleNode("WorkingDirectory")!=null)
			{
				process.StartInfo.WorkingDirectory = (menuItem.SelectSingleNode("WorkingDirectory")).InnerText;
			}

			try
			{
				process.Start();
			}
			catch(Exception ex)
			{
				MessageBox.Show(
					"Unable to launch " + process.StartInfo.FileName + "\n\n" + ex.Message, 
					Application.ProductName, 
					MessageBoxButtons.OK,
					MessageBoxIcon.Information
				);
			}
			finally
			{
				// Disposing releases the process handle; the launched program runs on.
				process.Dispose();
			}
		}

		private void menu_App_Exit(object sender, System.EventArgs e)
		{
			ExitApp();
		}
		
		private void ExitApp()
		{
			// Releases the system-wide hotkey before the process ends.
			NativeWIN32.UnregisterHotKey(Handle, HotkeyId);
			notifyIcon1.Visible = false;
			Application.Exit();
			// Before the message loop runs, as when the constructor can't create the menu folder, Exit
			// has no loop to end and Main would then start one that nothing ends.
			if (!Application.MessageLoop)
				Environment.Exit(1);
		}

		/// <summary>
		/// Called by FormHotkey. For example, Ctrl+Alt+M gives modifiers Control | Alt with key M.
		/// </summary>
		public void SetHotKey(Keys key, bool bCtrl, bool bShift, bool bAlt, bool bWindows)
		{
			NativeWIN32.KeyModifiers modifiers = NativeWIN32.KeyModifiers.None;
			
			if ( bCtrl )
				modifiers |= NativeWIN32.KeyModifiers.Control;

			if ( bShift )
				modifiers |= NativeWIN32.KeyModifiers.Shift;

			if ( bAlt )
				modifiers |= NativeWIN32.KeyModifiers.Alt;

			if ( bWindows )
				modifiers |= NativeWIN32.KeyModifiers.Windows;

			// Only m_hotkey in memory changes here; TryApplyHotkey is the path that calls Save.
			Hotkey hotkey = new Hotkey(key, modifiers);
			if(RegisterHotkey(hotkey))
			{
				m_hotkey = hotkey;
			}
			else
			{
				// RegisterHotkey has already removed the old registration, so a rejected
				// combination would otherwise leave no hotkey at all; the previous one is
				// registered again.
				RegisterHotkey(m_hotkey);
			}
		}

        /// <summary>
        /// Unregisters the id first so the same id can be reused for a new combination; returns
        /// whether the system accepted it.
        /// </summary>
        private bool RegisterHotkey(Hotkey hotkey)
        {
            NativeWIN32.UnregisterHotKey(Handle, HotkeyId);
            return NativeWIN32.RegisterHotKey(Handle, HotkeyId, hotkey.Modifiers, hotkey.Key);
        }

        private void OpenSettings()
        {
            if (m_settingsForm != null)
            {
                m_settingsForm.Activate();
                return;
            }

            // While the dialog is open, pressing the current combination doesn't pop the menu.
            NativeWIN32.UnregisterHotKey(Handle, HotkeyId);
            try
            {
                // TryApplyHotkey lets the dialog apply a hotkey immediately, while the theme and
                // colour are applied and saved only when it returns OK.
                using (var form = m_settingsForm = new FormSettings(m_hotkey, m_renderer.Theme, m_renderer.CustomColor, TryApplyHotkey, OpenMenuFolder))
                {
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        m_renderer.CustomColor = form.SelectedColor;
                        m_renderer.Theme = form.SelectedTheme;
                        AppSettings.SaveCustomColor(m_renderer.CustomColor);
                        AppSettings.SaveTheme(m_renderer.Theme);
                    }
                }
            }
            finally
            {
                m_settingsForm = null;
                // Runs even if the dialog throws, and registers m_hotkey, which TryApplyHotkey may
                // have replaced.
                RegisterHotkey(m_hotkey);
            }
        }

        private bool TryApplyHotkey(Hotkey hotkey)
        {
            if (!RegisterHotkey(hotkey))
            {
                // Leaves the id unregistered on failure, matching the state OpenSettings holds
                // while the dialog is open.
                NativeWIN32.UnregisterHotKey(Handle, HotkeyId);
                return false;
            }
            m_hotkey = hotkey;
            m_hotkey.Save();
            return true;
        }

		protected void ProcessHotkey()
		{
			ShowMenu();
		}

		private void ShowMenu()
		{
			// Stretch the custom-drawn menus to the top-level menu's pixel width.
			m_renderer.FitWidth(contextMenuStrip1);
			// Measures the menu before it is shown, so the centring below uses its real size.
			Size menuSize = contextMenuStrip1.GetPreferredSize(Size.Empty);
			menuSize.Width = Math.Max(menuSize.Width, contextMenuStrip1.MinimumSize.Width);

			// Centres on the screen holding the mouse pointer. With a work area of 1920×1040 at
			// (0,0) and a 300×400 menu, the corner is (810, 320); Math.Max pins an oversized menu
			// to the top-left.
			Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
			Point centered = new Point(
				area.Left + Math.Max(0, (area.Width - menuSize.Width) / 2),
				area.Top + Math.Max(0, (area.Height - menuSize.Height) / 2)
			);

			// The transparent form is shown and activated so the menu receives keyboard focus,
			// then hidden once the menu is open; Show on the strip returns without waiting for a
			// choice.
			Show();
			SetClientSizeCore(100, 0);
			Focus();
			Activate();
			contextMenuStrip1.Show(centered);
			contextMenuStrip1.Focus();
			Hide();
		}

		private void notifyIcon1_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(e.Button == MouseButtons.Left)
			{
				ShowMenu();
			}
		}

		private void menu_App_About(object sender, System.EventArgs e)
		{
			MessageBox.Show(
				String.Format(
					"{0} {1}\n{2}\n\nwww.mellator.com", 
					AssemblyInformation.Attributes.GetProduct(),
					AssemblyInformation.Attributes.GetVersion(), 
					AssemblyInformation.Attributes.GetCopyright()
				),
				Application.ProductName,
				MessageBoxButtons.OK,
				MessageBoxIcon.Information
			);
		}
		
		protected override void WndProc(ref Message m)
		{
			if (m.Msg == NativeWIN32.WM_HOTKEY)
			{
				// The hotkey has been pressed.
				ProcessHotkey();
			}
			// Every message, including WM_HOTKEY, still goes to the base handler.
			base.WndProc(ref m);
		}
    		
		private string GetMenuPath()
		{
			// Gives %LOCALAPPDATA%\Express Menu\Menu.
			return System.IO.Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
				@"Express Menu\Menu"
			);
		}

		private void LoadMenu()
		{
			string sPath = GetMenuPath();
			
			if(!Directory.Exists(sPath))
			{
				try
				{
					Directory.CreateDirectory(sPath);
				}
				catch
				{
					MessageBox.Show("Unable to create menu folder", Application.ProductName);
					// ExitApp ends the process here when no message loop is running yet.
					ExitApp();
					return;
				}
			}

			m_menuDom.LoadXml("<Menu><MenuItems></MenuItems></Menu>");
			// Builds a fresh DOM from the folder on each call.
			ScanFolder(sPath, m_menuDom.SelectSingleNode("/Menu/MenuItems"));

			// Sorts the MenuItems at every level by Caption and writes each MenuItem with explicit
			// Caption and FileName elements first. Folder items get an empty FileName, which
			// PopulateMenu reads without a null check to pick its submenu branch.
			string xslt = 
				"<xsl:stylesheet xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" version=\"1.0\">" +
				"	<xsl:template match=\"/Menu\">" +
				"	<Menu>" +
				"	    <xsl:apply-templates select=\"*\"/>" +
				"	</Menu>" +
				"	</xsl:template>" +
				"	<xsl:template match=\"MenuItems\">" +
			    "	<MenuItems>" +
			    "	    <xsl:apply-templates select=\"MenuItem\">" +
			    "	      <xsl:sort select=\"Caption\"/>" + 
			    "	    </xsl:apply-templates>" +
			    "	</MenuItems>" +
			    "	</xsl:template>" +
			    "	<xsl:template match=\"MenuItem\">" +
			    "	<MenuItem>" +
			    "	<Caption>" +
			    "	    <xsl:value-of select=\"Caption\"/>" +
			    "	</Caption>" +
			    "	<FileName>" +
			    "	    <xsl:value-of select=\"FileName\"/>" +
			    "	</FileName>" +
			    "    <xsl:apply-templates select=\"*\"/>" +
			    "	</MenuItem>" +
			    "	</xsl:template>" +
			    "	<xsl:template match=\"Caption\">" +
			    "	<Caption>" +
			    "	    <xsl:value-of select=\"Caption\"/>" +
			    "	</Caption>" +
			    "	</xsl:template>" +
			    "	<xsl:template match=\"text()\"><xsl:value-of select=\".\"/></xsl:template></xsl:stylesheet>";

			XmlDocument xsltDOM = new XmlDocument();
			xsltDOM.LoadXml(xslt);
			System.Xml.Xsl.XslCompiledTransform transform = new System.Xml.Xsl.XslCompiledTransform();
			transform.Load(xsltDOM);

			// The transform output is written to memory, rewound, and loaded as the new m_menuDom.
			MemoryStream ms = new MemoryStream();
			transform.Transform(m_menuDom, null, ms);
			ms.Seek(0, SeekOrigin.Begin);
			m_menuDom = new XmlDocument();
			m_menuDom.Load(ms);

			// Delete all existing menu items
			this.contextMenuStrip1.Items.Clear();
			
			this.AddHeading();

			// Populate a context menu structure from the XML DOM.
			PopulateMenu(contextMenuStrip1.Items, m_menuDom.SelectSingleNode("/Menu/MenuItems"));

			// Added last, after the folder items.
			this.AddSettingsItem();
		}

		private void AddHeading()
		{
			var heading = new ToolStripLabel("Express Menu");
			heading.Font = new Font(contextMenuStrip1.Font, FontStyle.Bold);
			// Extract the app icon once and cache it.
			if (m_appIcon == null)
			{
				try { m_appIcon = GetFileIconBitmap(System.Windows.Forms.Application.ExecutablePath, m_iconSize); }
				catch { }
			}
			// MenuHeading is given the cached icon, which may be null.
			heading.Tag = new MenuHeading(m_appIcon);          // shows the app icon for this item
			contextMenuStrip1.Items.Add(heading);
		}

		private void AddSettingsItem()
		{
			// A separator goes in only when items already exist.
			if (contextMenuStrip1.Items.Count > 0)
			{
				contextMenuStrip1.Items.Add(new ToolStripSeparator());
			}

			var settings = new ToolStripMenuItem("Settings");
			settings.Tag = MenuGlyph.Settings;
			// Show the settings dialog after this click's menu-close interaction has fully settled.
			settings.Click += (s, e) => BeginInvoke((MethodInvoker)OpenSettings);
			contextMenuStrip1.Items.Add(settings);

			// Runs again on the top level after Settings is added. Keys set earlier by
			// PopulateMenu survive because ParseCaption reads back the & markers that
			// BuildMenuText wrote.
			AssignAccessKeys(contextMenuStrip1.Items);
		}

		private void ScanFolder(string path, XmlNode parentNode)
		{
			DirectoryInfo di = new DirectoryInfo(path);
			FileInfo[] files = di.GetFiles("*.*");

			foreach(FileInfo file in files)
			{
				// Hidden files are left out of the menu.
				if((file.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
					continue;
				
				XmlElement menuItem = m_menuDom.CreateElement("MenuItem");
				XmlElement caption = m_menuDom.CreateElement("Caption");
				XmlElement fileName = m_menuDom.CreateElement("FileName");
				fileName.InnerText = path + "\\" + file.Name;
				// Drops the extension: "Notepad.lnk" becomes "Notepad"; a name without an
				// extension is kept whole.
				caption.InnerText = file.Name.Substring(0, file.Name.Length - file.Extension.Length);
				menuItem.AppendChild(fileName);
				menuItem.AppendChild(caption);
				parentNode.AppendChild(menuItem);
			}

			DirectoryInfo[] dirs = di.GetDirectories("*.*");

			foreach(DirectoryInfo dir in dirs)
			{
				XmlElement menuItem = m_menuDom.CreateElement("MenuItem");
				XmlElement caption = m_menuDom.CreateElement("Caption");
				XmlElement menuItems = m_menuDom.CreateElement("MenuItems");
				caption.InnerText = dir.Name;
				// Recurses, so each subfolder becomes a nested MenuItems list under a MenuItem
				// with only a Caption.
				ScanFolder(path + "\\" + dir.Name, menuItems);
				menuItem.AppendChild(caption);
				menuItem.AppendChild(menuItems);
				parentNode.AppendChild(menuItem);
			}
		}

		/// <summary>
		/// Returns the file's shell icon drawn at the requested pixel size.
		/// Falls back to the icon associated with the file when the shell gives none.
		/// </summary>
		private static Bitmap GetFileIconBitmap(string fileName, int size)
		{
			const uint SHGFI_ICON = 0x100;
			Icon source = null;
			NativeWIN32.SHFILEINFO info = new NativeWIN32.SHFILEINFO();
			// With SHGFI_ICON the shell places an icon handle in info.hIcon; a zero result or a
			// zero handle means no icon was given.
			IntPtr hResult = NativeWIN32.SHGetFileInfo(fileName, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_ICON);

			try
			{
				if (hResult != IntPtr.Zero && info.hIcon != IntPtr.Zero)
				{
					// Icon.FromHandle doesn't own the handle, so a clone is kept and the shell
					// handle is destroyed in finally.
					source = (Icon)Icon.FromHandle(info.hIcon).Clone();
				}
				else
				{
					source = Icon.ExtractAssociatedIcon(fileName);
				}

				// Redraws the icon into a size×size bitmap. Exceptions are not caught here and
				// reach the callers, which catch them.
				var result = new Bitmap(size, size);
				using (var g = Graphics.FromImage(result))
				using (var bmp = source.ToBitmap())
				{
					g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
					g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
					g.DrawImage(bmp, 0, 0, size, size);
				}
				return result;
			}
			finally
			{
				if (source != null)
				{
					source.Dispose();
				}
				if (info.hIcon != IntPtr.Zero)
				{
					NativeWIN32.DestroyIcon(info.hIcon);
				}
			}
		}

		private void PopulateMenu(ToolStripItemCollection menuItems, XmlNode parentNode)
		{
			// A null list, as when no folder items exist, adds nothing.
			if (parentNode == null) return;
			string fileName = "";

			foreach(XmlNode node in parentNode.SelectNodes("MenuItem"))
			{
				try
				{
					fileName = (node.SelectSingleNode("FileName")).InnerText;
					ToolStripItem newItem;
					// An empty FileName marks a folder.
					if(!String.IsNullOrEmpty(fileName))
					{
						newItem = menuItems.Add(node.SelectSingleNode("Caption").InnerText);
						newItem.Click += new EventHandler(ClickItem);
						newItem.Tag = node;
						newItem.Image = GetFileIconBitmap(fileName, m_iconSize);
					}
					else // submenu
					{
						newItem = new ToolStripMenuItem(node.SelectSingleNode("Caption").InnerText);
						var dropDown = ((ToolStripMenuItem)newItem).DropDown;
						dropDown.ImageScalingSize = new Size(m_iconSize, m_iconSize);
						// Each drop-down needs its own icon scaling and renderer, since only the
						// top strip is set up in the constructor.
						m_renderer.Attach(dropDown);
						menuItems.Add(newItem);
						PopulateMenu(((ToolStripMenuItem)newItem).DropDownItems, node.SelectSingleNode("MenuItems"));
					}
				}
				catch
				{
					// Skip items whose icon or link can't be read.
				}
			}
			// Access keys are unique only within one menu level.
			AssignAccessKeys(menuItems);
		}

		/// <summary>
		/// Underlines a unique access key in each menu item's text. Keys already marked with (&amp;) are
		/// kept; the rest are picked from their caption, preferring the caption's first character, then
		/// the start of any other word, then any unused letter or digit.
		/// </summary>
		private static void AssignAccessKeys(ToolStripItemCollection items)
		{
			// The first pass reserves keys already written with &, so the automatic picks of the
			// second pass never take them. Items that aren't ToolStripMenuItem, such as the
			// heading and separators, keep names null and are left untouched. Keys are compared in
			// upper case, so 'n' and 'N' clash.
			int n = items.Count;
			string[] names = new string[n];
			int[] keyIndex = new int[n];
			var used = new HashSet<char>();

			// An & already in the caption supplies the key; reserve it.
			for (int i = 0; i < n; i++)
			{
				keyIndex[i] = -1;
				if (items[i] is ToolStripMenuItem)
				{
					names[i] = ParseCaption(items[i].Text, out keyIndex[i]);
					if (keyIndex[i] >= 0) used.Add(Char.ToUpperInvariant(names[i][keyIndex[i]]));
				}
			}

			// The rest: first character > start of a word > anything unused.
			for (int i = 0; i < n; i++)
			{
				if (names[i] == null) continue;
				if (keyIndex[i] < 0)
				{
					keyIndex[i] = FindAccessKeyIndex(names[i], used);
					if (keyIndex[i] >= 0) used.Add(Char.ToUpperInvariant(names[i][keyIndex[i]]));
				}
				items[i].Text = BuildMenuText(names[i], keyIndex[i]);
			}
		}

		/// <summary>Splits a raw caption into its visible text and the index (in that text) of its access key.</summary>
		private static string ParseCaption(string name, out int keyIndex)
		{
			// For example, "Save && &Exit" gives "Save & Exit" with keyIndex 7. A doubled && is a
			// literal &; only the first & before a letter or digit marks the key, and any other &
			// is kept as text.
			keyIndex = -1;
			var sb = new System.Text.StringBuilder(name.Length);
			for (int i = 0; i < name.Length; i++)
			{
				char c = name[i];
				if (c == '&' && i + 1 < name.Length)
				{
					char next = name[i + 1];
					if (next == '&') { sb.Append('&'); i++; continue; }
					if (keyIndex < 0 && Char.IsLetterOrDigit(next)) { keyIndex = sb.Length; continue; }
				}
				sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>Rebuilds the caption with ToolStrip mnemonic markers.</summary>
		private static string BuildMenuText(string caption, int keyIndex)
		{
			// Reverses ParseCaption: each literal & is doubled and a single & goes before
			// keyIndex. So ("Save & Exit", 7) gives "Save && &Exit", and keyIndex -1 adds no
			// marker.
			var sb = new System.Text.StringBuilder(caption.Length + 4);
			for (int i = 0; i < caption.Length; i++)
			{
				if (i == keyIndex) sb.Append('&');
				if (caption[i] == '&') sb.Append('&');
				sb.Append(caption[i]);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Three passes: the caption's first letter or digit if available; then the first available
		/// character at the start of a word; then, only if neither exists, the first available
		/// alphanumeric character.
		/// </summary>
		private static int FindAccessKeyIndex(string caption, HashSet<char> used)
		{
			// For "Notepad", "Network" and "New Folder" in turn: Notepad takes N. Network finds N
			// used in pass 0 and has no other word, so pass 2 gives "N&etwork". New Folder gets F
			// in pass 1. It returns -1 only when every letter and digit is already used.
			for (int pass = 0; pass < 3; pass++)
			{
				for (int i = 0; i < caption.Length; i++)
				{
					char c = caption[i];
					if (!Char.IsLetterOrDigit(c) || used.Contains(Char.ToUpperInvariant(c)))
					{
						continue;
					}

					// True once any letter or digit comes before i, so pass 0 accepts only the
					// first alphanumeric character, as with 'A' in "(A)".
					bool notInFirstWord = HasLetterOrDigit(caption.Substring(0, i));
					bool startsWord = i == 0 || !Char.IsLetterOrDigit(caption[i - 1]);

					if (pass == 0 && startsWord && !notInFirstWord) return i;
					if (pass == 1 && startsWord) return i;
					if (pass == 2) return i;
				}
			}
			return -1;
		}

		private static bool HasLetterOrDigit(string s)
		{
			foreach (char c in s)
			{
				if (Char.IsLetterOrDigit(c)) return true;
			}
			return false;
		}
		
		private void timerReload_Tick(object sender, System.EventArgs e)
        {
			// Stopping first makes the reload run once per burst of changes instead of every
			// second.
			this.timerReload.Stop();
            this.LoadMenu();
        }

		private void OnShow(object sender, System.EventArgs e)
		{
			MessageBox.Show(
				"The menu will now appear in the center of your screen.\n" +
				"In the future you should use the hotkey \"" +
				m_hotkey +
				"\" to show the menu.",
				Application.ProductName,
				MessageBoxButtons.OK,
				MessageBoxIcon.Information
			);

			// Shows the menu just as the hotkey does.
			ProcessHotkey();
		}

		private void mnuEdit_Click(object sender, System.EventArgs e)
		{
			OpenMenuFolder();
		}

        private void OpenMenuFolder()
        {
            // Quoted, since the path holds a space and the argument string is split at spaces.
            Process.Start("explorer.exe", "\"" + GetMenuPath() + "\"");
        }

		private void mnuHotkey_Click(object sender, System.EventArgs e)
		{
			// SetParentForm must come before Show, since the dialog calls back into this form when
			// a key is released.
			FormHotkey form = new FormHotkey();
			form.SetParentForm(this);
			form.SetHotKey(m_hotkey.ToString());
			form.Show();
		}

		/// <summary>
		/// SynchronizingObject runs this handler on the UI thread. Three writes 200 ms apart
		/// restart the timer each time and give one reload a second after the last write.
		/// </summary>
		private void fileSystemWatcher1_Changed(object sender, System.IO.FileSystemEventArgs e)
		{
			// Reload the menu a bit after the last change (debounced by the timer).
			this.timerReload.Stop();
			this.timerReload.Start();
		}
	}
}
