/*
 * Runs a single-instance Windows Forms browser whose tabs each host a WebView2 control, all backed
 * by one throwaway user-data folder under the temp directory. Main takes a named mutex, deletes
 * leftover session folders, runs the Browser form, then retries deleting its own folder. The form
 * keeps an ordered list of Page objects plus the current one; NewTab, SelectPage and ClosePage
 * keep the side rail, the canvas and the address bar in step. Open creates the shared environment
 * and each tab's control on first use, restricts its settings, attaches a host filter built from
 * an embedded list and awaits a once-per-process extension load before navigating. Appearance
 * choices are read from and written to the current user's registry.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class Edition {
 public const string Name="Kullan Browser"; public const string File="Kullan.exe";
 public const string Key="KullanBrowser"; public const string Search="https://duckduckgo.com/?q=";
}
class DarkForm:Form{
 protected static readonly Color Surface=Color.FromArgb(20,21,23), Chrome=Color.FromArgb(31,32,35), Ink=Color.FromArgb(240,240,237);
 [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);
 protected DarkForm(){BackColor=Surface;ForeColor=Ink;Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}
 /// <summary>
 /// Asks DWM for a dark title bar once the native handle exists; if the call with attribute 20
 /// returns nonzero, the same request is retried with attribute 19.
 /// </summary>
 protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);int dark=1;if(DwmSetWindowAttribute(Handle,20,ref dark,4)!=0)DwmSetWindowAttribute(Handle,19,ref dark,4);}
}
class Browser:DarkForm{
static readonly string[] accentNames={"Graphite","Glacier blue","Violet","Forest green"};
static readonly Color[] accents={Color.FromArgb(72,73,77),Color.FromArgb(35,77,108),Color.FromArgb(85,58,110),Color.FromArgb(40,84,67)};
 readonly string folder;
 readonly Panel canvas=new Panel{Dock=DockStyle.Fill,BackColor=Surface};
 /// <summary>
 /// A maximum height of 0 leaves height unlimited, so tab items stack vertically without wrapping
 /// and the rail's AutoScroll handles overflow.
 /// </summary>
 readonly FlowLayoutPanel tabs=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,MaximumSize=new Size(116,0),FlowDirection=FlowDirection.TopDown,WrapContents=false};
 readonly TextBox address=new TextBox{BackColor=Chrome,ForeColor=Ink,BorderStyle=BorderStyle.None,TextAlign=HorizontalAlignment.Center,Dock=DockStyle.Fill,AccessibleName="Search or enter an HTTPS address"};
 /// <summary>
 /// pages keeps creation order, which ClosePage relies on when picking the next tab;
 /// environmentTask is shared by every tab, so one environment is created unless that task faults.
 /// </summary>
 readonly List<Page> pages=new List<Page>();Task<CoreWebView2Environment> environmentTask;Page current;
 Side rail;
 /// <summary>
 /// These defaults stand whenever the registry key or a value is missing.
 /// </summary>
 int accentChoice=0;bool rightRail=false;bool showLogo=true;const string SettingsKey="Software\\Kullan Browser\\Appearance";
 Browser(string profile){folder=profile;Text="Kullan Browser";Font=new Font("Segoe UI",10);Size=new Size(1120,710);MinimumSize=new Size(500,360);ReadAppearance();
  rail = new Side{Dock=DockStyle.Left,Width=118,BackColor=Chrome,AutoScroll=true};
  var newTab=Btn("+",NewTab);newTab.AccessibleName="New tab";newTab.Dock=DockStyle.Top;newTab.Height=48;
  // Docking runs from the last added control backwards, so the + button takes the top edge and the
  // tab list sits below it.
  rail.Controls.Add(tabs);rail.Controls.Add(newTab);
  var bar=new Panel{Dock=DockStyle.Top,Height=48,BackColor=Chrome,Padding=new Padding(8,7,8,4)};bar.Paint+=(_,e)=>e.Graphics.DrawLine(Pens.DimGray,0,bar.Height-1,bar.Width,bar.Height-1);
  var addressFrame=new Panel{Dock=DockStyle.Fill};
  address.Font=new Font("Segoe Print",15);addressFrame.Controls.Add(address);
  // Suppressing the key press keeps Enter from reaching the text box after Submit has handled it.
  address.KeyDown+=(_,e)=>{if(e.KeyCode!=Keys.Return)return;e.SuppressKeyPress=true;Submit(address.Text);};
  var search=Btn("⌕",Edit);search.Dock=DockStyle.Left;search.Width=38;search.AccessibleName="Focus address bar";
  bar.Controls.Add(addressFrame);bar.Controls.Add(search);
  var appearance=Btn("⚙",ShowAppearance);appearance.AccessibleName="Customize Kullan";appearance.Dock=DockStyle.Right;appearance.Width=42;bar.Controls.Add(appearance);
  // By the same docking order the rail claims a full-height edge first, the bar spans only the
  // remaining width and the canvas fills the rest. ReadAppearance ran before NewTab, so the first
  // logo already honours showLogo.
  Controls.Add(canvas);Controls.Add(bar);Controls.Add(rail);NewTab();ApplyAppearance();}
 static Button Btn(string s,Action go){var b=new Button{Text=s,FlatStyle=FlatStyle.Flat,ForeColor=Ink,BackColor=Chrome,Height=32,Width=110,Margin=Padding.Empty,AutoEllipsis=true,
  FlatAppearance={MouseOverBackColor=Color.FromArgb(60,61,65),MouseDownBackColor=Color.FromArgb(76,77,81),BorderSize=0}};
  b.Click+=(_,e)=>go();return b;}
 class Side:Panel{protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);e.Graphics.DrawLine(Pens.DimGray,Width-1,0,Width-1,Height);}}
 void Edit(){address.Focus();address.SelectAll();}
 /// <summary>
 /// Each tab gets a 114-wide rail item holding an 88-wide select button and a 25-wide close button
 /// at x 88, plus a canvas panel showing a centred logo; no WebView2 exists until Open is called
 /// for the page.
 /// </summary>
 void NewTab(){var p=new Page();pages.Add(p);
  var item=new Panel{Width=114,Height=33,Margin=Padding.Empty};
  p.Button=Btn("—",()=>SelectPage(p));p.Button.AccessibleName="Select tab";p.Button.Width=88;
  var close=Btn("×",()=>ClosePage(p));close.Left=88;close.Width=25;close.AccessibleName="Close tab";
  item.Controls.Add(p.Button);item.Controls.Add(close);tabs.Controls.Add(item);
  canvas.Controls.Add(p.Panel);
  using(var resource=typeof(Browser).Assembly.GetManifestResourceStream("logo.png"))
  using(var sourceLogo=Image.FromStream(resource)){
   // new Bitmap makes a copy, so the source image and resource stream can be disposed when their
   // using blocks end.
   var logo=new PictureBox{Visible=showLogo,Image=new Bitmap(sourceLogo),SizeMode=PictureBoxSizeMode.Zoom,Width=262,Height=176};
   using(var mask=new GraphicsPath()){
    // The mask is a 236 by 144 rectangle inset at (13,14) within the 262 by 176 box, with 20-pixel
    // arcs for the corners; the Region clips the control to that rounded shape.
    Rectangle d=new Rectangle(13,14,236,144);mask.AddArc(d.Left,d.Top,20,20,180,90);mask.AddArc(d.Right-20,d.Top,20,20,270,90);
    mask.AddArc(d.Right-20,d.Bottom-20,20,20,0,90);mask.AddArc(d.Left,d.Bottom-20,20,20,90,90);mask.CloseFigure();logo.Region=new Region(mask);
   }
   // Mono clears Image before Disposed is raised, so the copy is held here.
   var image=logo.Image;logo.Disposed+=(_,e)=>image.Dispose();
   p.Panel.Controls.Add(logo);
   Action center=()=>logo.Location=new Point((p.Panel.Width-logo.Width)/2,(p.Panel.Height-logo.Height)/2);
   // The Resize handler stays on the panel after Clear disposes the logo, hence the IsDisposed
   // check. A 800 by 600 panel places the logo at (269,212).
   p.Panel.Resize+=(_,e)=>{if(!logo.IsDisposed)center();};center();
   logo.Click+=(_,e)=>Edit();
  }
  SelectPage(p);}
 /// <summary>
 /// Button.Parent is the rail item, so disposing it removes both buttons; disposing the page panel
 /// takes its WebView2 with it. Closing the last tab opens a fresh one, so a current page always
 /// exists; closing the current tab selects the last remaining one.
 /// </summary>
 void ClosePage(Page p){pages.Remove(p);p.Button.Parent.Dispose();p.Panel.Dispose();
  if(pages.Count==0){NewTab();return;}
  if(current==p)SelectPage(pages.Last());}
 void SelectPage(Page p){current=p;
  foreach(var tab in pages){tab.Panel.Visible=tab==p;tab.Button.BackColor=tab==p?Accent:Chrome;
   // Hidden tabs get a low memory target and the shown tab a normal one; a NotImplementedException
   // from the runtime is ignored so selection still completes.
   if(tab.Web!=null&&tab.Web.CoreWebView2!=null)try{tab.Web.CoreWebView2.MemoryUsageTargetLevel=tab==p?CoreWebView2MemoryUsageTargetLevel.Normal:CoreWebView2MemoryUsageTargetLevel.Low;}catch(NotImplementedException){}}
  p.Panel.BringToFront();
  address.Text=p.Address;}
 static bool Allowed(Uri u){return u!=null&&u.IsAbsoluteUri&&(u.Scheme=="https"||u.Scheme=="http")&&u.Host.Length>0&&u.UserInfo=="";}
 void Submit(string raw){string text=raw.Trim();if(text=="")return;
  if(text.IndexOfAny(new[]{' ','\t'})<0&&(text.Contains(".")||text.Contains("://"))){
   Uri uri;if(Uri.TryCreate(text.Contains("://")?text:"https://"+text,UriKind.Absolute,out uri)&&Allowed(uri)){Open(current,uri);return;}}
  Open(current,new Uri(Edition.Search+Uri.EscapeDataString(text)));}
 /// <summary>
 /// The controls are copied to an array first because disposing a control removes it from the
 /// collection being walked; clearing Ready forces Open to build a new control.
 /// </summary>
 void Clear(Page p){foreach(Control ctr in p.Panel.Controls.Cast<Control>().ToArray())ctr.Dispose();p.Web=null;p.Ready=false;}
 /// <summary>
 /// A ready control simply navigates. Otherwise a new WebView2 replaces the panel contents and is
 /// stored in p.Web at once, and after every await the method stops if that control was disposed or
 /// replaced by a later Open.
 /// </summary>
 async void Open(Page p,Uri url){
  if(!Allowed(url)||p.Panel.IsDisposed)return;
  if(p.Web!=null&&p.Ready&&p.Web.CoreWebView2!=null){p.Web.CoreWebView2.Navigate(url.AbsoluteUri);return;}
  Clear(p);var web=new WebView2{DefaultBackgroundColor=Surface,Dock=DockStyle.Fill};p.Web=web;p.Panel.Controls.Add(web);
  try{
   if(environmentTask==null||environmentTask.IsFaulted){
    var options=new CoreWebView2EnvironmentOptions{IsCustomCrashReportingEnabled=true,EnableTrackingPrevention=true,AreBrowserExtensionsEnabled=true};
    // A null browser folder selects the installed runtime; the session folder from Main is the
    // user data folder.
    environmentTask=CoreWebView2Environment.CreateAsync(null,folder,options);}
   var environment=await environmentTask;
   if(web.IsDisposed||p.Web!=web)return;
   var session=environment.CreateCoreWebView2ControllerOptions();session.IsInPrivateModeEnabled=true;
   await web.EnsureCoreWebView2Async(environment,session);
   if(web.IsDisposed||p.Web!=web)return;
   var core=web.CoreWebView2;
   // Failing to get a private profile throws, which sends the page to the error label below.
   if(!core.Profile.IsInPrivateModeEnabled)throw new Exception("A private session could not be created.");
   core.Profile.PreferredTrackingPreventionLevel=CoreWebView2TrackingPreventionLevel.Strict;
   core.Profile.PreferredColorScheme=CoreWebView2PreferredColorScheme.Dark;
   core.Settings.IsGeneralAutofillEnabled=false;core.Settings.IsPasswordAutosaveEnabled=false;core.Settings.IsWebMessageEnabled=false;core.Settings.AreHostObjectsAllowed=false;
   core.PermissionRequested+=(_,e)=>e.State=CoreWebView2PermissionState.Deny;
   core.DownloadStarting+=(_,e)=>{e.Cancel=true;e.Handled=true;};
   core.LaunchingExternalUriScheme+=(_,e)=>e.Cancel=true;
   // Only user-initiated popups with allowed addresses open; NewTab makes the new page current, so
   // Open(current, uri) targets it.
   core.NewWindowRequested+=(_,e)=>{e.Handled=true;Uri uri;if(e.IsUserInitiated&&Uri.TryCreate(e.Uri,UriKind.Absolute,out uri)&&Allowed(uri)){NewTab();Open(current,uri);}};
   core.NavigationStarting+=(_,e)=>{Uri uri;e.Cancel=!Uri.TryCreate(e.Uri,UriKind.Absolute,out uri)||!Allowed(uri);};
   // Background tabs record their address but only the current tab updates the bar.
   core.SourceChanged+=(_,e)=>{p.Address=core.Source;if(p==current)address.Text=p.Address;};
   core.DocumentTitleChanged+=(_,e)=>{p.Button.Text=core.DocumentTitle;};
   AttachDomainFilter(core,environment);
   // The first tab to reach this point starts the extension load; every tab awaits the same task,
   // and LoadBlocker never faults it because it catches all exceptions.
   if(extensionTask==null)extensionTask=LoadBlocker(core.Profile);
   await extensionTask;
   if(web.IsDisposed||p.Web!=web)return;
   // Ready is set just before navigating so later Opens take the direct Navigate path. Any
   // exception replaces the control with a message label, but only if this attempt's control still
   // belongs to the page.
   p.Ready=true;core.Navigate(url.AbsoluteUri);}
  catch(Exception e){if(!p.Panel.IsDisposed&&p.Web==web){Clear(p);p.Panel.Controls.Add(new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Text="Could not open this page.\n"+e.Message});}}
 }
 /// <summary>
 /// Ctrl+L, Ctrl+T and Ctrl+W always act; Alt+Left and Alt+Right are consumed only when there is
 /// history in that direction, otherwise the key passes on to the base handler.
 /// </summary>
 protected override bool ProcessCmdKey(ref Message msg,Keys key){
  if(key==(Keys.L|Keys.Control)){Edit();return true;}
  if(key==(Keys.T|Keys.Control)){NewTab();return true;}
  if(key==(Keys.W|Keys.Control)){ClosePage(current);return true;}
  var wv=current.Web;
  if(wv!=null&&wv.CoreWebView2!=null){
   if(key==(Keys.Left|Keys.Alt)&&wv.CanGoBack){wv.GoBack();return true;}
   if(key==(Keys.Right|Keys.Alt)&&wv.CanGoForward){wv.GoForward();return true;}
   if(key==Keys.F5){wv.Reload();return true;}
  }
  return base.ProcessCmdKey(ref msg,key);}
 class Page{public WebView2 Web;public Panel Panel=new Panel{Dock=DockStyle.Fill,BackColor=Surface};public Button Button;public string Address="";public bool Ready;}
 /// <summary>
 /// Folders that are locked or inaccessible are left in place instead of raising.
 /// </summary>
 static void Delete(string path){try{Directory.Delete(path,true);}catch(IOException){}catch(UnauthorizedAccessException){}}
 [STAThread]static void Main(string[] args){
  // Exit code 0 means a runtime version string was found, 1 means it was empty or the lookup
  // threw.
  if(args.Length==1&&args[0]=="--check-runtime"){
   try{Environment.ExitCode=string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString(null,null))?1:0;}
   catch{Environment.ExitCode=1;}  // Missing or unreadable runtime details
   return;}
  // first is false when another process already owns the mutex, and that instance is left running.
  bool first;using(new Mutex(true,@"Local\KullanBrowser.0E2BDA",out first)){
   if(!first){MessageBox.Show("Kullan is already open.");return;}
   Application.EnableVisualStyles();
   string root=Path.Combine(Path.GetTempPath(),"KullanBrowser.sessions");Directory.CreateDirectory(root);
   // Session folders left by earlier runs are deleted before a new one is named.
   foreach(string old in Directory.GetDirectories(root,"session-*"))Delete(old);
   string folder=Path.Combine(root,"session-"+Guid.NewGuid().ToString("N"));
   // After the form closes, deletion is retried up to 40 times with 150 ms pauses, about six
   // seconds, until the folder is gone.
   try{using(var browser=new Browser(folder))Application.Run(browser);}
   finally{for(int i=0;i<40 && Directory.Exists(folder);i++){Delete(folder);if(Directory.Exists(folder))System.Threading.Thread.Sleep(150);}}
  }
 }
 Color Accent{get{return accents[accentChoice];}}
 /// <summary>
 /// A value that is not an int reads as 0 and an out-of-range accent falls back to 0; RightRail
 /// turns on only for exactly 1 and ShowLogo turns off only for exactly 0, so missing values keep
 /// the defaults.
 /// </summary>
 void ReadAppearance(){try{using(var key=Registry.CurrentUser.OpenSubKey(SettingsKey)){if(key==null)return;int value=key.GetValue("Accent") as int? ?? 0;
   accentChoice=value>=0&&value<accents.Length?value:0;rightRail=Equals(key.GetValue("RightRail"),1);showLogo=!Equals(key.GetValue("ShowLogo"),0);}}
 catch(System.Security.SecurityException){}catch(UnauthorizedAccessException){}catch(IOException){}}
 void ApplyAppearance(){rail.Dock=rightRail?DockStyle.Right:DockStyle.Left;
  foreach(Page tab in pages){tab.Button.BackColor=tab==current?Accent:Chrome;
   foreach(PictureBox logo in tab.Panel.Controls.OfType<PictureBox>())logo.Visible=showLogo;}}
 /// <summary>
 /// The change is applied before saving, so a registry failure still leaves it in effect for this
 /// session.
 /// </summary>
 void ChangeAppearance(Action change){change();ApplyAppearance();
  try{using(var key=Registry.CurrentUser.CreateSubKey(SettingsKey)){key.SetValue("Accent",accentChoice);key.SetValue("RightRail",rightRail?1:0);key.SetValue("ShowLogo",showLogo?1:0);}}
  catch(Exception){MessageBox.Show(this,"Applied for this session. Windows could not save the appearance settings.");}}
 void ShowAppearance(){var menu=new ContextMenuStrip{BackColor=Chrome,ForeColor=Ink,ShowImageMargin=false};
  // Disposal is deferred with BeginInvoke until the Closed handler has returned; a new menu is
  // built on each open, so check marks and status text are current.
  menu.Closed+=(_,e)=>BeginInvoke(new Action(()=>menu.Dispose()));
  var accentMenu=new ToolStripMenuItem("Accent color");
  // choice is a per-iteration copy, so each item sets its own index rather than the final loop
  // value.
  for(int index=0;index<accents.Length;index++){int choice=index;accentMenu.DropDownItems.Add(new ToolStripMenuItem(accentNames[index],null,(_,e)=>ChangeAppearance(()=>accentChoice=choice)){
   Checked=index==accentChoice,BackColor=Chrome,ForeColor=Ink});}
  menu.Items.Add(accentMenu);
  menu.Items.Add(new ToolStripMenuItem("Tabs on the right",null,(_,e)=>ChangeAppearance(()=>rightRail=!rightRail)){Checked=rightRail});
  menu.Items.Add(new ToolStripMenuItem("Show new-tab logo",null,(_,e)=>ChangeAppearance(()=>showLogo=!showLogo)){Checked=showLogo});
  menu.Items.Add(new ToolStripSeparator());
  menu.Items.Add(new ToolStripLabel(extensionStatus){ForeColor=Ink});
  menu.Items.Add(new ToolStripLabel("Tracking prevention: strict"){ForeColor=Ink});
  // The menu sits 285 pixels from the right edge, clamped at 0 for narrow windows, just under the
  // 48-pixel bar.
  menu.Show(this,new Point(Math.Max(0,ClientSize.Width-285),45));
 }
 string extensionStatus="Loads on first website";Task extensionTask;
 /// <summary>
 /// Loads the unpacked extension from the uBlockLite folder beside the executable and enables it if
 /// needed; failure only changes the status text, since the host filter is attached separately.
 /// </summary>
 async Task LoadBlocker(CoreWebView2Profile profile){
  try{
   var extension=await profile.AddBrowserExtensionAsync(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"uBlockLite"));
   if(!extension.IsEnabled)await extension.EnableAsync(true);
   extensionStatus="uBlock Origin Lite loaded";}
  catch(Exception){extensionStatus="Extension unavailable · domain filtering active";}
 }
 /// <summary>
 /// Read on first use, one host per line and case-insensitive; a blank line adds an empty entry
 /// that IsBlockedHost never looks up.
 /// </summary>
 static readonly Lazy<HashSet<string>> blockedHosts=new Lazy<HashSet<string>>(()=>{
  var hosts=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  using(var reader=new StreamReader(typeof(Browser).Assembly.GetManifestResourceStream("tracking-hosts.txt"))){string host;while((host=reader.ReadLine())!=null)hosts.Add(host);}
  return hosts;});
 static bool IsBlockedHost(string host)
 {
  // The host and each parent suffix are checked in turn: "a.ads.example.com" tries
  // a.ads.example.com, ads.example.com, example.com and com.
  host=host.TrimEnd('.');
  while(host.Length>0){
   if(blockedHosts.Value.Contains(host))return true;
   int dot=host.IndexOf('.');
   if(dot<0)return false;
   host=host.Substring(dot+1);
  }
  return false;
 }
 static void AttachDomainFilter(CoreWebView2 core,CoreWebView2Environment environment)
 {
  // The wildcard filter over all contexts and source kinds routes every request through the
  // handler; blocked http or https hosts, compared in their IdnHost form, receive a local 403
  // reply instead of a network fetch.
  core.AddWebResourceRequestedFilter("*",CoreWebView2WebResourceContext.All,CoreWebView2WebResourceRequestSourceKinds.All);
  core.WebResourceRequested+=(_,e)=>{Uri uri;
   if(Uri.TryCreate(e.Request.Uri,UriKind.Absolute,out uri)&&(uri.Scheme=="https"||uri.Scheme=="http")&&IsBlockedHost(uri.IdnHost))
    e.Response=environment.CreateWebResourceResponse(null,403,"Blocked by Kullan","Cache-Control: no-store");
  };
 }
}
