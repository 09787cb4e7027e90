// Stand-in for Windows' WMI (System.Management), for running the service under Mono: only the
// classes and members that ZalveroService calls, answered from this machine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace System.Management
{
	/// <summary>
	/// Asking this for a property that was never set throws KeyNotFoundException in this stub,
	/// where WMI throws a ManagementException instead.
	/// </summary>
	public class InvokeMethodOptions
	{
	}

	public class PropertyData
	{
		private readonly ManagementBaseObject m_owner;
		private readonly string m_name;

		internal PropertyData(ManagementBaseObject owner, string name)
		{
			m_owner = owner;
			m_name = name;
		}

		public object Value
		{
			get { return m_owner[m_name]; }
		}
	}

	public class PropertyDataCollection
	{
		private readonly ManagementBaseObject m_owner;

		internal PropertyDataCollection(ManagementBaseObject owner)
		{
			m_owner = owner;
		}

		public PropertyData this[string propertyName]
		{
			get { return new PropertyData(m_owner, propertyName); }
		}
	}

	public class ManagementBaseObject
	{
		// WMI names are case-insensitive.
		private readonly Dictionary<string, object> m_values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public object this[string propertyName]
		{
			get { return m_values[propertyName]; }
			set { m_values[propertyName] = value; }
		}

		public PropertyDataCollection Properties
		{
			get { return new PropertyDataCollection(this); }
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		public ManagementBaseObject GetMethodParameters(string methodName)
		{
			// Gives an empty object for any method name, where WMI returns the named method's
			// in-parameters and rejects an unknown method.
			return new ManagementBaseObject();
		}

		public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
		{
			if (!methodName.Equals("SetDNSServerSearchOrder", StringComparison.OrdinalIgnoreCase))
			{
				throw new NotSupportedException("WMI stand-in has no method " + methodName);
			}
			// Windows keeps an adapter's DNS servers here; "" means obtain them automatically.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + this["Description"]))
			{
				key.SetValue("NameServer", string.Join(",", (string[]) inParameters["DNSServerSearchOrder"]));
			}
			ManagementBaseObject result = new ManagementBaseObject();
			// Always reports 0 here, where WMI returns the method's own result code.
			result["ReturnValue"] = 0u;
			return result;
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private readonly List<ManagementObject> m_objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			m_objects = objects;
		}

		public IEnumerator GetEnumerator()
		{
			return m_objects.GetEnumerator();
		}
	}

	public class ManagementClass
	{
		private readonly string m_path;

		public ManagementClass(string path)
		{
			m_path = path;
		}

		public ManagementObjectCollection GetInstances()
		{
			List<ManagementObject> instances = new List<ManagementObject>();
			switch (m_path.ToLowerInvariant())
			{
				case "win32_processor":
					ManagementObject processor = new ManagementObject();
					processor["ProcessorId"] = readProcessorId();
					instances.Add(processor);
					break;
				case "win32_networkadapterconfiguration":
					foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
					{
						ManagementObject configuration = new ManagementObject();
						configuration["Description"] = adapter.Description;
						configuration["IPEnabled"] = adapter.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
						instances.Add(configuration);
					}
					break;
				case "win32_computersystem":
					ManagementObject computer = new ManagementObject();
					computer["UserName"] = Environment.UserDomainName + "\\" + Environment.UserName;
					instances.Add(computer);
					break;
				default:
					throw new NotSupportedException("WMI stand-in has no class " + m_path);
			}
			return new ManagementObjectCollection(instances);
		}

		private static string readProcessorId()
		{
			try
			{
				// Takes the first 16 characters of /etc/machine-id, upper-cased, where Windows
				// reports data read from the processor itself.
				string id = File.ReadAllText("/etc/machine-id").Trim();
				return id.Substring(0, Math.Min(16, id.Length)).ToUpperInvariant();
			}
			catch (Exception)
			{
				return "";
			}
		}
	}

	public class ManagementObjectSearcher
	{
		private readonly string m_className;

		public ManagementObjectSearcher(string scope, string queryString)
		{
			// "SELECT * FROM <class>": the class is the word after FROM.
			string[] words = queryString.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			// The scope argument is ignored, where WMI runs the query in that namespace.
			m_className = words[Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase)) + 1];
		}

		public ManagementObjectCollection Get()
		{
			return new ManagementClass(m_className).GetInstances();
		}
	}
}
