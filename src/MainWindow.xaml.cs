/*
 * Runs a one-window tool that updates the firmware of a USB power-delivery controller, logs each
 * step to a timestamped file and reports the result through registry values under HKLM. A click on
 * the update button, or an automatic click when aging.txt sits beside the program, checks the OS
 * version and power source and then starts the BackgroundWorker. Its DoWork handler stops some
 * services and initialises the device through the static Flash calls. It then reads the
 * controller's versions into the shared host object and picks a firmware file from the extracted
 * fw folder. Finally it starts the flash on its own thread and polls status and progress. The
 * completed handler restarts the services and chooses the result page. The fields ResetCount,
 * errorcount, progress and flashSuccess carry state between these steps, so the worker must run
 * only once per window.
 */
using Ionic.Zip;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.IO;
using System.ServiceProcess;

namespace FenteDex
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{

		#region PowerStatus
		/// <summary>
		/// Fills the struct passed by reference, so the field order and sizes below must match the
		/// native power-status layout.
		/// </summary>
		[DllImport("kernel32")]
		static extern void GetSystemPowerStatus(ref _SYSTEM_POWER_STATUS systemPowerStatus);


		public struct _SYSTEM_POWER_STATUS
		{
			/// <summary>
			/// A value of 1 means the machine is on AC power; the checks below treat any other
			/// value as unplugged.
			/// </summary>
			public byte ACLineStatus;
			public byte BatteryFlag;
			/// <summary>
			/// Remaining charge from 0 to 100. The code compares it with 20 as a plain byte.
			/// </summary>
			public byte BatteryLifePercent;
			public byte Reserved1;
			public int BatteryLifeTime;
			public int BatteryFullLifeTime;
		}
		#endregion



		private BackgroundWorker worker;
		Thread updatethread;



		/// <summary>
		/// Holds the grid most recently shown by switchPage.
		/// </summary>
		Grid g;

		/// <summary>
		/// Set false by the click handler when AC is missing or the charge is under 20%. DoWork
		/// then waits for AC before it starts.
		/// </summary>
		private bool PowerStatus = true;
		private bool FwFileNotFound = true;

		/// <summary>
		/// Application folder, ending in a backslash. fw.zip, the fw folder, version.ini, aging.txt
		/// and the .debug/.au/.ad marker files are all looked up here.
		/// </summary>
		string exepath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
		string Productname = "";
		string logpath = "";
		string logname = "";
		string logfile = "";
		string fwverion = "";
		string new_fwversion = "";
		string path = "";

		string Aging_path = "";

		string appName = "FenteDex";
		CommonFunctions common = new CommonFunctions();

		/// <summary>
		/// Version fields of one firmware image, parsed from its file name or filled in from the
		/// device. The short s-properties cut each field to the part that flashtask_binpath
		/// compares.
		/// </summary>
		public class FirmwareInfo
		{
			public FirmwareInfo()
			{
			}
			/// <summary>
			/// Needs a name with at least nine '_'-separated fields. For example, if the first
			/// field is "12345678" and the second "9", dateVersion becomes "3456789". The IC
			/// version joins fields 3 to 5, and the mux version rebuilds fields 7 and 8 with their
			/// underscore.
			/// </summary>
			public FirmwareInfo(string fileName)
			{
				fname = fileName;
				_fnames = fileName.Split('_');
				date = _fnames[0];
				dateVersion = date.Substring(2, 6) + _fnames[1];
				ICType = _fnames[2];
				ICVersion = _fnames[3] + _fnames[4] + _fnames[5];
				ProjectName = _fnames[6];
				MuxVersion = _fnames[7] + "_" + _fnames[8];
			}

			string[] _fnames;
			public string fname { get; }
			public string ProjectName;
			public string dateVersion;
			public string date;
			public string ICVersion;
			public string ICType;
			public string MuxVersion;

			/// <summary>
			/// "N/A" is kept whole so that a board without a product name compares equal to a file
			/// named with "N/A". Any other name is cut to its first 5 characters.
			/// </summary>
			public string sProjectName
			{
				get
				{
					if (ProjectName.Equals("N/A"))
					{
						return ProjectName;
					}
					else
					{
						return ProjectName.Substring(0, 5);
					}
				}
			}
			public string sICVersion { get { return ICVersion.Substring(0, 6); } }
			/// <summary>
			/// A type longer than 5 characters gives the 5 characters from index 3; for example
			/// "ABC12345" gives "12345". Shorter types are returned unchanged.
			/// </summary>
			public string sICType
			{
				get
				{
					if (ICType.Length > 5)
					{
						return ICType.Substring(3, 5);
					}
					else
					{
						return ICType;
					}
				}
			}
			/// <summary>
			/// Takes the part after the first underscore and keeps its first two characters, so
			/// "MUX_00" gives "00". The value must contain '_' and at least two characters after
			/// it.
			/// </summary>
			public string sMuxVersion
			{
				get
				{
					string full = MuxVersion.Split('_')[1];
					return full.Substring(0, 2);

				}
			}
		}

		/// <summary>
		/// The device's own version data. Filled partly by UpdateButton_Click (project name) and
		/// partly by DoWork (date, IC version, type, mux).
		/// </summary>
		FirmwareInfo host = new FirmwareInfo();
		int venderPDid;
		/// <summary>
		/// Counts the initialisation attempts and then, without being reset, the flash attempts.
		/// With 0, 1 or 2 failed initialisations, the flash loop below has 5, 4 or 3 tries.
		/// </summary>
		int ResetCount;
		bool InitialSuccess;
		bool isLatestVersion;
		/// <summary>
		/// Number of polls in a row with no change in status or progress. Above 20, the poll loop
		/// ends.
		/// </summary>
		int errorcount;
		int progress;
		int tmpstatus;
		/// <summary>
		/// Last status and last progress seen. A change in either resets errorcount.
		/// </summary>
		int beforestatus;
		int beforepsnt;

		bool EEPROM_presence;

		bool flashSuccess;

		private bool AutoMode = false;
		private bool DEBUG = false;
		/// <summary>
		/// Logs go to a timestamped file under ProgramData. The registry read checks that the
		/// PDFWVersion key exists. OpenSubKey gives null for a missing key, so key.GetValue throws,
		/// and the catch creates the key with status "0".
		/// </summary>
		public MainWindow()
		{

			InitializeComponent();
			Directory.SetCurrentDirectory(exepath);
			TextUpdating.Visibility = Visibility.Hidden;
			TextWarning.Visibility = Visibility.Hidden;
			pbStatus.Visibility = Visibility.Hidden;
			worker = (BackgroundWorker)FindResource("Worker");

			logpath = "C:\\ProgramData\\BRIVERIA\\EvvoRoLog";
			logname = "\\EvvoRo_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
			logfile = logpath + logname;

			try
			{
				Writelog(logfile, "[Check] Get registry");
				RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\BRIVERIA").OpenSubKey("PDFWVersion", true);
				string value = key.GetValue("status", "").ToString();
				WriteDebuglog(logfile, "[Check] Try to close");
				key.Close();
			}
			catch (Exception)
			{
				Writelog(logfile, "[Check] Create Registry");
				RegistryKey key;
				key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\BRIVERIA");
				key.CreateSubKey("PDFWVersion");
				RegistryKey subkey = key.OpenSubKey("PDFWVersion", true);
				subkey.SetValue("status", "0");
				string value = subkey.GetValue("status", "").ToString();
				WriteDebuglog(logfile, "[Check] try to close exception");
				subkey.Close();
			}
		}
		/// <summary>
		/// Collapses the current grid and shows the next one at the canvas origin.
		/// </summary>
		private void switchPage(Grid preGrid, Grid nextGrid)
		{
			preGrid.Visibility = Visibility.Collapsed;
			g = nextGrid;
			Canvas.SetLeft(g, 0.0);
			Canvas.SetTop(g, 0.0);
			nextGrid.Visibility = Visibility.Visible;
			g.BringIntoView();
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			Application.Current.Shutdown();
		}

		/// <summary>
		/// Runs on the UI thread. Every return before RunWorkerAsync leaves the window with the
		/// button hidden and the worker not started.
		/// </summary>
		private void UpdateButton_Click(object sender, RoutedEventArgs e)
		{
			UpdateButton.Visibility = Visibility.Hidden;
			pbStatus.Visibility = Visibility.Visible;

			writefw_status("0");

			Directory.CreateDirectory(logpath);
			// File.Create empties an existing file, so the log starts fresh here.
			File.Create(logfile).Close();
			//取得工具版本資訊
			string toolVersion = common.readversionini(exepath + "version.ini");

			Writelog(logfile, "Tool Version: " + toolVersion);

			//取得MB產品型號
			ManagementClass managementClass = new ManagementClass("Win32_BaseBoard");

			foreach (ManagementObject managementObject in managementClass.GetInstances())
			{
				// If WMI returns several baseboards, the last one's product name wins.
				host.ProjectName = managementObject["Product"] == null ? "N/A" : managementObject["Product"].ToString();
			}
			Writelog(logfile, "Product Name : " + host.ProjectName);

			//取得OS Version
			Writelog(logfile, "GetOSVer: " + GetOSVer());
			// A reported version such as "10.0.19045" is greater than "10.0", because the missing
			// build of "10.0" counts as lower. Only a version of exactly "10.0" or below is
			// rejected.
			Version portableOSVer = new Version(GetOSVer());
			Version lowerVersion = new Version("10.0");

			Writelog(logfile, "-----------------------------");

			try
			{
				//OS Version <= 10.0
				if (portableOSVer.CompareTo(lowerVersion) <= 0)
				{
					Writelog(logfile, "Host OS version is not supported.");
					return;
				}
			}
			catch (Exception)
			{
				Writelog(logfile, "Host OS version is not supported.");
				return;
			}
			

			
			_SYSTEM_POWER_STATUS pwr = new _SYSTEM_POWER_STATUS();
			GetSystemPowerStatus(ref pwr);
			if (DEBUG)
			{
				WriteDebuglog(logfile, "ACLineStatus:" + pwr.ACLineStatus);
				WriteDebuglog(logfile, "BatteryFlag:" + pwr.BatteryFlag);
				WriteDebuglog(logfile, "BatteryLifePercent:" + pwr.BatteryLifePercent);
				WriteDebuglog(logfile, "BatteryLifeTime:" + pwr.BatteryLifeTime);
				WriteDebuglog(logfile, "BatteryFullLifeTime:" + pwr.BatteryFullLifeTime);
			}

			// Both checks only warn and hide the button. The worker still starts, and DoWork holds
			// until AC power is present.
			if (pwr.ACLineStatus != 1)
			{
				Writelog(logfile, "Ensure that your computer is plugged to a power source.");
				PowerStatus = false;
				TextWarning.Visibility = Visibility.Visible;
				UpdateButton.Visibility = Visibility.Hidden;
			}
			if (pwr.BatteryLifePercent < 20)
			{
				Writelog(logfile, "Remaining battery power is less than 20%.");
				PowerStatus = false;
				TextWarning.Visibility = Visibility.Visible;
				UpdateButton.Visibility = Visibility.Hidden;
			}
			// The progress bar is passed as the argument, but DoWork reads shared fields instead
			// of e.Argument.
			worker.RunWorkerAsync(pbStatus);
		}

		private void window_MouseMove(object sender, MouseEventArgs e)
		{
			// DragMove throws when the left button is not actually down, so the exception is
			// ignored.
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				try
				{
					this.DragMove();
				}
				catch
				{

				}
			}

		}

		/// <summary>
		/// Runs on a background thread. Every UI change here goes through a Dispatcher or
		/// ReportProgress, and each early return still reaches Worker_OnRunWorkerCompleted.
		/// </summary>
		private void Worker_OnDoWork(object sender, DoWorkEventArgs e)
		{
			#region PD Flashing progress

			Writelog(logfile, "[Initialize] Check PowerStatus: " + PowerStatus);
			if (!PowerStatus)
			{
				// Polls every 3 seconds until AC is connected. A low battery alone does not keep
				// it waiting.
				do
				{
					_SYSTEM_POWER_STATUS pwr = new _SYSTEM_POWER_STATUS();
					GetSystemPowerStatus(ref pwr);
					PowerStatus = pwr.ACLineStatus == 1;
					Thread.Sleep(3000);
				} while (PowerStatus == false);
				PowerStatus = true;
				Writelog(logfile, "[Initialize] PowerStatus: " + PowerStatus);
				TextWarning.Dispatcher.BeginInvoke(new Action(() => { TextWarning.Visibility = Visibility.Hidden; }));
			}


			Thread.Sleep(1000);

			//Stop service
			stopServices();

			Writelog(logfile, "[Initialize] Start Flash : " + DateTime.Now.ToString("yyyyMMddHHmmss"));

			Flash FW = new Flash();

			Writelog(logfile, "[Initialize] Battery Power Level : " + FW.battery());
			// Tries the device initialisation up to 3 times, 250 ms apart. The cold reset and
			// 3-second pause below run whether or not it succeeded.
			while (ResetCount < 3)
			{
				//------Initial------//
				if (Flash.OEM_PreupdateStatus())
				{
					InitialSuccess = true;
					Writelog(logfile, "[Initialize] InitBRIVERIADll");

				}
				else
				{
					Writelog(logfile, "[Initialize] InitBRIVERIADll fail");
				}
				if (InitialSuccess) { break; }
				ResetCount++;
				Writelog(logfile, "[Initialize] reset InitBRIVERIADll");
				Thread.Sleep(250);
			}
			
			Flash.ColdResetRequest();
			Thread.Sleep(3000);

			venderPDid = Flash.GetVenderID();
			Writelog(logfile, "[Initialize] PD Version : " + venderPDid);

			// One 100-byte buffer is reused for each string. It is cleared between reads so that a
			// shorter value does not keep the end of the one before. The NUL padding is stripped
			// after decoding.
			byte[] _pdinfo = new byte[100];
			Flash.OEM_GetFWVersion(_pdinfo);
			host.dateVersion = Encoding.Default.GetString(_pdinfo).Replace("\0", string.Empty);
			Writelog(logfile, "[Initialize] host FW Date   : " + host.dateVersion);

			Array.Clear(_pdinfo, 0, _pdinfo.Length);
			Flash.OEM_GetPDICInfo(_pdinfo);
			host.ICVersion = Encoding.Default.GetString(_pdinfo).Replace("\0", string.Empty).ToUpper();
			Writelog(logfile, "[Initialize] host IC Version: " + host.ICVersion);
			Array.Clear(_pdinfo, 0, _pdinfo.Length);
			Flash.PDPortDevice(_pdinfo);
			host.ICType = Encoding.Default.GetString(_pdinfo).Replace("\0", string.Empty);
			Writelog(logfile, "[Initialize] host IC device : " + host.ICType);

			// If any of the three values is empty, the device is taken as absent: status "3", tool
			// version only in the registry, extracted files removed.
			if (string.IsNullOrEmpty(host.dateVersion) || string.IsNullOrEmpty(host.ICVersion) || string.IsNullOrEmpty(host.ICType))
			{
				Writelog(logfile, "[Initialize] can not found pd device !!");
				flashtask_writeregistry_only_tool_Ver();
				writefw_status("3");
				delete_fw_file();
				return;
			}
			Array.Clear(_pdinfo, 0, _pdinfo.Length);
			// Only IC type 65994 reports a mux version. All other types use "MUX_00", whose short
			// form "00" must also appear in the file names.
			host.MuxVersion = "MUX_00";
			if (host.ICType.Equals("65994"))
			{
				Flash.GetMUXICVersion(_pdinfo);
				host.MuxVersion = Encoding.Default.GetString(_pdinfo).Replace("\0", string.Empty);
			}
			Writelog(logfile, "[Initialize] host MUX IC    : " + host.MuxVersion);
			_pdinfo = null;

			#region HW multiple
			EEPROM_presence = Flash.CheckEEPROMPresence();
			// A controller without external ROM is reported as done (status "4", full progress),
			// and no file is chosen or flashed.
			if (EEPROM_presence == false)
			{
				Writelog(logfile, "[Initialize] EEPROM Presence: ROM Less");
				flashSuccess = true;
				delete_fw_file();
				progress = 100;
				worker.ReportProgress(progress);
				writefw_status("4");//Can update

				Writelog(logfile, "End Flash : " + DateTime.Now.ToString("yyyyMMddHHmmss"));

				return;
			}
			else
			{
				Writelog(logfile, "[Initialize] EEPROM Presence: PD with External ROM");
			}
			#endregion

			#region fw files
			string zip;
			try
			{
				Writelog(logfile, "[Initialize] Find firmware files");
				zip = exepath + "fw.zip";
				WriteDebuglog(logfile, "fw zip : " + zip);
				// Extracts into exepath\fw, which the later steps read. A failure only logs and
				// leaves the folder as it is.
				unzip(zip, "<zip-password>");
				WriteDebuglog(logfile, "Check FW OK");
			}
			catch
			{
				path = "";			
				Writelog(logfile, "[Initialize] path no file");
			}

			string[] fwFiles = Directory.Exists(exepath + "fw\\") ? Directory.GetFiles(exepath + "fw\\") : new string[0];
			// An empty or missing fw folder ends the run with status "3". A non-empty folder with no
			// qualifying file leaves path empty and counts as already up to date.
			FwFileNotFound = fwFiles.Length == 0;

			path = flashtask_binpath(host, fwFiles);
			Writelog(logfile, "[Initialize] Get path : " + path);

			// An empty path means no matching file is newer. The aging branch below may still
			// override this.
			isLatestVersion = path.Length == 0;

			string[] list;
			string fileName;

			// In aging mode the first line of aging.txt names a file inside fw. That file is
			// flashed even if the device already has its version.
			if (AutoMode)
			{
				// Load aging test FW
				list = File.ReadAllLines(Aging_path);
				if (list.Length != 0)
				{
					fileName = list[0].Replace("\0", string.Empty);
					if (fileName.Length > 0)
					{
						path = Path.Combine(exepath, "fw", fileName);
						FwFileNotFound = !File.Exists(path);
						Writelog(logfile, "[Aging] Load fw : " + path);
						isLatestVersion = false;
					}
				}
			}

			if (FwFileNotFound)
			{
				Writelog(logfile, "[Initialize] FW file not exist !!");
				writefw_status("3");
				flashtask_writeregistry_only_tool_Ver();

				Dispatcher.Invoke(new Action(() => { switchPage(Page1, Page2); }));
				delete_fw_file();
				return;
			}
			if (isLatestVersion)
			{
				flashtask_writeregistry("", host.dateVersion);
				Writelog(logfile, "[Initialize] is latest version");
				writefw_status("4");
			}
			else
			{
				#region Can Update
				// Each pass starts the flash on its own thread and then polls the device until
				// status 128, a stall, a timeout or 200 polls. A flash thread still alive from the
				// previous pass is aborted and joined first.
				while (ResetCount < 5 && flashSuccess == false)
				{
					//Page Update Grid
					TextUpdating.Dispatcher.BeginInvoke(new Action(() => { TextUpdating.Visibility = Visibility.Visible; }));

					Writelog(logfile, "[UpdateFW] Start Flash");

					if (updatethread != null && updatethread.IsAlive == true)
					{
						updatethread.Abort();
						updatethread.Join();
					}


					if ((updatethread == null || !updatethread.IsAlive))
					{
						//Task IO write try and get flash status
						progress = 10;
						worker.ReportProgress(progress);
						updatethread = new Thread(() => { updatetask(path); });
						updatethread.Start();

						Thread.Sleep(1000);
					}

					progress = 0;
					tmpstatus = 0;
					int tmpprogress = 0;
					int Pstart = 0;
					int Vcount = 0;
					int Vretry = 0;
					bool Vyes = false;
					// Progress 90 or above ends this loop, and only status 128 sets 90.
					while (progress >= 0 && progress < 90 && Vcount < 200)
					{
						Vcount = Vcount + 1;
						Writelog(logfile, "[UpdateFW] Count = " + Vcount);

						// Each native query runs as a task with a 20-second wait, so a call that
						// hangs cannot block the loop. On timeout, tmpstatus keeps its previous
						// value.
						var OEM_FlashStatus = Task.Run(() => { return Flash.OEM_FlashStatus(); });
						if (OEM_FlashStatus.Wait(TimeSpan.FromSeconds(20)))
						{
							tmpstatus = OEM_FlashStatus.Result;
							if (tmpstatus != beforestatus)
							{
								errorcount = 0;
								Writelog(logfile, "[UpdateFW] errorcount = 0");
							}
							beforestatus = tmpstatus; 
							Writelog(logfile, "[UpdateFW] tmpstatus : " + tmpstatus);
						}
						else
						{
							Writelog(logfile, "[UpdateFW] OEM_FlashStatus timeout");
						}
						try
						{
							// Dispose throws for a task that is still running, so a poll that
							// timed out leaves the loop through this catch.
							OEM_FlashStatus.Dispose();
						}
						catch (Exception)
						{
							Writelog(logfile, "[UpdateFW] OEM_FlashStatus failed to dispose");
							break;
						}


						switch (tmpstatus)
						{
							// Status 0 waits 2 seconds and polls again without adding to
							// errorcount.
							case 0:
								Thread.Sleep(2000);
								continue;
							default:
								break;
						}
						Thread.Sleep(100);

						if (tmpstatus > 0)
						{
							if (tmpstatus == 1 || tmpstatus == 2 || tmpstatus == 3 || tmpstatus == 4 || tmpstatus == 128)
							{
								var OEM_FlashProgress = Task.Run(() => { return Flash.OEM_FlashProgress(tmpstatus); });
								if (OEM_FlashProgress.Wait(TimeSpan.FromSeconds(20)))
								{
									tmpprogress = OEM_FlashProgress.Result;

									if (beforepsnt != tmpprogress)
									{
										errorcount = 0;
										Writelog(logfile, "[UpdateFW-1] errorcount = 0");
									}
									beforepsnt = tmpprogress;

									Writelog(logfile, "[UpdateFW] tmpstatus / tmpprogress : " + tmpstatus + " / " + tmpprogress);
								}
								else
								{
									Writelog(logfile, "[UpdateFW] OEM_FlashProgress timeout");
								}
								try
								{
									OEM_FlashProgress.Dispose();
								}
								catch (Exception)
								{
									Writelog(logfile, "[UpdateFW] OEM_FlashProgress failed to dispose");
									break;
								}

								// Maps each phase's 0 to 100 value onto part of the bar. Erase
								// gives 5 to 10 (100/20+5), check 10 to 15, program 15 to 65
								// (100/2+15) and verify 65 to 85 (100/5+65).
								switch (tmpstatus)
								{
									case 1:
										Pstart = 5;
										Writelog(logfile, "[UpdateFW] Erase : " + tmpprogress);
										progress = tmpprogress / (2 * 10) + Pstart;
										break;
									case 2:
										Pstart = 10;
										Writelog(logfile, "[UpdateFW] Check : " + tmpprogress);
										progress = tmpprogress / (2 * 10) + Pstart;
										break;
									case 3:
										Pstart = 15;
										Writelog(logfile, "[UpdateFW] Program : " + tmpprogress);
										progress = tmpprogress / 2 + Pstart;
										break;
									case 4:
										Pstart = 65;
										Writelog(logfile, "[UpdateFW] Verify : " + tmpprogress);
										progress = tmpprogress / 5 + Pstart;
										break;
									case 128:
										Writelog(logfile, "[UpdateFW] Complete");
										break;
									default:
										Writelog(logfile, "[UpdateFW] default : " + tmpprogress);
										continue;
								}

								if (tmpstatus == 128)
								{
									progress = 90;
									worker.ReportProgress(progress);
									Writelog(logfile, "[UpdateFW] tmpstatus = Complete");
								}
								else
								{
									if (progress > 0 && progress < 90)
									{
										worker.ReportProgress(progress);
									}
								}
							}
						}

						// errorcount grows on every poll that does not restart the loop, so more
						// than 20 polls in a row with the same status and progress end the loop.
						if (errorcount > 20)
						{
							Writelog(logfile, "[UpdateFW] errorcount > 20");
							Vcount = 100;
							break;
						}
						else
						{
							errorcount = errorcount + 1;
						}
						Thread.Sleep(1000);
					}

					Thread.Sleep(250);

					// Reaching status 128 ends the retry loop whether or not the file check
					// matched. flashSuccess is set only when it matched within 10 checks.
					if (tmpstatus == 128)
					{
						while (Vretry < 10 && !Vyes)
						{
							if (isMatch_PdFwUpdateFinish(path))
							{
								Writelog(logfile, "[UpdateFW] PD File and FW Match");
								Vyes = true;
								progress = 95;
								worker.ReportProgress(progress);
								Thread.Sleep(2000);
								flashSuccess = true;
								Writelog(logfile, "[UpdateFW] Step1 Flash Success");
								break;
							}
							Writelog(logfile, "[UpdateFW] PD File and FW Unmatch!!");
							if (Vyes == false)
							{
								Vretry++;
								Writelog(logfile, "[UpdateFW] Verify retry");
							}
						}
						break;
					}
					else
					{
						Writelog(logfile, "[UpdateFW] Step1 Flash Fail");
					}

					// Only a pass that never reached status 128 gets here, so it counts as a
					// failed try and the stall counter starts again.
					if (!flashSuccess)
					{
						ResetCount++;
						errorcount = 0;
						Writelog(logfile, "[Fail Retry] Flash Fail (try count): " + ResetCount);
					}
				}
				#endregion
				if (!flashSuccess)
				{
					Writelog(logfile, "Flash Fail");
					writefw_status("5");
					Dispatcher.Invoke(new Action(() => { switchPage(Page1, Page2); }));
					WriteDebuglog(logfile, "switch to Page2");
					delete_fw_file();
					Thread.Sleep(1000);
				}
				// Reads back the version that is now on the device. It is stored as
				// CurrentPDVersion whether or not the flash worked.
				byte[] temp = new byte[100];
				Flash.OEM_GetFWVersion(temp);
				new_fwversion = Encoding.Default.GetString(temp).Replace("\0", string.Empty);
				// After a failed flash no previous version is passed, so status "5" stays.
				flashtask_writeregistry(flashSuccess ? host.dateVersion : "", new_fwversion);
				temp = null;
			}
			#endregion
			// Reached on the latest-version, success and failure paths, but not after the early
			// returns above.
			Flash.OEM_EndUpdateTask();

			progress = 100;
			worker.ReportProgress(progress);

			delete_fw_file();
			Writelog(logfile, "End Flash : " + DateTime.Now.ToString("yyyyMMddHHmmss"));

			#endregion

		}

		private void Worker_OnProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			pbStatus.Value = e.ProgressPercentage;
		}

		/// <summary>
		/// Runs on the UI thread after DoWork ends, even after a thrown exception. Services are
		/// restarted on every path.
		/// </summary>
		private async void Worker_OnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			WriteDebuglog(logfile, "[OnRunWorkerCompleted]");
			// A failure thrown in the background work ends the run as a failed flash.
			if (e.Error != null)
			{
				Writelog(logfile, "[OnRunWorkerCompleted] " + e.Error.Message);
				writefw_status("5");
				delete_fw_file();
			}

			startServices();

			// A successful flash hides the already-current text on Page3. An up-to-date device
			// hides the success text instead. Any other result shows Page2.
			if (flashSuccess)
			{
				TextAlready_page3.Visibility = Visibility.Hidden;
				switchPage(Page1, Page3);
				WriteDebuglog(logfile, "[OnRunWorkerCompleted] switch to Page3");
			}
			else
			{
				if (isLatestVersion)
				{
					TextSucc_page3.Visibility = Visibility.Hidden;
					switchPage(Page1, Page3);
					WriteDebuglog(logfile, "[OnRunWorkerCompleted] switch to Page3");
				}
				else
				{
					switchPage(Page1, Page2);
					WriteDebuglog(logfile, "[OnRunWorkerCompleted] switch to Page2");
				}
			}
			// In aging mode the close buttons are hidden. After 3 seconds Page3's close button is
			// clicked through UI Automation, which writes the end flag and shuts down.
			if (File.Exists(Aging_path))
			{
				Writelog(logfile, "[Auto Mode] Press CloseButton");
				CloseButton2.Visibility = Visibility.Hidden;
				CloseButton3.Visibility = Visibility.Hidden;
				await Task.Delay(3000);
				ButtonAutomationPeer peer = new ButtonAutomationPeer(CloseButton3);
				IInvokeProvider invoker = peer.GetPattern(PatternInterface.Invoke) as IInvokeProvider;
				invoker.Invoke();
			}

		}

		/// <summary>
		/// Sets the status value that other readers of this key see. In the code shown it takes "0"
		/// at start, "3" for no device or file, "4" for up to date, "5" for failure, and "1"
		/// through flashtask_writeregistry.
		/// </summary>
		private void writefw_status(string fwstatus)
		{

			RegistryKey key;
			key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\BRIVERIA");
			key.CreateSubKey("PDFWVersion").Close();
			RegistryKey subkey = key.OpenSubKey("PDFWVersion", true);
			subkey.SetValue("status", fwstatus);
			subkey.Close();
			key.Close();
		}

		/// <summary>
		/// Writes only when the .debug marker file was present at load. The same file is shared
		/// with Writelog, and each line is tagged.
		/// </summary>
		public void WriteDebuglog(string path, string logcontent)
		{
			if (DEBUG)
			{
				try
				{
					FileStream aFile = new FileStream(path, FileMode.Append);
					StreamWriter sw = new StreamWriter(aFile);
					sw.WriteLine("[DEBUG] " + logcontent);
					sw.Flush();
					sw.Close();
					aFile.Close();
				}
				catch (Exception exceptionThrown)
				{
					EventLog eventLog = new EventLog();
					eventLog.Source = appName;
					eventLog.WriteEntry("Exception: " + exceptionThrown.Message);
				}
				
			}
		}

		/// <summary>
		/// Opens, appends and closes the file for each line. If that fails, the message goes to the
		/// Windows event log under the app name.
		/// </summary>
		public void Writelog(string path, string logcontent)
		{
			try
			{
				FileStream aFile = new FileStream(path, FileMode.Append);
				StreamWriter sw = new StreamWriter(aFile);
				sw.WriteLine(logcontent);
				sw.Flush();
				sw.Close();
				aFile.Close();
			}
			catch (Exception exceptionThrown)
			{
				EventLog eventLog = new EventLog();
				eventLog.Source = appName;
				eventLog.WriteEntry("Exception: " + exceptionThrown.Message);
			}
			
		}
		/// <summary>
		/// Queries WMI for the OS version. If several objects come back, the last one wins. Errors
		/// give an empty string.
		/// </summary>
		private string GetOSVer()
		{
			string myVersion = "";
			try
			{
				ManagementScope MyScope = new ManagementScope(@"\\.\ROOT\cimv2");
				ObjectQuery q = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
				ManagementObjectSearcher search = new ManagementObjectSearcher(MyScope, q);
				foreach (ManagementObject mo in search.Get())
				{
					myVersion = mo["Version"] == null ? string.Empty : mo["Version"].ToString();
				}
				return myVersion;
			}
			catch (Exception ex)
			{
				Writelog(logfile, "[GetOSVer] " + ex.Message);
				return string.Empty;
			}
		}

		/// <summary>
		/// Stops five named services before flashing. startServices brings them back in reverse
		/// order after the worker finishes.
		/// </summary>
		public void stopServices()
		{
			Writelog(logfile, "Try to stop service");
			checkAndStopService("BRIVERIASystemDiagnosis");
			checkAndStopService("BRIVERIASystemAnalysis");
			checkAndStopService("ROG Live Service");
			checkAndStopService("ArmouryCrateService");
			checkAndStopService("LightingService");
		}

		public void startServices()
		{
			Writelog(logfile, "Try to start service");
			checkAndStartService("LightingService");
			checkAndStartService("ArmouryCrateService");
			checkAndStartService("ROG Live Service");
			checkAndStartService("BRIVERIASystemAnalysis");
			checkAndStartService("BRIVERIASystemDiagnosis");
		}

		public void checkAndStopService(string serviceName)
		{
			if (serviceExists(serviceName))
			{       
				net_stopservice(serviceName);
			}
		}

		public void checkAndStartService(string serviceName)
		{
			if (serviceExists(serviceName))
			{
				net_startservice(serviceName);
			}
		}

		/// <summary>
		/// Compares names without regard to case over every installed service.
		/// </summary>
		public bool serviceExists(string ServiceName)
		{
			return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.ToLower().Equals(ServiceName.ToLower()));
		}

		/// <summary>
		/// Only a running service is stopped. WaitForStatus with no timeout blocks until it reports
		/// Stopped, and errors are only logged.
		/// </summary>
		private void net_stopservice(string ServiceName)
		{
			ServiceController sc = new ServiceController();
			sc.ServiceName = ServiceName;
			Writelog(logfile, "[NET] stop service: " + ServiceName);

			if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Running)
			{
				return;

			}
			
			try
			{
				sc.Stop();
				sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
			}
			catch (Exception ex)
			{
				Writelog(logfile, "[NET] Service stopped failed. " + ex.Message);
			}

		}

		/// <summary>
		/// Only a stopped service is started. The method then blocks until the service reports
		/// Running.
		/// </summary>
		private void net_startservice(string ServiceName)
		{
			ServiceController sc = new ServiceController();
			sc.ServiceName = ServiceName;
			Writelog(logfile, "[NET] start service: " + ServiceName);

			if (sc.Status != ServiceControllerStatus.Stopped)
			{
				return;

			}
			
			try
			{
				sc.Start();
				sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running);
			}
			catch (Exception ex)
			{
				Writelog(logfile, "[NET] Service start failed. " + ex.Message);
			}

		}

		/// <summary>
		/// Runs the helper executable from the app folder and waits for it, plus 2 seconds. Any
		/// failure to start it is logged.
		/// </summary>
		public void runResetExe()
		{
			try {
				Process p = new Process {
					StartInfo = new ProcessStartInfo {
						FileName = exepath + "RW_EC_MEM.exe",
						Arguments = "",
						UseShellExecute = false,
						CreateNoWindow = false,
						RedirectStandardOutput = true
					},
					EnableRaisingEvents = true
				};
				p.Exited += (s, e) => {
					((Process)s).Close();
				};

				p.Start();
				p.WaitForExit();
				Thread.Sleep(2000);
				Writelog(logfile, "RunResetExe Success");
			}
			catch (Exception)
			{
				Writelog(logfile, "RunResetExe Fail");
			}
		}

		/// <summary>
		/// Passes characters 2 to 10 of the file name, with underscores removed, to the device
		/// check. For "12345678_9_..." that gives "345678_9_", then "3456789", the same form as
		/// dateVersion when the second field is one character long.
		/// </summary>
		private bool isMatch_PdFwUpdateFinish(string path)
		{
			
			if (Flash.IsUpdatePDFinish(Path.GetFileName(path).Substring(2,9).Replace("_","")))
			{
				Writelog(logfile, "[Verify] PD Fw update Passed");
				return true;
			}
			else
			{
				Writelog(logfile, "[Verify] PD Fw update Failed");
				return false;
			}
		}

		/// <summary>
		/// A file qualifies when its short IC version, IC type, mux and project all match the
		/// device. The first qualifying newer file is chosen. A later qualifying file that is not
		/// newer but whose IC version ends in "00" replaces any earlier choice. An empty result
		/// means nothing to flash.
		/// </summary>
		private string flashtask_binpath(FirmwareInfo dev, string[] fwfiles)
		{
			string filepath = "";
			bool device_version_ready = false;

			Writelog(logfile, "[binpath] dev Project Name: " + dev.sProjectName);
			Writelog(logfile, "[binpath] dev IC Device   : " + dev.sICType);
			Writelog(logfile, "[binpath] dev IC version  : " + dev.sICVersion);
			Writelog(logfile, "[binpath] dev MUX Version : " + dev.sMuxVersion);
			Writelog(logfile, "[binpath] dev Date Version: " + dev.dateVersion);


			for (int i = 0; i < fwfiles.Length; i++)
			{
				device_version_ready = false;
				WriteDebuglog(logfile,  "[binpath] fwfile = " + fwfiles[i]);
				// Strips the folder prefix and upper-cases the name before parsing, so the
				// comparisons are against upper-case fields.
				FirmwareInfo fwfile = new FirmwareInfo(fwfiles[i].Replace(exepath + "fw\\", "").ToUpper());
				Writelog(logfile, "[binpath] file count: " + i);
				Writelog(logfile, "[binpath] Project Name: " + fwfile.sProjectName);
				Writelog(logfile, "[binpath] IC Device   : " + fwfile.sICType);
				Writelog(logfile, "[binpath] IC version  : " + fwfile.sICVersion);
				Writelog(logfile, "[binpath] MUX Version : " + fwfile.MuxVersion);
				Writelog(logfile, "[binpath] Date Version: " + fwfile.dateVersion);

				if (fwfile.sICVersion == dev.sICVersion && 
					fwfile.sICType == dev.sICType &&
					fwfile.sMuxVersion == dev.sMuxVersion && 
					fwfile.sProjectName == dev.sProjectName)
				{
					device_version_ready = true;
					Writelog(logfile, "[binpath] device_version_ready: " + i);
				}

				if (device_version_ready == true)
				{
					int checkVersion = flashtask_binpath_checkversion(fwfile, dev);
					Writelog(logfile, "[binpath] checkVersion: " + checkVersion);
					if (checkVersion <= 0)
					{
						if (fwfile.ICVersion.Substring(fwfile.ICVersion.Length - 2, 2).Equals("00"))
						{
							Writelog(logfile, "[binpath] ***  Notice ***");
							Writelog(logfile, "[binpath] (file) current pd ic version: " + fwfile.ICVersion);

							filepath = fwfiles[i];
						}
					}
					else if (!File.Exists(filepath))
					{
						WriteDebuglog(logfile, "[binpath] prepare upgrade ");
						filepath = fwfiles[i];
					}
					Writelog(logfile, "[binpath] fwfiles[" + i + "]: " + fwfiles[i]);
				}
			}
			Writelog(logfile, "[binpath] result : " + filepath);
			return filepath;
		}

		/// <summary>
		/// Returns 1 or 2 to flash and -1 to skip. It compares the first six characters of each
		/// date version as integers.
		/// </summary>
		private int flashtask_binpath_checkversion(FirmwareInfo fwfile, FirmwareInfo device)
		{
			int result = -1;
			string sfw = fwfile.dateVersion.Substring(0, 6);
			string sdev = device.dateVersion.Substring(0, 2);
			string sdevdate = device.dateVersion.Substring(0, 6);

			try
			{
				//NJ Original
				if (sdev.Equals("00"))
				{
					Writelog(logfile, "[binpath2] NJorigina");
					return 2;
				}

				WriteDebuglog(logfile, "[binpath2] fw file date: " + sfw);
				int ifw = int.Parse(sfw);
				int idevdate = int.Parse(sdevdate);

				if (ifw > idevdate)
				{
					WriteDebuglog(logfile, "[binpath2] go upgrade");
					result = 1;
				}
				else if (ifw == idevdate)
				{
					// An equal version is flashed again only when the .au marker file exists in
					// the app folder.
					if (File.Exists(exepath + ".au"))
					{
						WriteDebuglog(logfile, "[binpath2] same version, re-update");
						result = 1;
					}
					else
					{
						WriteDebuglog(logfile, "[binpath2] same verion, skipped");
						result = -1;
					}
				}
				else if (ifw < idevdate)
				{
					// An older file is flashed only when the .ad marker file exists.
					if (File.Exists(exepath + ".ad"))
					{
						WriteDebuglog(logfile, "[binpath2] go downgrade");
						result = 1;
					}
					else
					{
						WriteDebuglog(logfile, "[binpath2] fw is older then device");
						result = -1;
					}
				}
				else
				{
					WriteDebuglog(logfile, "[binpath2] failed to compare");
				}
			}
			catch (Exception)
			{
				// If either prefix is not a number, the prefixes are compared as text, ignoring
				// case, and the sign of that comparison is the result.
				result = string.Compare(sfw, sdevdate, true);
				Writelog(logfile, "[binpath2] Exception result: " + result);
			}
			Writelog(logfile, "[binpath2] OK");
			return result;
		}

		/// <summary>
		/// Always records the tool version, short IC version, display name and current device
		/// version. Only a non-empty previous version also writes PreviousVersion and sets status
		/// "1".
		/// </summary>
		private void flashtask_writeregistry(string fw_version, string now_version)
		{

			RegistryKey key;
			key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\BRIVERIA");
			key.CreateSubKey("PDFWVersion");
			key = key.OpenSubKey("PDFWVersion", true);
			key.SetValue("Version", common.readversionini(exepath + "version.ini"));
			key.SetValue("PDICVersion", host.sICVersion);
			key.SetValue("DisplayName", "ZENRONOR");
			key.SetValue("CurrentPDVersion", now_version);
			if (fw_version.Length == 0)
			{
				key.Close();
				return;
			}
			key.SetValue("PreviousVersion", fw_version);
			key.SetValue("status", "1");
			key.Close();
		}

		/// <summary>
		/// Records only the display name and tool version and leaves the status unchanged.
		/// </summary>
		private void flashtask_writeregistry_only_tool_Ver()
		{
			RegistryKey key;
			key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\BRIVERIA");
			key.CreateSubKey("PDFWVersion");
			RegistryKey subkey = key.OpenSubKey("PDFWVersion", true);
			subkey.SetValue("DisplayName", "ZENRONOR");
			subkey.SetValue("Version", common.readversionini(exepath + "version.ini"));
			subkey.Close();
		}

		#region Secret
		void add_information(string info)
		{
			System.Console.Write(info);
		}
		private void XButton_Click(object sender, RoutedEventArgs e)
		{
			Application.Current.Shutdown();
			write_endflag("1");
		}
		#endregion

		private void CancelAsync_Click(object sender, RoutedEventArgs e)
		{
			Writelog(logfile, "[CancelAsync] CancelAsync");
			worker.CancelAsync();
		}

		private void CloseButton3_Click(object sender, RoutedEventArgs e)
		{
			write_endflag("1");
			Writelog(logfile, "[End] write_endflag : 1");
			Application.Current.Shutdown();
		}
		private void CloseButton2_Click(object sender, RoutedEventArgs e)
		{
			write_endflag("1");
			Writelog(logfile, "[End] write_endflag : 1");
			Application.Current.Shutdown();
		}

		/// <summary>
		/// Writes EndFlag, which is set to "0" at load and to "1" when the window is closed.
		/// </summary>
		private void write_endflag(string fwstatus)
		{
			RegistryKey key;
			key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\BRIVERIA");
			key.CreateSubKey("PDFWVersion");
			RegistryKey subkey = key.OpenSubKey("PDFWVersion", true);
			subkey.SetValue("EndFlag", fwstatus);
			subkey.Close();
		}

		/// <summary>
		/// Reads the .debug marker before anything else. It then blocks the UI thread for 3 seconds
		/// and, in aging mode, clicks the update button through UI Automation so the run starts
		/// without a user.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			DEBUG = File.Exists(exepath + ".debug");
			Writelog(logfile, "path = " + exepath);
			Aging_path = exepath + "aging.txt";

			write_endflag("0");
			System.Threading.Thread.Sleep(3000);

			AutoMode = File.Exists(Aging_path);

			if (AutoMode)
			{
				WriteDebuglog(logfile, "Run on auto mode");
				ButtonAutomationPeer peer = new ButtonAutomationPeer(UpdateButton);
				IInvokeProvider invoker = peer.GetPattern(PatternInterface.Invoke) as IInvokeProvider;
				invoker.Invoke();
			}
			else
			{
				WriteDebuglog(logfile, "Run on manual mode");
			}
		}

		#region else

		/// <summary>
		/// Runs on updatethread while DoWork polls. A return value of 1 is logged as a failure, but
		/// the poll loop alone decides the outcome.
		/// </summary>
		private void updatetask(string path)
		{
			int r = Flash.OEM_MainUpdateTask(path);
			Writelog(logfile, "[UpdateFW] filepath : " + r);
			if (r == 1)
			{
				Writelog(logfile, "[UpdateFW] MainUpdateFail");
			}
		}

		/// <summary>
		/// Extracts into a folder named after the archive without ".zip", so exepath\fw.zip goes to
		/// exepath\fw. Existing files are overwritten, and the password is applied only when one is
		/// given.
		/// </summary>
		private void unzip(string path, string password)
		{
			WriteDebuglog(logfile, "Unzipping...");
			using (ZipFile zip = ZipFile.Read(path))
			{
				if (password != null && password != string.Empty)
				{
					zip.Password = password;
				}
				string newpath = path.Replace(".zip", "");
				foreach (ZipEntry entry in zip)
				{
					entry.Extract(newpath, ExtractExistingFileAction.OverwriteSilently);
				}
			}
		}

		/// <summary>
		/// Removes the extracted fw folder and everything in it, if the folder is there.
		/// </summary>
		private void delete_fw_file()
		{
			if (Directory.Exists(exepath + "fw"))
			{
				Directory.Delete(exepath + "fw", true);
			}
		}
		#endregion
	}
}
