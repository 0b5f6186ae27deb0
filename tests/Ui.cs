using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace OfficeCallDesk.Tests {
	/// <summary>
	/// Works the program's windows as a user would: finds controls by their text, types, clicks,
	/// and answers the dialogs that a click opens.
	/// </summary>
	static class Ui {
		const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
		public static string NewFolder() { return Path.Combine(Path.GetTempPath(), "officecalldesk-" + Guid.NewGuid().ToString("N")); }
		/// <summary>Starts the built exe with mono, as a user would from a shell.</summary>
		public static Process Start(params string[] args) {
			return Process.Start(new ProcessStartInfo("mono", string.Join(" ", new[] { typeof(Store).Assembly.Location }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false });
		}
		public static Database Saved(Store store) { return Store.Read(store.PathName); }
		public static bool Until(Func<bool> done, int milliseconds = 3000) {
			var end = DateTime.Now.AddMilliseconds(milliseconds);
			while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
			return done();
		}
		public static IEnumerable<Control> All(Control c) { yield return c; foreach (Control child in c.Controls) foreach (var d in All(child)) yield return d; }
		public static T Find<T>(Control root, string text) where T : Control { return All(root).OfType<T>().Last(c => c.Text == text); }
		public static void Click(Control root, string text) { Find<Button>(root, text).PerformClick(); }
		public static bool Shows(Control root, string text) { return All(root).OfType<Label>().Any(l => l.Visible && l.Text.StartsWith(text)); }
		/// <summary>The box under a caption in its table; where a caption repeats, the last one.</summary>
		public static T Under<T>(Control root, string caption) where T : Control {
			var label = Find<Label>(root, caption); var table = (TableLayoutPanel)label.Parent; var at = table.GetPositionFromControl(label);
			return (T)table.GetControlFromPosition(at.Column, at.Row + 1);
		}
		/// <summary>
		/// A key press as the form's key preview gets it, and a click on a link. Under Xvfb with no
		/// window manager no window is active, so SendKeys and real clicks reach nothing.
		/// </summary>
		public static void Key(Form form, Keys keys) { typeof(Control).GetMethod("OnKeyDown", Hidden).Invoke(form, new object[] { new KeyEventArgs(keys) }); }
		public static void Link(Control root, string text) { var link = Find<LinkLabel>(root, text); typeof(LinkLabel).GetMethod("OnLinkClicked", Hidden).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) }); }
		public static object Field(object o, string name) { return o.GetType().GetField(name, Hidden).GetValue(o); }
		static DataGridView Grid(Control root) { return All(root).OfType<DataGridView>().Single(); }
		public static string[] Schools(Control root) { return Grid(root).Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["School"].Value).ToArray(); }
		public static string SelectedSchool(Control root) { return (string)Grid(root).SelectedRows[0].Cells["School"].Value; }
		/// <summary>Clicks the row of that school.</summary>
		public static void Select(Control root, string school) { var grid = Grid(root); grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["School"].Value == school).Cells[0]; }
		/// <summary>
		/// Runs act while a timer answers each dialog it opens, in turn: a DialogResult answers a
		/// message box, a path is typed into a file dialog, an Action works the dialog itself; past
		/// the replies a dialog is cancelled. Returns the captions of the message boxes.
		/// </summary>
		public static List<string> Answer(Action act, params object[] replies) {
			var captions = new List<string>(); var answered = new HashSet<Form>(); int next = 0;
			using (var timer = new System.Windows.Forms.Timer { Interval = 100 }) {
				timer.Tick += delegate {
					foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) {
						if (!f.Visible || !f.Modal || !answered.Add(f)) continue;
						object reply = next < replies.Length ? replies[next++] : DialogResult.Cancel;
						if (f.GetType().Name == "MessageBoxForm") captions.Add(f.Text);
						if (reply is DialogResult) f.DialogResult = (DialogResult)reply;
						else if (reply is string) {
							All(f).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = (string)reply;
							All(f).OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
						} else ((Action<Form>)reply)(f);
					}
				};
				timer.Start(); act();
			}
			return captions;
		}
	}

	/// <summary>
	/// The program as Main joins it: a Store in a fresh folder, then the AppContext with its wake
	/// event. Dispose ends it from the tray menu, dropping unsaved edits.
	/// </summary>
	sealed class Desk : IDisposable {
		public readonly Store Store;
		public readonly EventWaitHandle Wake = new EventWaitHandle(false, EventResetMode.AutoReset);
		public readonly ApplicationContext Context;
		public readonly List<string> StartBoxes;
		public bool Ended;
		public Desk(Action<Database> seed = null) {
			Store = new Store(Ui.NewFolder()); if (seed != null) seed(Store.Data); Store.Save();
			var type = typeof(Store).Assembly.GetType("OfficeCallDesk.AppContext");
			ApplicationContext made = null;
			StartBoxes = Ui.Answer(() => made = (ApplicationContext)Activator.CreateInstance(type, Store, Wake, false));
			Context = made; Context.ThreadExit += delegate { Ended = true; };
		}
		public QuickForm Quick { get { return Application.OpenForms.OfType<QuickForm>().Last(); } }
		/// <summary>Opens the management window from the tray menu.</summary>
		public ManagerForm Manager { get { Menu("현황관리"); return Application.OpenForms.OfType<ManagerForm>().Last(); } }
		public NotifyIcon Tray { get { return (NotifyIcon)Ui.Field(Context, "tray"); } }
		public void Menu(string text) { Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick(); }
		public void Dispose() { if (!Ended) Ui.Answer(() => Menu("프로그램 종료"), DialogResult.No); Wake.Dispose(); }
	}
}
