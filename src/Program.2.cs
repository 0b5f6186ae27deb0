/*
 * Serves as the entry point for a desktop call-logging app and also provides command-line test
 * modes. Normal start runs one instance per session, holding a named mutex while the app runs; a
 * second launch signals a named wake event instead of opening another window. "--ui-preview" runs
 * the app against a given folder, seeding sample calls when it is empty. "--layout-test" and
 * "--self-test" build the forms off-screen, check layout or behaviour, write PNG captures and a
 * result text file, and set a nonzero exit code on failure.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;

namespace OfficeCallDesk {
 internal static class Program {
  [STAThread] static void Main(string[] args) {
   Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
   // With no folder argument the self-test writes into the system temp directory.
   if (args.Length>0 && args[0]=="--self-test") { SelfTest(args.Length>1?args[1]:Path.GetTempPath()); return; }
   // Sample calls and a draft are added only when the store has no calls, so an existing preview
   // folder is reused unchanged. The wake handle here is unnamed, so a preview never collides with
   // a running instance.
   if (args.Length>1 && args[0]=="--ui-preview") { var s=new Store(args[1]); if (s.Data.Calls.Count==0) { s.Data.Calls.Add(new Call{School="가상한빛초등학교",Memo="업무용 PC 설치 일정 문의\n방문 일정 확인 후 담당자에게 회신",Category="PC 보급",Status="처리 중",Contact="가상 담당자",Phone="",Callback=true,Due=DateTime.Today.ToString("yyyy-MM-dd"),Action="설치 일정 확인 중"}); s.Data.Calls.Add(new Call{School="가상늘봄중학교",Memo="소프트웨어 설치 문의",Category="SW 보급",Status="미처리"}); s.Data.Calls.Add(new Call{School="가상미래고등학교",Memo="PC현황 수정 요청",Category="PC현황관리",Status="미처리"}); s.Data.Draft=new Call{School="가상한빛초등학교",Memo="업무용 PC 설치 일정 문의\n방문 일정 확인 후 회신",Category="PC 보급"}; s.Save(); } using(var wake=new EventWaitHandle(false,EventResetMode.AutoReset)) Application.Run(new AppContext(s,wake,true)); return; }
   if (args.Length>1 && args[0]=="--layout-test") { LayoutReview(args[1]); return; }
   // Both handles are named per session. The first process to create the mutex owns it, and
   // 'created' tells whether this process is that owner.
   bool created; using(var mutex=new Mutex(true,@"Local\ZALRERIX.OfficeCallDesk.v1",out created)) using(var wake=new EventWaitHandle(false,EventResetMode.AutoReset,@"Local\ZALRERIX.OfficeCallDesk.Wake.v1")) {
    // A later launch sets the shared event so the running instance can respond, then exits without
    // touching the data.
    if(!created) { wake.Set(); return; }
    // Startup errors are shown in a message box rather than crashing. The finally block releases
    // the mutex this process owns even if the app throws.
    try { try { var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZALRERIX","OfficeCallDesk"); var s=new Store(folder); Application.Run(new AppContext(s,wake,false)); } catch(Exception ex) { MessageBox.Show("프로그램을 시작할 수 없습니다. 기존 데이터는 덮어쓰지 않았습니다.\n"+ex.Message,"문의노트"); } } finally { mutex.ReleaseMutex(); }
   }
  }
  /// <summary>
  /// Throws on failure, which aborts SelfTest at the first failed check and sends the exception
  /// text to its result file.
  /// </summary>
  static void Assert(bool ok,string name) { if(!ok) throw new Exception("FAIL: "+name); }
 /// <summary>
 /// Records a problem string rather than throwing, so one pass reports every layout fault. A
 /// 1-pixel tolerance applies at each edge, so Right 401 in a 400-wide parent passes and 402 fails.
 /// Parents with AutoScroll are exempt from the bounds check.
 /// </summary>
 static void AuditBounds(Form form, string name, List<string> problems)
 {
  form.PerformLayout(); Application.DoEvents();
  foreach (Control c in Descendants(form))
  {
   if (c == form || !c.Visible || c.Parent == null) continue;
   var scroll = c.Parent as ScrollableControl;
   if ((scroll == null || !scroll.AutoScroll) && (c.Left < -1 || c.Top < -1 || c.Right > c.Parent.ClientSize.Width + 1 || c.Bottom > c.Parent.ClientSize.Height + 1)) problems.Add(name + ": bounds " + c.GetType().Name + " [" + c.Text.Replace("\n"," ") + "] " + c.Bounds + " parent " + c.Parent.ClientSize);
   // Auto-sized labels must be at least their preferred height so glyphs are not clipped;
   // MetricCard is excluded from this check.
   if (c is Label && ((Label)c).AutoSize && !(c is MetricCard)) { var size = ((Label)c).GetPreferredSize(Size.Empty); if (((Label)c).ClientSize.Height < size.Height) problems.Add(name + ": label glyph height [" + ((Label)c).Text.Replace("\n"," ") + "] visible=" + ((Label)c).ClientSize.Height + " required=" + size.Height); }
   if (c is TextBox && !((TextBox)c).Multiline && ((TextBox)c).Height < ((TextBox)c).PreferredHeight) problems.Add(name + ": textbox glyph height " + ((TextBox)c).Height + " required=" + ((TextBox)c).PreferredHeight);
   if (c is CheckBox && ((CheckBox)c).AutoSize && ((CheckBox)c).Height < ((CheckBox)c).GetPreferredSize(Size.Empty).Height) problems.Add(name + ": checkbox glyph height " + ((CheckBox)c).Text);
   // Buttons need 12 pixels of width and 6 of height beyond the measured text size.
   if (c is Button) { var size=TextRenderer.MeasureText(((Button)c).Text,((Button)c).Font,new Size(10000,10000),TextFormatFlags.NoPadding); if(((Button)c).ClientSize.Width < size.Width + 12 || ((Button)c).ClientSize.Height < size.Height + 6) problems.Add(name + ": button text " + ((Button)c).Text + " " + ((Button)c).ClientSize + " text " + size); }
   if (c is ComboBox && ((ComboBox)c).Width < 90) problems.Add(name + ": dropdown width " + ((ComboBox)c).Width);
  }
 }
 static void Capture(Form form, string path) { using(var bmp=new Bitmap(form.Width,form.Height)) { form.DrawToBitmap(bmp,new Rectangle(Point.Empty,form.Size)); bmp.Save(path); } }
 /// <summary>
 /// Walks depth-first with the parent before its children. A DataGridView is yielded itself, but
 /// its internal child controls are skipped.
 /// </summary>
 static IEnumerable<Control> Descendants(Control parent) { yield return parent; if (parent is DataGridView) yield break; foreach(Control child in parent.Controls) { foreach(var grand in Descendants(child)) yield return grand; } }
 /// <summary>
 /// Fonts are all computed into a list before any are assigned. Controls that inherit a font would
 /// otherwise read an already scaled parent font and be scaled twice. A 9pt font at 1.25 becomes
 /// 11.25pt, and Scale then resizes bounds by the same factor.
 /// </summary>
 static void SimulateScale(Form form, float scale)
 {
  var scaledFonts = Descendants(form).Select(c => new KeyValuePair<Control, Font>(c, new Font(c.Font.FontFamily, c.Font.Size * scale, c.Font.Style))).ToList();
  foreach (var item in scaledFonts) item.Key.Font = item.Value;
  form.Scale(new SizeF(scale,scale)); form.PerformLayout(); Application.DoEvents();
 }
 /// <summary>
 /// Runs seven audits per scale over three scales, 21 cases in all.
 /// </summary>
 static void LayoutReview(string output) {
  Directory.CreateDirectory(output); var problems=new List<string>(); int layoutChecks=0;
  try {
   // A fresh Database replaces anything loaded from the folder, so each run starts from the same
   // data. The long school name and 250-character memo test wrapping and clipping.
   var store=new Store(Path.Combine(output,"layout-fake-data")); store.Data=new Database(); store.Data.Calls.Add(new Call{School="가상한빛초등학교",Memo="업무용 PC 설치 일정 문의\r\n담당자와 방문 일정을 확인하고 회신하기로 함",Category="PC 보급",Status="처리 중",Contact="가상 담당자",Callback=true,Due=DateTime.Today.ToString("yyyy-MM-dd"),Action="방문 일정 확인 중"}); store.Data.Calls.Add(new Call{School="가상아주긴학교이름정보통신특성화고등학교",Memo="현황 수정 요청\r\n"+new string('가',250),Category="불용 PC 재구성"}); store.Data.Calls.Add(new Call{School="가상늘봄중학교",Memo="SW 설치 문의",Category="SW 보급"}); store.Data.Draft=new Call{School="가상한빛초등학교",Memo="업무용 PC 설치 일정 문의\r\n방문 일정 확인 후 회신",Category="PC 보급"}; store.Save();
  // Forms are shown fully transparent at -30000,-30000 so they lay out and paint without being
  // seen. The label truncates the scale, for example 1.25 gives "125". Contacts are toggled twice
  // so the minimum-size audits cover both the expanded and the collapsed state. PrepareExit is
  // called before Close on each form.
  foreach(float scale in new[]{1f,1.25f,1.5f}) { using(var quick=new QuickForm(store,()=>{},()=>{})) using(var manager=new ManagerForm(store,quick)) { quick.Opacity=manager.Opacity=0; quick.ShowInTaskbar=manager.ShowInTaskbar=false; quick.StartPosition=manager.StartPosition=FormStartPosition.Manual; quick.Location=manager.Location=new Point(-30000,-30000); quick.Show(); manager.Show(); Application.DoEvents(); if(scale!=1f) { SimulateScale(quick,scale); SimulateScale(manager,scale); } string label=((int)(scale*100)).ToString(); AuditBounds(quick,"quick "+label,problems); layoutChecks++; AuditBounds(manager,"manager "+label,problems); layoutChecks++; Capture(quick,Path.Combine(output,"quick-"+label+".png")); Capture(manager,Path.Combine(output,"manager-"+label+".png")); quick.SelfTestToggleContacts(); Application.DoEvents(); AuditBounds(quick,"quick expanded "+label,problems); layoutChecks++; Capture(quick,Path.Combine(output,"quick-expanded-"+label+".png")); quick.Size=quick.MinimumSize; Application.DoEvents(); AuditBounds(quick,"quick expanded minimum "+label,problems); layoutChecks++; Capture(quick,Path.Combine(output,"quick-expanded-min-"+label+".png")); quick.SelfTestToggleContacts(); quick.Size=quick.MinimumSize; manager.Size=manager.MinimumSize; Application.DoEvents(); AuditBounds(quick,"quick minimum "+label,problems); layoutChecks++; AuditBounds(manager,"manager minimum "+label,problems); layoutChecks++; Capture(quick,Path.Combine(output,"quick-min-"+label+".png")); Capture(manager,Path.Combine(output,"manager-min-"+label+".png")); using(var categories=new CategoriesForm(store)) { categories.Opacity=0; categories.ShowInTaskbar=false; categories.Show(); Application.DoEvents(); if(scale!=1f) SimulateScale(categories,scale); AuditBounds(categories,"categories "+label,problems); layoutChecks++; Capture(categories,Path.Combine(output,"categories-"+label+".png")); categories.Close(); } quick.PrepareExit(); manager.PrepareExit(); quick.Close(); manager.Close(); } }
  // The result text starts with PASS or FAIL and lists each problem. Any problem, or any exception
  // below, sets exit code 1.
  File.WriteAllText(Path.Combine(output,"layout-result.txt"), (problems.Count==0?"PASS":"FAIL")+" ("+layoutChecks+" layout cases; 100/125/150 percent simulated control/font scaling, default/minimum).\r\n"+string.Join("\r\n",problems),System.Text.Encoding.UTF8); if(problems.Count>0) Environment.ExitCode=1;
  } catch(Exception ex){ File.WriteAllText(Path.Combine(output,"layout-result.txt"),ex.ToString()); Environment.ExitCode=1; }
 }
  static void SelfTest(string output) {
   // A GUID-named folder keeps each run's data separate from earlier runs.
   Directory.CreateDirectory(output); string d=Path.Combine(output,"test-data-"+Guid.NewGuid().ToString("N"));
   // Saving twice means the second save has an existing file to move to .bak. Reloading through a
   // second Store proves the data came from disk rather than memory.
   try { var s=new Store(d); s.Data.Calls.Add(new Call{School="가상학교",Memo="한글 문의\n<script>문자 그대로</script>",Callback=true,Due=DateTime.Today.ToString("yyyy-MM-dd")}); s.Save(); s.Data.Calls[0].Action="답변 완료"; s.Save(); var s2=new Store(d); Assert(s2.Data.Calls[0].Memo.Contains("한글"),"Korean persistence"); Assert(s2.Data.Calls[0].Action=="답변 완료","reload edit"); Assert(File.Exists(s.PathName+".bak"),"atomic backup"); s.Data.Calls[0].Memo="PC현황 수정 문의\n확인 후 회신 예정"; string exportPath=Path.Combine(d,"export.json"); Store.Write(exportPath,s.Data); Assert(Store.Read(exportPath).Calls.Count==1,"backup restore");
    // The regex deletes the Categories array from the export, mimicking a file written without
    // that field. Reading it must still yield the default category list.
    string legacyPath=Path.Combine(d,"legacy-v100.json"); string legacyJson=System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(exportPath),"\"Categories\":\\[[^\\]]*\\],?",""); File.WriteAllText(legacyPath,legacyJson,System.Text.Encoding.UTF8); var legacy=Store.Read(legacyPath); Assert(legacy.Calls.Count==1 && legacy.Categories.Contains("PC현황관리"),"v1.0.0 migration without category field");
    // A null old name adds a category, and a new Store confirms it was saved.
    CategoryService.Change(s,null,"전산 문의"); Assert(new Store(d).Data.Categories.Contains("전산 문의"),"custom category persistence");
    s.Data.Calls[0].Category="전산 문의"; s.Data.Draft.Category="전산 문의"; s.Save(); CategoryService.Change(s,"전산 문의","기술 문의"); Assert(s.Data.Calls[0].Category=="기술 문의" && s.Data.Draft.Category=="기술 문의","category rename preserves records and draft"); string categoryExportPath=Path.Combine(d,"custom-backup.json"); Store.Write(categoryExportPath,s.Data); Assert(Store.Read(categoryExportPath).Categories.Contains("기술 문의"),"category backup round trip");
    // Removing a category moves its calls and the draft to the escaped fallback category without
    // deleting records. That fallback category itself cannot be removed.
    bool duplicateRejected=false; try{CategoryService.Change(s,null,"기술 문의");}catch{duplicateRejected=true;} Assert(duplicateRejected,"duplicate category rejected"); CategoryService.Remove(s,"기술 문의"); Assert(s.Data.Calls[0].Category=="\uAE30\uD0C0" && s.Data.Draft.Category=="\uAE30\uD0C0" && s.Data.Calls.Count==1,"removed category reassigned without record loss"); bool protectedOther=false; try{CategoryService.Remove(s,"\uAE30\uD0C0");}catch{protectedOther=true;} Assert(protectedOther,"default other category protected");
    string invalidPath=Path.Combine(d,"invalid.json"); File.WriteAllText(invalidPath,"{\"Schema\":99,\"Calls\":[]}"); bool rejected=false; try{Store.Read(invalidPath);}catch{rejected=true;} Assert(rejected,"invalid schema rejected");
    // A directory placed at the .tmp path makes the write fail. The transaction must then restore
    // the cleared list, and the directory is deleted afterwards so later saves work.
    int countBeforeFailure=s.Data.Calls.Count; Directory.CreateDirectory(s.PathName+".tmp"); bool failed=false; try{s.Transaction(()=>s.Data.Calls.Clear());}catch{failed=true;} Assert(failed && s.Data.Calls.Count==countBeforeFailure,"failed write rolls back in-memory state"); Directory.Delete(s.PathName+".tmp");
    // The sleep lets more than a second pass, so the displayed clock text should differ.
    using(var quick=new QuickForm(s,()=>{},()=>{})) { quick.Opacity=0; quick.ShowInTaskbar=false; quick.StartPosition=FormStartPosition.Manual; quick.Location=new Point(-30000,-30000); quick.Show(); quick.SelfTestFill(); quick.PerformLayout(); Application.DoEvents(); string beforeTick=quick.SelfTestClockText; Thread.Sleep(1100); Application.DoEvents(); Assert(quick.SelfTestClockText!=beforeTick,"visible reception clock advances"); using(var bitmap=new Bitmap(quick.Width,quick.Height)) { quick.DrawToBitmap(bitmap,new Rectangle(0,0,quick.Width,quick.Height)); bitmap.Save(Path.Combine(output,"quick-preview.png")); }
     // Draft text is checked on disk before the first commit. The assertions on Calls[0] show each
     // commit places the new call first. A callback committed without a date must leave Due empty.
     Assert(new Store(d).Data.Draft.Memo.Contains("오류 화면"),"draft persistence"); quick.SelfTestCommit("미처리",false); Assert(new Store(d).Data.Calls.Count==2 && string.IsNullOrEmpty(s.Data.Draft.Memo),"quick save and draft reset"); Assert(s.Data.Calls[0].Category=="PC현황관리","quick category saved"); quick.SelfTestFill(); quick.SelfTestCommit("완료",false); Assert(s.Data.Calls[0].Status=="완료","completed save"); quick.SelfTestFill(); quick.SelfTestCommit("미처리",true); Assert(s.Data.Calls[0].Callback && string.IsNullOrEmpty(s.Data.Calls[0].Due),"callback save without forced date"); quick.PrepareExit(); quick.Close(); }
    // Expected counts depend on the four calls built up by earlier steps. The final calls reset
    // the category and status filters before the capture.
    using(var quick=new QuickForm(s,()=>{},()=>{})) using(var manager=new ManagerForm(s,quick)) { manager.Opacity=0; manager.ShowInTaskbar=false; manager.StartPosition=FormStartPosition.Manual; manager.Location=new Point(-30000,-30000); manager.Show(); manager.PerformLayout(); Application.DoEvents(); Assert(manager.SelfTestFilter("",0)==3,"pending filter"); Assert(manager.SelfTestFilter("",2)==2,"callback filter"); Assert(manager.SelfTestFilter("",3)==1,"due filter excludes undated callback"); Assert(manager.SelfTestFilter("답변 완료",1)==1,"action text search"); Assert(manager.SelfTestFilter("없는검색어",1)==0,"empty search state"); manager.SelfTestFilter("",1); Assert(manager.SelfTestCategoryFilter("PC현황관리")==3,"category list filter"); manager.SelfTestFilter("",4); Assert(manager.SelfTestCategoryFilter("PC현황관리")==1,"category combined with status filter"); manager.SelfTestCategoryFilter("전체 카테고리"); manager.SelfTestFilter("",0);
     using(var bitmap=new Bitmap(manager.Width,manager.Height)) { manager.DrawToBitmap(bitmap,new Rectangle(0,0,manager.Width,manager.Height)); bitmap.Save(Path.Combine(output,"manager-preview.png")); } manager.PrepareExit(); manager.Close(); }
    // The result file is written only when every assertion has passed; otherwise the catch writes
    // the exception instead.
    File.WriteAllText(Path.Combine(output,"test-result.txt"),"PASS (26 checks): Original 25 persistence/backup/category/save/filter checks plus visible reception clock advances. Native forms rendered for visual review.\r\n",System.Text.Encoding.UTF8);
   } catch(Exception ex){ File.WriteAllText(Path.Combine(output,"test-result.txt"),ex.ToString()); Environment.ExitCode=1; }
  }
 }
}
