/*
 * Runs a borderless Windows Forms wizard that updates the firmware of a power-delivery controller
 * through the Flash interop class. A click on the update button checks the OS version and the AC
 * and battery state on the UI thread. If any check fails, it starts a watcher thread that
 * re-enables the button once power recovers. Otherwise it starts a flash thread, which stops the
 * listed services, reads the device versions, unpacks fw.zip, picks a matching image, then runs
 * and polls the update and records the outcome in a registry status value. The shared flags and
 * counters connect the UI thread with these worker threads, and every UI change from a worker goes
 * through Invoke; formclose tells the workers that the window is gone.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Management;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Drawing;
using Microsoft.Win32;
using Ionic.Zip;


namespace FenteDex
{
    /// <summary>
    /// Every position and size comes from a 1470 x 1221 design canvas, scaled to the width the form
    /// has after InitializeComponent.
    /// </summary>
    public class Form1 : Form
    {
        #region -API-  
        /// <summary>
        /// With ReleaseCapture, these make a press on the form body act as a press on the title
        /// bar, so the borderless window can be dragged.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        [DllImportAttribute("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImportAttribute("user32.dll")]
        public static extern bool ReleaseCapture();
        #endregion

        #region -Function-
        /// <summary>
        /// Passed by ref to GetSystemPowerStatus, so its field order and sizes must match the
        /// native structure exactly.
        /// </summary>
        public struct _SYSTEM_POWER_STATUS{
            public byte ACLineStatus;
            public byte BatteryFlag;
            public byte BatteryLifePercent;
            public byte Reserved1;
            public int BatteryLifeTime;
            public int BatteryFullLifeTime;
        }
        /// <summary>
        /// Declared void, so a failing call gives no signal; a zero-filled structure then reads as
        /// AC line status 0, which the power checks treat as unplugged.
        /// </summary>
        [DllImport("kernel32")]
        static extern void GetSystemPowerStatus(ref _SYSTEM_POWER_STATUS systemPowerStatus);
        #endregion
        #region -Parameter-
        /// <summary>
        /// The form size at construction time, used by locationPoint and adjustSize as the scale
        /// base.
        /// </summary>
        private int backgroundWidth;
        private int backgroundHeight;
        /// <summary>
        /// Each watcher thread is checked with IsAlive before it is started, so repeated clicks
        /// reuse a running watcher instead of starting another.
        /// </summary>
        private System.Threading.Thread flashthread, checkacthread, checkbatterythread,updatethread, startservciethread;
        /// <summary>
        /// Set on close and polled by the watcher loops; complete, abort and checkrecover return
        /// early once it is set, so they never Invoke on a closed window.
        /// </summary>
        private bool formclose;
        // Writelog is called from the UI, flash and update threads; one line is written at a time.
        private static readonly object loglock = new object();
        /// <summary>
        /// True only between StopService and StartService, so closing the window restarts the
        /// services only after they were stopped.
        /// </summary>
        private bool stopservice;
        private int venderID,venderPDid;
        private bool readmuxsuccess;
        private int mux_retry_count;
        /// <summary>
        /// File names are appended straight onto this, so it has to end with a directory separator.
        /// </summary>
        private string exepath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        #region -mydll-
        /// <summary>
        /// Neither flag is reset, so within one window only the first flash run can start from a
        /// clean state.
        /// </summary>
        private bool InitialSuccess, flashSuccess;
        private int flashnum;
        private string Productname = "";
        private string fwverion = "";
        private string new_fwversion = "";
        /// <summary>
        /// Set when no image is chosen; Form1_DrawFinish then shows the latest-version text instead
        /// of the flash-finished text.
        /// </summary>
        private bool isLatestVersion;

        private string pdicverion = "";
        private string pddevice = "";
        private string muxicversion = "";
        private string kb_ledconfig = "";
        private string ledconfig = "";
        private string[] Config_elements = { "0", "0" };
        private string backup_FW_version = "";
        private string backup_kb_ledconfig = "";

        /// <summary>
        /// Overall percentage sent to the progress bar, 0 to 100; the polling loop ends once it
        /// reaches 90.
        /// </summary>
        private int progress;
        /// <summary>
        /// A field and not a local because the Task.Run lambda in the polling loop reads it when it
        /// runs.
        /// </summary>
        private int tmpstatus;
        /// <summary>
        /// Shared by the initialization loop (limit 6) and the flash retry loop (limit 5). After
        /// six failed initializations the flash loop does not run at all and the run ends as a
        /// flash failure.
        /// </summary>
        private int ResetCount;
        /// <summary>
        /// Counts polls in a row with no change in status or progress reading; above 20 the current
        /// flash pass is given up.
        /// </summary>
        private int errorcount;
        private bool errorflag;
        /// <summary>
        /// The previous status and progress readings, kept across passes, so a change can be told
        /// from a stall.
        /// </summary>
        private int beforestatus;
        private int beforepsnt;

        /// <summary>
        /// Either a firmware file path or one of the sentinels "Already latest version" or "No file
        /// found!!", which FlashDevice compares by value.
        /// </summary>
        string path = "";
        bool EEPROM_presence;
        bool ALLOW_SAME_VERSION_REFLASH;
        string logpath = "";
        string logname = "";
        #endregion
        CommonFunctions common = new CommonFunctions();
        #endregion

        #region -Controls-
        private System.ComponentModel.IContainer components;
        private Label titleLabel;
        private Label contentLabel;
        private PictureBox illustrationPicture;
        private MyProgressBar myProgressBar1;
        private Label statusLabel;
        private PictureBox warningPicture;
        private Button updateButton;
        private Label flashend_label;
        private Label apphintlabel;
        private Label update_label;
        private Label check_PowerSourcelabel;
        private Label check_PowerLevellabel;
        private Button endbutton;
        private Label checkdevicefaillabel;
        private Label updatefileloselabel;
        private Label latestversionlabel;
        private Label appsupportlabel;
        private Label oslabel;
        #endregion


        /// <summary>
        /// Lays out the scaled controls and hides every state label until a click decides what to
        /// show. The window shape comes from the background image, because turquoise is both the
        /// back color and the transparency key.
        /// </summary>
        public Form1()
        {
            InitializeComponent();

            formclose = false;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            TransparencyKey = Color.Turquoise;
            BackColor = Color.Turquoise;
            // Keeps the canvas aspect ratio: a width of 735 gives 735 * 1221 / 1470 = 610 after
            // integer division.
            Height = Width * 1221 / 1470;
            WindowState = FormWindowState.Normal;
            TopMost = true;
            backgroundWidth = Width;
            backgroundHeight = Height;
            titleLabel.Font = new Font(titleLabel.Font.FontFamily, 10, GraphicsUnit.Point);
            contentLabel.Font = new Font(titleLabel.Font.FontFamily, 10, GraphicsUnit.Point);
            apphintlabel.Font = new Font(statusLabel.Font.FontFamily, 10, GraphicsUnit.Point);
            string status;
            // Reads the status value. If the PDFWVersion subkey is missing, OpenSubKey returns
            // null and the next call throws, so the catch creates the key with status "0".
            try
            {
                RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey("SOFTWARE\\BRIVERIA");
                RegistryKey key_quest = key.OpenSubKey("PDFWVersion", true);
                status = (string)key_quest.GetValue("status", "");
                key_quest.Close();
            }
            catch (Exception)
            {
                RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey("SOFTWARE\\BRIVERIA");
                key.CreateSubKey("PDFWVersion");
                RegistryKey key_quest = key.OpenSubKey("PDFWVersion", true);
                key_quest.SetValue("status", "0");
                status = (string)key_quest.GetValue("status", "");
                key_quest.Close();
            }

            // The value has to be an integer string; the registry writers in this form only store
            // numeric status strings.
            int intstatus = Int32.Parse(status);
            statusLabel.ForeColor = Color.FromArgb(0xf3, 0x00, 0x00);
            statusLabel.Text = "";
            statusLabel.Font = new Font(statusLabel.Font.FontFamily, 10, GraphicsUnit.Point);
            // With a 735 x 610 form, (112, 82) maps to (112 * 735 / 1470, 82 * 610 / 1221) = (56,
            // 40).
            titleLabel.Location = locationPoint(112, 82);
            contentLabel.Location = locationPoint(112, 224);
            illustrationPicture.Location = locationPoint(112, 430);
            apphintlabel.Location = locationPoint(112, 430 + illustrationPicture.Image.Height + 25);
            updateButton.Location = locationPoint(112 + illustrationPicture.Image.Width - updateButton.BackgroundImage.Width, 485 + illustrationPicture.Image.Height + 50);
            // This later assignment replaces the one above it and places the button 50 design
            // units below the hint label.
            updateButton.Location = locationPoint(112 + illustrationPicture.Image.Width - updateButton.BackgroundImage.Width, 450 + illustrationPicture.Image.Height + 25 + apphintlabel.Height + 50);
            illustrationPicture.Size = adjustSize(illustrationPicture.Image.Width, illustrationPicture.Image.Height);
            updateButton.Size = adjustSize(updateButton.BackgroundImage.Width, updateButton.BackgroundImage.Height);

            myProgressBar1.Location = locationPoint(112, 1021);
            warningPicture.Location = locationPoint(112, 450 + illustrationPicture.Image.Height + 25 + apphintlabel.Height + 50);
            myProgressBar1.Size = adjustSize(illustrationPicture.Image.Width, 82);
            warningPicture.Size = adjustSize(82, 82);
            myProgressBar1.Visible = false;
            statusLabel.Location = locationPoint(112, 1021 + updateButton.BackgroundImage.Height);
            warningPicture.Visible = false;
            updateButton.TabStop = false;
            updateButton.FlatStyle = FlatStyle.Flat;
            updateButton.FlatAppearance.BorderSize = 0;
            updateButton.Size = adjustSize(updateButton.BackgroundImage.Width, updateButton.BackgroundImage.Height);
            update_label.Visible = false;
            update_label.Font = new Font(statusLabel.Font.FontFamily, 10, GraphicsUnit.Point);
            update_label.Location = locationPoint(112, 430 + illustrationPicture.Image.Height + 25);

            flashend_label.Visible = false;
            flashend_label.Font = new Font(statusLabel.Font.FontFamily, 10, GraphicsUnit.Point);
            // Centers the label horizontally and keeps its designer Y position.
            flashend_label.Location = new Point((Width - flashend_label.Size.Width) / 2, flashend_label.Location.Y);

            check_PowerSourcelabel.Visible = false;
            check_PowerSourcelabel.ForeColor = Color.FromArgb(0xf3, 0x00, 0x00);
            check_PowerLevellabel.Visible = false;
            check_PowerLevellabel.ForeColor = Color.FromArgb(0xf3, 0x00, 0x00);
            endbutton.Visible = false;
            endbutton.Size = adjustSize(updateButton.BackgroundImage.Width, updateButton.BackgroundImage.Height);
            checkdevicefaillabel.Visible = false;
            checkdevicefaillabel.ForeColor = Color.FromArgb(0xf3, 0x00, 0x00);
            updatefileloselabel.Visible = false;
            updatefileloselabel.ForeColor = Color.FromArgb(0xf3, 0x00, 0x00);

            latestversionlabel.Visible = false;
            latestversionlabel.Font = new Font(statusLabel.Font.FontFamily, 10, GraphicsUnit.Point);

            oslabel.Visible = false;
            oslabel.ForeColor = Color.FromArgb(0xf3, 0x00, 0x00);

            appsupportlabel.Visible = false;
            appsupportlabel.ForeColor = Color.FromArgb(0xf3, 0x00, 0x00);

            // Load and FormClosed are wired here; the remaining handlers are wired in
            // InitializeComponent.
            Load += new System.EventHandler(this.Form1_Load);
            this.FormClosed += new FormClosedEventHandler(this.Form1_FormClosed);
        }

        /// <summary>
        /// Marks the window closed, so the power watchers end and nothing Invokes on it any more.
        /// Restarts the services only when StopService ran in this session, because StopService is
        /// what sets the flag.
        /// </summary>
        private void Form1_FormClosed(object s, FormClosedEventArgs e) {
            formclose = true;
            if (stopservice) {
                StartService();
            }
        }

        /// <summary>
        /// When the test-file marker exists in the current directory, the update starts as if the
        /// button had been clicked.
        /// </summary>
        public void Form1_Load(object s, System.EventArgs e)
        {
            if (File.Exists("TestFwFileName.txt")){
                updateButton.PerformClick();
            }
        }

        /// <summary>
        /// Runs on the UI thread through internal_complete. It swaps the progress view for the
        /// completion image, centered in the form, and shows the end button.
        /// </summary>
        private void Form1_DrawFinish()
        {
            if (isLatestVersion){
                latestversionlabel.Visible = true;
            }else{
                flashend_label.Visible = true;
            }
            update_label.Visible = false;
            contentLabel.Visible = false;
            myProgressBar1.Visible = false;
            endbutton.Visible = true;
            illustrationPicture.Image = FenteDex.Properties.Resources.briveria_rog_complete_icn;
            illustrationPicture.Size = adjustSize(illustrationPicture.Image.Size.Width, illustrationPicture.Image.Size.Height);
            illustrationPicture.Location = new Point( Width / 2 - illustrationPicture.Size.Width / 2, Height / 2 - illustrationPicture.Size.Height / 2);
            endbutton.Location = new Point((Width - endbutton.Size.Width) / 2, endbutton.Location.Y);
        }

        /// <summary>
        /// Integer arithmetic truncates, so a scaled point can be up to one pixel short.
        /// </summary>
        private Point locationPoint(int x, int y)
        {
            return new Point(x * backgroundWidth / 1470, y * backgroundHeight / 1221);
        }

        private Size adjustSize(int w, int h)
        {
            return new Size(w * backgroundWidth / 1470, h * backgroundHeight / 1221);
        }

        private void pictureclose_MouseLeave(object sender, EventArgs e)
        {
        }

        private void pictureclose_MouseEnter(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Only the left button starts a drag; other buttons are ignored.
        /// </summary>
        private void Form1_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Form1.ReleaseCapture();
                // Releasing the mouse capture first lets the system take over the press as a
                // caption drag.
                Form1.SendMessage(Handle, Form1.WM_NCLBUTTONDOWN, Form1.HT_CAPTION, 0);

            }
        }

        /// <summary>
        /// Sets formclose before Close so the worker threads stop invoking on the form.
        /// </summary>
        private void pictureclose_Click(object sender, EventArgs e)
        {
            formclose = true;
            Close();
        }

        private void updateButton_MouseEnter(object sender, EventArgs e)
        {
            updateButton.BackgroundImage = FenteDex.Properties.Resources.belvodex_btn_background_hover;
        }
        /// <summary>
        /// Asks WMI for the Win32_OperatingSystem Version string. Any query failure gives an empty
        /// string.
        /// </summary>
        private string GetOSVer()
        {
            string sOSVerionInfo = "";
            try
            {
                //creates a new ManagementObjectSearcher using the scope and query for the specified ManagementPath.
                ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
                //creates the ManagementScope for ManagementObject: cimv2
                ManagementScope managementScope = new ManagementScope("\\\\.\\ROOT\\cimv2");
                //The ManagementObjectSearcher type is used to retrieve a collection of management objects based on a specified query.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(managementScope, objectQuery);
                // Keeps the value from the last instance returned; a null Version gives an empty
                // string.
                foreach(ManagementObject mobj in searcher.Get()){
                    sOSVerionInfo = mobj["Version"] != null ? mobj["Version"].ToString() : string.Empty;
                }
                return sOSVerionInfo;
            }
            catch (Exception ex){
               return string.Empty;
            }
        }

        /// <summary>
        /// Runs the pre-flight checks and starts the flash thread. The registry status goes to "6"
        /// and a new timestamped log file is created on every click, even when a flash is already
        /// running.
        /// </summary>
        private void updateButton_Click(object sender, EventArgs e)
        {          
            writefw_status("6");
            logpath = "C:\\ProgramData\\BRIVERIA\\EvvoRoLog";
            logname = "\\EvvoRo_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";

            //Create log
            Directory.CreateDirectory(logpath);
            // File.Create returns an open stream; closing it at once lets Writelog reopen the file
            // in append mode.
            File.Create(logpath + logname).Close();
            Writelog(logpath + logname, "Tool Version : " + common.readversionini(exepath + "version.ini"));
            //////////////////////////取得系統資訊
            ManagementClass mo = new ManagementClass("Win32_BaseBoard");
            // Keeps the last baseboard instance; a null Product becomes "N/A", which later makes
            // flashtask_binpath's five-character Substring throw.
            foreach (ManagementObject MyMo in mo.GetInstances())
            {
                Productname = (MyMo["Product"] == null) ? "N/A" : MyMo["Product"].ToString();
            }
            Writelog(logpath + logname, "Product Name : " + Productname);
            ///////////////////////
            if (flashthread != null && flashthread.IsAlive)
            {
                // A second click during a flash returns here, after logging, without touching the
                // running thread.
                return;
            }

            ////////////////////////確認作業系統
            Writelog(logpath + logname, "GetOSVer: " + GetOSVer());
            // Version compares field by field and an absent build counts as lower, so "10.0.19045"
            // is greater than "10.0" and passes, while "10.0" itself or "6.1.7601" is refused.
            System.Version cv_osversion = new System.Version("10.0");
           
            Writelog(logpath + logname, "----------------------------- ");
            try {
                // An empty version, when the query fails, throws here and is refused below.
                System.Version osversion = new System.Version(GetOSVer());
                if (osversion.CompareTo(cv_osversion) <= 0)
                {
                    Writelog(logpath + logname, "OS is not support");
                    oslabel.Visible = true;
                    updateButton.Enabled = false;
                    updateButton.BackgroundImage = FenteDex.Properties.Resources.briveria_rog_btn_disable;
                    warningPicture.Visible = true;
                    oslabel.Location = new Point(warningPicture.Location.X + 5 + warningPicture.Width, warningPicture.Location.Y);
                    return;
                }
            }catch (Exception ex) {
                Writelog(logpath + logname, "OS is not support");
                oslabel.Visible = true;
                updateButton.Enabled = false;
                updateButton.BackgroundImage = FenteDex.Properties.Resources.briveria_rog_btn_disable;
                warningPicture.Visible = true;
                oslabel.Location = new Point(warningPicture.Location.X + 5 + warningPicture.Width, warningPicture.Location.Y);
                return;
            }
            


            ////////////////////////檢查AC
            _SYSTEM_POWER_STATUS status = new _SYSTEM_POWER_STATUS();
            // One sample taken at click time; the watcher threads take over if it fails.
            GetSystemPowerStatus(ref status);
            
			// Only an AC line status of exactly 1 passes; any other value blocks the update.
			if (status.ACLineStatus != 1) //check AC line status.
			{
				Writelog(logpath + logname, "Ensure that your computer is plugged to a power source.");
                // The watcher re-enables the button once power is back; the user must click again,
                // and every check runs anew.
                if (checkacthread == null || !checkacthread.IsAlive)
                {
                    checkacthread = new Thread(()=> { checkactask(); });
                    
                    checkacthread.Start();
                }
				check_PowerSourcelabel.Visible = true;
				updateButton.Enabled = false;
				updateButton.BackgroundImage = FenteDex.Properties.Resources.briveria_rog_btn_disable;
				warningPicture.Visible = true;
				check_PowerSourcelabel.Location = new Point(warningPicture.Location.X + 5 + warningPicture.Width, warningPicture.Location.Y);
			}
			else if (status.BatteryLifePercent < 20)
			{
				// The battery check only runs when AC is present, so at most one of the two
				// warnings shows at a time.
				Writelog(logpath + logname, "Remaining battery power is less than 20%.");
                if (checkbatterythread == null || !checkbatterythread.IsAlive)
                {
                    checkbatterythread = new Thread(() => { checkbatterytask(); });
                    checkbatterythread.Start();
                }
				check_PowerLevellabel.Visible = true;
				updateButton.Enabled = false;
				updateButton.BackgroundImage = FenteDex.Properties.Resources.briveria_rog_btn_disable;
				warningPicture.Visible = true;
				check_PowerLevellabel.Location = new Point(warningPicture.Location.X + warningPicture.Width, warningPicture.Location.Y - 5);
			}
			else
			{
                apphintlabel.Visible = false;
                myProgressBar1.Visible = true;
                updateButton_Click_DrawUpdate();
				// FlashDevice blocks for minutes, so it runs on its own thread and reports back
				// through set_progress, complete and abort.
				flashthread = new Thread(()=> { FlashDevice(); });
				flashthread.Start();
			}
        }

        /// <summary>
        /// Hides the button so it cannot be clicked again while flashing.
        /// </summary>
        private void updateButton_Click_DrawUpdate()
        {
            updateButton.Visible = false;
            myProgressBar1.Visible = true;
            update_label.Visible = true;
        }

        private void updateButton_MouseLeave(object sender, EventArgs e)
        {
            updateButton.BackgroundImage = FenteDex.Properties.Resources.belvodex_btn_background_normal;
        }

		/// <summary>
		/// 在插充電線之前都等待
		/// </summary>
		private void checkactask()
		{ 
            byte acPlugged = 0;
			// The sample is taken before the sleep, so recovery is reported up to 3 s after the
			// charger is plugged in. Closing the window ends the wait.
			while (acPlugged != 1 && !formclose)
			{
                _SYSTEM_POWER_STATUS status = new _SYSTEM_POWER_STATUS();
                GetSystemPowerStatus(ref status);
                acPlugged = status.ACLineStatus;
				Thread.Sleep(3000);
			}
			// Also reached when the window closes, and checkrecover then returns without touching
			// the UI.
			checkrecover(0);
		}

		/// <summary>
		/// 確認電池剩餘量，20%之後才能刷
		/// </summary>
		private void checkbatterytask()
		{
			byte batteryPlugged = 0;
			// Polls until the battery reports at least 20 percent, then re-enables the button on
			// the UI thread. Closing the window ends the wait.
			while (batteryPlugged < 20 && !formclose)
			{
				_SYSTEM_POWER_STATUS status = new _SYSTEM_POWER_STATUS();
				GetSystemPowerStatus(ref status);
				batteryPlugged = status.BatteryLifePercent;
				Thread.Sleep(3000);
			}
			// Same exit path as checkactask, so a closed window ends the wait without an Invoke.
			checkrecover(0);
		}
        /// <summary>
        /// 結束Lighting service
        /// </summary>
        void StopService()
        {
            // Set first, so closing the window restarts the services even if a stop below throws.
            stopservice = true ;
            Console.WriteLine("Stop Service");
            //停ASUSSystemDiagnosis service
            StopMYBriveriaSystemdiagnosis();
            // The two stops through CMD are started and not awaited, so they may still be running
            // when the calls below begin.
            StopMYBriveriaSystemanalysis();
            Writelog(logpath + logname, " Stop Service!");
            // Each service is stopped only if it is installed. StartService brings them back in
            // reverse order.
            if (serviceExists("ArmouryCrateService")) net_stopservice("ArmouryCrateService");
            if (serviceExists("ROG Live Service")) net_stopservice("ROG Live Service");
            if (serviceExists("LightingService")) net_stopservice("LightingService");
        }
        /// <summary>
        /// 開啟Lighting service
        /// </summary>
        void StartService()
        {
            // Cleared first, so a second close does not restart the services again.
            stopservice = false;
            Console.WriteLine("Start Service");
            //開ASUSSystemDiagnosis service
            StartMYBriveriaSystemdiagnosis();
            StartMYBriveriaSystemanalysis();
            Writelog(logpath + logname, " Start Service!");
            // Starts the services in reverse order of StopService.
            if (serviceExists("LightingService")) net_startservice("LightingService");
            if (serviceExists("ROG Live Service")) net_startservice("ROG Live Service");
            if (serviceExists("ArmouryCrateService")) net_startservice("ArmouryCrateService");
        }

        public bool serviceExists(string ServiceName)
        {
            // The name comparison is exact and case-sensitive against the service name, not the
            // display name.
            return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(ServiceName));
        }


        /// <summary>
        /// start 
        /// </summary>
        /// <param name="ServiceName"></param>
        private void net_startservice(string ServiceName)
        {
                // Reading Status queries the service; only a Stopped service is started, and any
                // other state, including a pending one, is left alone.
                ServiceController service = new ServiceController();
                service.ServiceName = ServiceName;
                Writelog(logpath + logname, "[NET]net_startservice:" + ServiceName);
            if (service.Status == ServiceControllerStatus.Stopped) {
                try {
                    service.Start();
                    // WaitForStatus without a timeout blocks this thread until the service reports
                    // Running.
                    service.WaitForStatus(ServiceControllerStatus.Running);
                    Writelog(logpath + logname, "[NET]Service Running Success:" + ServiceName);
                } catch (System.InvalidOperationException e) {
                    // On InvalidOperationException the start is tried once more; a second failure
                    // is not caught here.
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running);
                    Writelog(logpath + logname, "[NET]Service Running Exception:" + ServiceName);
                }
            }
        }
        /// <summary>
        /// stop service
        /// </summary>
        /// <param name="ServiceName"></param>
        private void net_stopservice(string ServiceName)
        {
                // Only a Running service is stopped; a service in a pending state is skipped.
                ServiceController service = new ServiceController();
                service.ServiceName = ServiceName;
                Writelog(logpath + logname, "[NET]net_stopservice:" + ServiceName);
            if (service.Status == ServiceControllerStatus.Running){
                try
                {
                    service.Stop();
                    // Blocks with no timeout until the service reports Stopped.
                    service.WaitForStatus(ServiceControllerStatus.Stopped);
                    Writelog(logpath + logname, "[NET]Service stopped Success:" + ServiceName);
                }
                catch (System.InvalidOperationException e)
                {
                    // A single repeat of the stop; a second InvalidOperationException propagates
                    // to the caller.
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped);
                    Writelog(logpath + logname, "[NET]Service stopped Exception:" + ServiceName);
                }
            }

        }

        /// <summary>
        /// Flash-thread body. It stops the services, initializes the device, reads its versions,
        /// picks an image from fw.zip, then flashes, polls and verifies with retries. Every exit
        /// path sets the registry status, deletes the extracted folder and runs a six-step
        /// countdown that closes the window at step 0. UI changes go through set_progress, abort
        /// and complete, which Invoke onto the UI thread.
        /// </summary>
        private void FlashDevice(){
            StopService();
            Writelog(logpath + logname, "[Initialize] Start Flash : " + DateTime.Now.ToString("yyyyMMddHHmmss"));
            //Initialize PD DLL 

                Flash showif = new Flash();
                Writelog(logpath + logname, "[Initialize] Battery Power Level : " + showif.battery());
                // Up to six tries, 500 ms apart. Later steps run even when all six fail, and the
                // retries used here count against the flash retry limit.
                while (ResetCount < 6 && InitialSuccess == false){
                    if (Flash.OEM_PreupdateStatus()){ //Initialize Success
 
                        InitialSuccess = true;
                        Writelog(logpath + logname, "[Initialize] InitBRIVERIADll");
                    }else{ Writelog(logpath + logname, "[Initialize] InitBRIVERIADll fail"); }
                    if(InitialSuccess == false){
                        ResetCount = ResetCount + 1;
                        Writelog(logpath + logname, "[Initialize] reset InitBRIVERIADll");
                    }
                    Thread.Sleep(500);
                }
                // The three-second pause follows the reset request before the device is queried.
                Flash.ColdResetRequest();
                Thread.Sleep(3000);
               

                //Setting Firmware will update VID
                venderPDid = Flash.GetVenderID();
                Writelog(logpath + logname, "[Initialize] Vender ID : " + venderPDid);

                //Initialize Firmware Version
                byte[] fw_version = new byte[100];
                Flash.OEM_GetFWVersion(fw_version);
                //get PD Firmware Version
                fwverion = System.Text.Encoding.Default.GetString(fw_version).TrimEnd('\0');
                Writelog(logpath + logname, "[Initialize] Get FW Version : " + fwverion);
                fw_version = null;

                //Initialize PDIC version
                byte[] pdic_version = new byte[30];
                Flash.OEM_GetPDICInfo(pdic_version);
                //get PD  IC version
                pdicverion = System.Text.Encoding.Default.GetString(pdic_version).TrimEnd('\0');
                Writelog(logpath + logname, "[Initialize] Get IC Version : " + pdicverion);
                pdic_version = null;

                //Initilize PDIC Device
                byte[] pdic_device = new byte[10];
                Flash.PDPortDevice(pdic_device);
                //get PD Device
                pddevice = System.Text.Encoding.Default.GetString(pdic_device).TrimEnd('\0');
                Writelog(logpath + logname, "[Initialize] Get PD IC Device : " + pddevice);
                pdic_device = null;

                //Initialize MUX IC Version
                byte[] mux_device = new byte[30];
                // The mux query runs only for that device string. Otherwise "MUX_00" is used,
                // which flashtask_binpath splits at '_' into the mux code "00".
                if (pddevice == "65994"){
                    Flash.GetMUXICVersion(mux_device);
                    muxicversion = System.Text.Encoding.Default.GetString(mux_device).TrimEnd('\0');
                }else{ muxicversion = "MUX_00"; }
                Writelog(logpath + logname, "[Initialize] MUX IC Version : " + muxicversion);
                mux_device = null;



            // Checked here but applied only after the path is chosen, where a missing EEPROM
            // overrides every other choice.
            EEPROM_presence = Flash.CheckEEPROMPresence();
            if (EEPROM_presence) Writelog(logpath + logname, "[Initialize] EEPROM Presence : PD with External ROM.");
            else Writelog(logpath + logname, "[Initialize] EEPROM Presence : ROM-less Project.");

            /////////////////////////////Find FW file Path
            try{
                Writelog(logpath + logname, "[Initialize] Get path");
                // The archive sits beside the executable and is extracted into the fw folder
                // there.
                string filepath = exepath + "fw.zip";
                Writelog(logpath + logname, "[file Path] :" + filepath);

                unzip(filepath, "ZIP_PASSWORD_PLACEHOLDER");

                Writelog(logpath + logname, "Unzip Pass");
                // Any exception from unzip or from the file-name parsing in flashtask_binpath ends
                // up in the catch below.
                path = flashtask_binpath(Productname, fwverion, pdicverion, pddevice, muxicversion);
            }catch (Exception e){
                Writelog(logpath + logname, "[unzip failed] " + e.Message);
                // The strings come from GetString and are never null, so in practice every failure
                // here takes the else branch and counts as up to date.
                if (fwverion == null || pdicverion == null || pddevice == null){
                    Writelog(logpath + logname, "[filepath] no pd device!!");
                    // Countdown 5 down to 0, one second apart; abort(0) closes the window, and the
                    // registry and cleanup steps run after it.
                    for (int i = 5; i >= 0; i--){
                        abort(i, updatefileloselabel.Text);
                        Thread.Sleep(1000);
                    }
                    flashtask_writeregistry_only_tool_Ver();
                    writefw_status("3");
                    delete_fw_file();
                    return;
                }
                else {
                    // A failed unzip or an unparsable file name is treated as nothing to update.
                    path = "Already latest version";
                    Writelog(logpath + logname, "[filepath] path no file ");
                }
            }


            // Existence is checked under exepath, but the name is read from the current directory,
            // and the path is relative to it as well.
            if (System.IO.File.Exists(exepath + "TestFwFileName.txt")){
                path = "fw/" + System.IO.File.ReadAllLines(@"TestFwFileName.txt")[0];
            }
            else{
                Console.WriteLine("Normal");
            }

            Writelog(logpath + logname, "[Initialize] path : " + path);

            /* Check EEPROM Presence */
            if (!EEPROM_presence){
                // Runs after the test override, so without an EEPROM nothing is flashed, even in
                // test mode.
                path = "Already latest version";
                Writelog(logpath + logname, "[EEPROM Check] ROM-less project.");
            }



			//no new version
			if (path.Equals("Already latest version") || path.Equals("No file found!!")){
                // Both sentinels lead here; with an empty previous version the registry write
                // records only the current versions, and the status becomes "4".
                isLatestVersion = true;
                flashtask_writeregistry("", fwverion);
                Console.WriteLine("Already latest version");
				Writelog(logpath + logname, "[Initialize] Already latest version!!");
                writefw_status("4");
                delete_fw_file();
            }

			//update	
			if (!isLatestVersion)
			{
                // The chosen file must still exist; otherwise the window closes with the
                // missing-file text and status "3".
                if (!System.IO.File.Exists(path)){
                    Writelog(logpath + logname, "[Initialize] FW file not exist!!");
                    for (int i = 5; i >= 0; i--){
                        abort(i, updatefileloselabel.Text);
                        Thread.Sleep(1000);
                    }
                    flashtask_writeregistry_only_tool_Ver();
                    writefw_status("3");
                    delete_fw_file();
                    return;
                }

                //while Flash_ret not success
                while (ResetCount < 5 && flashSuccess == false){
                    // A live update thread from an earlier pass is aborted and joined before a new
                    // one starts, so only one OEM_MainUpdateTask runs at a time.
                    if (updatethread != null && updatethread.IsAlive)
                    {
                        updatethread.Abort();
                        updatethread.Join();
                    }
                    if (updatethread == null || !updatethread.IsAlive)
                    {
                        //Initialize Progress
                        progress = 10;
                        // The bar shows 10 while the update thread starts; the one-second sleep
                        // gives it time to begin before polling.
                        set_progress(progress);
                        //updating firmware
                        updatethread = new Thread(() => { updatetask(path); });
                        updatethread.Start();
                        Thread.Sleep(1000);
                    }

                    //Process Flash
                    progress = 0;
                    tmpstatus = 0;
                    int tmpprogress = 0;
                    int offset_progress = 0;
                    int loop_count = 0; 
                    bool isupdate = false;
                    int fail_count = 0;

                    // The pass ends on a negative progress, on 90 or more (the complete status),
                    // or after 100 polls; an errorcount above 20 forces the last case.
                    while (!(progress < 0) && !(progress >= 90) && !(loop_count >= 100))
                    {
                        loop_count = loop_count + 1;
                        // The status call runs on a pool thread with a 20 s limit. On a timeout,
                        // tmpstatus keeps its previous value.
                        var result = Task.Run(() => { return Flash.OEM_FlashStatus(); });
                        if (result.Wait(TimeSpan.FromSeconds(20)))
                        {
                            tmpstatus = result.Result;
                            if (tmpstatus != beforestatus)
                            {
                                errorcount = 0;
                                Writelog(logpath + logname, "[UpdateFW] errorcount = 0");
                            }
                            // Any change in status resets the stall counter.
                            beforestatus = tmpstatus;
                            Writelog(logpath + logname, "[UpdateFW] tmpstatus : " + tmpstatus);
                        }
                        else
                        {
                            Writelog(logpath + logname, "[UpdateFW] OEM_FlashStatus timeout");
                        }
                        try
                        {
                            // A task that timed out is still running, and disposing a running Task
                            // throws, so a timeout ends this pass through the catch.
                            result.Dispose();
                        }
                        catch (System.Exception e)
                        {
                            Writelog(logpath + logname, "[UpdateFW] OEM_FlashStatus fail dispose");
                            break; //Fail
                        }
                        // Status 0 waits 2 s and polls again without counting toward the stall
                        // limit, though it still uses one of the 100 polls.
                        switch (tmpstatus){
                            case 0:
                                Thread.Sleep(2000);
                                continue;
                        }
                        Thread.Sleep(100);
                        if (tmpstatus > 0){
                            // Only these five statuses fetch a progress reading; any other
                            // positive status falls through to the stall check.
                            if (tmpstatus == 1 || tmpstatus == 2 || tmpstatus == 3 || tmpstatus == 4 || tmpstatus == 0x80 ){
                                var result_progress = Task.Run(() => { return Flash.OEM_FlashProgress(tmpstatus); });
                                if (result_progress.Wait(TimeSpan.FromSeconds(20)))
                                {
                                    tmpprogress = result_progress.Result;
                                    if (beforepsnt != tmpprogress)
                                    {
                                        errorcount = 0;
                                        Writelog(logpath + logname, "[UpdateFW-1] errorcount = 0");
                                    }
                                    beforepsnt = tmpprogress;
                                    Writelog(logpath + logname, "[UpdateFW] tmpstatus / tmpprogress : " + tmpstatus + " / " + tmpprogress);
                                }
                                else
                                {
                                    Writelog(logpath + logname, "[UpdateFW] OEM_FlashProgress timeout");
                                }
                                try
                                {
                                    result_progress.Dispose();
                                }
                                catch (System.Exception e)
                                {
                                    Writelog(logpath + logname, "[UpdateFW] OEM_FlashProgress fail dispose");
                                    break; //Fail
                                }
                                // Each phase maps its reading into its own band: Erase 5 to 10,
                                // Check 10 to 15, Program 15 to 65, Verify 65 to 85. For example,
                                // Program at 40 gives 40 / 2 + 15 = 35.
                                switch (tmpstatus){
                                    case 1:
                                        offset_progress = 5;
                                        Console.WriteLine("Erase");
                                        Writelog(logpath + logname, "[UpdateFW] Erase : " + tmpprogress);
                                        // Integer division: an Erase reading of 60 gives 60 / 20 +
                                        // 5 = 8.
                                        progress = (tmpprogress / 20) + offset_progress;
                                        break;
                                    case 2:
                                        offset_progress = 10;
                                        Console.WriteLine("Check");
                                        Writelog(logpath + logname, "[UpdateFW] Check : " + tmpprogress);
                                        progress = (tmpprogress / 20) + offset_progress;
                                        break;
                                    case 3:
                                        offset_progress = 15;
                                        Console.WriteLine("Program");
                                        Writelog(logpath + logname, "[UpdateFW] Program : " + tmpprogress);
                                        // Program covers the widest band; a reading of 100 gives
                                        // 65, where Verify begins.
                                        progress = (tmpprogress / 2) + offset_progress;
                                        break;
                                    case 4:
                                        offset_progress = 65;
                                        Console.WriteLine("Verify");
                                        Writelog(logpath + logname, "[UpdateFW] Verify : " + tmpprogress);
                                        // A Verify reading of 50 gives 50 / 5 + 65 = 75.
                                        progress = (tmpprogress / 5) + offset_progress;
                                        break;
                                    case 0x80:
                                        Console.WriteLine("Complete");
                                        Writelog(logpath + logname, "[UpdateFW] Complete");
                                        break;
                                    default:
                                        Writelog(logpath + logname, "[UpdateFW] default : " + tmpprogress);
                                        continue;
                                }
                                // Complete jumps the bar to 90, and that value also ends the
                                // polling loop.
                                if (tmpstatus == 0x80) {
                                    Application.DoEvents();
                                    progress = 90;
                                    set_progress(progress);
                                    Writelog(logpath + logname, "[UpdateFW] tmpstatus 0x80");
                                }else{
                                    Application.DoEvents();
                                    // Values outside 1 to 89 are not sent to the bar, so it never
                                    // goes backwards to 0 within a pass.
                                    if (progress > 0 && progress < 90 ){ 
                                        set_progress(progress);
                                    }
                                    Console.WriteLine("Progress : " + progress);
                                }
                            }
                        }
                        // About 21 polls in a row, each at least 1.1 s apart, with no change in
                        // status or progress end the pass as a failure.
                        if (errorcount > 20){
                            Writelog(logpath + logname, "[UpdateFW] errorcount > 20");
                            loop_count = 100;
                            break;
                        }
                        errorcount = errorcount + 1;
                        
                        Thread.Sleep(1000);
                    }
                    
                    // After the complete status, the flashed result is compared with the file up
                    // to three times, with no pause between tries.
                    if (tmpstatus ==  0x80) {
                        do {
                            if (ismatch_pdfwupdatefinish(path))
                            {
                                Writelog(logpath + logname, "[UpdateFW] PD File and FW Match");
                                isupdate = true;
                                progress = 100;
                                set_progress(progress);
                                Thread.Sleep(2000);
                                flashSuccess = true;
                                Writelog(logpath + logname, "[UpdateFW] Step1 Flash Success");
                                break;
                            }
                            else
                            {
                                Writelog(logpath + logname, "[UpdateFW] PD File and FW does not match!!");
                                if (!isupdate) { fail_count = fail_count + 1; }
                            }
                        } while (fail_count < 3 && !isupdate);
                        // Leaves the retry loop whether or not the comparison matched; a mismatch
                        // leaves flashSuccess false and is reported as a flash failure below.
                        break;
                    }else{
                        // A pass that never reached complete costs one retry and resets the stall
                        // counter, then the outer loop starts a fresh update thread.
                        Writelog(logpath + logname, "[UpdateFW] Step1 Flash Fail");
                        if (!flashSuccess){
                            ResetCount = ResetCount + 1;
                            errorcount = 0;
                            Writelog(logpath + logname, "[Fail Retry] Flash Fail (try count): " + ResetCount);
                        }
                    }
                //Process Flash
                } //end while

                //Check flash result
                if (!flashSuccess){
					// Status "5" is written and the folder deleted before the countdown, because
					// abort(0) closes the window.
					Writelog(logpath + logname, "Flash Fail");
                    writefw_status("5");
                    delete_fw_file();
                    for (int i = 5; i >= 0; i--){
                        abort(i, checkdevicefaillabel.Text);
                        Thread.Sleep(1000);
                    }
                    return;
                }else{
                    // Reads the version again after flashing, so the registry records what the
                    // device reports and not the file name.
                    byte[] new_fw_version = new byte[100];
                    Flash.OEM_GetFWVersion(new_fw_version);
                    new_fwversion = System.Text.Encoding.Default.GetString(new_fw_version).TrimEnd('\0');
                    new_fw_version = null;
                    flashtask_writeregistry(fwverion, new_fwversion);
                }
            }
            // Reached after a successful flash or when nothing needed flashing. complete(5) shows
            // the finish screen at once, and complete(0) closes the window about five seconds
            // later.
            for (int i = 5; i >= 0; i--){
                complete(i);
                Thread.Sleep(1000);
            }

            ////clean fw folder
            delete_fw_file();
            Writelog(logpath + logname, "End Flash : " + DateTime.Now.ToString("yyyyMMddHHmmss"));
            Writelog(logpath + logname, "End Flash");

        }
        

       
        /// <summary>
        /// Runs CMD hidden with the given arguments and does not wait for it or check its exit
        /// code; only a failure to start is caught.
        /// </summary>
        private void CommandPrompt(string commandline)
        {
            try
            {
                var cmdstartinfo = new ProcessStartInfo { WindowStyle = ProcessWindowStyle.Hidden, UseShellExecute = true };
                cmdstartinfo.Arguments = commandline;
                cmdstartinfo.CreateNoWindow = true;
                cmdstartinfo.FileName = "CMD.exe";
            var startcmd = new Process { StartInfo = cmdstartinfo };
                startcmd.Start();
            }
            catch (Exception)
            {
                Console.WriteLine("Invalid command: " + commandline);
            }
        }
        /// <summary>
        /// 結束ASUSSystemDiagnosis service
        /// </summary>
        private void StopMYBriveriaSystemdiagnosis()
        {
            // Used by StopService together with the ServiceController stops; this net command is
            // not awaited.
            this.CommandPrompt("/C net stop asussystemdiagnosis");
        }
        /// <summary>
        /// 開啟ASUSSystemDiagnosis service
        /// </summary>
        private void StartMYBriveriaSystemdiagnosis()
        {
            this.CommandPrompt("/C net start asussystemdiagnosis");
        }
        /// <summary>
        /// 結束ASUSSystemAnalysis service
        /// </summary>
        private void StopMYBriveriaSystemanalysis()
        {
			this.CommandPrompt("/C net stop asussystemanalysis");
		}
        /// <summary>
        /// 開啟ASUSSystemAnalysis service
        /// </summary>
        private void StartMYBriveriaSystemanalysis()
        {
			this.CommandPrompt("/C net start asussystemanalysis");
		}

        /// <summary>
        /// Runs on updatethread while FlashDevice polls. A return value of 1 is only logged, so a
        /// failed start shows up as a stalled poll.
        /// </summary>
        private void updatetask(string path){

            int result = Flash.OEM_MainUpdateTask(path);
            Writelog(logpath + logname, "[UpdateFW] filepath : " + result);
            if (result == 1){
                Writelog(logpath + logname, "[UpdateFW] MainUpdateFail! ");
                return;
            }


        }
        /// <summary>
        /// The key passed to IsUpdatePDFinish is the nine characters of the file name starting at
        /// index 2, with underscores removed; if those characters were "0102_0304", it would be
        /// "01020304".
        /// </summary>
        private bool ismatch_pdfwupdatefinish(string path)
        {
            bool ismatching = false;
            // File names shorter than eleven characters make Substring throw here, which is not
            // caught in this method.
            if (Flash.IsUpdatePDFinish(Path.GetFileName(path).Substring(2, 9).Replace("_", "")) == false){
                ismatching = false;
                Writelog(logpath + logname, "IsUpdatePDFinish fail");
            }else{
                ismatching = true;
            }
            return ismatching;
        }

        /// <summary>
        /// Scans the extracted fw folder for an image whose name fields match the device. It
        /// returns the chosen full path or one of the two sentinel strings. Name fields are read by
        /// position after splitting the upper-cased name at '_', so a name with fewer than nine
        /// fields throws, and FlashDevice treats that as up to date.
        /// </summary>
        private string flashtask_binpath(string project, string currentversion, string pdic_verion, string pdic_device, string mux_version){
            string file = "No file found!!";
            string floder = exepath + @"fw\";
            String[] fwfiles = System.IO.Directory.GetFiles(floder);
            bool filechecker;
           
            // The current firmware version needs at least eight characters and the product name at
            // least five, or Substring throws.
            currentversion = currentversion.Substring(0, 8);
            project = project.Substring(0, 5);
            // "MUX_00" gives "00"; the part after the first underscore must have at least two
            // characters.
            mux_version = mux_version.Split('_')[1].Substring(0, 2);
            Writelog(logpath + logname, "[binpath] pdicdevice: " + pdic_device);
            Writelog(logpath + logname, "[binpath] IC version: " + pdic_verion);
            Writelog(logpath + logname, "[binpath] projectname: " + project);
            Writelog(logpath + logname, "[binpath] muxversion: " + mux_version);
            for (int i = 0; i < fwfiles.Length; i++) {
                string file_version = "";
                string file_pdicdevice = "";
                string file_projectname = "";
                string file_muxVersion = "";
                filechecker = false;
                // Removes the folder prefix so that only the file name is parsed.
                fwfiles[i] = fwfiles[i].Replace(exepath + @"fw\", "");
                Writelog(logpath + logname, "[binpath] file count: "+ i);
                // Characters 3 to 7 of the third field must equal the first five characters of the
                // device string.
                file_pdicdevice = fwfiles[i].ToUpper().Split('_')[2].Substring(3, 5);
                Writelog(logpath + logname, "[binpath] file_pdicdevice: " + file_pdicdevice);
                // The last four characters of the fourth field plus the whole fifth field; this
                // has to equal the first six characters of the IC version, so a field ending in
                // "AB12" followed by "34" matches "AB1234".
                file_version = fwfiles[i].ToUpper().Split('_')[3].Substring(fwfiles[i].ToUpper().Split('_')[3].Length - 4)+ fwfiles[i].ToUpper().Split('_')[4];
                Writelog(logpath + logname, "[binpath] file_version: " + file_version.Substring(0, 6));
                // The project is the first five characters of the seventh field, and the mux code
                // is the whole ninth field.
                file_projectname = fwfiles[i].ToUpper().Split('_')[6].Substring(0, 5);
                Writelog(logpath + logname, "[binpath] file_projectname: " + file_projectname);
                file_muxVersion = fwfiles[i].ToUpper().Split('_')[8];
                Writelog(logpath + logname, "[binpath] file_muxversion: " + file_muxVersion);

                // For this one project code, the project-name field is not compared; every other
                // project must also match on name.
                if (project == "GA402") { //The 402 project has different limitation
                    if (file_version == pdic_verion.Substring(0, 6) &&
                       file_pdicdevice == pdic_device.Substring(0, 5) &&
                       file_muxVersion == mux_version) {
                        filechecker = true;
                        Writelog(logpath + logname, "[binpath] device_version_ready: "+ i);
                    }
                } else {
                    if (file_version == pdic_verion.Substring(0, 6) &&
                       file_pdicdevice == pdic_device.Substring(0, 5) &&
                       file_muxVersion == mux_version &&
                       file_projectname == project) {
                        filechecker = true;
                        Writelog(logpath + logname, "[binpath] device_version_ready: " + i);
                    }
                }


                if (filechecker) {
                    // Each matching file overwrites the result, so the outcome depends on the
                    // order GetFiles returns. A later match that is not newer resets the result to
                    // the sentinel, while a later newer match replaces a selection only when that
                    // selection is not an existing file.
                    if (flashtask_binpath_checkversion(fwfiles[i], currentversion) <= 0) { //無更新
                        file = "Already latest version";
                        // An IC version ending in "00" selects the file even when its version is
                        // not newer.
                        if (pdic_verion.Substring(pdic_verion.Length - 2, 2).Equals("00")) {
                            file = floder + fwfiles[i];
                            Writelog(logpath + logname, "[binpath] ***  Notice ***");
                            Writelog(logpath + logname, "[binpath] current pd ic version: " + pdic_verion);
                        }
                    } else if (flashtask_binpath_checkversion(fwfiles[i], currentversion) > 0 && System.IO.File.Exists(file) == false) { //有更新
                        // Reached only while the current result is not an existing file, that is,
                        // when it is still a sentinel.
                        file = floder + fwfiles[i];
                    }
                    Writelog(logpath + logname, "[binpath] file: " + file);
                    Writelog(logpath + logname, "[binpath] fwfiles[i]: " + fwfiles[i]);
                } 
            }
            Writelog(logpath + logname, "[Initial] result : " + file);           
            return file;
        }

        /// <summary>
        /// Compares the six digits at index 2 of the file name with the first six characters of the
        /// current version. The caller flashes when the result is above 0: 2 when the current
        /// version starts with "00", 1 for any other difference, -1 for the same version.
        /// </summary>
        private int flashtask_binpath_checkversion(string path, string currentversion){
            int result = -1;
            string binfile = Path.GetFileName(path);
            string checkrv = currentversion.Substring(0, 2);
            try {
                // A name shorter than eight characters or a current version shorter than six
                // throws here, and the catch decides instead.
                binfile = binfile.Substring(2, 6);
                currentversion = currentversion.Substring(0, 6);
                // A current version starting with "00" always forces an update.
                if (checkrv == "00") {
                    result = 2; //Force update
                    return result;
                }
                // Both the newer and the older branch return 1, so the file is flashed whenever
                // its number differs from the device's.
                if (Int32.Parse(binfile)> Int32.Parse(currentversion)) {
                    result = 1; //New version
                }else if (Int32.Parse(binfile) == Int32.Parse(currentversion)) {
					// A flag for the equal case: when set, the same version is flashed again.
					if (ALLOW_SAME_VERSION_REFLASH) {
						Writelog(logpath + logname, "[binpath] Allow same version reflash"); 
						result = 1; //Forced update because versions the same
					} else {
						result = -1; //Same version
					}
                } else if (Int32.Parse(binfile) < Int32.Parse(currentversion)) {
                    // For example, a file number 30100 against current 30200 gives 1 here, so the
                    // older image is flashed.
                    result = 1; //Old version
                }
            }catch (Exception e) {
                // When either part is not a number, the case-insensitive string comparison
                // decides; a positive value still counts as an update.
                result = String.Compare(binfile, currentversion, true);
                Writelog(logpath + logname, "[binpath] ExceptionFile: "+ result);
            }
            return result;
        }

        /// <summary>
        /// Kills every running process with this name, without waiting for it to exit.
        /// </summary>
        private void flashtastk_closeservice(){
            foreach (Process proc in Process.GetProcessesByName("LightingService")){
                proc.Kill();
            }

        }
        /// <summary>
        /// Starts the service through a hidden CMD and does not wait for it or check whether it
        /// started.
        /// </summary>
        private void flashtastk_startservice()
        {
            try
            {
                var startinfo = new ProcessStartInfo { WindowStyle = ProcessWindowStyle.Hidden, UseShellExecute = true };
                startinfo.Arguments = "/C net start LightingService";
                startinfo.CreateNoWindow = true;
                startinfo.FileName = "CMD.exe";
                var start = new Process { StartInfo = startinfo };
                start.Start();
            }catch (Exception){ Console.WriteLine("Can't start lightingservice"); } 
        }

        /// <summary>
        /// Writes the version values under the 64-bit machine hive; writing there needs
        /// administrator rights.
        /// </summary>
        private void flashtask_writeregistry(string fr_version, string now_version)
        {
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey("SOFTWARE\\BRIVERIA");
            key.CreateSubKey("PDFWVersion");
            key = key.OpenSubKey("PDFWVersion", true);
            key.SetValue("PDICVersion", pdicverion);
            key.SetValue("DisplayName", "ZENRONOR");
            key.SetValue("Version", common.readversionini(exepath + "version.ini"));
            key.SetValue("CurrentPDVersion", now_version);
            // With an empty previous version, as on the already-latest path, neither
            // PreviousVersion nor status "1" is written.
            if (fr_version.Length == 0)
            {
                key.Close();
                return;
            }
            key.SetValue("PreviousVersion", fr_version);
            key.SetValue("status", "1");
            key.Close();
        }
        /// <summary>
        /// Used on the missing-file paths, where only the tool values are refreshed and the
        /// firmware values are left unchanged.
        /// </summary>
        private void flashtask_writeregistry_only_tool_Ver()
        {
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey("SOFTWARE\\BRIVERIA");
            key.CreateSubKey("PDFWVersion");
            RegistryKey key_quest = key.OpenSubKey("PDFWVersion", true);
            key_quest.SetValue("DisplayName", "ZENRONOR");
            key_quest.SetValue("Version", common.readversionini(exepath + "version.ini"));
            key_quest.Close();
        }

        /// <summary>
        /// Creates the subkey if it is missing, then writes the status, so this can run before any
        /// other registry code.
        /// </summary>
        private void writefw_status(string fwstatus) {
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey("SOFTWARE\\BRIVERIA");
            key.CreateSubKey("PDFWVersion").Close();
            RegistryKey key_quest = key.OpenSubKey("PDFWVersion", true);
            key_quest.SetValue("status", fwstatus);
            key_quest.Close();
            key.Close();
        }
        private void add_information(string info){
            Console.Write(info);
        }
        /// <summary>
        /// The lock keeps lines from different threads whole. Each call opens the file in append
        /// mode, creating it if missing, writes one timestamped line and closes it.
        /// </summary>
        public void Writelog(string path, string logcontent)
        {
            lock (loglock)
            {
                FileStream log = new FileStream(path, FileMode.Append);
                StreamWriter info = new StreamWriter(log);
                info.Write(DateTime.Now.ToString("[HH:mm:ss] "));
                info.Write(logcontent);
                info.Write(Environment.NewLine);
                info.Flush();
                info.Close();
                log.Close();
            }
        }
        delegate void delegate_set_progress(int progress);
        private void internal_set_progress(int progress){
            myProgressBar1.Value = progress;
        }
        /// <summary>
        /// Invoke blocks the flash thread until the UI thread has applied the value.
        /// </summary>
        private void set_progress(int progress) {
            this.Invoke(new delegate_set_progress(internal_set_progress), progress);
        }
        delegate void delegate_complete(int progress);
        /// <summary>
        /// Only 0 and 5 do anything: 5 draws the finish screen and points the hidden update button
        /// at close, 0 closes the window; the countdown steps in between only pass time.
        /// </summary>
        private void internal_complete(int progress){
            if (progress == 0) pictureclose_Click(null, null);
            if (progress == 5) {
                updateButton.Click -= new EventHandler(this.updateButton_Click);
                updateButton.Click += new EventHandler(this.pictureclose_Click);
                Form1_DrawFinish();
            }
        }
        /// <summary>
        /// Called from the flash thread; it returns once the window is closed, so later countdown
        /// steps do nothing.
        /// </summary>
        private void complete(int progress){
            if (formclose) { return; }
            this.Invoke(new delegate_complete(internal_complete), progress);

        }

        delegate void delegate_abort(int progress, string info);
        /// <summary>
        /// Each countdown step rewrites the same status text and position; step 0 closes the
        /// window.
        /// </summary>
        private void internal_abort(int progress, string info){
            if (progress == 0) pictureclose_Click(null, null);
            // An empty message updates the label without showing the warning icon.
            if (!info.Equals("")) warningPicture.Visible = true;
            myProgressBar1.Visible = false;
            statusLabel.Text = info;
            statusLabel.Location = locationPoint(194, 1021 + updateButton.BackgroundImage.Height / 5);

        }
        /// <summary>
        /// Returns once the window is closed, so the countdown in FlashDevice can keep sleeping
        /// without touching the form.
        /// </summary>
        private void abort(int progress, string info){
            if (formclose) { return; }
            this.Invoke(new delegate_abort(internal_abort), progress, info); 
        }

        private void endbutton_Click(object sender, EventArgs e)
        {
            if (formclose) { return; }
            // Called on the UI thread, so Invoke runs internal_complete(0) at once, and that
            // closes the window through pictureclose_Click.
            this.Invoke(new delegate_complete(internal_complete), 0);
            Close();
        }


        delegate void delegate_checkrecover(int progress);
        /// <summary>
        /// Restores the ready state after a power warning: the button is enabled again, and all
        /// warning icons and texts are cleared.
        /// </summary>
        private void internal_checkrecover(int progress)
		{
			updateButton.Enabled = true;
			updateButton.BackgroundImage = FenteDex.Properties.Resources.belvodex_btn_background_normal;
			warningPicture.Visible = false;
			statusLabel.Text = "";
			check_PowerSourcelabel.Visible = false;
			check_PowerLevellabel.Visible = false;
		}
        private void checkrecover(int progress)
        {
            // The watcher threads call this, so the UI changes are marshalled to the UI thread,
            // unless the window is gone.
            if (formclose) { return; }
            this.Invoke(new delegate_checkrecover(internal_checkrecover), progress);
        }

        /// <summary>
        /// Sets the password only when one is given, then extracts every entry beside the archive.
        /// </summary>
        private void unzip(string path, string password)
        {
            Writelog(logpath + logname, "Unzipping...");
            // Disposed at the end, so the archive is not held open for the rest of the run.
            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(path))
            {
                if (password != null && password != string.Empty)
                {
                    zip.Password = password;
                }
                // "fw.zip" becomes the "fw" folder; every ".zip" in the path is removed, not just
                // the extension.
                string destinationFilePath = path.Replace(".zip", "");
                foreach (ZipEntry e in zip)
                {
                    // Files that already exist are kept as they are, which is why delete_fw_file
                    // clears the folder at the end of each run.
                    e.Extract(destinationFilePath, ExtractExistingFileAction.DoNotOverwrite);
                }
            }
        }

        /// <summary>
        /// Deletes the extracted folder and all its contents; doing nothing when the folder is
        /// missing lets every exit path call it.
        /// </summary>
        private void delete_fw_file()
        {
            if (Directory.Exists(exepath + "fw"))
            {
                Directory.Delete(exepath + "fw", true);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls from the form's resources and wires the button and drag handlers;
        /// the constructor then rescales and repositions everything for the design canvas.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Form1));
            this.titleLabel = new Label();
            this.contentLabel = new Label();
            this.illustrationPicture = new PictureBox();
            this.statusLabel = new Label();
            this.warningPicture = new PictureBox();
            this.updateButton = new Button();
            this.flashend_label = new Label();
            this.apphintlabel = new Label();
            this.update_label = new Label();
            this.check_PowerSourcelabel = new Label();
            this.check_PowerLevellabel = new Label();
            this.endbutton = new Button();
            this.checkdevicefaillabel = new Label();
            this.updatefileloselabel = new Label();
            this.latestversionlabel = new Label();
            this.myProgressBar1 = new MyProgressBar();
            this.appsupportlabel = new Label();
            this.oslabel = new Label();
            ((ISupportInitialize)(this.illustrationPicture)).BeginInit();
            ((ISupportInitialize)(this.warningPicture)).BeginInit();
            this.SuspendLayout();
            // 
            // titleLabel
            // 
            resources.ApplyResources(this.titleLabel, "titleLabel");
            this.titleLabel.BackColor = Color.Transparent;
            this.titleLabel.ForeColor = SystemColors.HighlightText;
            this.titleLabel.Name = "titleLabel";
            // 
            // contentLabel
            // 
            resources.ApplyResources(this.contentLabel, "contentLabel");
            this.contentLabel.BackColor = Color.Transparent;
            this.contentLabel.ForeColor = SystemColors.HighlightText;
            this.contentLabel.Name = "contentLabel";
            // 
            // illustrationPicture
            // 
            resources.ApplyResources(this.illustrationPicture, "illustrationPicture");
            this.illustrationPicture.BackColor = Color.Transparent;
            this.illustrationPicture.Image = FenteDex.Properties.Resources.briveria_rog_adjustment;
            this.illustrationPicture.Name = "illustrationPicture";
            this.illustrationPicture.TabStop = false;
            // 
            // statusLabel
            // 
            resources.ApplyResources(this.statusLabel, "statusLabel");
            this.statusLabel.BackColor = Color.Transparent;
            this.statusLabel.ForeColor = SystemColors.HighlightText;
            this.statusLabel.Name = "statusLabel";
            // 
            // warningPicture
            // 
            resources.ApplyResources(this.warningPicture, "warningPicture");
            this.warningPicture.BackColor = Color.Transparent;
            this.warningPicture.Image = FenteDex.Properties.Resources.briveria_rog_disable_icn;
            this.warningPicture.Name = "warningPicture";
            this.warningPicture.TabStop = false;
            // 
            // updateButton
            // 
            resources.ApplyResources(this.updateButton, "updateButton");
            this.updateButton.BackColor = Color.White;
            this.updateButton.BackgroundImage = FenteDex.Properties.Resources.belvodex_btn_background_normal;
            this.updateButton.Cursor = Cursors.Default;
            this.updateButton.ForeColor = SystemColors.HighlightText;
            this.updateButton.Name = "updateButton";
            this.updateButton.UseVisualStyleBackColor = false;
            this.updateButton.Click += new EventHandler(this.updateButton_Click);
            this.updateButton.MouseEnter += new EventHandler(this.updateButton_MouseEnter);
            this.updateButton.MouseLeave += new EventHandler(this.updateButton_MouseLeave);
            // 
            // flashend_label
            // 
            resources.ApplyResources(this.flashend_label, "flashend_label");
            this.flashend_label.BackColor = Color.Transparent;
            this.flashend_label.ForeColor = SystemColors.HighlightText;
            this.flashend_label.Name = "flashend_label";
            // 
            // apphintlabel
            // 
            resources.ApplyResources(this.apphintlabel, "apphintlabel");
            this.apphintlabel.BackColor = Color.Transparent;
            this.apphintlabel.ForeColor = SystemColors.HighlightText;
            this.apphintlabel.Name = "apphintlabel";
            // 
            // update_label
            // 
            resources.ApplyResources(this.update_label, "update_label");
            this.update_label.BackColor = Color.Transparent;
            this.update_label.ForeColor = SystemColors.HighlightText;
            this.update_label.Name = "update_label";
            // 
            // check_PowerSourcelabel
            // 
            resources.ApplyResources(this.check_PowerSourcelabel, "check_PowerSourcelabel");
            this.check_PowerSourcelabel.BackColor = Color.Transparent;
            this.check_PowerSourcelabel.ForeColor = SystemColors.HighlightText;
            this.check_PowerSourcelabel.Name = "check_PowerSourcelabel";
            // 
            // check_PowerLevellabel
            // 
            resources.ApplyResources(this.check_PowerLevellabel, "check_PowerLevellabel");
            this.check_PowerLevellabel.BackColor = Color.Transparent;
            this.check_PowerLevellabel.ForeColor = SystemColors.HighlightText;
            this.check_PowerLevellabel.Name = "check_PowerLevellabel";
            // 
            // endbutton
            // 
            resources.ApplyResources(this.endbutton, "endbutton");
            this.endbutton.BackColor = Color.White;
            this.endbutton.BackgroundImage = FenteDex.Properties.Resources.belvodex_btn_background_normal;
            this.endbutton.Cursor = Cursors.Default;
            this.endbutton.ForeColor = SystemColors.HighlightText;
            this.endbutton.Name = "endbutton";
            this.endbutton.UseVisualStyleBackColor = false;
            this.endbutton.Click += new EventHandler(this.endbutton_Click);
            // 
            // checkdevicefaillabel
            // 
            resources.ApplyResources(this.checkdevicefaillabel, "checkdevicefaillabel");
            this.checkdevicefaillabel.BackColor = Color.Transparent;
            this.checkdevicefaillabel.ForeColor = SystemColors.HighlightText;
            this.checkdevicefaillabel.Name = "checkdevicefaillabel";
            // 
            // updatefileloselabel
            // 
            resources.ApplyResources(this.updatefileloselabel, "updatefileloselabel");
            this.updatefileloselabel.BackColor = Color.Transparent;
            this.updatefileloselabel.ForeColor = SystemColors.HighlightText;
            this.updatefileloselabel.Name = "updatefileloselabel";
            // 
            // latestversionlabel
            // 
            resources.ApplyResources(this.latestversionlabel, "latestversionlabel");
            this.latestversionlabel.BackColor = Color.Transparent;
            this.latestversionlabel.ForeColor = SystemColors.HighlightText;
            this.latestversionlabel.Name = "latestversionlabel";
            // 
            // myProgressBar1
            // 
            resources.ApplyResources(this.myProgressBar1, "myProgressBar1");
            this.myProgressBar1.Name = "myProgressBar1";
            // 
            // appsupportlabel
            // 
            resources.ApplyResources(this.appsupportlabel, "appsupportlabel");
            this.appsupportlabel.BackColor = Color.Transparent;
            this.appsupportlabel.ForeColor = SystemColors.HighlightText;
            this.appsupportlabel.Name = "appsupportlabel";
            // 
            // oslabel
            // 
            resources.ApplyResources(this.oslabel, "oslabel");
            this.oslabel.BackColor = Color.Transparent;
            this.oslabel.ForeColor = SystemColors.HighlightText;
            this.oslabel.Name = "oslabel";
            // 
            // Form1
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackgroundImage = FenteDex.Properties.Resources.briveria_rog_dialog;
            this.Controls.Add(this.oslabel);
            this.Controls.Add(this.appsupportlabel);
            this.Controls.Add(this.latestversionlabel);
            this.Controls.Add(this.updatefileloselabel);
            this.Controls.Add(this.checkdevicefaillabel);
            this.Controls.Add(this.endbutton);
            this.Controls.Add(this.check_PowerLevellabel);
            this.Controls.Add(this.check_PowerSourcelabel);
            this.Controls.Add(this.update_label);
            this.Controls.Add(this.apphintlabel);
            this.Controls.Add(this.flashend_label);
            this.Controls.Add(this.updateButton);
            this.Controls.Add(this.warningPicture);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.myProgressBar1);
            this.Controls.Add(this.illustrationPicture);
            this.Controls.Add(this.contentLabel);
            this.Controls.Add(this.titleLabel);
            this.DoubleBuffered = true;
            this.Name = "Form1";
            this.MouseDown += new MouseEventHandler(this.Form1_MouseDown);
            ((ISupportInitialize)(this.illustrationPicture)).EndInit();
            ((ISupportInitialize)(this.warningPicture)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
