/*
 * Holds the shared look and layout helpers for the Windows Forms screens, plus several custom
 * controls. Style supplies colours, a font and factory methods that build single-column and
 * percentage-column table layouts; Row and Field place controls into them. SoftButton paints
 * rounded buttons, SafeTextBox keeps single-line boxes at least their preferred height, and
 * MetricCard draws two-line label text. CategoriesForm lists the store's categories and passes
 * add, rename and remove to CategoryService. It reloads the list after each success and shows the
 * exception message after each failure.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace OfficeCallDesk {
	internal static class Style {
		public static Color Ink = ColorTranslator.FromHtml("#2f332c");
		public static Color Accent = ColorTranslator.FromHtml("#7a8f5a");
		public static Color Page = ColorTranslator.FromHtml("#f6f3ee");
		public static Color Panel = ColorTranslator.FromHtml("#fdfbf7");
		public static Color Line = ColorTranslator.FromHtml("#ddd4c8");
		public static Font Font = new Font("맑은 고딕", 10);
		/// <summary>
		/// Sets DPI autoscaling against a 96-DPI base and uses the executable's associated icon for
		/// the window.
		/// </summary>
		public static void Form(Form f) { f.Font = Font; f.ForeColor = Ink; f.BackColor = Page; f.AutoScaleMode = AutoScaleMode.Dpi; f.AutoScaleDimensions = new SizeF(96, 96); f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
		/// <summary>
		/// CRLF is turned into LF first, so it is not doubled. For example, "a\rb\r\nc" becomes
		/// "a\r\nb\r\nc", and null becomes an empty string.
		/// </summary>
		public static string NewLines(string text) { return (text ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n"); }
		public static Label Label(string text) { return new Label { Text = text, AutoSize = true, Margin = new Padding(0, 3, 0, 3) }; }
		public static Button Button(string text, bool primary) {
			// Primary buttons use the accent colour with white text. BorderColor matters because
			// SoftButton draws its outline with it.
			var b = new SoftButton { Text = text, AutoSize = true, MinimumSize = new Size(100, 38), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Margin = new Padding(0, 0, 8, 0), BackColor = primary ? Accent : Panel, ForeColor = primary ? Color.White : Ink };
			b.FlatAppearance.BorderColor = primary ? Accent : Line; return b;
		}
		/// <summary>
		/// Multiline boxes allow up to 100000 characters with a vertical scrollbar; single-line
		/// boxes allow 300.
		/// </summary>
		public static TextBox Input(bool multiline = false) {
			return new SafeTextBox(multiline) {
				Dock = DockStyle.Fill, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
				BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 4, 0, 8), AcceptsReturn = multiline,
				MaxLength = multiline ? 100000 : 300
			};
		}
		public static TableLayoutPanel Stack() {
			var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(22), BackColor = Panel };
			t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); return t;
		}
		public static void Row(TableLayoutPanel p, Control c, SizeType type, float size) {
			// An auto-sized label always gets an AutoSize row, whatever type and size the caller
			// passes.
			if (c is Label && ((Label)c).AutoSize) type = SizeType.AutoSize;
			// RowCount is raised first, so the new control lands in the last row, at index
			// RowCount - 1.
			p.RowCount++; p.RowStyles.Add(new RowStyle(type, size)); p.Controls.Add(c, 0, p.RowCount - 1);
		}
		public static TableLayoutPanel Columns(params float[] widths) {
			var t = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = widths.Length, RowCount = 1 };
			foreach (float w in widths) t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, w));
			t.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); return t;
		}
		/// <summary>
		/// Puts an auto-height caption row above a row that fills the rest of the space. The
		/// input's Dock and Margin are overwritten.
		/// </summary>
		public static Control Field(string title, Control input) {
			var p = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 1, RowCount = 2 };
			p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			p.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			p.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			p.Controls.Add(new Label { Text = title, AutoSize = true, ForeColor = Ink, Margin = new Padding(0, 0, 0, 4) }, 0, 0);
			input.Dock = DockStyle.Fill; input.Margin = new Padding(0, 0, 0, 8);
			p.Controls.Add(input, 0, 1);
			return p;
		}
		public static TableLayoutPanel Actions(params Button[] buttons) {
			// Splits the width evenly; three buttons get about 33.3% each.
			TableLayoutPanel p = Columns(buttons.Select(b => 100f / buttons.Length).ToArray());
			for (int i = 0; i < buttons.Length; i++) {
				// Turns off AutoSize and clears the minimum width so each button fills its cell,
				// while keeping its minimum height.
				buttons[i].AutoSize = false; buttons[i].Dock = DockStyle.Fill; buttons[i].MinimumSize = new Size(0, buttons[i].MinimumSize.Height);
				// Leaves a 10-pixel gap between neighbouring buttons and none at the outer edges.
				// With three buttons, the left and right margins are 0/5, 5/5 and 5/0, and each
				// has a 6-pixel bottom margin.
				buttons[i].Margin = new Padding(i == 0 ? 0 : 5, 0, i == buttons.Length - 1 ? 0 : 5, 6);
				p.Controls.Add(buttons[i], i, 0);
			}
			return p;
		}
		public static Label Mark() { return new Label { Text = "Made by ZALRERIX\n\nwith CODEX", AutoSize = true, Font = new Font("맑은 고딕", 7.5f), ForeColor = Color.Gray, Margin = new Padding(0, 5, 0, 0) }; }
	}
	/// <summary>
	/// PreferredHeight depends on the font, so the minimum height is set again after font changes
	/// and handle creation. Multiline boxes use a minimum height of 0.
	/// </summary>
	internal class SafeTextBox : TextBox { public SafeTextBox(bool multiline) { Multiline = multiline; FitLine(); } void FitLine() { int h = Multiline ? 0 : PreferredHeight; if (MinimumSize.Height != h) MinimumSize = new Size(0, h); } protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); FitLine(); } protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); FitLine(); } }
	/// <summary>
	/// UserPaint hands all drawing to OnPaint. Mouse enter and leave toggle the hover flag and
	/// Invalidate so the fill colour updates.
	/// </summary>
	internal class SoftButton : Button { bool hover; public SoftButton() { SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true); } protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); } protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); } protected override void OnPaint(PaintEventArgs e) {
			// Clearing to the parent's colour makes the corners outside the rounded shape blend
			// in.
			e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; e.Graphics.Clear(Parent == null ? Style.Page : Parent.BackColor);
			using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
				// Subtracting 1 keeps the right and bottom outline inside the client area; r is
				// the diameter of each corner arc.
				int w = Width - 1, h = Height - 1, r = 10;
				path.AddArc(0, 0, r, r, 180, 90); path.AddArc(w - r, 0, r, r, 270, 90); path.AddArc(w - r, h - r, r, r, 0, 90); path.AddArc(0, h - r, r, r, 90, 90); path.CloseFigure();
				using (var b = new SolidBrush(hover ? ControlPaint.Light(BackColor, 0.08f) : BackColor)) e.Graphics.FillPath(b, path);
				using (var pen = new Pen(FlatAppearance.BorderColor)) e.Graphics.DrawPath(pen, path);
			}
			TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
			// Draws the focus rectangle 5 pixels inside the edges, within the rounded outline.
			if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(5, 5, Width - 10, Height - 10));
		} }
	internal class CategoriesForm : Form {
		readonly Store store; readonly ListBox list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle }; readonly TextBox name = Style.Input(false);
		public CategoriesForm(Store s) { store = s; Style.Form(this); Text = "카테고리"; ClientSize = new Size(450, 425); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
			var stack = Style.Stack(); Controls.Add(stack); Style.Row(stack, list, SizeType.Percent, 100);
			Style.Row(stack, Style.Label("이름"), SizeType.Absolute, 28);
			// A limit of 40 matches the longest name that Change accepts.
			name.MaxLength = 40; Style.Row(stack, name, SizeType.Absolute, 39);
			var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false }; Button add = Style.Button("추가", true), rename = Style.Button("이름 변경", false), remove = Style.Button("삭제", false);
			actions.Controls.AddRange(new Control[] { add, rename, remove }); Style.Row(stack, actions, SizeType.Absolute, 45);
			// Picking a list entry copies it into the name box, ready for rename or remove.
			list.SelectedIndexChanged += delegate { if (list.SelectedItem != null) name.Text = (string)list.SelectedItem; };
			// A null old name makes Change add the category. Reloading with the trimmed name
			// selects the new entry.
			add.Click += delegate { try { CategoryService.Change(store, null, name.Text); Reload(name.Text.Trim()); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "카테고리"); } };
			rename.Click += delegate {
				string old = list.SelectedItem as string; if (old == null) return;
				// Asks for confirmation only when the name really changes. An unchanged name still
				// goes through Change, which leaves the data as it was and saves it.
				if (old != name.Text.Trim() && MessageBox.Show(this, "기존 문의의 카테고리도 함께 변경합니다.", "이름 변경", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
				try { CategoryService.Change(store, old, name.Text); Reload(name.Text.Trim()); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "카테고리"); }
			};
			remove.Click += delegate {
				string category = list.SelectedItem as string; if (category == null) return;
				if (MessageBox.Show(this, "‘" + category + "’를 삭제하시겠습니까? 해당 문의는 ‘기타’로 이동합니다.", "카테고리 삭제", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
				// After a removal the fallback category is selected, because that is where the
				// affected calls now sit.
				try { CategoryService.Remove(store, category); Reload("기타"); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "카테고리"); }
			};
			Reload(null);
		}
		/// <summary>
		/// Rebuilds the list from the store. Setting SelectedItem raises SelectedIndexChanged, and
		/// then the name box is set directly so it is also cleared when nothing is selected.
		/// </summary>
		void Reload(string selected) { list.Items.Clear(); list.Items.AddRange(store.Data.Categories.Cast<object>().ToArray()); if (selected != null) list.SelectedItem = selected; name.Text = selected ?? ""; }
	}

	internal class MetricCard : Label {
		/// <summary>
		/// Replaces Label's own drawing: the text before '\n' is drawn small as a title, and the
		/// text after it large and bold. The scale is the larger of DPI/96 and font size/11; at 144
		/// DPI that gives 1.5, so the title starts at (27, 13) and the value at (24, 40).
		/// </summary>
		protected override void OnPaint(PaintEventArgs e) {
			string[] parts = Text.Split('\n');
			float r = Math.Max(e.Graphics.DpiX / 96, Font.Size / 11), pad = 18 * r;
			using (Font small = new Font("맑은 고딕", 9.5f * r))
			using (Font largeBold = new Font("맑은 고딕", 18 * r, FontStyle.Bold)) {
				TextRenderer.DrawText(e.Graphics, parts[0], small, new Point((int)pad, (int)(9 * r)), Color.FromArgb(100, 104, 95), TextFormatFlags.NoPadding);
				if (parts.Length > 1) TextRenderer.DrawText(e.Graphics, parts[1], largeBold, new Point((int)(16 * r), (int)(27 * r)), Style.Ink, TextFormatFlags.NoPadding);
			}
		}
	}
}
