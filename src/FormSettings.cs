/*
 * A fixed dialog showing the current hotkey, theme and custom colour. A combination pressed in the
 * read-only hotkey box becomes a Hotkey, which goes at once to the caller's tryApplyHotkey
 * callback. The box then shows whichever hotkey was last accepted, and a warning label shows while
 * the latest try stands refused. Theme and colour live only in their controls, and the caller
 * reads them back through SelectedTheme and SelectedColor. The folder button just runs the
 * caller's openMenuFolder action.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ExpressMenu.Helpers;

namespace ExpressMenu
{
	public class FormSettings : System.Windows.Forms.Form
	{
		private Label label_Hotkey;
		private TextBox textBox_Hotkey;
		private Label label_HotkeyRefused;
		private Label label_Theme;
		private ComboBox comboBox_Theme;
		private Label label_Color;
		private Panel panel_ColorSwatch;
		private Button button_Color;
		private Button button_OpenMenuFolder;
		private Button button_OK;
		private Button button_Cancel;
		private System.ComponentModel.Container components = null;

		// The hotkey last applied, shown again when a new one is refused.
		Hotkey m_hotkey;
		/// <summary>
		/// Returns true when the caller took the hotkey; this is the dialog's only sign of success.
		/// </summary>
		Func<Hotkey, bool> m_tryApplyHotkey;
		Action m_openMenuFolder;

		public FormSettings(Hotkey hotkey, MenuTheme theme, Color customColor, Func<Hotkey, bool> tryApplyHotkey, Action openMenuFolder)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			m_hotkey = hotkey;
			m_tryApplyHotkey = tryApplyHotkey;
			m_openMenuFolder = openMenuFolder;
			textBox_Hotkey.Text = hotkey.ToString();
			// DataSource is set before SelectedItem so the theme is among the items when it is
			// selected.
			comboBox_Theme.DataSource = Enum.GetValues(typeof(MenuTheme));
			comboBox_Theme.SelectedItem = theme;
			panel_ColorSwatch.BackColor = customColor;
		}

		public MenuTheme SelectedTheme
		{
			// The cast holds because every item comes from Enum.GetValues(typeof(MenuTheme)).
			get { return (MenuTheme)comboBox_Theme.SelectedItem; }
		}

		public Color SelectedColor
		{
			// The swatch's back colour is the only place the chosen colour is kept.
			get { return panel_ColorSwatch.BackColor; }
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label_Hotkey = new System.Windows.Forms.Label();
			this.textBox_Hotkey = new System.Windows.Forms.TextBox();
			this.label_HotkeyRefused = new System.Windows.Forms.Label();
			this.label_Theme = new System.Windows.Forms.Label();
			this.comboBox_Theme = new System.Windows.Forms.ComboBox();
			this.label_Color = new System.Windows.Forms.Label();
			this.panel_ColorSwatch = new System.Windows.Forms.Panel();
			this.button_Color = new System.Windows.Forms.Button();
			this.button_OpenMenuFolder = new System.Windows.Forms.Button();
			this.button_OK = new System.Windows.Forms.Button();
			this.button_Cancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label_Hotkey
			// 
			this.label_Hotkey.Location = new System.Drawing.Point(16, 19);
			this.label_Hotkey.Name = "label_Hotkey";
			this.label_Hotkey.Size = new System.Drawing.Size(64, 16);
			this.label_Hotkey.TabIndex = 0;
			this.label_Hotkey.Text = "Hotkey:";
			// 
			// textBox_Hotkey
			// 
			this.textBox_Hotkey.Location = new System.Drawing.Point(88, 16);
			this.textBox_Hotkey.Name = "textBox_Hotkey";
			this.textBox_Hotkey.ReadOnly = true;
			this.textBox_Hotkey.Size = new System.Drawing.Size(168, 20);
			this.textBox_Hotkey.TabIndex = 1;
			this.textBox_Hotkey.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.textBox_Hotkey.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBox_Hotkey_KeyDown);
			// 
			// label_HotkeyRefused
			// 
			this.label_HotkeyRefused.ForeColor = System.Drawing.Color.Firebrick;
			this.label_HotkeyRefused.Location = new System.Drawing.Point(88, 40);
			this.label_HotkeyRefused.Name = "label_HotkeyRefused";
			this.label_HotkeyRefused.Size = new System.Drawing.Size(168, 28);
			this.label_HotkeyRefused.TabIndex = 2;
			this.label_HotkeyRefused.Text = "That combination could not be registered.";
			this.label_HotkeyRefused.Visible = false;
			// 
			// label_Theme
			// 
			this.label_Theme.Location = new System.Drawing.Point(16, 75);
			this.label_Theme.Name = "label_Theme";
			this.label_Theme.Size = new System.Drawing.Size(64, 16);
			this.label_Theme.TabIndex = 3;
			this.label_Theme.Text = "Theme:";
			// 
			// comboBox_Theme
			// 
			this.comboBox_Theme.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBox_Theme.Location = new System.Drawing.Point(88, 72);
			this.comboBox_Theme.Name = "comboBox_Theme";
			this.comboBox_Theme.Size = new System.Drawing.Size(168, 21);
			this.comboBox_Theme.TabIndex = 4;
			// 
			// label_Color
			// 
			this.label_Color.Location = new System.Drawing.Point(16, 107);
			this.label_Color.Name = "label_Color";
			this.label_Color.Size = new System.Drawing.Size(64, 16);
			this.label_Color.TabIndex = 5;
			this.label_Color.Text = "Colour:";
			// 
			// panel_ColorSwatch
			// 
			this.panel_ColorSwatch.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panel_ColorSwatch.Location = new System.Drawing.Point(88, 104);
			this.panel_ColorSwatch.Name = "panel_ColorSwatch";
			this.panel_ColorSwatch.Size = new System.Drawing.Size(72, 24);
			this.panel_ColorSwatch.TabIndex = 6;
			// 
			// button_Color
			// 
			this.button_Color.Location = new System.Drawing.Point(168, 104);
			this.button_Color.Name = "button_Color";
			this.button_Color.Size = new System.Drawing.Size(88, 24);
			this.button_Color.TabIndex = 7;
			this.button_Color.Text = "Choose...";
			this.button_Color.Click += new System.EventHandler(this.button_Color_Click);
			// 
			// button_OpenMenuFolder
			// 
			this.button_OpenMenuFolder.Location = new System.Drawing.Point(88, 140);
			this.button_OpenMenuFolder.Name = "button_OpenMenuFolder";
			this.button_OpenMenuFolder.Size = new System.Drawing.Size(168, 24);
			this.button_OpenMenuFolder.TabIndex = 8;
			this.button_OpenMenuFolder.Text = "Open menu folder";
			this.button_OpenMenuFolder.Click += new System.EventHandler(this.button_OpenMenuFolder_Click);
			// 
			// button_OK
			// 
			this.button_OK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button_OK.Location = new System.Drawing.Point(72, 184);
			this.button_OK.Name = "button_OK";
			this.button_OK.Size = new System.Drawing.Size(88, 24);
			this.button_OK.TabIndex = 9;
			this.button_OK.Text = "OK";
			// 
			// button_Cancel
			// 
			this.button_Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button_Cancel.Location = new System.Drawing.Point(168, 184);
			this.button_Cancel.Name = "button_Cancel";
			this.button_Cancel.Size = new System.Drawing.Size(88, 24);
			this.button_Cancel.TabIndex = 10;
			this.button_Cancel.Text = "Cancel";
			// 
			// FormSettings
			// 
			this.AcceptButton = this.button_OK;
			this.CancelButton = this.button_Cancel;
			this.ClientSize = new System.Drawing.Size(272, 224);
			this.Controls.Add(this.label_Hotkey);
			this.Controls.Add(this.textBox_Hotkey);
			this.Controls.Add(this.label_HotkeyRefused);
			this.Controls.Add(this.label_Theme);
			this.Controls.Add(this.comboBox_Theme);
			this.Controls.Add(this.label_Color);
			this.Controls.Add(this.panel_ColorSwatch);
			this.Controls.Add(this.button_Color);
			this.Controls.Add(this.button_OpenMenuFolder);
			this.Controls.Add(this.button_OK);
			this.Controls.Add(this.button_Cancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormSettings";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Express Menu Settings";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private void textBox_Hotkey_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// The box reads combinations, so no key reaches it as text.
			e.SuppressKeyPress = true;
			// KeyCode carries no modifier bits, so Ctrl+K gives Keys.K here.
			Keys key = e.KeyCode;
			// A modifier on its own is not yet a combination.
			if (key == Keys.ControlKey || key == Keys.ShiftKey || key == Keys.Menu || key == Keys.LWin || key == Keys.RWin)
				return;

			// Example: Ctrl+Shift+K gives Control | Shift, that is 2 | 4 = 6.
			NativeWIN32.KeyModifiers modifiers = NativeWIN32.KeyModifiers.None;
			if (e.Control)
				modifiers |= NativeWIN32.KeyModifiers.Control;
			if (e.Shift)
				modifiers |= NativeWIN32.KeyModifiers.Shift;
			if (e.Alt)
				modifiers |= NativeWIN32.KeyModifiers.Alt;
			// KeyEventArgs has no Windows flag. GetKeyState returns a negative value while the key is held.
			if (NativeWIN32.GetKeyState((int)Keys.LWin) < 0 || NativeWIN32.GetKeyState((int)Keys.RWin) < 0)
				modifiers |= NativeWIN32.KeyModifiers.Windows;

			Hotkey hotkey = new Hotkey(key, modifiers);
			// The hotkey is tried as soon as it is pressed. OK and Cancel do not undo an accepted
			// hotkey.
			bool applied = m_tryApplyHotkey(hotkey);
			if (applied)
			{
				m_hotkey = hotkey;
			}
			// After a refusal the box goes back to the last accepted hotkey. If Ctrl+Shift+K was
			// accepted and Alt+J is refused, it still shows "Ctrl+Shift+K".
			textBox_Hotkey.Text = m_hotkey.ToString();
			label_HotkeyRefused.Visible = !applied;
		}

		private void button_Color_Click(object sender, System.EventArgs e)
		{
			using (ColorDialog dialog = new ColorDialog())
			{
				// The dialog opens on the current swatch colour, and Cancel leaves the swatch as
				// it was.
				dialog.Color = panel_ColorSwatch.BackColor;
				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					panel_ColorSwatch.BackColor = dialog.Color;
				}
			}
		}

		private void button_OpenMenuFolder_Click(object sender, System.EventArgs e)
		{
			m_openMenuFolder();
		}
	}
}
