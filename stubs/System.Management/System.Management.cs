// Stand-in for System.Management (WMI) with a Hyper-V host, which Linux lacks: only the members
// EXE_P2V calls. The host's instances are CIM-XML INSTANCE elements in hyperv.xml in the current
// directory; each query reads the file and each method that changes the host writes it back.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
	public enum TextFormat
	{
		CimDtd20 = 1
	}

	public class ConnectionOptions
	{
	}

	public class EnumerationOptions
	{
	}

	public class InvokeMethodOptions
	{
	}

	public class ManagementScope
	{
		/// <summary>
		/// This stub ignores the path and options, unlike System.Management, which keeps them as
		/// Path and Options.
		/// </summary>
		public ManagementScope(string vPath, ConnectionOptions vOptions)
		{
		}
	}

	public class ObjectQuery
	{
		internal string m_Text;

		public ObjectQuery(string vText)
		{
			m_Text = vText;
		}
	}

	public class ManagementPath
	{
		public string Path;
	}

	public class PropertyData
	{
		public object Value;
	}

	public class PropertyDataCollection
	{
		private ManagementBaseObject m_Object;

		internal PropertyDataCollection(ManagementBaseObject vObject)
		{
			m_Object = vObject;
		}

		public PropertyData this[string vName]
		{
			get { return new PropertyData { Value = m_Object[vName] }; }
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private List<ManagementObject> m_Objects;

		internal ManagementObjectCollection(IEnumerable<ManagementObject> vObjects)
		{
			m_Objects = vObjects.ToList();
		}

		public IEnumerator GetEnumerator()
		{
			return m_Objects.GetEnumerator();
		}
	}

	public class ManagementObjectSearcher
	{
		private ObjectQuery m_Query;

		public ManagementObjectSearcher(ManagementScope vScope, ObjectQuery vQuery)
		{
			// This stub ignores the scope and always reads the one host file.
			m_Query = vQuery;
		}

		/// <summary>
		/// WQL: select * from a class, with an optional where of Prop = 'text', Prop = number or
		/// Prop like '%text' conditions joined by and.
		/// </summary>
		public ManagementObjectCollection Get()
		{
			Match tQuery = Regex.Match(m_Query.m_Text, @"^\s*select \* from (\w+)(?: where (.*))?$", RegexOptions.IgnoreCase);
			IEnumerable<ManagementObject> tFound = Host.Load().Where(o => o.IsA(tQuery.Groups[1].Value));
			foreach (Match tCondition in Regex.Matches(tQuery.Groups[2].Value, @"(\w+)\s*(=|like)\s*(?:'((?:[^'\\]|\\.)*)'|(\d+))", RegexOptions.IgnoreCase))
			{
				string tName = tCondition.Groups[1].Value;
				string tPattern = "^" + Regex.Escape(Regex.Replace(tCondition.Groups[3].Value + tCondition.Groups[4].Value, @"\\(.)", "$1")) + "$";
				if (tCondition.Groups[2].Value.ToLower() == "like")
					tPattern = tPattern.Replace("%", ".*");
				tFound = tFound.Where(o => Regex.IsMatch(Convert.ToString(o[tName]), tPattern, RegexOptions.IgnoreCase));
			}
			return new ManagementObjectCollection(tFound);
		}
	}

	public class ManagementBaseObject : IDisposable
	{
		internal string m_ClassName = "__PARAMETERS";
		internal Dictionary<string, object> m_Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public object this[string vName]
		{
			get
			{
				object tValue;
				// An unknown property gives null in this stub, unlike System.Management, which
				// throws ManagementException.
				m_Values.TryGetValue(vName, out tValue);
				return tValue;
			}
			set { m_Values[vName] = value; }
		}

		public PropertyDataCollection Properties
		{
			get { return new PropertyDataCollection(this); }
		}

		public void SetPropertyValue(string vName, object vValue)
		{
			this[vName] = vValue;
		}

		/// <summary>
		/// The instance as CIM-XML; an object set as a value stands for its path.
		/// </summary>
		public string GetText(TextFormat vFormat)
		{
			XElement tInstance = new XElement("INSTANCE", new XAttribute("CLASSNAME", m_ClassName));
			foreach (KeyValuePair<string, object> tProperty in m_Values)
			{
				Array tArray = tProperty.Value as Array;
				if (tArray != null)
					tInstance.Add(new XElement("PROPERTY.ARRAY", new XAttribute("NAME", tProperty.Key),
						new XElement("VALUE.ARRAY", tArray.Cast<object>().Select(v => new XElement("VALUE", v)))));
				else
					tInstance.Add(new XElement("PROPERTY", new XAttribute("NAME", tProperty.Key),
						tProperty.Value == null ? null : new XElement("VALUE", tProperty.Value.ToString())));
			}
			return tInstance.ToString(SaveOptions.DisableFormatting);
		}

		internal static ManagementObject FromText(XElement vInstance)
		{
			ManagementObject tObject = new ManagementObject();
			tObject.m_ClassName = (string)vInstance.Attribute("CLASSNAME");
			foreach (XElement tProperty in vInstance.Elements())
			{
				IEnumerable<string> tValues = tProperty.Descendants("VALUE").Select(v => v.Value);
				tObject[(string)tProperty.Attribute("NAME")] = tProperty.Name == "PROPERTY.ARRAY" ? tValues.ToArray() : (object)tValues.FirstOrDefault();
			}
			return tObject;
		}

		public void Dispose()
		{
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementObject()
		{
		}

		public ManagementObject(string vPath)
		{
			ManagementObject tFound = Host.Load().First(o => o.Path.Path == vPath);
			m_ClassName = tFound.m_ClassName;
			m_Values = tFound.m_Values;
		}

		/// <summary>
		/// \\host\root\virtualization:Class.InstanceID="id", or Name="name" where the class has no
		/// InstanceID.
		/// </summary>
		public ManagementPath Path
		{
			get
			{
				string tKey = m_Values.ContainsKey("InstanceID") ? "InstanceID" : "Name";
				return new ManagementPath { Path = string.Format("\\\\{0}\\root\\virtualization:{1}.{2}=\"{3}\"", Host.m_Name, m_ClassName, tKey, this[tKey]) };
			}
		}

		internal bool IsA(string vClassName)
		{
			return string.Equals(m_ClassName, vClassName, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// A machine's settings have InstanceID Microsoft:(machine Name); each of their resource
		/// settings has InstanceID (settings InstanceID)\(id).
		/// </summary>
		public ManagementObjectCollection GetRelated(string vRelatedClass)
		{
			return new ManagementObjectCollection(Host.Load().Where(o => o.IsA(vRelatedClass) && (this["InstanceID"] == null
				? Convert.ToString(o["InstanceID"]) == "Microsoft:" + this["Name"]
				: Convert.ToString(o["InstanceID"]).StartsWith(this["InstanceID"] + "\\"))));
		}

		public ManagementObjectCollection GetRelated(string vRelatedClass, string vRelationshipClass, string vRelationshipQualifier,
			string vRelatedQualifier, string vRelatedRole, string vThisRole, bool vClassDefinitionsOnly, EnumerationOptions vOptions)
		{
			// This stub uses only the related class; System.Management also filters by the
			// relationship, qualifiers and roles.
			return GetRelated(vRelatedClass);
		}

		public ManagementBaseObject GetMethodParameters(string vMethodName)
		{
			// This stub returns an empty object for any name, unlike System.Management, which
			// returns the method's in-parameters.
			return new ManagementBaseObject();
		}

		/// <summary>
		/// RequestStateChange answers 32775 for a machine already in the state; the others answer
		/// 4096 and a stored Msvm_ConcreteJob, completed (7) or, when the host refused, 10.
		/// </summary>
		public ManagementBaseObject InvokeMethod(string vMethodName, ManagementBaseObject vInParams, InvokeMethodOptions vOptions)
		{
			List<ManagementObject> tHost = Host.Load();
			ManagementBaseObject tOutParams = new ManagementBaseObject();
			string tError = null;
			if (vMethodName == "RequestStateChange")
			{
				ManagementObject tVm = tHost.First(o => o.Path.Path == Path.Path);
				if (Convert.ToString(tVm["EnabledState"]) == Convert.ToString(vInParams["RequestedState"]))
				{
					tOutParams["ReturnValue"] = 32775u;
					return tOutParams;
				}
				tVm["EnabledState"] = Convert.ToString(vInParams["RequestedState"]);
			}
			else if (vMethodName == "AddVirtualSystemResources")
			{
				string tOwner = "Microsoft:" + tHost.First(o => o.Path.Path == (string)vInParams["TargetSystem"])["Name"] + "\\";
				List<string> tNewResources = new List<string>();
				foreach (string tText in (string[])vInParams["ResourceSettingData"])
				{
					ManagementObject tSetting = FromText(XElement.Parse(tText));
					List<ManagementObject> tOwned = tHost.Where(o => Convert.ToString(o["InstanceID"]).StartsWith(tOwner)).ToList();
					if (!tOwned.Any(o => o.Path.Path == Convert.ToString(tSetting["Parent"])))
						tError = "The parent is no resource of this machine.";
					else if (tSetting["Address"] != null && tOwned.Any(o => Equals(o["Parent"], tSetting["Parent"]) && Equals(o["Address"], tSetting["Address"])))
						tError = "The address is taken.";
					if (tError != null)
						break;
					tSetting["InstanceID"] = tOwner + Guid.NewGuid();
					tHost.Add(tSetting);
					tNewResources.Add(tSetting.Path.Path);
				}
				tOutParams["NewResources"] = tNewResources.ToArray();
			}
			else if (vMethodName == "ModifyVirtualSystemResources")
			{
				foreach (string tText in (string[])vInParams["ResourceSettingData"])
				{
					ManagementObject tSetting = FromText(XElement.Parse(tText));
					int tIndex = tHost.FindIndex(o => Equals(o["InstanceID"], tSetting["InstanceID"]));
					if (tIndex < 0)
						tError = "No such resource.";
					else
						tHost[tIndex] = tSetting;
				}
			}
			if (tError != null)
				tHost = Host.Load();
			ManagementObject tJob = new ManagementObject();
			tJob.m_ClassName = "Msvm_ConcreteJob";
			tJob["InstanceID"] = Guid.NewGuid().ToString();
			tJob["JobState"] = tError == null ? 7 : 10;
			tJob["ErrorDescription"] = tError;
			tHost.Add(tJob);
			Host.Save(tHost);
			tOutParams["ReturnValue"] = 4096u;
			tOutParams["Job"] = tJob.Path.Path;
			return tOutParams;
		}

		public override string ToString()
		{
			return Path.Path;
		}
	}

	internal static class Host
	{
		internal static string m_Name;

		internal static List<ManagementObject> Load()
		{
			XElement tRoot = XElement.Load(IO.Path.GetFullPath("hyperv.xml"));
			m_Name = (string)tRoot.Attribute("NAME");
			return tRoot.Elements("INSTANCE").Select(ManagementBaseObject.FromText).ToList();
		}

		internal static void Save(List<ManagementObject> vHost)
		{
			new XElement("HOST", new XAttribute("NAME", m_Name),
				vHost.Select(o => XElement.Parse(o.GetText(TextFormat.CimDtd20)))).Save(IO.Path.GetFullPath("hyperv.xml"));
		}
	}
}
