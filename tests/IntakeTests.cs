/*
 * Drives the intake side of the program through a Desk and checks what the user sees and what ends
 * up saved. The tests cover what starting shows, how the tray menu, the global hotkey and the wake
 * signal bring back a hidden quick window, and how the memo draft is autosaved, saved as a call,
 * undone, or kept when a write fails. Each test works on its own Desk inside a using block.
 * Several tests compare desk.Store.Data with Ui.Saved(desk.Store) where the two are expected to
 * differ for a while, as in the autosave test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace OfficeCallDesk.Tests {
	/// <summary>The start, the tray menu, the hotkey, the wake signal and the quick intake window.</summary>
	public class IntakeTests {
		/// <summary>
		/// Imported only to probe whether a key combination is already held: registering a hotkey
		/// fails while another registration owns the same combination.
		/// </summary>
		[DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);

		[Fact]
		public void StartShowsTheQuickWindowAndTrayIconAndTakesTheHotkey() {
			using (var desk = new Desk()) {
				// A plain start must leave StartBoxes empty while showing both the quick window
				// and the tray icon.
				Assert.Empty(desk.StartBoxes);
				Assert.True(desk.Quick.Visible);
				Assert.True(desk.Tray.Visible);
				// Ctrl+Alt+N is taken while the program runs.
				Assert.False(RegisterHotKey(IntPtr.Zero, 2, 1 + 2, (uint)Keys.N));
			}
		}

		[Fact]
		public void UiPreviewFillsAnEmptyFolderAndKeepsRunning() {
			// The preview runs as a separate process against a fresh folder, so the test has to
			// kill it itself; the finally block does that even when an assertion fails.
			string folder = Ui.NewFolder(), path = Path.Combine(folder, "calls.json");
			using (var p = Ui.Start("--ui-preview", folder)) {
				try {
					// calls.json appearing in the empty folder is the first thing the preview has
					// to produce.
					Assert.True(Ui.Until(() => File.Exists(path), 60000));
					var d = Store.Read(path);
					// The preview must write three sample schools in this order and a draft preset
					// to the first school and the "PC 보급" category.
					Assert.Equal(new[] { "가상한빛초등학교", "가상늘봄중학교", "가상미래고등학교" }, d.Calls.Select(c => c.School));
					Assert.Equal(("가상한빛초등학교", "PC 보급"), (d.Draft.School, d.Draft.Category));
					// WaitForExit returning false after three seconds shows the process keeps
					// running after filling the folder instead of quitting.
					Assert.False(p.WaitForExit(3000));
				} finally { p.Kill(); p.WaitForExit(); }
			}
		}

		[Fact]
		public void TrayMenuOpensBothWindowsAndExitSavesTheDraft() {
			using (var desk = new Desk()) {
				var quick = desk.Quick;
				// Escape hides the quick window first, so the menu item is what must make it
				// visible again; the same item also opens the manager window.
				Ui.Key(quick, Keys.Escape); desk.Menu("새 문의 (Ctrl+Alt+N)");
				Assert.True(quick.Visible);
				Assert.True(desk.Manager.Visible);
				// A memo typed just before exit, never saved by hand, must still be in the stored
				// draft once the exit item has disposed the quick window.
				Ui.Under<TextBox>(quick, "통화 메모").Text = "종료 전 메모";
				desk.Menu("프로그램 종료");
				Assert.True(desk.Ended);
				Assert.True(quick.IsDisposed);
				Assert.Equal("종료 전 메모", Ui.Saved(desk.Store).Draft.Memo);
			}
		}

		[Fact]
		public void HotkeyMessageOpensTheHiddenQuickWindow() {
			using (var desk = new Desk()) {
				var quick = desk.Quick; Ui.Key(quick, Keys.Escape);
				// The hotkey listener is a private NativeWindow field of desk.Context, reached by
				// reflection so a message can be fed to it directly.
				var hotkey = (NativeWindow)Ui.Field(desk.Context, "hotkey");
				// 0x312 is the Win32 WM_HOTKEY message, whose wParam carries the hotkey id, here
				// 1; WndProc is protected, so it is invoked through reflection.
				typeof(NativeWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(hotkey, new object[] { Message.Create(hotkey.Handle, 0x312, (IntPtr)1, IntPtr.Zero) });
				Assert.True(quick.Visible);
			}
		}

		[Fact]
		public void WakeSignalOpensTheHiddenQuickWindow() {
			using (var desk = new Desk()) {
				var quick = desk.Quick; Ui.Key(quick, Keys.Escape);
				// Setting desk.Wake must show the hidden window within a second, so the test polls
				// for that rather than checking once.
				desk.Wake.Set();
				Assert.True(Ui.Until(() => quick.Visible, 1000));
			}
		}

		[Fact]
		public void TypingAutosavesAfterThePauseEscapeSavesAndHidesAndThePinIsStored() {
			// The draft starts with an old Received value so that the restamp on the first
			// keystroke can be told apart from it.
			using (var desk = new Desk(d => d.Draft.Received = new DateTime(2020, 1, 1))) {
				var quick = desk.Quick; var memo = Ui.Under<TextBox>(quick, "통화 메모");
				memo.Text = "첫 줄";
				// Typing restamps Received in memory at once, but the memo is not yet in the saved
				// ledger; it only arrives after the autosave pause, which the status text then
				// confirms.
				DateTime stamped = desk.Store.Data.Draft.Received;
				Assert.True(stamped > DateTime.Today);
				Assert.Equal("", Ui.Saved(desk.Store).Draft.Memo);
				Assert.True(Ui.Until(() => Ui.Saved(desk.Store).Draft.Memo == "첫 줄"));
				Assert.True(Ui.Shows(quick, "임시저장됨"));
				// Checking the pin box must save AlwaysOnTop at once, without waiting for a pause.
				Ui.Find<CheckBox>(quick, "맨 위 고정").Checked = true;
				Assert.True(Ui.Saved(desk.Store).AlwaysOnTop);
				memo.Text = "첫 줄\r\n둘째 줄";
				// Escape must save the latest text immediately and hide the window; Received keeps
				// its first stamp, so only the first edit of a draft sets it.
				Ui.Key(quick, Keys.Escape);
				Assert.False(quick.Visible);
				Assert.Equal("첫 줄\r\n둘째 줄", Ui.Saved(desk.Store).Draft.Memo);
				Assert.Equal(stamped, desk.Store.Data.Draft.Received);
			}
		}

		[Fact]
		public void EmptyMemoSavesNothingAndCtrlEnterSavesAsPending() {
			using (var desk = new Desk()) {
				var quick = desk.Quick;
				Ui.Click(quick, "접수 저장");
				Assert.Empty(Ui.Saved(desk.Store).Calls);
				Assert.True(Ui.Shows(quick, "통화 메모를 한 줄 이상 입력해 주세요."));
				Ui.Under<TextBox>(quick, "통화 메모").Text = " 프린터 문의 ";
				// Ctrl+Enter saves like the button: the memo is stored trimmed, as a "미처리" call
				// with no callback, and the draft memo is cleared.
				Ui.Key(quick, Keys.Control | Keys.Return);
				var saved = Ui.Saved(desk.Store);
				Assert.Equal(("프린터 문의", "미처리", false), (saved.Calls.Single().Memo, saved.Calls[0].Status, saved.Calls[0].Callback));
				Assert.Equal("", saved.Draft.Memo);
			}
		}

		[Fact]
		public void AFailedWriteKeepsTheWindowAndTheMemo() {
			using (var desk = new Desk()) {
				var quick = desk.Quick; var memo = Ui.Under<TextBox>(quick, "통화 메모");
				// A directory sitting where the store's .tmp file goes makes every save fail until
				// it is removed.
				Directory.CreateDirectory(desk.Store.PathName + ".tmp");
				memo.Text = "남길 메모";
				// The Escape save and the button save must each raise exactly one box, and
				// afterwards the window stays open with the memo intact and no call added.
				Assert.Equal(new[] { "저장 실패" }, Ui.Answer(() => Ui.Key(quick, Keys.Escape)));
				Assert.Equal(new[] { "" }, Ui.Answer(() => Ui.Click(quick, "접수 저장")));
				Assert.True(quick.Visible);
				Assert.Equal("남길 메모", memo.Text);
				Assert.Empty(desk.Store.Data.Calls);
				Directory.Delete(desk.Store.PathName + ".tmp");
			}
		}

		[Fact]
		public void TheSavedPositionIsRestoredOnlyWhereTheWholeWindowFitsAScreen() {
			// (10, 20) lies on a screen and is restored exactly, while an X of 30000 lies past
			// every screen, so the window must be moved back to the left of it.
			using (var desk = new Desk(d => { d.QuickX = 10; d.QuickY = 20; })) Assert.Equal(new System.Drawing.Point(10, 20), desk.Quick.Location);
			using (var desk = new Desk(d => { d.QuickX = 30000; d.QuickY = 20; })) Assert.True(desk.Quick.Left < 30000);
		}

		[Fact]
		public void UndoTurnsTheLastSaveBackIntoTheDraftButNotOverAMemoBeingWritten() {
			using (var desk = new Desk()) {
				var quick = desk.Quick; var memo = Ui.Under<TextBox>(quick, "통화 메모");
				memo.Text = "되돌릴 메모"; Ui.Click(quick, "접수 저장");
				var call = desk.Store.Data.Calls.Single();
				// After a save, reopening through the menu and typing a new memo makes undo refuse
				// with one box, so the memo being written is not overwritten and the saved call
				// stays.
				desk.Menu("새 문의 (Ctrl+Alt+N)");
				memo.Text = "다른 메모";
				Assert.Equal(new[] { "" }, Ui.Answer(() => Ui.Click(quick, "저장 되돌리기")));
				Assert.Equal("다른 메모", memo.Text);
				Assert.Single(Ui.Saved(desk.Store).Calls);
				memo.Text = "";
				// With the memo emptied, undo asks for confirmation; Yes removes the call and
				// returns its Id, Received and memo to the draft.
				Assert.Equal(new[] { "저장 되돌리기" }, Ui.Answer(() => Ui.Click(quick, "저장 되돌리기"), DialogResult.Yes));
				var saved = Ui.Saved(desk.Store);
				Assert.Empty(saved.Calls);
				Assert.Equal((call.Id, call.Received), (saved.Draft.Id, desk.Store.Data.Draft.Received));
				Assert.Equal("되돌릴 메모", memo.Text);
			}
		}

		[Fact]
		public void ContactFieldsOpenAndTheirValuesAreSavedWithTheCall() {
			using (var desk = new Desk()) {
				var quick = desk.Quick; var contact = Ui.Under<TextBox>(quick, "연락자");
				// The contact fields start hidden, are shown by the "연락처 추가 ▾" link, and once
				// filled are stored on the saved call.
				Assert.False(contact.Visible);
				Ui.Link(quick, "연락처 추가 ▾");
				Assert.True(contact.Visible);
				contact.Text = "가상 담당자"; Ui.Under<TextBox>(quick, "전화번호").Text = "000-0000";
				Ui.Under<TextBox>(quick, "통화 메모").Text = "연락처 문의"; Ui.Click(quick, "접수 저장");
				var call = Ui.Saved(desk.Store).Calls.Single();
				Assert.Equal(("가상 담당자", "000-0000"), (call.Contact, call.Phone));
			}
		}
	}
}
