/*
 * Runs a single-instance Windows Forms updater that verifies a signed manifest, downloads the
 * files that differ, installs them under a rollback journal and then starts the game. Main holds
 * an exclusive lock file in the state folder for the form's whole lifetime. The form's Shown event
 * runs Check, which replays any interrupted install, verifies the manifest and fills the shared
 * release and changes fields. Install then runs InstallFiles on a worker thread, and every
 * manifest path passes through Target before use. Command-line flags choose between interactive
 * use, a check-only run that writes a result file, and an update-only run that installs and exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class UpdateForm : Form
{
    /// <summary>
    /// The manifest, signature and file blobs are appended directly to this base, so it must end
    /// with a slash.
    /// </summary>
    static readonly string Endpoint=System.Configuration.ConfigurationManager.AppSettings["Endpoint"]??"https://updates.example/static/client-updates/v2/";
    readonly string root;
    readonly Label status;
    readonly ProgressBar progress;
    readonly Button action;
    readonly Button cancel;
    /// <summary>
    /// The same 32 MiB cap that Fetch applies to the manifest.
    /// </summary>
    readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=32*1024*1024};
    /// <summary>
    /// release holds the verified manifest from the last successful Check and is null before that
    /// or after any failure; changes lists its entries whose file on disk differs.
    /// </summary>
    Release release;
    List<Entry> changes;
    /// <summary>
    /// busy blocks closing the window while work runs; ready makes the action button launch the
    /// game.
    /// </summary>
    bool busy,ready;
    readonly bool checkOnly;
    readonly bool updateOnly;
    /// <summary>
    /// Holds downloads, backups, the journal, result files and the lock file created in Main.
    /// </summary>
    string State{get{return Path.Combine(root,".renmetra-update");}}
    /// <summary>
    /// Maps each relative path to whether a file existed there before installing; while it exists,
    /// an install may be half-applied.
    /// </summary>
    string Journal{get{return Path.Combine(State,"pending.json");}}
    public UpdateForm(bool check)
    {
        root=AppDomain.CurrentDomain.BaseDirectory;
        status=new Label{Left=24,Top=24,Width=500,Height=70};
        progress=new ProgressBar{Left=24,Top=102,Width=490,Height=20};
        action=new Button{Left=300,Top=140,Width=130,Height=32,Text="Kiểm tra lại"};
        cancel=new Button{Left=440,Top=140,Width=75,Height=32,Text="Đóng"};
        // Update-only is read from the process arguments here, while check-only is passed in by
        // Main.
        updateOnly=Environment.GetCommandLineArgs().Contains("--update-only");
        Text="Tình Kiếm · Cập nhật trò chơi"; ClientSize=new System.Drawing.Size(540,195);
        FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen;
        Controls.AddRange(new Control[]{status,progress,action,cancel});
        cancel.Click+=delegate{Close();};
        // The button's meaning follows state: launch when ready, check when no verified release is
        // held, otherwise install.
        action.Click+=async delegate{if(ready){Launch();return;} if(release==null){await Check();} else {await Install();}};
        Shown+=async delegate{await Check();};
        // While busy, closing is refused, so a worker task is never cut off by the window closing;
        // the check-only path clears busy before calling Close.
        FormClosing+=delegate(object s,FormClosingEventArgs e){if(busy)e.Cancel=true;};
        checkOnly=check;
    }
    void SetBusy(bool value){busy=value;action.Enabled=!value;cancel.Enabled=!value;}
    /// <summary>
    /// Say and Percent are called from worker threads, so they re-invoke themselves on the UI
    /// thread; Percent clamps to 0..100.
    /// </summary>
    void Say(string value){if(InvokeRequired){Invoke(new Action<string>(Say),value);return;}status.Text=value;}
    void Percent(int value){if(InvokeRequired){Invoke(new Action<int>(Percent),value);return;}progress.Value=Math.Max(0,Math.Min(100,value));}
    /// <summary>
    /// Lowercase hex without dashes, matching the 64-character lowercase form that IsHash requires
    /// of manifest hashes.
    /// </summary>
    string Hash(string file){using(SHA256 h=SHA256.Create())using(FileStream s=File.OpenRead(file))return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
    static bool IsHash(string h){const string alphabet="0123456789abcdef"; return h!=null&&h.Length==64&&h.All(c=>alphabet.Contains(c));}
    /// <summary>
    /// Does nothing when the subfolder is absent and throws if it is a file or if the root,
    /// subfolder or config folder is a reparse point; otherwise it creates the config folder. It
    /// runs at startup, after installing, in Ready and in Launch.
    /// </summary>
    static void EnsureAutoConfigDirectory(string clientRoot)
    {
        string autoRoot=Path.Combine(clientRoot,"jxsj2Auto");
        if(File.Exists(autoRoot))throw new IOException("Đường dẫn AutoPK đang là tệp.");
        if(!Directory.Exists(autoRoot))return;
        string configRoot=Path.Combine(autoRoot,"config");
        foreach(string directory in new[]{clientRoot,autoRoot,configRoot})
        {
            if((File.Exists(directory)||Directory.Exists(directory))
               &&(File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0)
                throw new IOException("Thư mục AutoPK là liên kết.");
        }
        if(File.Exists(configRoot))throw new IOException("Đường dẫn cấu hình AutoPK đang là tệp.");
        Directory.CreateDirectory(configRoot);
    }
    string Target(string p)
    {
        // Only relative forward-slash paths are accepted: backslashes, a leading slash and colons
        // are rejected.
        if(string.IsNullOrEmpty(p)||p.Contains("\\")||p.StartsWith("/")||p.Contains(":"))throw new Exception("Đường dẫn cập nhật không hợp lệ.");
        var parts=p.Split('/');
        // Rejects empty segments such as "a//b", dot segments, and names ending in a dot or space.
        if(parts.Any(delegate(string s){return s=="."||s==".."||s.Length==0||s.EndsWith(".")||s.EndsWith(" ");}))throw new Exception("Đường dẫn cập nhật không hợp lệ.");
        string low=p.ToLowerInvariant();
        char[] invalid=Path.GetInvalidFileNameChars();
        // Lowercase comparison makes these checks case-insensitive. Anything under user/, the
        // state folder or the config folder, any plugincfg.ini, and the root config.ini are never
        // written.
        if(parts.Any(delegate(string part){return part.IndexOfAny(invalid)>=0;})
           ||low.StartsWith("user/")||low.StartsWith(".renmetra-update/")
           ||low.StartsWith("jxsj2auto/config/")||low.EndsWith("/plugincfg.ini")||low=="config.ini"||low=="plugincfg.ini")throw new Exception("Không cập nhật dữ liệu cá nhân: "+p);
        string f=Path.GetFullPath(Path.Combine(root,p.Replace('/',Path.DirectorySeparatorChar)));
        // The running updater's own executable can never be a target.
        if(string.Equals(f,typeof(UpdateForm).Assembly.Location,StringComparison.OrdinalIgnoreCase))throw new Exception("Không thể thay chương trình updater đang chạy.");
        if(!f.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new Exception("Đường dẫn không an toàn.");
        string cursor=f;
        // Walks from the target up to the install root, rejecting any existing component that is a
        // reparse point. With root C:\g\, cursor goes C:\g\a\b.dat, C:\g\a, C:\g (length 4, still
        // checked), then C:\ (length 3) ends the loop.
        while(cursor.Length>=root.TrimEnd('\\').Length)
        {
            if((File.Exists(cursor)||Directory.Exists(cursor))
               &&(File.GetAttributes(cursor)&FileAttributes.ReparsePoint)!=0)
                throw new Exception("Không hỗ trợ thư mục liên kết: "+p);
            cursor=Path.GetDirectoryName(cursor);
            if(cursor==null)break;
        }
        return f;
    }
    byte[] Fetch(string url,int max)
    {
        // Redirects are off, so a 3xx answer reaches the status check and is rejected there.
        HttpWebRequest r=(HttpWebRequest)WebRequest.Create(url); r.Timeout=30000; r.ReadWriteTimeout=30000; r.AllowAutoRedirect=false;
        using(HttpWebResponse v=(HttpWebResponse)r.GetResponse())using(Stream s=v.GetResponseStream())using(MemoryStream m=new MemoryStream())
        {
            if(v.StatusCode!=HttpStatusCode.OK)throw new Exception("Máy chủ cập nhật chưa sẵn sàng.");
            byte[] b=new byte[65536];int n;
            // The size is checked before each write, so reading stops once the total would pass
            // max, for example 8192 bytes for the signature.
            while((n=s.Read(b,0,b.Length))>0){ if(m.Length+n>max)throw new Exception("Dữ liệu cập nhật quá lớn.");m.Write(b,0,n);}
            return m.ToArray();
        }
    }
    /// <summary>
    /// FileMode.Create truncates any earlier partial file. A longer body throws as soon as it
    /// passes expected, and a shorter one throws afterwards: expected 1000, received 900, fails.
    /// </summary>
    void DownloadFile(string url,string destination,long expected)
    {
        HttpWebRequest r=(HttpWebRequest)WebRequest.Create(url); r.Timeout=30000; r.ReadWriteTimeout=60000; r.AllowAutoRedirect=false;
        using(HttpWebResponse v=(HttpWebResponse)r.GetResponse())using(Stream s=v.GetResponseStream())using(FileStream outStream=new FileStream(destination,FileMode.Create,FileAccess.Write,FileShare.None))
        {
            if(v.StatusCode!=HttpStatusCode.OK)throw new Exception("Máy chủ cập nhật chưa sẵn sàng.");
            byte[] b=new byte[1048576];long total=0;int n;
            while((n=s.Read(b,0,b.Length))>0){total+=n;if(total>expected)throw new Exception("Kích thước file không hợp lệ.");outStream.Write(b,0,n);}
            if(total!=expected)throw new Exception("Tải file chưa hoàn tất. Hãy thử lại.");
        }
    }
    /// <summary>
    /// The first pass validates every path and confirms each needed backup before anything is
    /// touched, so a missing backup aborts with no partial restore. True entries are copied back
    /// from backup and false entries, files the install created, are deleted. The journal is
    /// removed only after every entry succeeds, so a failure leaves it for the next run.
    /// </summary>
    void Recover()
    {
        if(!File.Exists(Journal))return;
        if(CoreRunning())throw new Exception("Hãy thoát game và AutoPK để khôi phục bản cập nhật chưa hoàn tất.");
        var old=json.Deserialize<Dictionary<string,bool>>(File.ReadAllText(Journal));
        foreach(var item in old)
        {
            Target(item.Key);
            if(item.Value&&!File.Exists(Path.Combine(State,"backup",item.Key.Replace('/',Path.DirectorySeparatorChar))))
                throw new Exception("Thiếu bản khôi phục: "+item.Key);
        }
        CheckWritable(old.Keys);
        foreach(var item in old)
        {
            string target=Target(item.Key),backup=Path.Combine(State,"backup",item.Key.Replace('/',Path.DirectorySeparatorChar));
            try
            {
                if(item.Value){Directory.CreateDirectory(Path.GetDirectoryName(target));File.Copy(backup,target,true);}
                else if(File.Exists(target))File.Delete(target);
            }
            catch(IOException e)
            {throw new IOException("Không khôi phục được "+item.Key+". Hãy đóng game, AutoPK rồi thử lại.",e);}
        }
        File.Delete(Journal);
    }
    /// <summary>
    /// Repeats Check's comparison against the current disk state; the length test comes first, so
    /// files are hashed only when their size matches.
    /// </summary>
    List<Entry> FindChanges(Release r)
    {
        var result=new List<Entry>();
        foreach(Entry f in r.files)
        {
            string path=Target(f.path);
            if(!File.Exists(path)||new FileInfo(path).Length!=f.size||Hash(path)!=f.sha256)result.Add(f);            
        }
        return result;
    }
    /// <summary>
    /// Opens each existing target for exclusive read/write and closes it at once, so locks and
    /// missing permissions surface before any file changes; missing targets pass.
    /// </summary>
    void CheckWritable(IEnumerable<string> paths)
    {
        foreach(string item in paths)
        {
            string target=Target(item);
            if(Directory.Exists(target))throw new IOException("Đường dẫn cần cài đang là thư mục: "+item);
            if(File.Exists(target))
            {
                try{using(new FileStream(target,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}}
                catch(IOException e){throw new IOException("Tệp đang được sử dụng: "+item+". Hãy đóng game, AutoPK rồi thử lại.",e);}
                catch(UnauthorizedAccessException e){throw new IOException("Không có quyền thay tệp: "+item+". Hãy kiểm tra quyền ghi của thư mục game.",e);}
            }
        }
    }
    async Task Check()
    {
        SetBusy(true);ready=false;release=null;Say("Đang kiểm tra phiên bản…");
        // Any failure, including recovery, signature or path errors, clears release so the next
        // press checks again; in check-only mode it writes an ERROR line and closes. The finally
        // clears busy only if no branch did.
        try
        {
            await Task.Run(delegate{Recover();
                // The tick count makes each request URL distinct.
                byte[] manifestBytes=Fetch(Endpoint+"manifest.json?t="+DateTime.UtcNow.Ticks,32*1024*1024);
                byte[] sig=Fetch(Endpoint+"manifest.sig?t="+DateTime.UtcNow.Ticks,8192);
                using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp=false;
                    using(StreamReader reader=new StreamReader(typeof(UpdateForm).Assembly.GetManifestResourceStream("public-key.xml")))rsa.FromXmlString(reader.ReadToEnd());
                    // The signature is verified over the raw bytes before they are parsed, using
                    // the key embedded as a resource.
                    if(!rsa.VerifyData(manifestBytes,CryptoConfig.MapNameToOID("SHA256"),sig))throw new Exception("Chữ ký bản cập nhật không hợp lệ.");
                }
                Release parsed=json.Deserialize<Release>(System.Text.Encoding.UTF8.GetString(manifestBytes));
                // Requires schema 1, a non-blank version and between 1 and 100000 files.
                if(parsed==null||parsed.schema!=1||string.IsNullOrWhiteSpace(parsed.version)||parsed.files==null||parsed.files.Length==0||parsed.files.Length>100000)throw new Exception("Danh sách cập nhật không hợp lệ.");
                var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);changes=new List<Entry>();
                foreach(Entry f in parsed.files)
                {
                    string path=Target(f.path);
                    // Target runs first, so an unsafe path throws before the duplicate test;
                    // duplicates are matched case-insensitively, and sizes must be between 0 and 8
                    // GiB.
                    if(!seen.Add(f.path)||!IsHash(f.sha256)||f.size<0||f.size>8L*1024*1024*1024)throw new Exception("Thông tin file không hợp lệ.");
                    if(!File.Exists(path)||new FileInfo(path).Length!=f.size||Hash(path)!=f.sha256)changes.Add(f);
                }
                // Because the set ignores case, "Game.exe" also satisfies this.
                if(!seen.Contains("game.exe"))throw new Exception("Bản cập nhật thiếu chương trình game.");
                // release is set only after every entry passed.
                release=parsed;
            });
            if(checkOnly){File.WriteAllText(Path.Combine(State,"check-result.txt"),"OK "+release.version+" changed="+changes.Count);SetBusy(false);Close();return;}
            // When nothing differs, Ready runs at once.
            if(changes.Count==0){SetBusy(false);Ready();return;}
            // Busy is cleared here because Install first checks running processes and sets busy
            // itself.
            if(updateOnly){SetBusy(false);await Install();return;}
            Say("Có phiên bản "+release.version+" ("+changes.Count+" file).\nCần cập nhật xong trước khi vào game.");action.Text="Cập nhật ngay";
        }
        catch(Exception e){release=null;Say("Không thể kiểm tra cập nhật.\n"+e.Message);action.Text="Thử lại";if(checkOnly){Directory.CreateDirectory(State);File.WriteAllText(Path.Combine(State,"check-result.txt"),"ERROR "+e.Message);SetBusy(false);Close();}}
        finally{if(busy)SetBusy(false);}
    }
    /// <summary>
    /// Returns true if any process with one of the listed names exists, disposing every Process
    /// object it got.
    /// </summary>
    bool CoreRunning()
    {
        foreach(string name in new[]{"game","game-core","jxsj2Auto"})
        {
            Process[] processes=Process.GetProcessesByName(name);
            try{if(processes.Length>0)return true;}finally{foreach(Process p in processes)p.Dispose();}
        }
        return false;
    }
    void InstallFiles()
    {
        if(CoreRunning())throw new Exception("Hãy thoát game và AutoPK trước khi cập nhật, rồi bấm thử lại.");
        Recover();
        // The change list is rebuilt because files may have changed since Check.
        changes=FindChanges(release);Directory.CreateDirectory(State);
        int done=0;
        foreach(Entry e in changes)
        {
            Say("Đang tải "+(++done)+"/"+changes.Count+": "+e.path);
            // Downloads are named by hash, so a verified file from an earlier attempt is reused
            // rather than downloaded again.
            string temp=Path.Combine(State,e.sha256+".download");
            if(!File.Exists(temp)||new FileInfo(temp).Length!=e.size||Hash(temp)!=e.sha256)DownloadFile(Endpoint+"files/"+e.sha256,temp,e.size);
            if(new FileInfo(temp).Length!=e.size||Hash(temp)!=e.sha256)throw new Exception("File tải về không toàn vẹn: "+e.path);
            // Downloads fill 0 to 80 percent: after 3 of 4 files, 3*80/4 = 60.
            Percent(done*80/changes.Count);
        }
        // Processes are checked again because they may have started during the downloads.
        if(CoreRunning())throw new Exception("Hãy thoát game và AutoPK trước khi thay file.");
        CheckWritable(changes.Select(delegate(Entry f){return f.path;}));
        // Recover at the start removes the journal; if one is present now, the step stops rather
        // than replace it.
        if(File.Exists(Journal))throw new IOException("Còn nhật ký cập nhật chưa khôi phục. Hãy đóng updater rồi mở lại.");
        Dictionary<string,bool> old=new Dictionary<string,bool>();
        foreach(Entry e in changes)
        {
            string target=Target(e.path);string backup=Path.Combine(State,"backup",e.path.Replace('/',Path.DirectorySeparatorChar));
            // Records whether a file existed, so a rollback can restore it or delete a newly added
            // one.
            old[e.path]=File.Exists(target);
            if(File.Exists(target)){Directory.CreateDirectory(Path.GetDirectoryName(backup));File.Copy(target,backup,true);}
        }
        // Written to a temporary file and moved, so the journal is either absent or complete.
        File.WriteAllText(Journal+".tmp",json.Serialize(old));File.Move(Journal+".tmp",Journal);
        try
        {
            foreach(Entry e in changes)
            {
                string target=Target(e.path);Directory.CreateDirectory(Path.GetDirectoryName(target));
                try{File.Copy(Path.Combine(State,e.sha256+".download"),target,true);}
                catch(IOException io){throw new IOException("Không thay được tệp: "+e.path+". Hãy đóng game, AutoPK rồi thử lại.",io);}
                // Each installed copy is hashed again after copying.
                if(Hash(target)!=e.sha256)throw new Exception("Không xác minh được file đã cài: "+e.path);
            }
            EnsureAutoConfigDirectory(root);
            // The journal is deleted only after every copy and the config folder step succeed.
            File.Delete(Journal);
        }
        catch(Exception e)
        {
            // On failure the journal is replayed; if that also fails, both messages are combined
            // and the journal stays for the next Recover, otherwise the original exception is
            // rethrown.
            try{Recover();}
            catch(Exception r){throw new IOException(e.Message+"\nKhôi phục còn dang dở: "+r.Message,e);}
            throw;
        }
        File.WriteAllText(Path.Combine(State,"version.txt"),release.version);Percent(100);
    }
    async Task Install()
    {
        // Running processes are reported here, on the UI thread, without entering the busy state.
        if(CoreRunning()){Say("Hãy thoát các cửa sổ game và AutoPK trước khi cập nhật, rồi bấm thử lại.");return;}
        SetBusy(true);
        try{await Task.Run(InstallFiles);SetBusy(false);Ready();}
        catch(Exception e){Say("Cập nhật chưa hoàn tất.\n"+e.Message);action.Text="Thử cập nhật lại";}
        finally{if(busy)SetBusy(false);}
    }
    void Ready()
    {
        EnsureAutoConfigDirectory(root);
        // In update-only mode the launch step runs at once.
        if(updateOnly){Launch();return;}
        ready=true;Say("Đã cập nhật phiên bản "+release.version+".\nBạn có thể vào game.");action.Text="Vào game";
    }
    void Launch()
    {
        try
        {
            EnsureAutoConfigDirectory(root);
            // Update-only runs write install-result.txt and close without starting the game.
            if(updateOnly){File.WriteAllText(Path.Combine(State,"install-result.txt"),"OK "+release.version);Close();return;}
            Process.Start(new ProcessStartInfo(Path.Combine(root,"game.exe"))
            {
                WorkingDirectory=root,
                Arguments=string.Join(" ",Environment.GetCommandLineArgs().Skip(1).Where(delegate(string a){return a!="--check-only";}).Select(delegate(string a){return "\""+System.Text.RegularExpressions.Regex.Replace(a,@"(\\*)(?=""|\z)","$1$1").Replace("\"","\\\"")+"\"";}).ToArray()),
                UseShellExecute=false
            });
            Close();
        }
        catch(Exception e){Say("Không mở được game: "+e.Message);release=null;ready=false;action.Text="Kiểm tra lại";}
    }
    [STAThread] static void Main(string[] args)
    {
        // Forces TLS 1.2 for every request this process makes.
        ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
        string root=AppDomain.CurrentDomain.BaseDirectory;
        // The config folder step runs before any window opens; failure shows a message and exits.
        try{EnsureAutoConfigDirectory(root);}
        catch(Exception e){MessageBox.Show("Không tạo được thư mục cấu hình AutoPK: "+e.Message,"Tình Kiếm");return;}
        Directory.CreateDirectory(Path.Combine(root,".renmetra-update"));
        // The lock file stays open with FileShare.None while the form runs, so a second instance
        // fails to open it and lands in the IOException handler.
        try{using(new FileStream(Path.Combine(root,".renmetra-update","lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))Application.Run(new UpdateForm(args.Contains("--check-only")));}
        catch(IOException){MessageBox.Show("Một cửa sổ cập nhật đang chạy. Hãy chờ cửa sổ đó hoàn tất.","Tình Kiếm");}
    }
}
