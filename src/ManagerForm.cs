/*
 * A management window over the call records in store.Data.Calls, with a filtered list on the left,
 * an editor for one record on the right, four count cards, backup export and restore, and category
 * management. RefreshList rebuilds the grid from the current filters, picks a row and hands its id
 * to LoadRecord, which fills the editors. Edits set the shared dirty flag, and every action that
 * would replace the editors first calls CheckDirty. The loading and refreshing flags stop events
 * raised by the code's own control updates from marking edits or rebuilding the list again. Saves
 * and deletes go through store.Transaction.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OfficeCallDesk {
 public class ManagerForm : Form {
  readonly Store store; readonly QuickForm quick; readonly DataGridView grid=new DataGridView();
  readonly TextBox search=Style.Input(false),school=Style.Input(false),memo=Style.Input(true),contact=Style.Input(false),phone=Style.Input(false),action=Style.Input(true);
  readonly ComboBox filter=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=130},categoryFilter=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=160},status=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList},category=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};
  readonly CheckBox callback=new CheckBox{Text="회신 필요",AutoSize=true};readonly DateTimePicker due=new DateTimePicker{Format=DateTimePickerFormat.Short,ShowCheckBox=true,Width=150};
  /// <summary>
  /// loading stops editor change events from setting dirty while LoadRecord or ReloadCategories
  /// fill controls. refreshing makes SelectionChanged and the category filter ignore changes made
  /// by code. exiting lets FormClosing really close instead of hiding. selected is the id of the
  /// record in the editor, or null when there is none.
  /// </summary>
  readonly Label[] statCards; string selected; bool loading,dirty,refreshing,exiting;
  public ManagerForm(Store s,QuickForm q){
   store=s; quick=q; Style.Form(this); Text="문의노트 · 현황관리"; ClientSize=new Size(1600,900); MinimumSize=new Size(1220,680); StartPosition=FormStartPosition.CenterScreen;
   var root=Style.Stack(); root.Padding=new Padding(24,20,24,10); root.BackColor=BackColor; root.Margin=Padding.Empty; Controls.Add(root);
   var toprow=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,ColumnCount=2};toprow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); toprow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); toprow.Controls.Add(new Label{Text="문의노트",Font=new Font("맑은 고딕",21,FontStyle.Bold),AutoSize=true,Margin=Padding.Empty},0,0);
   var actions=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=false,Margin=Padding.Empty};
   var add=Style.Button("+ 새 문의",true);add.Click+=(_,__)=>quick.OpenQuick(); var export=Style.Button("백업 내보내기",false);export.Click+=(_,__)=>Export(); var import=Style.Button("백업 불러오기",false);import.Click+=(_,__)=>Import(); var categories=Style.Button("카테고리 관리",false);categories.Click+=(_,__)=>ManageCategories(); actions.Controls.AddRange(new Control[]{add,categories,export,import}); toprow.Controls.Add(actions,1,0); Style.Row(root,toprow,SizeType.Absolute,62);
   // The loop sets each card's padding and margin and places it in one of four equal 25% columns;
   // every card except the last gets a 12-pixel gap on its right.
   statCards=Enumerable.Range(0,4).Select(i=>new MetricCard{Dock=DockStyle.Fill,BackColor=Style.Panel,ForeColor=Style.Ink,Font=new Font("맑은 고딕",11),Padding=new Padding(15,10,0,0),Margin=new Padding(0,0,10,10)}).ToArray(); var metrics=Style.Columns(25,25,25,25); for(int i=0;i<4;i++){statCards[i].Padding=new Padding(18,13,0,0);statCards[i].Font=new Font("맑은 고딕",11);statCards[i].Margin=new Padding(0,0,i==3?0:12,14); metrics.Controls.Add(statCards[i],i,0);} Style.Row(root,metrics,SizeType.Absolute,86);
   var tools=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,ColumnCount=4,RowCount=1}; tools.RowStyles.Add(new RowStyle(SizeType.Percent,100)); tools.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); tools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,195)); tools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,200)); tools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,145));
   var searchField=Style.Field("검색",search);searchField.Margin=new Padding(0,0,12,0);tools.Controls.Add(searchField,0,0);
   // RefreshList tests these by position: 0 hides completed calls, 1 shows all, 2 needs a
   // callback, 3 is a callback due today or earlier, 4 is completed only. Reordering the items
   // changes what each filter does.
   filter.Items.AddRange(new object[]{"미처리·처리 중","전체","회신 필요","오늘 회신·기한 경과","완료"});filter.SelectedIndex=0;var statusField=Style.Field("상태",filter);statusField.Margin=new Padding(0,0,12,0);tools.Controls.Add(statusField,1,0);
   // Index 0 is the all-categories entry, so RefreshList filters by category only when
   // SelectedIndex is above 0.
   categoryFilter.Items.Add("전체 카테고리");categoryFilter.Items.AddRange(store.Data.Categories.Cast<object>().ToArray());categoryFilter.SelectedIndex=0;var categoryField=Style.Field("카테고리",categoryFilter);categoryField.Margin=new Padding(0,0,12,0);tools.Controls.Add(categoryField,2,0);
   // Setting the filter to index 1 (all) and then putting the school text into the search box each
   // raise RefreshList. The result is every record that mentions the school, including completed
   // ones.
   var similarButton=Style.Button("선택 학교 이력",false);similarButton.MinimumSize=new Size(130,32);similarButton.AutoSize=false;similarButton.Dock=DockStyle.Fill;similarButton.Margin=new Padding(0,22,0,18);similarButton.Click+=(_,__)=>{if(!String.IsNullOrWhiteSpace(school.Text)){filter.SelectedIndex=1;search.Text=school.Text;}};tools.Controls.Add(similarButton,3,0); Style.Row(root,tools,SizeType.Absolute,78);
   var split=new SplitContainer{Dock=DockStyle.Fill,Size=new Size(1552,600),SplitterWidth=16,SplitterDistance=1096,Panel1MinSize=620,Panel2MinSize=440,FixedPanel=FixedPanel.Panel2,Margin=Padding.Empty}; Style.Row(root,split,SizeType.Percent,100);
   grid.Dock=DockStyle.Fill;grid.ReadOnly=true;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.AutoGenerateColumns=false;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.MultiSelect=false;grid.RowHeadersVisible=false;grid.BackgroundColor=Style.Panel;grid.GridColor=ColorTranslator.FromHtml("#e8e1d6");grid.BorderStyle=BorderStyle.None;grid.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells;grid.RowTemplate.MinimumHeight=54;
   grid.EnableHeadersVisualStyles=false;grid.ColumnHeadersDefaultCellStyle.BackColor=ColorTranslator.FromHtml("#ece7dd");grid.ColumnHeadersDefaultCellStyle.ForeColor=Style.Ink;grid.ColumnHeadersDefaultCellStyle.Padding=new Padding(8,6,8,6);grid.ColumnHeadersHeight=42;grid.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing;grid.DefaultCellStyle.Padding=new Padding(8,8,8,8);grid.DefaultCellStyle.WrapMode=DataGridViewTriState.True;grid.DefaultCellStyle.SelectionBackColor=ColorTranslator.FromHtml("#e9eddf");grid.DefaultCellStyle.SelectionForeColor=Style.Ink;grid.AlternatingRowsDefaultCellStyle.BackColor=ColorTranslator.FromHtml("#f8f6f1");
   // Each triple holds a column name, header text and width. The width is also the fill weight, so
   // columns share extra space in proportion, for example Memo at 200 against Status at 84.
   foreach(var w in new[]{new[]{"Date","접수","98"},new[]{"School","학교·기관","148"},new[]{"Memo","문의 내용","200"},new[]{"Category","카테고리","125"},new[]{"Status","상태","84"},new[]{"Callback","회신","94"}}){var c=new DataGridViewTextBoxColumn{Name=w[0],HeaderText=w[1],Width=Int32.Parse(w[2]),MinimumWidth=w[0]=="Memo"?130:(w[0]=="School"?100:(w[0]=="Category"?95:70)),SortMode=DataGridViewColumnSortMode.NotSortable};c.AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill;c.FillWeight=Int32.Parse(w[2]); if(w[0]=="Status"){c.MinimumWidth=88;c.DefaultCellStyle.WrapMode=DataGridViewTriState.False;} grid.Columns.Add(c);}
   grid.CellFormatting+=(sender,e)=>{if(e.RowIndex>=0&&grid.Columns[e.ColumnIndex].Name=="Status"&&e.Value!=null)e.CellStyle.ForeColor=e.Value.ToString()=="완료"?Color.FromArgb(91,112,64):(e.Value.ToString()=="처리 중"?Color.FromArgb(140,107,46):Style.Ink);};
   split.Panel1.Controls.Add(grid);
   // The editor panel is at least 460 pixels tall, scaled by the larger of the DPI ratio and the
   // font ratio. At 144 DPI the ratio is 1.5, giving 690. In a shorter pane the panel scrolls
   // rather than squeezing its fields.
   var form=Style.Stack();form.Padding=new Padding(20,16,20,12);form.Margin=Padding.Empty;split.Panel2.Controls.Add(form); Style.Row(form,new Label{Text="문의 상세",AutoSize=true,Font=new Font("맑은 고딕",12,FontStyle.Bold),Margin=Padding.Empty},SizeType.Absolute,35); var scroll=new Panel{Dock=DockStyle.Fill,AutoScroll=true,Margin=Padding.Empty,BackColor=Style.Panel};var entry=new TableLayoutPanel{Dock=DockStyle.Top,ColumnCount=1,Padding=Padding.Empty,Margin=Padding.Empty,BackColor=Style.Panel};entry.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));scroll.Controls.Add(entry);Style.Row(form,scroll,SizeType.Percent,100);scroll.Resize+=(_,__)=>{int minimumHeight=Math.Max(1,(int)Math.Round(Math.Max(CurrentAutoScaleDimensions.Width/96f,Font.Size/Style.Font.Size)*460));entry.Height=Math.Max(minimumHeight,scroll.ClientSize.Height);};
   Style.Row(entry,Style.Field("학교·기관",school),SizeType.Absolute,62);var line2=Style.Columns(45,55);var contactField=Style.Field("연락자",contact);contactField.Margin=new Padding(0,0,12,0);line2.Controls.Add(contactField,0,0);line2.Controls.Add(Style.Field("전화번호",phone),1,0);contact.AccessibleName="연락자";phone.AccessibleName="전화번호";Style.Row(entry,line2,SizeType.Absolute,62);
   Style.Row(entry,Style.Field("문의 내용",memo),SizeType.Percent,50);
   var line3=Style.Columns(43,57);status.Items.AddRange(new object[]{"미처리","처리 중","완료"});category.Items.AddRange(store.Data.Categories.Cast<object>().ToArray());var recordStatusField=Style.Field("처리 상태",status);recordStatusField.Margin=new Padding(0,0,12,0);line3.Controls.Add(recordStatusField,0,0);line3.Controls.Add(Style.Field("카테고리",category),1,0);Style.Row(entry,line3,SizeType.Absolute,62);
   var callbackRow=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,ColumnCount=2};callbackRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,110));callbackRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));callback.Margin=new Padding(0,4,0,0);due.Dock=DockStyle.Fill;due.Margin=new Padding(0,0,0,8);callbackRow.Controls.Add(callback,0,0);callbackRow.Controls.Add(due,1,0);Style.Row(entry,callbackRow,SizeType.Absolute,38);Style.Row(entry,Style.Field("조치 기록",action),SizeType.Percent,50);
   var save=Style.Button("수정 저장",true);save.Click+=(_,__)=>SaveEdit();var remove=Style.Button("삭제",false);remove.Click+=(_,__)=>Delete();var actionsRow=Style.Actions(save,remove);actionsRow.ColumnStyles[0].Width=70;actionsRow.ColumnStyles[1].Width=30;Style.Row(form,actionsRow,SizeType.Absolute,46);
   var footer=Style.Mark();footer.Font=new Font("맑은 고딕",7);footer.Margin=new Padding(0,4,0,0);Style.Row(root,footer,SizeType.Absolute,40);
   // Ticking the callback box also enables or disables the due-date picker, even while a record is
   // loading.
   foreach(var box in new[]{school,memo,contact,phone,action}) box.TextChanged+=(_,__)=>{if(!loading)dirty=true;};status.SelectedIndexChanged+=(_,__)=>{if(!loading)dirty=true;};category.SelectedIndexChanged+=(_,__)=>{if(!loading)dirty=true;};callback.CheckedChanged+=(_,__)=>{due.Enabled=callback.Checked;if(!loading)dirty=true;};due.ValueChanged+=(_,__)=>{if(!loading)dirty=true;};
   // The category filter checks refreshing because ReloadCategories changes its selection while it
   // rebuilds the items.
   search.TextChanged+=(_,__)=>RefreshList();filter.SelectedIndexChanged+=(_,__)=>RefreshList();categoryFilter.SelectedIndexChanged+=(_,__)=>{if(!refreshing)RefreshList();};
   // Moving to another row asks about unsaved edits first. If the user cancels, SelectRow puts the
   // highlight back on the old row, and its refreshing guard keeps this handler from running
   // again.
   grid.SelectionChanged+=(_,__)=>{if(refreshing||grid.SelectedRows.Count==0)return;string id=(string)grid.SelectedRows[0].Tag;if(id==selected)return;if(!CheckDirty())SelectRow(selected);else LoadRecord(id);};
   // Closing only hides the window unless PrepareExit has set exiting. If the user cancels the
   // unsaved-edits prompt, the window stays open.
   FormClosing+=(sender,e)=>{if(!exiting){e.Cancel=true;if(CheckDirty())Hide();}};
   // The minimum size and the size are limited to the screen's working area less 32 pixels, and
   // the window is then centred. On a 1366×728 work area the 1220×680 minimum still fits, while
   // the width is cut to 1334.
   Shown+=(_,__)=>{var area=Screen.FromControl(this).WorkingArea;MinimumSize=new Size(Math.Min(MinimumSize.Width,area.Width-32),Math.Min(MinimumSize.Height,area.Height-32));Size=new Size(Math.Min(Width,area.Width-32),Math.Min(Height,area.Height-32));Location=new Point(area.Left+(area.Width-Width)/2,area.Top+(area.Height-Height)/2);};RefreshList();
  }
  /// <summary>
  /// Returns true when the caller may go on. Yes saves without refreshing, since the caller usually
  /// refreshes itself. No reloads the selected record, which throws the edits away. Cancel returns
  /// false. If the save fails, the result is false and the edits stay.
  /// </summary>
  bool CheckDirty(){if(!dirty)return true;var result=MessageBox.Show(this,"수정한 내용을 저장하시겠습니까?","수정 내용",MessageBoxButtons.YesNoCancel);if(result==DialogResult.Cancel)return false;if(result==DialogResult.Yes)return SaveEdit(false);LoadRecord(selected);return true;}
  /// <summary>
  /// A null id or an id not in the grid leaves no row selected.
  /// </summary>
  void SelectRow(string id){refreshing=true;grid.ClearSelection();foreach(DataGridViewRow r in grid.Rows)if((string)r.Tag==id){r.Selected=true;break;}refreshing=false;}
  /// <summary>
  /// Rebuilding the grid needs an answer about unsaved edits first; if that is cancelled, the list
  /// stays as it is.
  /// </summary>
  public void RefreshList(){if(!CheckDirty())return;var keep=selected;refreshing=true;grid.Rows.Clear();string term=search.Text.Trim();
   // Due dates are "yyyy-MM-dd" strings, so an ordinal comparison with today's date in the same
   // format puts them in date order. Filter 3 keeps callbacks whose date is today or earlier. The
   // search matches case-insensitively across six joined fields. Open calls sort before completed
   // ones ("완료"), and each group runs newest first.
   var ordered=store.Data.Calls.Where(c=>{if(filter.SelectedIndex==0&&c.Status=="완료")return false;if(filter.SelectedIndex==2&&!c.Callback)return false;if(filter.SelectedIndex==3&&(!c.Callback||String.IsNullOrEmpty(c.Due)||String.CompareOrdinal(c.Due,DateTime.Today.ToString("yyyy-MM-dd"))>0))return false;if(filter.SelectedIndex==4&&c.Status!="완료")return false;if(categoryFilter.SelectedIndex>0&&c.Category!=categoryFilter.Text)return false;return term.Length==0||String.Join(" ",new[]{c.School,c.Memo,c.Contact,c.Phone,c.Action,c.Category}).IndexOf(term,StringComparison.OrdinalIgnoreCase)>=0;}).OrderBy(c=>c.Status=="완료").ThenByDescending(c=>c.Received);
   // A memo longer than 60 characters is cut and given an ellipsis, and its line breaks are
   // flattened; the tooltip holds the full text. Substring(5) turns a due date like "yyyy-MM-dd"
   // into its "MM-dd" part. The row Tag holds the record id that the selection code reads.
   foreach(var c in ordered){int i=grid.Rows.Add(c.Received.ToString("MM-dd HH:mm"),String.IsNullOrWhiteSpace(c.School)?"학교 미입력":c.School,(c.Memo.Length>60?c.Memo.Substring(0,60)+"…":c.Memo).Replace("\r","").Replace("\n"," · "),c.Category,c.Status,c.Callback?(String.IsNullOrEmpty(c.Due)?"날짜 미정":c.Due.Substring(5)):"—");grid.Rows[i].Tag=c.Id;grid.Rows[i].Cells["Memo"].ToolTipText=c.Memo;}
   // The first three cards count over all records, whatever the filters. Only the fourth card
   // counts the rows now shown.
   int today=store.Data.Calls.Count(c=>c.Received.Date==DateTime.Today),open=store.Data.Calls.Count(c=>c.Status!="완료"),callbacks=store.Data.Calls.Count(c=>c.Callback);statCards[0].Text="오늘 접수\n"+today+"건";statCards[1].Text="미처리·처리 중\n"+open+"건";statCards[2].Text="회신 필요\n"+callbacks+"건";statCards[3].Text="현재 목록\n"+grid.Rows.Count+"건";
   // The previous record stays selected if it still exists and is still visible. Otherwise the
   // first row is chosen, or null when the list is empty. LoadRecord then fills the editors and
   // clears dirty.
   refreshing=false;var next=(store.Data.Calls.Any(c=>c.Id==keep)&&grid.Rows.Cast<DataGridViewRow>().Any(r=>(string)r.Tag==keep))?keep:(grid.Rows.Count>0?(string)grid.Rows[0].Tag:null);SelectRow(next);LoadRecord(next);
  }
  /// <summary>
  /// With no record, every field is blanked and disabled. A category missing from the list shows as
  /// "기타". A stored due date is parsed in exact "yyyy-MM-dd" form. With no stored date, the picker
  /// shows today and is left unchecked.
  /// </summary>
  void LoadRecord(string id){loading=true;selected=id;var c=store.Data.Calls.FirstOrDefault(x=>x.Id==id);school.Text=c==null?"":c.School;memo.Text=c==null?"":Style.NewLines(c.Memo);contact.Text=c==null?"":c.Contact;phone.Text=c==null?"":c.Phone;action.Text=c==null?"":Style.NewLines(c.Action);status.SelectedItem=c==null?"미처리":c.Status;category.SelectedItem=c!=null&&category.Items.Contains(c.Category??"")?c.Category:"기타";callback.Checked=c!=null&&c.Callback;due.Value=(c!=null&&!String.IsNullOrEmpty(c.Due))?DateTime.ParseExact(c.Due,"yyyy-MM-dd",null):DateTime.Today;due.Checked=c!=null&&!String.IsNullOrEmpty(c.Due);due.Enabled=callback.Checked;foreach(Control x in new Control[]{school,memo,contact,phone,action,status,category,callback})x.Enabled=c!=null;dirty=false;loading=false;}
  /// <summary>
  /// A blank memo is refused before anything is written. All field changes happen inside
  /// store.Transaction. A due date is stored only when both the callback box and the picker's own
  /// checkbox are ticked; otherwise it is an empty string. If the transaction throws, dirty stays
  /// true and the typed text stays in the editors.
  /// </summary>
  bool SaveEdit(bool refresh=true){Call c=store.Data.Calls.FirstOrDefault(x=>x.Id==selected);if(c==null)return false;if(String.IsNullOrWhiteSpace(memo.Text)){MessageBox.Show(this,"문의 내용을 입력해 주세요.");return false;}try{store.Transaction(()=>{c.School=school.Text.Trim();c.Memo=memo.Text.Trim();c.Contact=contact.Text.Trim();c.Phone=phone.Text.Trim();c.Status=status.Text;c.Category=category.Text;c.Callback=callback.Checked;c.Due=callback.Checked&&due.Checked?due.Value.ToString("yyyy-MM-dd"):"";c.Action=action.Text;});dirty=false;if(refresh)RefreshList();return true;}catch(Exception ex){MessageBox.Show(this,"저장 실패. 수정 내용은 입력창에 남아 있습니다.\n"+ex.Message);return false;}}
  /// <summary>
  /// The backup is written before the removal, so if the backup throws, nothing is deleted. The
  /// record is removed by id within a transaction, and then the list is rebuilt.
  /// </summary>
  void Delete(){if(selected==null||!CheckDirty())return;if(MessageBox.Show(this,"선택한 문의를 삭제하시겠습니까? 삭제 직전 전체 대장을 자동 백업합니다.","문의 삭제",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;try{SafetyBackup();store.Transaction(()=>{store.Data.Calls.RemoveAll(c=>c.Id==selected);});dirty=false;RefreshList();}catch(Exception ex){MessageBox.Show(this,ex.Message,"삭제 실패");}}
  /// <summary>
  /// The timestamp includes milliseconds, so two backups made in the same second still get
  /// different file names. The backups folder is created if needed. The path is returned to the
  /// caller.
  /// </summary>
  string SafetyBackup(){string folder=Path.Combine(store.DirectoryPath,"backups"),path=Path.Combine(folder,"문의대장_"+DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")+".json");Directory.CreateDirectory(folder);Store.Write(path,store.Data);return path;}
  /// <summary>
  /// Both the editor and the quick form's state must be saved before writing the export, so the
  /// file holds the latest data; if either step fails or is cancelled, nothing is exported.
  /// </summary>
  void Export(){if(!CheckDirty()||!quick.Persist())return;using(var dialog=new SaveFileDialog{Filter="문의대장 백업 (*.json)|*.json",FileName="문의대장_"+DateTime.Now.ToString("yyyyMMdd_HHmm")+".json"})if(dialog.ShowDialog(this)==DialogResult.OK)try{Store.Write(dialog.FileName,store.Data);MessageBox.Show(this,"백업을 저장했습니다.");}catch(Exception ex){MessageBox.Show(this,ex.Message);}}
  /// <summary>
  /// The file is read and its record count confirmed before anything changes. The quick window's
  /// position and AlwaysOnTop setting are kept from the current data. If saving the imported data
  /// throws, the old data is put back in memory and the error goes to the outer catch. After a
  /// restore, the draft, the category lists and the grid are all reloaded.
  /// </summary>
  void Import(){if(!CheckDirty()||!quick.Persist())return;using(var dialog=new OpenFileDialog{Filter="문의대장 백업 (*.json)|*.json"}){if(dialog.ShowDialog(this)!=DialogResult.OK)return;try{var imported=Store.Read(dialog.FileName);if(MessageBox.Show(this,"백업의 "+imported.Calls.Count+"건으로 현재 대장을 교체합니다.\n현재 대장과 작성 중 메모는 교체 직전 자동 백업됩니다. 계속하시겠습니까?","백업 복원",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;SafetyBackup();Database old=store.Data;imported.QuickX=old.QuickX;imported.QuickY=old.QuickY;imported.AlwaysOnTop=old.AlwaysOnTop;try{store.Data=imported;store.Save();}catch{store.Data=old;throw;}quick.LoadDraft();ReloadCategories();RefreshList();MessageBox.Show(this,"백업을 복원했습니다.");}catch(Exception ex){MessageBox.Show(this,ex.Message,"복원 실패");}}}
  /// <summary>
  /// Sets exiting only when unsaved edits were saved or discarded, so the next close really closes
  /// the form.
  /// </summary>
  public bool PrepareExit(){if(!CheckDirty())return false;exiting=true;return true;}
  /// <summary>
  /// Both category lists are rebuilt from store data. The filter keeps its previous choice if that
  /// category still exists, and otherwise falls back to the all-categories entry. The flags stop
  /// these changes from marking edits or rebuilding the list.
  /// </summary>
  void ReloadCategories(){loading=true;refreshing=true;string selectedCategory=categoryFilter.SelectedItem as string;category.Items.Clear();category.Items.AddRange(store.Data.Categories.Cast<object>().ToArray());categoryFilter.Items.Clear();categoryFilter.Items.Add("전체 카테고리");categoryFilter.Items.AddRange(store.Data.Categories.Cast<object>().ToArray());categoryFilter.SelectedItem=selectedCategory!=null&&categoryFilter.Items.Contains(selectedCategory)?selectedCategory:"전체 카테고리";refreshing=false;loading=false;}
  /// <summary>
  /// The categories dialog is modal. Afterwards the quick form's draft, both category lists and the
  /// grid are reloaded so that any renamed or removed category shows everywhere.
  /// </summary>
  void ManageCategories(){if(!CheckDirty()||!quick.Persist())return;using(var form=new CategoriesForm(store))form.ShowDialog(this);quick.LoadDraft();ReloadCategories();RefreshList();}
  /// <summary>
  /// Restores the window if it was minimised and brings it to the front.
  /// </summary>
  public void OpenManager(){Show();WindowState=FormWindowState.Normal;Activate();}
  /// <summary>
  /// A test helper that applies a category filter and returns the number of rows shown.
  /// </summary>
  public int SelfTestCategoryFilter(string value){ReloadCategories();categoryFilter.SelectedItem=value;RefreshList();return grid.Rows.Count;}
  /// <summary>
  /// While edits are unsaved, a refresh would bring up the save prompt. Instead, the fourth card
  /// shows that new calls are waiting.
  /// </summary>
  public void NotifyNewCall(){if(dirty)statCards[3].Text="새 접수 있음\n갱신 대기";else RefreshList();}
  /// <summary>
  /// A test helper that sets the status filter and search text, refreshes, and returns the number
  /// of rows shown.
  /// </summary>
  public int SelfTestFilter(string query,int option){filter.SelectedIndex=option;search.Text=query;RefreshList();return grid.Rows.Count;}
 }
}
