/*
 * Exercises the management window through a Desk seeded with calls: editing and saving the
 * selected call, the prompt that guards unsaved edits, deleting, exporting and importing backups,
 * the category dialog, the school history filter, and how calls saved from the quick window reach
 * the list. Each test seeds its Database through the constructor action, often built by Calls, and
 * then checks both window state and the saved ledger. Where an action raises a box or a dialog,
 * the test passes the replies alongside the action and checks what was raised.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OfficeCallDesk.Tests {
	/// <summary>The management window, backups and categories.</summary>
	public class ManagerTests {
		/// <summary>
		/// Builds a seeding action that appends the given calls in order, so Calls[0] is always the
		/// first call passed.
		/// </summary>
		static Action<Database> Calls(params Call[] calls) { return d => d.Calls.AddRange(calls); }

		[Fact]
		public void EditSaveStoresTheFieldsTheDueDateOnlyWithBothBoxesAndRefusesAnEmptyMemo() {
			using (var desk = new Desk(Calls(new Call { School = "가상초", Memo = "원래 메모" }))) {
				// The manager form must hold exactly one date picker, the due date.
				var m = desk.Manager; var due = Ui.All(m).OfType<DateTimePicker>().Single();
				Ui.Under<TextBox>(m, "학교·기관").Text = "가상중"; Ui.Under<TextBox>(m, "문의 내용").Text = "바뀐 메모";
				Ui.Under<ComboBox>(m, "처리 상태").SelectedItem = "처리 중"; Ui.Under<ComboBox>(m, "카테고리").SelectedItem = "SW 보급";
				Ui.Find<CheckBox>(m, "회신 필요").Checked = true; Ui.Under<TextBox>(m, "조치 기록").Text = "확인 중";
				Ui.Click(m, "수정 저장");
				var c = Ui.Saved(desk.Store).Calls.Single();
				// The first save has the callback ticked but the picker unchecked, so Due must
				// stay empty while every other edited field is stored.
				Assert.Equal(("가상중", "바뀐 메모", "처리 중", "SW 보급", true, "확인 중", ""), (c.School, c.Memo, c.Status, c.Category, c.Callback, c.Action, c.Due));
				// With the picker checked and the callback ticked, Due is stored as yyyy-MM-dd;
				// unticking the callback and saving clears it again.
				due.Value = new DateTime(2027, 1, 5); due.Checked = true; Ui.Click(m, "수정 저장");
				Assert.Equal("2027-01-05", Ui.Saved(desk.Store).Calls[0].Due);
				Ui.Find<CheckBox>(m, "회신 필요").Checked = false; Ui.Click(m, "수정 저장");
				Assert.Equal("", Ui.Saved(desk.Store).Calls[0].Due);
				// A memo of only a space is refused with one box, and the stored memo stays as it
				// was.
				Ui.Under<TextBox>(m, "문의 내용").Text = " ";
				Assert.Equal(new[] { "" }, Ui.Answer(() => Ui.Click(m, "수정 저장")));
				Assert.Equal("바뀐 메모", Ui.Saved(desk.Store).Calls[0].Memo);
			}
		}

		[Fact]
		public void ChoosingAnotherRowOrClosingAsksToSaveCancelKeepsTheEditsAndNoDropsThem() {
			using (var desk = new Desk(Calls(new Call { School = "가상A", Memo = "A 메모" }, new Call { School = "가상B", Memo = "B 메모" }))) {
				var m = desk.Manager; var memo = Ui.Under<TextBox>(m, "문의 내용");
				Ui.Select(m, "가상A"); memo.Text = "고친 A";
				// Moving to another row with edits pending asks once; Cancel keeps row A selected
				// with the edited text still in the box.
				Assert.Equal(new[] { "수정 내용" }, Ui.Answer(() => Ui.Select(m, "가상B"), DialogResult.Cancel));
				Assert.Equal(("가상A", "고친 A"), (Ui.SelectedSchool(m), memo.Text));
				// No drops the edits: row B loads with its own memo and A's stored memo is
				// unchanged.
				Ui.Answer(() => Ui.Select(m, "가상B"), DialogResult.No);
				Assert.Equal(("가상B", "B 메모"), (Ui.SelectedSchool(m), memo.Text));
				Assert.Equal("A 메모", Ui.Saved(desk.Store).Calls[0].Memo);
				// Closing with No also drops the edit; the reopened manager shows B's stored memo,
				// so saving another field writes "B 메모" back rather than the dropped text.
				memo.Text = "버린 B"; Ui.Answer(() => m.Close(), DialogResult.No);
				Assert.False(m.Visible); m = desk.Manager; Ui.Under<TextBox>(m, "학교·기관").Text = "가상C"; Ui.Click(m, "수정 저장");
				Assert.Equal("B 메모", Ui.Saved(desk.Store).Calls[1].Memo);
			}
		}

		[Fact]
		public void DeleteAnsweredYesBacksUpTheLedgerThenRemovesTheCall() {
			using (var desk = new Desk(Calls(new Call { School = "가상A", Memo = "지울 메모" }))) {
				// Answering Yes must leave a backup in the backups folder, named 문의대장_*.json, that
				// still holds the deleted call, while the ledger loses it.
				Ui.Answer(() => Ui.Click(desk.Manager, "삭제"), DialogResult.Yes);
				Assert.Empty(Ui.Saved(desk.Store).Calls);
				string backup = Directory.GetFiles(Path.Combine(desk.Store.DirectoryPath, "backups"), "문의대장_*.json").Single();
				Assert.Equal("지울 메모", Store.Read(backup).Calls.Single().Memo);
			}
		}

		[Fact]
		public void ExportWritesABackupThatReadsBackTheSameCalls() {
			using (var desk = new Desk(Calls(new Call { Memo = "첫째" }, new Call { Memo = "둘째", Status = "완료" }))) {
				string path = Path.Combine(desk.Store.DirectoryPath, "내보내기.json");
				// The save dialog is answered with path and OK; the exported file must read back
				// the same Id, memo and status for each call, in the same order.
				Ui.Answer(() => Ui.Click(desk.Manager, "백업 내보내기"), path, DialogResult.OK);
				Assert.Equal(desk.Store.Data.Calls.Select(c => c.Id + c.Memo + c.Status), Store.Read(path).Calls.Select(c => c.Id + c.Memo + c.Status));
			}
		}

		[Fact]
		public void ImportReplacesTheLedgerKeepsTheWindowSettingsAndReloadsOrRefusesAWrongSchema() {
			using (var desk = new Desk(d => { d.Calls.Add(new Call { Memo = "현재" }); d.QuickX = 10; d.QuickY = 20; d.AlwaysOnTop = true; })) {
				var m = desk.Manager; var quick = desk.Quick; string folder = desk.Store.DirectoryPath, backups = Path.Combine(folder, "backups");
				var backup = new Database { QuickX = 500, QuickY = 600 }; backup.Calls.Add(new Call { Memo = "백업", Category = "새 분류" }); backup.Draft.Memo = "백업 초안";
				string good = Path.Combine(folder, "good.json"), bad = Path.Combine(folder, "bad.json");
				// bad carries Schema 2; importing it must raise one failure box, leave the ledger
				// as it was and create no backups folder.
				Store.Write(good, backup); File.WriteAllText(bad, "{\"Schema\":2,\"Calls\":[]}");
				Assert.Equal(new[] { "복원 실패" }, Ui.Answer(() => Ui.Click(m, "백업 불러오기"), bad));
				Assert.Equal("현재", Ui.Saved(desk.Store).Calls.Single().Memo);
				Assert.False(Directory.Exists(backups));
				// Importing good asks for confirmation and then reports; the current ledger is
				// backed up before being replaced.
				Assert.Equal(new[] { "백업 복원", "" }, Ui.Answer(() => Ui.Click(m, "백업 불러오기"), good, DialogResult.Yes, DialogResult.OK));
				var saved = Ui.Saved(desk.Store);
				// The calls come from the file, but window position and pin stay as they were, not
				// the file's 500 and 600.
				Assert.Equal(("백업", 10, 20, true), (saved.Calls.Single().Memo, saved.QuickX, saved.QuickY, saved.AlwaysOnTop));
				Assert.Equal("현재", Store.Read(Directory.GetFiles(backups).Single()).Calls.Single().Memo);
				// Both windows reload after the import: the quick window shows the backup's draft
				// memo and both category lists include the backup's new category.
				Assert.Equal("백업 초안", Ui.Under<TextBox>(quick, "통화 메모").Text);
				Assert.Contains("새 분류", Ui.Under<ComboBox>(quick, "카테고리").Items.Cast<string>());
				Assert.Contains("새 분류", Ui.Under<ComboBox>(m, "카테고리").Items.Cast<string>());
			}
		}

		[Fact]
		public void CategoryDialogAddsRenamesAndRemovesAndRefusesAnEmptyOrDuplicateName() {
			using (var desk = new Desk(d => { d.Categories.Add("민원"); d.Calls.Add(new Call { Memo = "분류 문의", Category = "민원" }); d.Draft.Category = "민원"; })) {
				// Values seen inside the dialog are recorded in locals and asserted only after the
				// dialog has closed.
				var data = desk.Store.Data; string renamed = null; var refused = new System.Collections.Generic.List<string>(); bool unchanged = false;
				Ui.Answer(() => Ui.Click(desk.Manager, "카테고리 관리"), (Action<Form>)(f => {
					var list = Ui.All(f).OfType<ListBox>().Single(); var name = Ui.Under<TextBox>(f, "이름");
					name.Text = "신규"; Ui.Click(f, "추가"); int added = data.Categories.Count;
					// A blank name and a duplicate are each refused with one box, and the category
					// count stays where the first add left it.
					name.Text = " "; refused.AddRange(Ui.Answer(() => Ui.Click(f, "추가")));
					name.Text = "신규"; refused.AddRange(Ui.Answer(() => Ui.Click(f, "추가")));
					unchanged = data.Categories.Count == added;
					// Renaming must carry the new name into every call and into the draft that
					// used the old one.
					list.SelectedItem = "민원"; name.Text = "민원 상담"; Ui.Answer(() => Ui.Click(f, "이름 변경"), DialogResult.OK);
					renamed = data.Calls[0].Category + "," + data.Draft.Category;
					// Deleting a category still in use must move its calls and the draft to "기타".
					list.SelectedItem = "민원 상담"; Ui.Answer(() => Ui.Click(f, "삭제"), DialogResult.Yes);
					f.Close();
				}));
				Assert.Equal(("민원 상담,민원 상담", true), (renamed, unchanged));
				Assert.Equal(new[] { "카테고리", "카테고리" }, refused);
				var saved = Ui.Saved(desk.Store);
				Assert.Equal(("기타", "기타"), (saved.Calls[0].Category, saved.Draft.Category));
				Assert.Contains("신규", saved.Categories);
				Assert.DoesNotContain("민원 상담", saved.Categories);
			}
		}

		[Fact]
		public void SchoolHistoryTurnsTheFilterToAllAndListsEveryCallOfTheSchool() {
			using (var desk = new Desk(Calls(new Call { School = "가상A", Memo = "열린 문의" }, new Call { School = "가상A", Memo = "끝난 문의", Status = "완료" }, new Call { School = "가상B", Memo = "다른 학교" }))) {
				var m = desk.Manager;
				// The history button sets the status filter to "전체", so the school's finished call
				// is listed too, and only that school's two calls appear.
				Ui.Select(m, "가상A"); Ui.Click(m, "선택 학교 이력");
				Assert.Equal("전체", Ui.Under<ComboBox>(m, "상태").Text);
				Assert.Equal(new[] { "가상A", "가상A" }, Ui.Schools(m));
			}
		}

		[Fact]
		public void NewCallFromTheManagerIsListedAtOnceOrMarksTheCardWhileEditing() {
			using (var desk = new Desk(Calls(new Call { School = "가상A", Memo = "기존" }))) {
				// The quick window is hidden first, so the "+ 새 문의" button has to show it.
				var m = desk.Manager; var quick = desk.Quick; Ui.Key(quick, Keys.Escape);
				Ui.Click(m, "+ 새 문의");
				Assert.True(quick.Visible);
				Ui.Under<TextBox>(quick, "학교·기관").Text = "가상B"; Ui.Under<TextBox>(quick, "통화 메모").Text = "첫 접수"; Ui.Click(quick, "접수 저장");
				// With no edit open in the manager, the new call appears in the list at once.
				Assert.Contains("가상B", Ui.Schools(m));
				Ui.Under<TextBox>(m, "조치 기록").Text = "작성 중";
				Ui.Click(m, "+ 새 문의"); Ui.Under<TextBox>(quick, "학교·기관").Text = "가상C"; Ui.Under<TextBox>(quick, "통화 메모").Text = "둘째 접수";
				// With an unsaved action note in the manager, the second save raises no box and
				// leaves the list unreloaded so the note survives, marking the card "새 접수 있음"
				// instead.
				Assert.Empty(Ui.Answer(() => Ui.Click(quick, "접수 저장")));
				Assert.DoesNotContain("가상C", Ui.Schools(m));
				Assert.True(Ui.Shows(m, "새 접수 있음"));
			}
		}
	}
}
