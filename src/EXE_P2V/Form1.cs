using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Hyperv_Namespace;

namespace EXE_P2V
{
	/// <summary>
	/// The main window: the machine, VHD, disk and report fields, a button for each job and a log
	/// of what the helpers write and what each job gave.
	/// </summary>
	class Form1 : Form
	{
		/// <summary>
		/// Declared for reading settings from an .ini file.
		/// </summary>
		[DllImport("kernel32")]
		public static extern long GetPrivateProfileStringA(string section, string key, string def, StringBuilder retVal, int size, string filePath);

		private TextBox m_VmName, m_VhdFile, m_Disk, m_RegisterEmail, m_SendTo, m_Log;

		public Form1()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			Text = "EXE_P2V";
			ClientSize = new Size(560, 420);
			m_VmName = AddField("VM name", 0);
			m_VhdFile = AddField("VHD file", 1);
			m_Disk = AddField("Disk", 2);
			m_RegisterEmail = AddField("Register e-mail", 3);
			m_SendTo = AddField("Send report to", 4);
			AddButton("Start VM", 0, delegate { ChangeState("Start VM", "start"); });
			AddButton("Stop VM", 1, delegate { ChangeState("Stop VM", "stop"); });
			AddButton("Attach VHD", 2, delegate { ChangeVhd("Attach VHD", true); });
			AddButton("Replace VHD", 3, delegate { ChangeVhd("Replace VHD", false); });
			AddButton("Read disk", 4, ReadDisk);
			AddButton("Send report", 5, SendReport);
			m_Log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Bounds = new Rectangle(10, 200, 540, 210) };
			Controls.Add(m_Log);
		}

		private TextBox AddField(string vLabel, int vRow)
		{
			// The label sits 3 pixels below its box so the text lines up. Rows are 30 apart, so
			// row 4 ends at 150, above the buttons at 160.
			Controls.Add(new Label { Text = vLabel, Bounds = new Rectangle(10, 13 + vRow * 30, 110, 20) });
			TextBox tBox = new TextBox { Bounds = new Rectangle(120, 10 + vRow * 30, 430, 20) };
			Controls.Add(tBox);
			return tBox;
		}

		private void AddButton(string vText, int vColumn, EventHandler vClick)
		{
			// Buttons are 85 wide on a 90 step, so column 5 ends at 545 inside the 560 width.
			Button tButton = new Button { Text = vText, Bounds = new Rectangle(10 + vColumn * 90, 160, 85, 28) };
			tButton.Click += vClick;
			Controls.Add(tButton);
		}

		private void Log(string vText)
		{
			// Multiline TextBox needs CRLF line breaks. Collapsing CRLF to LF first stops existing
			// ones doubling, so "a\nb\r\n" is logged as "a\r\nb\r\n".
			m_Log.AppendText(vText.Trim().Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n");
		}

		/// <summary>
		/// Runs one job; what it writes to the console and its outcome go to the log, and a line
		/// with the time it took to the report.
		/// </summary>
		private void RunJob(string vAction, string vTarget, Func<object> vJob)
		{
			StringWriter tConsole = new StringWriter();
			TextWriter tOldConsole = Console.Out;
			Stopwatch tWatch = Stopwatch.StartNew();
			string tOutcome;
			// Output is redirected only for the job and put back in finally, even when the job
			// throws.
			Console.SetOut(tConsole);
			try
			{
				tOutcome = Convert.ToString(vJob());
			}
			catch (Exception ex)
			{
				// A failing job is logged and reported with its message instead of escaping the
				// click handler.
				tOutcome = ex.Message;
			}
			finally
			{
				Console.SetOut(tOldConsole);
			}
			MCS_VerifyHelper.m_UsedTime = tWatch.Elapsed.TotalSeconds.ToString("0.00") + " seconds";
			string tLine = vAction + " on " + vTarget + ": " + tOutcome + ", " + MCS_VerifyHelper.m_UsedTime;
			// The captured console text comes before the outcome line.
			Log(tConsole + tLine);
			MCS_VerifyHelper.AddToEmailBody(tLine);
		}

		private void ChangeState(string vAction, string vState)
		{
			RunJob(vAction, m_VmName.Text, delegate
			{
				Console.WriteLine("GUID: " + MCS_HypervHelper.GetComputerSystemGUID(m_VmName.Text, new ManagementScope(@"root\virtualization", null)));
				MCS_HypervHelper.RequestStateChange(m_VmName.Text, vState);
				return "requested";
			});
		}

		private void ChangeVhd(string vAction, bool vAttach)
		{
			RunJob(vAction, m_VmName.Text + " (" + m_VhdFile.Text + ")", delegate
			{
				ManagementScope tScope = new ManagementScope(@"root\virtualization", null);
				ManagementObject tVm = MCS_HypervHelper.GetTargetComputer(m_VmName.Text, tScope);
				ManagementObject tService = null;
				// If several services are found the last one is used; if none is found the service
				// stays null.
				foreach (ManagementObject tObject in new ManagementObjectSearcher(tScope,
					new ObjectQuery("select * from Msvm_VirtualSystemManagementService")).Get())
					tService = tObject;
				if (vAttach)
					return MCS_HypervHelper.AddVhdToIDE0(tVm, tService, tScope, m_VhdFile.Text);
				return MCS_HypervHelper.ModifyVirtualSystemResources_VHD0(tVm, tService, tScope, m_VhdFile.Text);
			});
		}

		private void ReadDisk(object vSender, EventArgs vArgs)
		{
			RunJob("Read disk", m_Disk.Text, delegate
			{
				FileStream tFile = File.OpenRead(m_Disk.Text);
				using (DiskStream tDisk = new DiskStream(tFile.SafeFileHandle))
					return tDisk.Length + " bytes";
			});
		}

		private void SendReport(object vSender, EventArgs vArgs)
		{
			MCS_VerifyHelper.m_RegisterEmail = m_RegisterEmail.Text;
			MCS_VerifyHelper.m_HostName = Environment.MachineName;
			// Addresses may be separated by ';' or spaces and empty entries are dropped, so "a@x;
			// b@x" gives two.
			bool tSent = MCS_VerifyHelper.SendEmail(m_SendTo.Text.Split(new char[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries));
			Log("Send report to " + m_SendTo.Text + ": " + (tSent ? "sent" : "not sent"));
		}
	}
}
