/*
 * Tests three hotkey paths. The first is FormSettings' key handler, driven with a callback the
 * test controls. The second is frmMain's TryApplyHotkey against the real hotkey table, and the
 * third is the FormHotkey dialog opened from the tray menu. Private handlers and fields are
 * reached by reflection. A combination is made busy by registering it first for another window
 * handle.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ExpressMenu.Helpers;
using Xunit;

namespace ExpressMenu.Tests
{
	public class DialogTests
	{
		const NativeWIN32.KeyModifiers None = NativeWIN32.KeyModifiers.None;

		/// <summary>
		/// A wrong field name makes GetField return null, so GetValue then throws a
		/// NullReferenceException.
		/// </summary>
		static T Field<T>(Form form, string name)
		{
			return (T)form.GetType().GetField(name, App.Private).GetValue(form);
		}

		/// <summary>
		/// The Keys value's modifier bits become the KeyEventArgs' Control, Shift and Alt flags, as
		/// in a real key press.
		/// </summary>
		static void Key(Form form, string handler, Control box, Keys keys)
		{
			form.GetType().GetMethod(handler, App.Private).Invoke(form, new object[] { box, new KeyEventArgs(keys) });
		}

		[Fact]
		public void ACombinationPressedInSettingsIsTriedAndARefusedOneIsReported()
		{
			// The callback stores each hotkey it gets here and returns answer, so the test can
			// switch between accepting and refusing.
			Hotkey tried = null;
			bool answer = true;
			using (var form = new FormSettings(new Hotkey(Keys.M, NativeWIN32.KeyModifiers.Control), MenuTheme.Dark, Color.Red, hotkey => { tried = hotkey; return answer; }, () => { }))
			{
				form.Show();
				TextBox box = Field<TextBox>(form, "textBox_Hotkey");
				Label refused = Field<Label>(form, "label_HotkeyRefused");
				// ShiftKey alone is only a modifier, so the callback never runs and tried stays
				// null.
				Key(form, "textBox_Hotkey_KeyDown", box, Keys.ShiftKey | Keys.Shift);
				Assert.Null(tried);

				Key(form, "textBox_Hotkey_KeyDown", box, Keys.K | Keys.Control | Keys.Shift);
				Assert.Equal(Keys.K, tried.Key);
				Assert.Equal(NativeWIN32.KeyModifiers.Control | NativeWIN32.KeyModifiers.Shift, tried.Modifiers);
				Assert.Equal("Ctrl+Shift+K", box.Text);
				Assert.False(refused.Visible);

				answer = false;
				// Refused: tried still records Alt+J, but the box keeps Ctrl+Shift+K and the
				// warning label shows.
				Key(form, "textBox_Hotkey_KeyDown", box, Keys.J | Keys.Alt);
				Assert.Equal("Alt+J", tried.ToString());
				Assert.Equal("Ctrl+Shift+K", box.Text);
				Assert.True(refused.Visible);
			}
		}

		[Fact]
		public void TryApplyHotkeySavesOnlyAHotkeyThatRegisters()
		{
			// The user's own saved hotkey is put back afterwards.
			Hotkey saved = Hotkey.Load();
			// The outer try and finally put back the user's saved hotkey even when an assertion
			// fails.
			using (var app = new App())
			try
			{
				Hotkey free = new Hotkey(Keys.F11, NativeWIN32.KeyModifiers.Control);
				Assert.True((bool)app.Call("TryApplyHotkey", free));
				// Held is true because frmMain now holds Ctrl+F11, so the probe registration
				// fails.
				Assert.True(App.Held(free));
				Assert.Equal("Ctrl+F11", Hotkey.Load().ToString());

				Hotkey taken = new Hotkey(Keys.F12, None);
				// Handle 2 takes F12 first, so TryApplyHotkey's own registration must fail.
				NativeWIN32.RegisterHotKey((IntPtr)2, 2, taken.Modifiers, taken.Key);
				try
				{
					Assert.False((bool)app.Call("TryApplyHotkey", taken));
				}
				finally
				{
					NativeWIN32.UnregisterHotKey((IntPtr)2, 2);
				}
				// A refused hotkey changes neither the saved settings nor the form's hotkey
				// object.
				Assert.Equal("Ctrl+F11", Hotkey.Load().ToString());
				Assert.Same(free, app.Hotkey);
			}
			finally
			{
				saved.Save();
			}
		}

		[Fact]
		public void AKeyReleasedInTheHotKeyDialogBecomesTheHotkeyUnlessRefused()
		{
			using (var app = new App())
			{
				Hotkey old = app.Hotkey;
				Hotkey f9 = new Hotkey(Keys.F9, None), f10 = new Hotkey(Keys.F10, None);
				// mnuHotkey_Click opens a FormHotkey, and the test finds it through
				// Application.OpenForms.
				app.Call("mnuHotkey_Click", null, EventArgs.Empty);
				FormHotkey dialog = Application.OpenForms.OfType<FormHotkey>().Single();
				TextBox box = Field<TextBox>(dialog, "textBox_CurrentHotKey");
				Assert.Equal(old.ToString(), box.Text);
				// Releasing Control alone leaves the dialog open and the old hotkey registered.
				Key(dialog, "onkeyup", box, Keys.ControlKey);
				Assert.False(dialog.IsDisposed);
				Assert.True(App.Held(old));
				// Releasing F9 closes the dialog, registers F9 and releases the old hotkey.
				Key(dialog, "onkeyup", box, Keys.F9);
				Assert.True(dialog.IsDisposed);
				Assert.True(App.Held(f9));
				Assert.False(App.Held(old));

				// F10 is taken elsewhere, so releasing it is refused and F9 stays in force.
				NativeWIN32.RegisterHotKey((IntPtr)2, 2, f10.Modifiers, f10.Key);
				try
				{
					app.Call("mnuHotkey_Click", null, EventArgs.Empty);
					dialog = Application.OpenForms.OfType<FormHotkey>().Single();
					Key(dialog, "onkeyup", Field<TextBox>(dialog, "textBox_CurrentHotKey"), Keys.F10);
				}
				finally
				{
					// Released in finally, so a failing call cannot leave F10 taken for later
					// tests.
					NativeWIN32.UnregisterHotKey((IntPtr)2, 2);
				}
				Assert.Equal("F9", app.Hotkey.ToString());
				Assert.True(App.Held(f9));
			}
		}
	}
}
