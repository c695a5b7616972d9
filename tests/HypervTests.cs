using System;
using System.IO;
using System.Linq;
using System.Management;
using Hyperv_Namespace;
using Xunit;

namespace EXE_P2V.Tests
{
	static class TestFolder
	{
		/// <summary>
		/// Makes a new folder the current directory, where the helpers read their files.
		/// </summary>
		public static void Enter()
		{
			// Each test class instance gets a new random folder, so hyperv.xml and setting.ini
			// start fresh for every test.
			string tFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(tFolder);
			Environment.CurrentDirectory = tFolder;
		}
	}

	/// <summary>
	/// The Hyper-V jobs on a copy of the sample host.
	/// </summary>
	public class HypervTests
	{
		private ManagementScope m_Scope = new ManagementScope(@"root\virtualization", null);

		public HypervTests()
		{
			TestFolder.Enter();
			// A copy is used because jobs write their changes back into hyperv.xml.
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hyperv.xml"), "hyperv.xml");
		}

		private ManagementObject QueryFirst(string vQuery)
		{
			foreach (ManagementObject tObject in new ManagementObjectSearcher(m_Scope, new ObjectQuery(vQuery)).Get())
				return tObject;
			// Null when nothing matches.
			return null;
		}

		private ManagementObject Service()
		{
			return QueryFirst("select * from Msvm_VirtualSystemManagementService");
		}

		private string DrillVmState()
		{
			// EnabledState is kept as text: "2" once started and "3" once stopped.
			return (string)QueryFirst("select * from Msvm_ComputerSystem where ElementName = 'DrillVM'")["EnabledState"];
		}

		[Fact]
		public void FindsMachineByName()
		{
			Assert.Equal("5C8A7E2B-1D4F-4E6A-9B3C-0A1B2C3D4E02", MCS_HypervHelper.GetComputerSystemGUID("Bob's PC", m_Scope));
			Assert.Equal("Bob's PC", MCS_HypervHelper.GetTargetComputer("Bob's PC", m_Scope)["ElementName"]);
		}

		[Fact]
		public void UnknownMachineIsNotFound()
		{
			// The backslash and quote must survive escaping into the WQL string. No match gives an
			// empty GUID and a null machine.
			Assert.Equal("", MCS_HypervHelper.GetComputerSystemGUID("No\\Such'VM", m_Scope));
			Assert.Null(MCS_HypervHelper.GetTargetComputer("No\\Such'VM", m_Scope));
		}

		[Fact]
		public void StartsAndStopsMachine()
		{
			MCS_HypervHelper.RequestStateChange("DrillVM", "Start");
			Assert.Equal("2", DrillVmState());
			MCS_HypervHelper.RequestStateChange("DrillVM", "STOP");
			Assert.Equal("3", DrillVmState());
		}

		[Fact]
		public void StartingRunningMachinePrintsHostError()
		{
			// The first start makes DrillVM run, so the second start is refused with 32775.
			MCS_HypervHelper.RequestStateChange("DrillVM", "start");
			StringWriter tOutput = new StringWriter();
			TextWriter tConsole = Console.Out;
			Console.SetOut(tOutput);
			try
			{
				MCS_HypervHelper.RequestStateChange("DrillVM", "start");
			}
			finally
			{
				Console.SetOut(tConsole);
			}
			Assert.Contains("failed with error 32775", tOutput.ToString());
			Assert.Equal("2", DrillVmState());
		}

		[Fact]
		public void WrongActionThrows()
		{
			Exception tError = Assert.Throws<Exception>(() => MCS_HypervHelper.RequestStateChange("DrillVM", "pause"));
			Assert.Equal("Wrong action is specified", tError.Message);
			// The rejected action leaves DrillVM stopped, as in the sample host.
			Assert.Equal("3", DrillVmState());
		}

		[Fact]
		public void AttachesVhdToIde0()
		{
			ManagementObject tVm = MCS_HypervHelper.GetTargetComputer("Bob's PC", m_Scope);
			Assert.True(MCS_HypervHelper.AddVhdToIDE0(tVm, Service(), m_Scope, @"C:\VHD\Bob.vhd"));

			ManagementObject tDrive = MCS_HypervHelper.GetResourceAllocationSettingData_DiskDrive0(tVm);
			ManagementObject tIde = Utility.GetResourceAllocationSettingData(tVm, (ushort)Utility.StdResourceType.IDEController, "Microsoft Emulated IDE Controller", "");
			// The new drive's Parent is the path of the emulated IDE controller.
			Assert.Equal(tIde.Path.Path, tDrive["Parent"]);
			ManagementObject tVhd = MCS_HypervHelper.GetResourceAllocationSettingData_vhd(tVm, tDrive);
			Assert.Equal(new string[] { @"C:\VHD\Bob.vhd" }, tVhd["Connection"]);
		}

		[Fact]
		public void AttachingTwiceIsRefused()
		{
			ManagementObject tVm = MCS_HypervHelper.GetTargetComputer("Bob's PC", m_Scope);
			Assert.True(MCS_HypervHelper.AddVhdToIDE0(tVm, Service(), m_Scope, @"C:\VHD\Bob.vhd"));
			Assert.False(MCS_HypervHelper.AddVhdToIDE0(tVm, Service(), m_Scope, @"C:\VHD\Other.vhd"));
			// DrillVM's drive, the default drive and the one drive added to Bob's PC
			Assert.Equal(3, new ManagementObjectSearcher(m_Scope, new ObjectQuery(
				"select * from Msvm_ResourceAllocationSettingData where ResourceType = 22")).Get().Cast<object>().Count());
		}

		[Fact]
		public void ReplacesVhdOnDrive0()
		{
			ManagementObject tVm = MCS_HypervHelper.GetTargetComputer("DrillVM", m_Scope);
			Assert.True(MCS_HypervHelper.ModifyVirtualSystemResources_VHD0(tVm, Service(), m_Scope, @"D:\Drill\New.vhd"));
			// Matches the one InstanceID that ends in vhd0.
			ManagementObject tVhd = QueryFirst("select * from Msvm_ResourceAllocationSettingData where InstanceID like '%vhd0'");
			Assert.Equal(new string[] { @"D:\Drill\New.vhd" }, tVhd["Connection"]);
		}

		[Fact]
		public void ReplacingWithoutDrive0Fails()
		{
			ManagementObject tVm = MCS_HypervHelper.GetTargetComputer("Bob's PC", m_Scope);
			// Bob's PC has no drive 0 in the sample host.
			Assert.False(MCS_HypervHelper.ModifyVirtualSystemResources_VHD0(tVm, Service(), m_Scope, @"D:\Drill\New.vhd"));
		}

		[Fact]
		public void DiskStreamReportsImageSizeAndReadsIt()
		{
			byte[] tImage = new byte[5000];
			// A fixed seed keeps the image the same on every run.
			new Random(7).NextBytes(tImage);
			File.WriteAllBytes("disk.img", tImage);
			FileStream tFile = File.OpenRead("disk.img");
			using (DiskStream tDisk = new DiskStream(tFile.SafeFileHandle))
			{
				byte[] tRead = new byte[5000];
				Assert.Equal(5000, tDisk.Length);
				Assert.Equal(5000, tDisk.Read(tRead, 0, 5000));
				Assert.Equal(tImage, tRead);
			}
		}
	}
}
