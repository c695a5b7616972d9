using System;
using System.Management;

namespace Hyperv_Namespace
{
	/// <summary>
	/// WMI helpers for MCS_HypervHelper: resource type numbers, waiting on jobs, and finding a
	/// machine's settings and the host's default settings.
	/// </summary>
	internal class Utility
	{
		// CIM ResourceType values
		public enum StdResourceType
		{
			IDEController = 5
		}

		public enum StdOtherResourceType
		{
			HardDisk = 21,
			DriveDisk = 22
		}

		/// <summary>
		/// Reads the job named in outParams again while it is starting (3) or running (4); true
		/// when it completed (7), else its ErrorDescription goes to the console.
		/// </summary>
		public static bool JobCompleted(ManagementBaseObject vOutParams, ManagementScope vScope)
		{
			ManagementObject tJob = new ManagementObject((string)vOutParams["Job"]);
			while (Convert.ToUInt16(tJob["JobState"]) == 3 || Convert.ToUInt16(tJob["JobState"]) == 4)
			{
				System.Threading.Thread.Sleep(500);
				tJob = new ManagementObject((string)vOutParams["Job"]);
			}
			if (Convert.ToUInt16(tJob["JobState"]) == 7)
				return true;
			Console.WriteLine("Job failed: {0}", tJob["ErrorDescription"]);
			return false;
		}

		public static ManagementObject GetVirtualSystemSettingData(ManagementObject vVm)
		{
			foreach (ManagementObject tSetting in vVm.GetRelated("Msvm_VirtualSystemSettingData"))
				return tSetting;
			return null;
		}

		/// <summary>
		/// The machine's first resource setting of that type and subtype; OtherResourceType is
		/// compared only when vOtherResourceType is not empty.
		/// </summary>
		public static ManagementObject GetResourceAllocationSettingData(ManagementObject vVm, ushort vResourceType,
			string vResourceSubType, string vOtherResourceType)
		{
			foreach (ManagementObject tResource in GetVirtualSystemSettingData(vVm).GetRelated("Msvm_ResourceAllocationSettingData"))
			{
				if (IsResource(tResource, vResourceType, vResourceSubType, vOtherResourceType))
					return tResource;
			}
			return null;
		}

		/// <summary>
		/// The host's default resource setting of that type and subtype.
		/// </summary>
		public static ManagementObject GetResourceAllocationSettingDataDefault(ManagementScope vScope, ushort vResourceType,
			string vResourceSubType, string vOtherResourceType)
		{
			ManagementObjectSearcher tSearcher = new ManagementObjectSearcher(vScope,
				new ObjectQuery("select * from Msvm_ResourceAllocationSettingData where InstanceID like '%Default'"));
			foreach (ManagementObject tResource in tSearcher.Get())
			{
				if (IsResource(tResource, vResourceType, vResourceSubType, vOtherResourceType))
					return tResource;
			}
			return null;
		}

		private static bool IsResource(ManagementObject vResource, ushort vResourceType, string vResourceSubType, string vOtherResourceType)
		{
			return Convert.ToUInt16(vResource["ResourceType"]) == vResourceType
				&& Convert.ToString(vResource["ResourceSubType"]) == vResourceSubType
				&& (vOtherResourceType == "" || Convert.ToString(vResource["OtherResourceType"]) == vOtherResourceType);
		}
	}
}
