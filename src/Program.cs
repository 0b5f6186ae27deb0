/*
 * A quick-intake window for phone-call notes, with fields for institution, category, memo and an
 * optional contact and phone. Edits are kept as a draft in store.Data.Draft through
 * store.Transaction: after a 600 ms pause in typing, when the window deactivates, and on close or
 * Escape. Commit turns the inputs into a Call, inserts it at the front of store.Data.Calls and
 * resets the draft. Undo moves the last committed record back into the draft. The loading flag
 * stops autosave while LoadDraft fills the controls, and exiting lets a real close through, where
 * other closes only hide the form.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace OfficeCallDesk {
public class QuickForm : Form {
    readonly Store store;
    readonly Action changed, manage, toggleContacts;
    readonly TextBox school = Style.Input(), memo = Style.Input(true);
    readonly TextBox contact = Style.Input(), phone = Style.Input();
    readonly ComboBox category = new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};
    readonly Label saved = Style.Label("");
    /// <summary>
    /// Debounce timer. Each edit restarts it, and its Tick stops it and persists, so the draft is
    /// written once typing has paused for 600 ms.
    /// </summary>
    readonly Timer timer = new Timer{Interval=600};
    readonly Timer clockTimer = new Timer{Interval=1000};
    readonly Label clock = new Label{AutoSize=true,Anchor=AnchorStyles.Top|AnchorStyles.Right,Margin=Padding.Empty,AccessibleName="현재 날짜와 시간"};
    readonly Panel details = new Panel{Dock=DockStyle.Fill};
    readonly TableLayoutPanel root = Style.Stack();
    /// <summary>
    /// lastSaved holds the most recent committed record so Undo can find it again by Id.
    /// </summary>
    bool loading, exiting; Call lastSaved; readonly Button undo = Style.Button("저장 되돌리기",false);
    public QuickForm(Store s, Action update, Action openManage) {
        store=s; changed=update; manage=openManage; Style.Form(this); Text="문의노트 · 빠른 접수"; ClientSize=new Size(640,600);
        MinimumSize=new Size(620,610); StartPosition=FormStartPosition.CenterScreen; KeyPreview=true;
        root.Padding=new Padding(24,20,24,14); root.Margin=Padding.Empty; Controls.Add(root);
        var head=Style.Columns(60,40); head.RowCount=2; head.RowStyles.Clear(); head.RowStyles.Add(new RowStyle(SizeType.AutoSize)); head.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var title=new Label{Text="문의노트",Font=new Font("맑은 고딕",18,FontStyle.Bold),AutoSize=true,Margin=Padding.Empty};
        head.Controls.Add(title,0,0); head.SetRowSpan(title,2);
        var top=new CheckBox{Text="맨 위 고정",AutoSize=true,Anchor=AnchorStyles.Top|AnchorStyles.Right,Margin=new Padding(0,7,0,0),Checked=store.Data.AlwaysOnTop};
        TopMost=top.Checked; top.CheckedChanged+=(_,__)=>{TopMost=top.Checked;Persist();}; head.Controls.Add(top,1,0);
        clock.Font=new Font("맑은 고딕",9f); clock.ForeColor=Style.Ink; head.Controls.Add(clock,1,1);
        Action updateClock=()=>clock.Text=DateTime.Now.ToString("MM.dd (ddd) HH:mm:ss",CultureInfo.GetCultureInfo("ko-KR"));
        // The clock only ticks while the form is visible, and it refreshes at once when shown so
        // it never starts out stale.
        updateClock(); clockTimer.Tick+=(_,__)=>updateClock(); VisibleChanged+=(_,__)=>{clockTimer.Enabled=Visible;if(Visible)updateClock();};
        Disposed+=(_,__)=>{clockTimer.Dispose();timer.Dispose();};
        Style.Row(root,head,SizeType.Absolute,52);
        var intake=Style.Columns(62,38);
        var namePanel=Style.Field("학교·기관",school); namePanel.Margin=new Padding(0,0,14,0); intake.Controls.Add(namePanel,0,0);
        intake.Controls.Add(Style.Field("카테고리",category),1,0); category.Items.AddRange(store.Data.Categories.Cast<object>().ToArray()); Style.Row(root,intake,SizeType.Absolute,70);
        Style.Row(root,Style.Label("통화 메모"),SizeType.Absolute,29);
        memo.Margin=new Padding(0,0,0,4); Style.Row(root,memo,SizeType.Percent,100);
        var expand=new LinkLabel{Text="연락처 추가 ▾",AutoSize=true,LinkColor=Style.Accent,ActiveLinkColor=Style.Ink,Margin=new Padding(0,6,0,0)}; Style.Row(root,expand,SizeType.Absolute,34);
        var contacts=Style.Columns(45,55); var cp=Style.Field("연락자",contact); cp.Margin=new Padding(0,0,14,0); contacts.Controls.Add(cp,0,0);
        contacts.Controls.Add(Style.Field("전화번호",phone),1,0); details.Controls.Add(contacts); details.Margin=Padding.Empty;
        // detailsIndex is RowCount taken before the details row is added, and toggleContacts uses
        // it to change that row's height.
        int detailsIndex=root.RowCount; Style.Row(root,details,SizeType.Absolute,0); details.Visible=false;
        // Row height is 70 scaled by the larger of the DPI ratio and the font ratio. At a 144 DPI
        // width the factor is 1.5, giving 105 px. The form's Height moves by the same amount, so
        // the memo row keeps its size.
        toggleContacts=()=>{details.Visible=!details.Visible;int detailHeight=(int)Math.Round(70*Math.Max(CurrentAutoScaleDimensions.Width/96f,Font.Size/Style.Font.Size));root.RowStyles[detailsIndex].Height=details.Visible?detailHeight:0;Height+=details.Visible?detailHeight:-detailHeight;expand.Text=details.Visible?"연락처 접기 ▴":"연락처 추가 ▾";};
        expand.LinkClicked+=(_,__)=>toggleContacts();
        saved.Font=new Font("맑은 고딕",9); saved.ForeColor=Color.FromArgb(103,108,96); saved.Margin=new Padding(0,0,0,3); Style.Row(root,saved,SizeType.Absolute,25);
        var mainSave=Style.Button("접수 저장",true); var done=Style.Button("완료 저장",false); var reply=Style.Button("회신 필요 저장",false);
        mainSave.Click+=(_,__)=>Commit("미처리",false); done.Click+=(_,__)=>Commit("완료",false); reply.Click+=(_,__)=>Commit("미처리",true);
        Style.Row(root,Style.Actions(mainSave,done,reply),SizeType.Absolute,48);
        var external=Style.Button("현황관리",false); external.Click+=(_,__)=>{Persist();manage();}; undo.Enabled=false; undo.Click+=(_,__)=>Undo();
        var externalActions=Style.Columns(50,50); external.AutoSize=false; external.Dock=DockStyle.Fill; external.Margin=new Padding(0,3,5,3); undo.AutoSize=false; undo.Dock=DockStyle.Fill; undo.Margin=new Padding(5,3,0,3);
        externalActions.Controls.Add(external,0,0); externalActions.Controls.Add(undo,1,0); Style.Row(root,externalActions,SizeType.Absolute,44);
        var footer=Style.Mark(); footer.Font=new Font("맑은 고딕",7); footer.Margin=new Padding(0,6,0,0); Style.Row(root,footer,SizeType.Absolute,42);
        // Every input feeds DraftChanged, including a category change.
        foreach(var x in new[]{school,memo,contact,phone}) x.TextChanged+=DraftChanged; category.SelectedIndexChanged+=DraftChanged;
        timer.Tick+=(_,__)=>{timer.Stop();Persist();}; LoadDraft();
        // Closing is cancelled unless PrepareExit set exiting. The form hides only if Persist
        // succeeds, so a failed save leaves the typed text on screen.
        FormClosing+=(sender,e)=>{if(!exiting){e.Cancel=true;if(Persist())Hide();}};
        // Ctrl+Enter commits with the same status and callback flag as the main save button.
        // Escape saves the draft and hides the form.
        Deactivate+=(_,__)=>Persist(); KeyDown+=(sender,e)=>{if(e.Control&&e.KeyCode==Keys.Return){e.SuppressKeyPress=true;Commit("미처리",false);} if(e.KeyCode==Keys.Escape){e.SuppressKeyPress=true;if(Persist())Hide();}};
    }
    void DraftChanged(object sender,EventArgs e) {
        if(loading) return;
        // This checks the stored draft, not the controls. Received is re-stamped on every edit
        // until the first persist writes a non-empty draft, so a new call gets the time typing
        // began.
        if(String.IsNullOrWhiteSpace(store.Data.Draft.Memo)&&String.IsNullOrWhiteSpace(store.Data.Draft.School)&&String.IsNullOrWhiteSpace(store.Data.Draft.Contact)&&String.IsNullOrWhiteSpace(store.Data.Draft.Phone)) store.Data.Draft.Received=DateTime.Now;
        saved.Text="임시저장 중…"; timer.Stop(); timer.Start();
    }
    Call FromInputs() {
        // Id and Received come from the draft, so a committed call keeps the draft's identity and
        // start time. Memo is left untrimmed here so the draft keeps its exact text.
        return new Call{Id=store.Data.Draft.Id,Received=store.Data.Draft.Received,School=school.Text.Trim(),Memo=memo.Text,Contact=contact.Text.Trim(),Phone=phone.Text.Trim(),Category=category.Text??"기타"};
    }
    public bool Persist() {
        // Returns true during loading so callers treat it as success. Stopping the timer keeps a
        // pending tick from saving a second time.
        if(loading) return true; timer.Stop();
        try {
            var draft=FromInputs();
            // The window position is stored only in the Normal state, so coordinates from a
            // minimized or maximized window are never saved.
            store.Transaction(()=>{store.Data.Draft=draft; store.Data.AlwaysOnTop=TopMost; if(WindowState==FormWindowState.Normal){store.Data.QuickX=Left;store.Data.QuickY=Top;}});
            saved.Text=String.IsNullOrWhiteSpace(memo.Text)?"":"임시저장됨 · "+DateTime.Now.ToString("HH:mm:ss");
            return true;
        } catch(Exception ex){saved.Text="저장 실패 · 입력 내용을 유지했습니다";MessageBox.Show(this,"저장할 수 없습니다. 디스크 공간과 폴더 권한을 확인해 주세요.\n"+ex.Message,"저장 실패");return false;}
    }
    public void LoadDraft() {
        // loading is set first so filling the controls does not fire DraftChanged and restart
        // autosave.
        loading=true; var c=store.Data.Draft; school.Text=c.School; memo.Text=Style.NewLines(c.Memo); contact.Text=c.Contact; phone.Text=c.Phone;
        // A stored category missing from the current list falls back to the fallback entry.
        category.Items.Clear(); category.Items.AddRange(store.Data.Categories.Cast<object>().ToArray()); category.SelectedItem=category.Items.Contains(c.Category??"")?c.Category:"기타";
        // School autocomplete is built from saved calls, newest first, with blank names dropped
        // and each name listed once.
        var names=new AutoCompleteStringCollection(); names.AddRange(store.Data.Calls.OrderByDescending(x=>x.Received).Select(x=>x.School).Where(x=>!String.IsNullOrWhiteSpace(x)).Distinct().ToArray());
        school.AutoCompleteMode=AutoCompleteMode.SuggestAppend; school.AutoCompleteSource=AutoCompleteSource.CustomSource; school.AutoCompleteCustomSource=names; loading=false;
    }
    /// <summary>
    /// A negative QuickX skips restoring. The saved position is used only if the whole window fits
    /// inside one screen's working area; a manual start position lets it hold at the first show too.
    /// </summary>
    public void OpenQuick() { LoadDraft(); if(!Visible&&store.Data.QuickX>=0){var area=new Rectangle(store.Data.QuickX,store.Data.QuickY,Width,Height); if(Screen.AllScreens.Any(s=>s.WorkingArea.Contains(area))){StartPosition=FormStartPosition.Manual;Location=area.Location;}} Show();WindowState=FormWindowState.Normal;Activate();memo.Focus();memo.SelectionStart=memo.TextLength; }
    void Commit(string status,bool callback) {
        // An empty or whitespace memo blocks the commit and only shows a hint, with no dialog.
        if(String.IsNullOrWhiteSpace(memo.Text)){saved.Text="통화 메모를 한 줄 이상 입력해 주세요.";memo.Focus();return;}
        var record=FromInputs(); record.Memo=record.Memo.Trim(); record.Status=status; record.Callback=callback;
        // The record and the draft reset are written in one transaction. lastSaved, the undo
        // button, the reload and the owner notification happen only after it succeeds. On an
        // exception the inputs stay for a retry.
        try{store.Transaction(()=>{store.Data.Calls.Insert(0,record);store.Data.Draft=new Call();}); lastSaved=record; undo.Enabled=true; LoadDraft(); saved.Text="저장됨"; changed(); Hide();}
        catch(Exception ex){MessageBox.Show(this,"저장 실패. 입력 내용은 그대로 유지됩니다.\n"+ex.Message);}
    }
    void Undo() {
        if(lastSaved==null)return; var current=store.Data.Calls.FirstOrDefault(c=>c.Id==lastSaved.Id);
        // If the record has already left the list, for example removed through the management
        // view, undo is disabled and nothing else happens.
        if(current==null){undo.Enabled=false;return;}
        // Undo refuses while a memo is being typed, so the current draft is not overwritten.
        if(!String.IsNullOrWhiteSpace(memo.Text)){MessageBox.Show(this,"현재 작성 중인 메모를 먼저 저장해 주세요.");return;}
        if(MessageBox.Show(this,"마지막 저장 건을 접수창으로 되돌리시겠습니까?","저장 되돌리기",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
        // The removed record itself becomes the draft, keeping its Id and Received time for a
        // later commit.
        try{store.Transaction(()=>{store.Data.Calls.Remove(current);store.Data.Draft=current;}); lastSaved=null; undo.Enabled=false; LoadDraft(); changed(); memo.Focus();}catch(Exception ex){MessageBox.Show(this,ex.Message,"되돌리기 실패");}
    }
    /// <summary>
    /// Exit is allowed only after the draft is saved. exiting then lets FormClosing proceed instead
    /// of hiding.
    /// </summary>
    public bool PrepareExit() { if(!Persist())return false; exiting=true; return true; }
    /// <summary>
    /// Self-test hooks drive the form through the same paths as the user: fill and persist, commit,
    /// toggle contacts, read the clock.
    /// </summary>
    public void SelfTestFill(){school.Text="가상학교";memo.Text="PC현황 수정 문의\r\n오류 화면을 받아 확인하기로 함";category.SelectedItem="PC현황관리";Persist();}
    public void SelfTestCommit(string state,bool needsCallback){Commit(state,needsCallback);}
    public void SelfTestToggleContacts(){toggleContacts();}
    public string SelfTestClockText{get{return clock.Text;}}
}
}
