/*
 * Installs an embedded zip package into a per-user folder under a versioned directory, then points
 * a desktop shortcut and any existing autostart entry at it. Install checks the embedded zip
 * against a fixed SHA-256 and extracts it into a randomly named stage folder. It fills in manifest
 * files the zip lacks by copying hash-matching files from earlier version folders, re-verifies
 * every file against the manifest, and only then moves the stage into place. A Windows Forms
 * dialog runs Install on a background worker with progress, and command-line switches run the same
 * steps without it. Every path goes through a containment check, and reparse points are refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices.ComTypes;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Linq;

internal static class OneClick {
 const string PayloadHash="55ba2ad3189fe647278d0295c44bc717aa4bbd6c451485b29894c243568c8f76";
 /// <summary>
 /// Turning these switches off lets System.IO accept the \\?\ prefixed paths that LongPath builds,
 /// so deep install trees are not cut off by the classic path length limit.
 /// </summary>
 static OneClick(){ AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling",false); AppContext.SetSwitch("Switch.System.IO.BlockLongPaths",false); }
 /// <summary>
 /// Where the separator is '\', LongPath and ShellPath undo each other: C:\A becomes \\?\C:\A and
 /// back. Elsewhere the prefix does not exist, and LongPath leaves the path as it is. Paths leaving
 /// Install are stripped with ShellPath before reaching the shortcut, the registry or Process.Start.
 /// </summary>
 static string LongPath(string p){return Path.DirectorySeparatorChar!='\\'||p.StartsWith(@"\\?\")?p:@"\\?\"+p;}
 static string ShellPath(string p){return p.StartsWith(@"\\?\")?p.Substring(4):p;}
 static Stream Resource(string name){var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name); if(s==null) throw new Exception("Thiếu dữ liệu bộ cài."); return s;}
 /// <summary>
 /// Lowercase hex without dashes, so the result compares directly with PayloadHash and the manifest
 /// values. It reads from the stream's current position to its end.
 /// </summary>
 static string Hash(Stream s){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Keys are relative paths using '/' separators, and values are the expected SHA-256 hex of each
 /// file.
 /// </summary>
 static Dictionary<string,string> Manifest(){using(var r=new StreamReader(Resource("manifest.json")))return new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(r.ReadToEnd());}
 public static bool VerifyPayload(){using(var s=Resource("payload.zip"))return Hash(s)==PayloadHash;}
 /// <summary>
 /// Returns false at the first missing or mismatched file. Extra files under root are never
 /// examined, and an empty manifest yields true.
 /// </summary>
 public static bool VerifyFiles(string root){
  foreach(var f in Manifest()){var p=SafeChild(root,f.Key); if(!File.Exists(p)) return false; using(var s=File.OpenRead(p)) if(Hash(s)!=f.Value) return false;}
  return true;
 }
 /// <summary>
 /// Adding the trailing separator stops C:\R from matching C:\R2\x. A relative part that climbs
 /// out, such as "a/../../x" under C:\R resolving to C:\x, throws. So does an absolute one, because
 /// Path.Combine then returns it unchanged.
 /// </summary>
 static string SafeChild(string root,string relative){
  root=Path.GetFullPath(ShellPath(root)).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
  string candidate=Path.GetFullPath(Path.Combine(root,relative));
  if(!candidate.StartsWith(root,StringComparison.OrdinalIgnoreCase)) throw new Exception("Đường dẫn trong gói cài không hợp lệ.");
  return LongPath(candidate);
 }
 /// <summary>
 /// Returns the plain path of the installed version folder. Passing a null desktop means the user's
 /// real Desktop plus startup migration. Progress runs from 0 to 65 during extraction, then jumps
 /// to 100.
 /// </summary>
 public static string Install(string managed,string desktop,Action<int> progress){
  // Combining with "." drops a trailing separator, so the parent check before the stage is
  // deleted still matches managed.
  managed=Path.GetFullPath(Path.Combine(managed,"."));
  Directory.CreateDirectory(managed);
  var root=new DirectoryInfo(managed);
  // A junction or symlink as the install root would redirect every later write, so it is refused
  // before anything is created inside.
  if((root.Attributes&FileAttributes.ReparsePoint)!=0)throw new Exception("Thư mục cài đặt không hợp lệ.");
  if(!VerifyPayload())throw new Exception("Tệp cài đặt bị hỏng. Hãy tải lại bộ EXE.");
  string target=SafeChild(managed,"9.5.0");
  // An intact existing 9.5.0 folder is reused as is. Only the shortcut and startup entry are
  // refreshed.
  if(Directory.Exists(target)&&VerifyFiles(target)){DesktopShortcut.Create(ShellPath(target),desktop);if(desktop==null)Startup.MigrateEnabledStartup(ShellPath(target));if(progress!=null)progress(100);return ShellPath(target);}
  // A damaged existing folder is left untouched. A fresh repair folder name gives Directory.Move
  // an unused destination.
  if(Directory.Exists(target))target=SafeChild(managed,"9.5.0-repair-"+Guid.NewGuid().ToString("N"));
  string stage=SafeChild(managed,"stage-"+Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(stage);
  try{
   using(var payload=Resource("payload.zip"))using(var zip=new ZipArchive(payload,ZipArchiveMode.Read)){
    // Example: with total 200 bytes, after a 50-byte entry progress is 50*65/200 = 16. Math.Max
    // avoids dividing by zero for an archive of empty files.
    long total=zip.Entries.Sum(e=>e.Length);long done=0;
    foreach(var entry in zip.Entries){
     string path=SafeChild(stage,entry.FullName);
     // Entries whose Name is empty end in a separator and stand for directories.
     if(string.IsNullOrEmpty(entry.Name)){Directory.CreateDirectory(path);continue;}
     Directory.CreateDirectory(Path.GetDirectoryName(path));
     // CreateNew makes a second entry with the same path throw instead of overwriting the first.
     using(var inp=entry.Open())using(var outp=new FileStream(path,FileMode.CreateNew,FileAccess.Write))inp.CopyTo(outp);
     done+=entry.Length;if(progress!=null)progress((int)(done*65/Math.Max(total,1)));
    }
   }
   // Tried newest first, and the first hash match wins.
   string[] sources={"9.4.0","9.3.0","9.2.0"};
   foreach(var entry in Manifest()){
    string dst=SafeChild(stage,entry.Key);
    // Files the payload already supplied are kept; only the gaps are filled from older versions.
    if(File.Exists(dst))continue;
    bool copied=false;
    foreach(string version in sources){
     string src=SafeChild(managed,version);
     if(!Directory.Exists(src)||(File.GetAttributes(src)&FileAttributes.ReparsePoint)!=0)continue;
     string item=src;bool safeChain=true;
     // Walking one component at a time means a reparse point at any level of an older version's
     // tree skips that version rather than following the link.
     foreach(string part in entry.Key.Split('/')){
      item=SafeChild(item,part);
      if((!Directory.Exists(item)&&!File.Exists(item))||(File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0){safeChain=false;break;}
     }
     if(!safeChain||!File.Exists(item))continue;
     using(var sourceStream=File.OpenRead(item)) if(Hash(sourceStream)!=entry.Value)continue;
     Directory.CreateDirectory(Path.GetDirectoryName(dst));
     File.Copy(item,dst,false);copied=true;break;
    }
    // A single manifest file found in no older version aborts the whole install. The finally block
    // then removes the stage.
    if(!copied)throw new Exception("Cần bản chính thức 9.2–9.4 còn nguyên vẹn. Hãy dùng bộ cài đầy đủ 9.5.");
   }
   // This repeats the check over both extracted and copied files, so the folder is moved only when
   // it matches the manifest completely.
   if(!VerifyFiles(stage))throw new Exception("Kiểm tra dữ liệu cài đặt thất bại.");
   // Confirms stage and target are still direct children of managed before the rename.
   if(stage!=SafeChild(managed,Path.GetFileName(stage))||target!=SafeChild(managed,Path.GetFileName(target))||(new DirectoryInfo(stage).Attributes&FileAttributes.ReparsePoint)!=0)throw new Exception("Đường dẫn cài đặt không an toàn.");
   Directory.Move(stage,target);
  }finally{ if(Directory.Exists(stage)&&(new DirectoryInfo(stage).Attributes&FileAttributes.ReparsePoint)==0&&Directory.GetParent(ShellPath(stage)).FullName.Equals(managed,StringComparison.OrdinalIgnoreCase)&&Path.GetFileName(stage).StartsWith("stage-")) Directory.Delete(stage,true); }
  // Target may be a repair folder, and the shortcut and autostart entry then point there.
  DesktopShortcut.Create(ShellPath(target),desktop);if(desktop==null)Startup.MigrateEnabledStartup(ShellPath(target));
  if(progress!=null)progress(100);
  return ShellPath(target);
 }
 /// <summary>
 /// Exit codes: 0 for success, 1 for a failed payload check or any exception, 2 when
 /// --verify-install finds a file mismatch. A shortcut mismatch there throws and yields 1.
 /// </summary>
 [STAThread] static int Main(string[] args){
  try{
   if(args.Length==1&&args[0]=="--verify-payload")return VerifyPayload()?0:1;
   if(args.Length==3&&args[0]=="--install-test"){Console.WriteLine(Install(args[1],args[2],null));return 0;}
   if(args.Length==3&&args[0]=="--verify-install"){if(!VerifyFiles(args[1]))return 2;DesktopShortcut.Verify(args[1],args[2]);return 0;}
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  if(args.Length==2&&args[0]=="--render-test"){
   // The form is shown far off screen, and DoEvents lets it lay out before DrawToBitmap captures
   // it into the given image file.
   using(var form=new InstallForm()){form.ShowInTaskbar=false;form.StartPosition=FormStartPosition.Manual;form.Location=new Point(-20000,-20000);form.Show();Application.DoEvents();using(Bitmap bmp=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(bmp,new Rectangle(0,0,form.Width,form.Height));bmp.Save(args[1]);}form.Close();}
  }else Application.Run(new InstallForm());
  return 0;
  }catch(Exception ex){Console.Error.WriteLine(ex.Message);if(args.Length==0)MessageBox.Show(ex.Message,"SYVOTIA");return 1;}
 }
}
sealed class InstallForm:Form{
 /// <summary>
 /// Stays null until an install succeeds. After that, the button opens the app instead of
 /// installing again.
 /// </summary>
 string installedRoot;
 Label status=new Label();ProgressBar bar=new ProgressBar();Button install=new Button();
 public InstallForm(){
  Text="Cập nhật SYVOTIA 9.5.0";ClientSize=new Size(620,350);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;
  Font=new Font("Segoe UI",10);BackColor=Color.FromArgb(16,20,33);ForeColor=Color.FromArgb(236,241,248);
  Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
  // Image.FromStream needs its stream alive, so the logo is copied into a new Bitmap before the
  // stream and source image are disposed.
  using(Stream logo=Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))using(Image image=Image.FromStream(logo))Controls.Add(new PictureBox{Image=new Bitmap(image),SizeMode=PictureBoxSizeMode.Zoom,Location=new Point(26,22),Size=new Size(76,76)});
  Controls.Add(new Label{Text="SYVOTIA",Location=new Point(116,29),AutoSize=true,Font=new Font("Segoe UI",24,FontStyle.Bold)});
  Controls.Add(new Label{Text="9.5.0 · Modem / SMS / OTP",Location=new Point(119,77),AutoSize=true,ForeColor=Color.FromArgb(148,166,189)});
  Controls.Add(new Label{Text="Cập nhật cho tài khoản Windows hiện tại",Location=new Point(28,132),AutoSize=true});
  Controls.Add(new Label{Text="Thoát SYVOTIA và APIGSM trước khi cài đặt.\nBạn có thể sử dụng modem trên máy mà không cần key.",Location=new Point(28,164),AutoSize=true,ForeColor=Color.FromArgb(148,166,189)});
  bar.SetBounds(28,224,564,14);Controls.Add(bar);
  status.SetBounds(28,249,564,37);status.Text="Cần bản chính thức 9.2–9.4 đã cài. Nếu thiếu, dùng bộ cài đầy đủ.";Controls.Add(status);
  install.Text="Cập nhật SYVOTIA";install.SetBounds(28,298,220,36);install.BackColor=Color.FromArgb(173,157,255);install.ForeColor=Color.FromArgb(16,20,33);install.FlatStyle=FlatStyle.Flat;install.Click+=RunInstall;Controls.Add(install);
 }
 void RunInstall(object sender,EventArgs e){
  if(installedRoot!=null){OpenApp();return;}
  // Only processes in the current session block the install, so other users' running copies are
  // ignored.
  var running=new[]{"APIGSM","SYVOTIA"}.Any(name=>Process.GetProcessesByName(name).Any(p=>p.SessionId==Process.GetCurrentProcess().SessionId));
  if(running){status.Text="Đóng ứng dụng modem đang chạy rồi bấm Cập nhật.";return;}
  install.Enabled=false;status.Text="Đang cài đặt và xác minh các tệp...";
  var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SYVOTIA");
  var worker=new System.ComponentModel.BackgroundWorker{WorkerReportsProgress=true};
  // Runs on a worker thread. ReportProgress raises ProgressChanged on the UI thread, where the bar
  // is updated.
  worker.DoWork+=delegate{installedRoot=OneClick.Install(root,null,p=>worker.ReportProgress(p));};
  // Clamped because ProgressBar throws for values outside its 0–100 range.
  worker.ProgressChanged+=(s,a)=>bar.Value=Math.Max(0,Math.Min(100,a.ProgressPercentage));
  // On failure installedRoot is reset so the next click retries the install rather than opening a
  // missing app.
  worker.RunWorkerCompleted+=(s,a)=>{install.Enabled=true;if(a.Error!=null){installedRoot=null;status.Text="Chưa hoàn tất: "+a.Error.Message;}else{bar.Value=100;status.Text="Đã cài xong. Biểu tượng SYVOTIA đã có trên Desktop.";install.Text="Mở SYVOTIA";OpenApp();}};
  worker.RunWorkerAsync();
 }
 /// <summary>
 /// A launch failure only updates the status text, because the install itself already succeeded.
 /// </summary>
 void OpenApp(){try{Process.Start(new ProcessStartInfo(Path.Combine(installedRoot,"SYVOTIA.exe")){UseShellExecute=true,WorkingDirectory=installedRoot});}catch(Exception e){status.Text="Mở SYVOTIA từ Desktop. "+e.Message;}}
}
static partial class DesktopShortcut{
 /// <summary>
 /// With InterfaceIsIUnknown the method order defines the vtable slots, so methods must not be
 /// reordered or removed.
 /// </summary>
 [ComImport,Guid("000214F9-0000-0000-C000-000000000046"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]interface IShellLinkW{
  void GetPath([Out,MarshalAs(UnmanagedType.LPWStr)]StringBuilder path,int count,IntPtr data,uint flags);
  void GetIDList(out IntPtr list);void SetIDList(IntPtr list);
  void GetDescription([Out,MarshalAs(UnmanagedType.LPWStr)]StringBuilder text,int count);
  void SetDescription([MarshalAs(UnmanagedType.LPWStr)]string text);
  void GetWorkingDirectory([Out,MarshalAs(UnmanagedType.LPWStr)]StringBuilder path,int count);void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)]string path);
  void GetArguments([Out,MarshalAs(UnmanagedType.LPWStr)]StringBuilder text,int count);void SetArguments([MarshalAs(UnmanagedType.LPWStr)]string text);
  void GetHotkey(out short value);void SetHotkey(short value);void GetShowCmd(out int value);void SetShowCmd(int value);
  void GetIconLocation([Out,MarshalAs(UnmanagedType.LPWStr)]StringBuilder path,int count,out int index);void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)]string path,int index);
  void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)]string path,uint reserved);void Resolve(IntPtr window,uint flags);
  void SetPath([MarshalAs(UnmanagedType.LPWStr)]string path);
 }
 /// <summary>
 /// Overwrites any existing SYVOTIA.lnk and throws if SYVOTIA.exe is absent from root.
 /// </summary>
 public static string Create(string root,string desktop=null){
  root=Path.GetFullPath(root);
  string target=Path.Combine(root,"SYVOTIA.exe");
  if(!File.Exists(target))throw new Exception("Không tìm thấy SYVOTIA.exe.");
  if(desktop==null)desktop=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
  if(string.IsNullOrEmpty(desktop))throw new Exception("Không tìm thấy Desktop.");
  Directory.CreateDirectory(desktop);
  string link=Path.Combine(desktop,"SYVOTIA.lnk");
  object com=new ShellLink();
  try{
  IShellLinkW shellLink=(IShellLinkW)com;
  shellLink.SetPath(target);shellLink.SetWorkingDirectory(root);shellLink.SetArguments("");shellLink.SetIconLocation(target,0);shellLink.SetDescription("SYVOTIA — SMS / OTP");shellLink.SetShowCmd(1);
  ((IPersistFile)com).Save(link,true);
  // The file's presence is checked after Save to confirm the shortcut was actually written.
  if(!File.Exists(link))throw new Exception("Chưa tạo được biểu tượng SYVOTIA trên Desktop.");
  return link;
  }finally{if(Marshal.IsComObject(com))Marshal.FinalReleaseComObject(com);}
 }
 /// <summary>
 /// Loads the desktop shortcut and throws unless its target, working directory and icon match
 /// root's SYVOTIA.exe with icon index 0. Comparisons ignore case.
 /// </summary>
 public static void Verify(string root,string desktop){
  root=Path.GetFullPath(root);
  object com=new ShellLink();
  try{
  ((IPersistFile)com).Load(Path.Combine(desktop,"SYVOTIA.lnk"),0);
  var link=(IShellLinkW)com;
  var path=new StringBuilder(2048);link.GetPath(path,path.Capacity,IntPtr.Zero,4);
  var work=new StringBuilder(2048);link.GetWorkingDirectory(work,work.Capacity);
  var icon=new StringBuilder(2048);int index;link.GetIconLocation(icon,icon.Capacity,out index);
  string target=Path.Combine(root,"SYVOTIA.exe");
  if(!string.Equals(path.ToString(),target,StringComparison.OrdinalIgnoreCase)||!string.Equals(work.ToString(),root,StringComparison.OrdinalIgnoreCase)||!string.Equals(icon.ToString(),target,StringComparison.OrdinalIgnoreCase)||index!=0)throw new Exception("Shortcut target, working directory or icon is incorrect.");
  }finally{if(Marshal.IsComObject(com))Marshal.FinalReleaseComObject(com);}
 }
}
static class Startup {
 /// <summary>
 /// Only rewrites an existing value of the exact form "\"...\SYVOTIA.exe\" --agent-center
 /// --resume". An absent or differently shaped entry is left alone, so autostart is never newly
 /// enabled here.
 /// </summary>
 public static void MigrateEnabledStartup(string newRoot){
  using(var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",true)){
   if(key==null)return;
   var old=key.GetValue("SYVOTIAAgent") as string;
   if(string.IsNullOrEmpty(old))return;
   const string suffix=@""" --agent-center --resume";
   if(!old.StartsWith("\"")||!old.EndsWith(suffix,StringComparison.OrdinalIgnoreCase))return;
   // Drops the leading quote and the suffix, which begins with the closing quote. For
   // "\"C:\Old\SYVOTIA.exe\" --agent-center --resume" this yields C:\Old\SYVOTIA.exe.
   string oldPath=old.Substring(1,old.Length-1-suffix.Length);
   if(!string.Equals(Path.GetFileName(oldPath),"SYVOTIA.exe",StringComparison.OrdinalIgnoreCase))return;
   key.SetValue("SYVOTIAAgent",@""""+Path.Combine(newRoot,"SYVOTIA.exe")+suffix,Microsoft.Win32.RegistryValueKind.String);
  }
 }
}
