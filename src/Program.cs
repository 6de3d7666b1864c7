/*
 * Entry point that chooses a mode from the first argument: self-test, a diagnostic JSON dump, a
 * preview render, or the normal tray window. The normal window is limited to one instance per
 * Windows user by a named mutex. A second named event lets another process ask the running window
 * to exit. Crashes in any mode are written to a text file in the data directory.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
namespace Evrinor
{
    static class Program
    {
        [DllImport("user32.dll", EntryPoint="SetProcessDPIAware")]
        static extern bool SetProcessDPIAware();
        /// <summary>
        /// The current user's SID is part of the name, so each user has a separate exit event in
        /// the local session namespace.
        /// </summary>
        internal static string EventName { get { return "Local\\EVRINOR_PC_EXIT_"+UserKey; } }
        /// <summary>
        /// The user's SID, or the user's name where the runtime gives no SID (Mono throws).
        /// </summary>
        static string UserKey { get { try { return System.Security.Principal.WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { return Environment.UserName; } } }
        [STAThread] static int Main(string[] args)
        {
            // Errors while writing the crash file are swallowed so the handler itself cannot
            // throw.
            AppDomain.CurrentDomain.UnhandledException += (s,e)=>{try{Directory.CreateDirectory(Product.DataDirectory);File.WriteAllText(Path.Combine(Product.DataDirectory,"last-error.txt"),e.ExceptionObject.GetType().FullName+"\n"+e.ExceptionObject);}catch{}};
            if(args.Length>0 && args[0]=="--self-test")return SelfTests.Run(args.Length>1?args[1]:null);
            if(args.Length>0 && args[0]=="--diagnose")
            {
                try
                {
                    // Runs the async calls synchronously; a failure in any of them makes the
                    // process exit with code 1.
                    var c=new MediaController();var state=c.Refresh().GetAwaiter().GetResult();
                    var phones=BluetoothLink.Phones().GetAwaiter().GetResult();
                    var json=Json.Encode(new{version=Product.Version,mediaSessions=c.Players.Count,mediaAvailable=state.Available,pairedDevices=phones.Count,windows=Environment.OSVersion.VersionString});
                    // The JSON is written only when a path follows the flag, but the exit code is
                    // 0 either way.
                    if(args.Length>1)File.WriteAllText(args[1],json);return 0;
                }catch{return 1;}
            }
            // Set before any form is created so that scaling applies to every window.
            try{SetProcessDPIAware();}catch{}
            Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
            if(args.Length>1 && args[0]=="--render-preview"){using(var frm=new MainForm(true)){frm.RenderPreview(args[1]);}return 0;}
            bool created;
            using(var single=new Mutex(true,"Local\\EVRINOR_PC_"+UserKey,out created))
            {
                // When another instance for this user already owns the mutex, this one shows a
                // message and exits with code 0.
                if(!created){MessageBox.Show("유메로가 이미 실행 중입니다. 오른쪽 아래 알림 영역의 U 아이콘을 눌러 주세요.","EVRINOR");return 0;}
                using(var exitEvent=new EventWaitHandle(false,EventResetMode.AutoReset,EventName))
                using(var form=new MainForm(false))
                {
                    // The callback runs on a thread-pool thread, so it marshals Exit onto the UI
                    // thread. It fires only once, and errors such as a form that is already gone
                    // are ignored.
                    var wait=ThreadPool.RegisterWaitForSingleObject(exitEvent,(s,timeout)=>{try{form.BeginInvoke((Action)form.Exit);}catch{}},null,-1,true);
                    // The form still has to be shown once so it gets its handle, and it is hidden
                    // only after that.
                    if(args.Length>0 && args[0]=="--tray")form.Shown+=(s,e)=>form.Hide();
                    Application.Run(form);
                    wait.Unregister(null);
                }
                return 0;
            }
        }
    }
}
