/*
 * Captures one key combination for the global hotkey. When a key other than a modifier is released
 * in the text box, it reads the Ctrl, Shift and Alt state from ModifierKeys and the Windows keys
 * from GetKeyState. It passes them to the parent form's SetHotKey and closes. SetParentForm must
 * be called before any key is released, because onkeyup uses m_parentForm without checking it;
 * SetHotKey only fills the box with the current combination's text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ExpressMenu
{
	public class FormHotkey : System.Windows.Forms.Form
	{
        private Button button1_Cancel;
        private Label label1;
		protected frmMain m_parentForm;
		private TextBox textBox_CurrentHotKey;
		private System.ComponentModel.Container components = null;

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern short GetKeyState(int nVirtKey);

		public FormHotkey()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormHotkey));
            this.button1_Cancel = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.textBox_CurrentHotKey = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // button1_Cancel
            // 
            this.button1_Cancel.Location = new System.Drawing.Point(88, 96);
            this.button1_Cancel.Name = "button1_Cancel";
            this.button1_Cancel.Size = new System.Drawing.Size(88, 24);
            this.button1_Cancel.TabIndex = 3;
            this.button1_Cancel.Text = "Cancel";
            this.button1_Cancel.Click += new System.EventHandler(this.button1_Cancel_Click);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(24, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(224, 40);
            this.label1.TabIndex = 2;
            this.label1.Text = "Press a keyboard combination (using optional Ctrl, Alt, Shift and Windows keys) o" +
                "r click on Cancel.";
            // 
            // textBox_CurrentHotKey
            // 
            this.textBox_CurrentHotKey.Location = new System.Drawing.Point(24, 64);
            this.textBox_CurrentHotKey.Name = "textBox_CurrentHotKey";
            this.textBox_CurrentHotKey.Size = new System.Drawing.Size(224, 20);
            this.textBox_CurrentHotKey.TabIndex = 1;
            this.textBox_CurrentHotKey.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.textBox_CurrentHotKey.KeyUp += new System.Windows.Forms.KeyEventHandler(this.onkeyup);
            // 
            // FormHotkey
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(272, 134);
            this.Controls.Add(this.textBox_CurrentHotKey);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.button1_Cancel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormHotkey";
            this.Text = "Mellator Menu (Select Hot Key)";
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

		private void button1_Cancel_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		public void SetHotKey(string sHotKey)
		{
			textBox_CurrentHotKey.Text = sHotKey;
		}

		public void SetParentForm(frmMain parent)
		{
			m_parentForm = parent;
		}

		private void onkeyup(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			Keys c = e.KeyCode;
			// A modifier on its own is not yet a combination, even when it is released first.
			if (c == Keys.ControlKey || c == Keys.ShiftKey || c == Keys.Menu || c == Keys.LWin || c == Keys.RWin)
				return;
			bool bCtrl = (ModifierKeys & Keys.Control) > 0;
			bool bShift = (ModifierKeys & Keys.Shift) > 0;
			bool bAlt = (ModifierKeys & Keys.Alt) > 0;
			// ModifierKeys doesn't report the Windows keys, so each one is read directly.
			// GetKeyState sets the high bit of its short result while the key is down, which makes
			// a pressed key read as negative.
			bool bWin = GetKeyState((int)Keys.LWin) < 0 || GetKeyState((int)Keys.RWin) < 0;

			// Whether the parent accepts or rejects the combination, this form gets no result
			// back.
			m_parentForm.SetHotKey(c, bCtrl, bShift, bAlt, bWin);
			// Closes after the first key other than a modifier is released, whatever the result.
			Close();
		}
	}
}
