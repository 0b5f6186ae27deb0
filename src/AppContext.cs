/*
 * Runs the call desk as a tray application in which one store feeds a quick entry form and a
 * manager form. The tray menu, a tray double-click, a global Ctrl+Alt+N hotkey and a wake event
 * set from outside all open the quick form. The wake event is polled by a 400 ms UI timer, so the
 * form always opens on the UI thread. Exit goes ahead only when both forms agree to close.
 */
using System; using System.Threading; using System.Windows.Forms;
namespace OfficeCallDesk {
class AppContext : ApplicationContext {
 NotifyIcon tray;QuickForm quick;ManagerForm manager;EventWaitHandle wake;HotkeyWindow hotkey=new HotkeyWindow();System.Windows.Forms.Timer signal=new System.Windows.Forms.Timer{Interval=400};
 [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="RegisterHotKey")] static extern bool RegisterHotKey(IntPtr hwnd,int id,uint modifiers,uint key);
 [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="UnregisterHotKey")] static extern bool UnregisterHotKey(IntPtr hwnd,int id);
 public AppContext(Store store,EventWaitHandle wakeEvent,bool preview=false) {
   // The callbacks check manager for null because manager is created after quick and is only
   // assigned once this line finishes.
   wake=wakeEvent;quick=new QuickForm(store,()=>{if(manager!=null)manager.NotifyNewCall();},()=>{if(manager!=null)manager.OpenManager();});manager=new ManagerForm(store,quick);
   var menu=new ContextMenuStrip();
   menu.Items.Add("새 문의 (Ctrl+Alt+N)",null,delegate{quick.OpenQuick();});
   menu.Items.Add("현황관리",null,delegate{manager.OpenManager();});
   menu.Items.Add(new ToolStripSeparator());
   menu.Items.Add("프로그램 종료",null,delegate{Exit();});
   tray=new NotifyIcon{Icon=quick.Icon,Text="문의노트",ContextMenuStrip=menu,Visible=true};tray.DoubleClick+=delegate{quick.OpenQuick();};
   // Modifiers 1, 2 and 0x4000 are Alt, Ctrl and no-repeat. In preview, registration is skipped
   // and counted as success, so no warning appears.
   hotkey.Pressed=delegate{quick.OpenQuick();};bool hot=preview||RegisterHotKey(hotkey.Handle,1,1+2+0x4000,(uint)Keys.N);
   signal.Tick+=delegate{if(wake.WaitOne(0))quick.OpenQuick();};signal.Start();quick.OpenQuick();if(!hot)MessageBox.Show(quick,"Ctrl+Alt+N을 다른 프로그램이 사용 중입니다.\n알림 영역 아이콘을 더블클릭하거나 실행 파일을 다시 실행하면 접수창을 열 수 있습니다.","단축키 등록 안내");
 }
 /// <summary>
 /// Either form can cancel the exit before anything is torn down. The hotkey is unregistered while
 /// its window handle still exists.
 /// </summary>
 void Exit() {if(!manager.PrepareExit())return;if(!quick.PrepareExit())return;signal.Stop();UnregisterHotKey(hotkey.Handle,1);hotkey.Dispose();tray.Visible=false;tray.Dispose();manager.Dispose();quick.Dispose();ExitThread();}
 // Mono's X11 driver takes every NativeWindow for a control's window and throws
 // InvalidCastException in DestroyHandle; there the handle is only let go, and ends with the process.
 class HotkeyWindow : NativeWindow,IDisposable {const int WM_HOTKEY=0x312;public Action Pressed;public HotkeyWindow(){CreateHandle(new CreateParams{Caption=""});}protected override void WndProc(ref Message m){if(m.Msg==WM_HOTKEY&&Pressed!=null)Pressed();base.WndProc(ref m);}public void Dispose(){try{DestroyHandle();}catch(InvalidCastException){ReleaseHandle();}}}
}
}
