/*
 * Runs as a Windows service that decides whether the machine is on a particular local network and
 * points each adapter's DNS at either automatic settings or a configured remote DNS server.
 * OnStart reads settings from the service's Parameters registry key and then runs checkDnsSettings
 * once. It runs again on a timer when one is configured, and whenever the network address or
 * availability changes. checkDnsSettings first decides "local or not", then lets adapter-name
 * pattern lists override that decision, then applies DNS per adapter through WMI and sends a
 * registration request after remote DNS was applied. OnStop returns DNS on every IPv4 adapter that
 * has DNS entries to automatic.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Net;
using System.IO;
using System.Net.Cache;
using System.Diagnostics.Eventing;
using System.Timers;
using System.Text;
using Microsoft.Win32;
using System.Management;
using System.Linq;
using System.Collections;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Threading;


namespace zalvero
{
    /// <summary>
    /// The fields are filled by loadParameters during OnStart and then read by the timer and
    /// network-change handlers, which the framework raises on their own threads.
    /// </summary>
    public class ZalveroService : ServiceBase
    {

        private static string version = "1.1.210";

        /// <summary>
        /// Event log source used for every log entry; OnStart creates it in the Application log
        /// (sLog) when it does not exist yet.
        /// </summary>
        private static string sSource = "lanleVoMobileClient";
        private static string sLog = "Application";

	/// <summary>
	/// Log thresholds: a message is written when m_debugLevel is at least its level, so 1 gives the
	/// startup summary, 2 adds decisions and failures, and 3 adds per-adapter and per-comparison
	/// detail.
	/// </summary>
	public const int DEBUG_OFF = 0;
	public const int DEBUG_LEVEL_1 = 1;
	public const int DEBUG_LEVEL_2 = 2;
	public const int DEBUG_LEVEL_3 = 3;
	public const int DEBUG_LEVEL_4 = 4;


	/// <summary>
	/// Name of the service's key under HKLM\System\CurrentControlSet\Services; getRegParam reads
	/// its Parameters subkey.
	/// </summary>
	private const string SERVICE_NAME = "lanleVoMobileClient";

	/// <summary>
	/// Value names read from the Parameters key by loadParameters.
	/// </summary>
	private const string LOG_LEVEL_PARAM = "LogLevel";
	private const string LANLEVO_NETBIOS_NAME_PARAM = "lanleVoNetbiosName";
	private const string LANLEVO_LOCAL_IP_PARAM = "lanleVoLocalIp";
	private const string REMOTE_DNS_SERVER_IP_PARAM = "RemoteDnsServerIp";
	private const string REGISTRATION_INTERVAL_MILLIS_PARAM = "RegistrationIntervalMillis";
	private const string REMOTE_REG_IP_PARAM = "RemoteRegIp";
	private const string REMOTE_PORT_PARAM = "RemotePortParam";
	private const string SECURITY_KEY_PARAM = "SecurityKey";
	private const string COMMUNICATION_TIMEOUT_MILLIS_PARAM = "CommunicationTimeoutMillis";
	private const string RESOLUTION_DELAY_SECONDS_PARAM = "ResolutionDelaySeconds";

	/// <summary>
	/// These values hold comma-separated substrings that are matched case-insensitively against
	/// adapter descriptions.
	/// </summary>
	private const string USE_REMOTE_DNS_IF_INTERFACE_ENABLED = "UseRemoteDnsIfInterfaceEnabled";
	private const string DO_NOT_SET_DNS_ON_ADAPTERS = "DoNotSetDnsOnAdapters";
	private const string USE_LOCAL_DNS_IF_INTERFACE_ENABLED = "UseLocalDnsIfInterfaceEnabled";
	private const string USE_V2_RESOLUTION = "UseV2Resolution";
	private const string OUTSIDE_NETWORK_IP_PARAM = "OutsideNetworkIp";
	private const string RESOLUTION_VERSION_PARAM = "ResolutionVersionParam";
	private const string DEFAULT_LOCAL = "DefaultLocal";
	private const string OUTSIDE_IP_URL_PARAM = "OutsideIpUrl";

	/// <summary>
	/// Comma separates entries in list values; dash separates the start and end of an outside-IP
	/// range such as "a-b".
	/// </summary>
	private const char REGEX_COMMA = ',';
	private const char REGEX_DASH = '-';

	private System.ComponentModel.IContainer components;
		
	/// <summary>
	/// Value used until loadParameters overwrites it, including for logging inside getHardwareId.
	/// </summary>
	private int m_debugLevel = DEBUG_LEVEL_1;
	private string m_lanlevoNetbiosName = "lanlevo";
	private string m_lanlevoLocalIp = "";
	private string m_outsideNetworkIp = "";
	private string m_outsideIpUrl = "";


	private string m_remoteDnsIp = "";
	private string m_hardwareId = "";

	private string m_remoteRegIp = "";

	private int m_communicationTimeoutMillis = 2000;
	private int m_resolutionDelaySeconds = 2;

	private string m_useRemoteDnsIfInterfaceEnabled = "";
	private string m_useLocalDnsIfInterfaceEnabled = "";
	private string m_doNotSetDnsOnAdapters = "";
		
	/// <summary>
	/// The lists hold the comma-split form of the matching string fields, with entries kept exactly
	/// as written, including spaces and empty entries.
	/// </summary>
	private ArrayList m_lanlevoNetbiosNameList = new ArrayList();
	/// <summary>
	/// Paired by position with m_lanlevoNetbiosNameList in checkDnsSettings: the n-th name is
	/// checked against the n-th IP.
	/// </summary>
	private ArrayList m_lanlevoLocalIpList = new ArrayList();
	private ArrayList m_outsideNetworkIpList = new ArrayList();

	private System.Timers.Timer registrationTimer;
	private int m_registrationIntervalMillis;

	private int m_remotePort;
	private string m_securityKey;
	/// <summary>
	/// Used as the key only when the SecurityKey registry value is absent.
	/// </summary>
	private static string DEFAULT_SECURITY_KEY = "YOUR_SECURITY_KEY";

	/// <summary>
	/// Created in OnStart and also installed as the process-wide default, so every request skips
	/// the HTTP cache.
	/// </summary>
	private HttpRequestCachePolicy noCachePolicy;

	private ArrayList m_useRemoteDnsIfEnabledInterfaceList = new ArrayList();

	private ArrayList m_useLocalDnsIfEnabledInterfaceList = new ArrayList();

	private ArrayList m_doNotSetDnsOnAdapterList = new ArrayList();

	/// <summary>
	/// Looked up by adapter description in checkDnsSettings: with an entry, auto DNS is applied
	/// only when it is true and remote DNS only when it is false; adapters without an entry are
	/// changed unconditionally.
	/// </summary>
	private Dictionary<string, bool> m_networkIfUsingRemoteDns = new Dictionary<string, bool>();

	/// <summary>
	/// These initial values differ from loadParameters' defaults (V2 off, version 3), which replace
	/// them at start.
	/// </summary>
	private bool m_useV2Resolution = true;
	private int m_resolutionVersion = 2;
	private bool m_defaultLocal = true;

		

	/// <summary>
	/// Standard component disposal: releases the designer container, then lets ServiceBase clean
	/// up.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
	    if (disposing && (components != null))
	    {
	 	components.Dispose();
	    }
	    base.Dispose(disposing);
	}

	/// <summary>
	/// The ServiceName set here is separate from the event source and registry key names, which
	/// come from the constants above.
	/// </summary>
	private void InitializeComponent()
	{
	    this.components = new System.ComponentModel.Container();
	    this.ServiceName = "Service1";
	}

	/// <summary>
	/// Only builds the component container; all configuration happens later in OnStart.
	/// </summary>
	public ZalveroService()
	{
            InitializeComponent();
        }



	/// <summary>
	/// Reads every setting from the registry, falling back to defaults when a value is absent. It
	/// splits list values, fetches the hardware ID and logs a summary at level 1. It returns false
	/// when any step throws, in which case OnStart skips the timer and the first DNS check.
	/// </summary>
	private bool loadParameters() 
	{
		try 
		{
			// debug parameters
			m_debugLevel = getIntParam(LOG_LEVEL_PARAM, DEBUG_LEVEL_1, false);
				
			// One port serves both the registration request and the V2 status probe.
			m_remotePort = getIntParam(REMOTE_PORT_PARAM, 8025, false);
			// OnStart turns this into a timer only for values of at least 5000; 0 disables
			// periodic checks.
			m_registrationIntervalMillis = getIntParam(REGISTRATION_INTERVAL_MILLIS_PARAM, 300000, false); // 5 minutes is default

			// Zero leaves the WebRequest default timeout in place; negative values are reset to
			// 2000 below.
			m_communicationTimeoutMillis = getIntParam(COMMUNICATION_TIMEOUT_MILLIS_PARAM, 2000, false);
			// Seconds slept at the start of every checkDnsSettings call.
			m_resolutionDelaySeconds = getIntParam(RESOLUTION_DELAY_SECONDS_PARAM, 2, false);

			// The list is rebuilt on each load; "a,,b" yields three entries, the middle one empty,
			// and " b" keeps its leading space.
			m_lanlevoNetbiosName = getStringParam(LANLEVO_NETBIOS_NAME_PARAM, "lanlevo", false);
			m_lanlevoNetbiosNameList = new ArrayList();
			if (!isEmpty(m_lanlevoNetbiosName))
			{
				String[] strArray = m_lanlevoNetbiosName.Split(REGEX_COMMA);
				foreach (String s in strArray)
				{
					m_lanlevoNetbiosNameList.Add(s);
				}
			}

			// Entries pair by position with the names; a name with no matching IP is paired with
			// "".
			m_lanlevoLocalIp = getStringParam(LANLEVO_LOCAL_IP_PARAM, "", false);
			if (!isEmpty(m_lanlevoLocalIp))
			{
				String[] strArray = m_lanlevoLocalIp.Split(REGEX_COMMA);
				foreach (String s in strArray)
				{
					m_lanlevoLocalIpList.Add(s);
				}
			}

			// Each entry is either a single IP compared as text or a "start-end" range compared
			// numerically.
			m_outsideNetworkIp = getStringParam(OUTSIDE_NETWORK_IP_PARAM, "", false);
			if (!isEmpty(m_outsideNetworkIp))
			{
				String[] strArray = m_outsideNetworkIp.Split(REGEX_COMMA);
				foreach (String s in strArray)
				{
					m_outsideNetworkIpList.Add(s);
				}
			}

			m_outsideIpUrl = getStringParam(OUTSIDE_IP_URL_PARAM, "http://203.0.113.10/media/action/myip", false);

			// A REG_DWORD of 0 means false and any other value means true; only this value logs
			// when it is missing.
			m_useV2Resolution = getBoolParam(USE_V2_RESOLUTION, false, true);
			m_defaultLocal = getBoolParam(DEFAULT_LOCAL, true, false);
			// Only the value 3 selects outside-IP resolution, so the default enables it whenever
			// OutsideNetworkIp is set.
			m_resolutionVersion = getIntParam(RESOLUTION_VERSION_PARAM, 3, false);

			m_useRemoteDnsIfInterfaceEnabled = getStringParam(USE_REMOTE_DNS_IF_INTERFACE_ENABLED, "", false);
			m_useLocalDnsIfInterfaceEnabled = getStringParam(USE_LOCAL_DNS_IF_INTERFACE_ENABLED, "", false);
			m_doNotSetDnsOnAdapters = getStringParam(DO_NOT_SET_DNS_ON_ADAPTERS, "", false);

			m_useRemoteDnsIfEnabledInterfaceList = new ArrayList();

			if (!isEmpty(m_useRemoteDnsIfInterfaceEnabled))
			{
				String[] strArray = m_useRemoteDnsIfInterfaceEnabled.Split(REGEX_COMMA);
				foreach (String s in strArray)
				{
					m_useRemoteDnsIfEnabledInterfaceList.Add(s);
				}
			}

			m_useLocalDnsIfEnabledInterfaceList = new ArrayList();

			if (!isEmpty(m_useLocalDnsIfInterfaceEnabled))
			{
				String[] strArray = m_useLocalDnsIfInterfaceEnabled.Split(REGEX_COMMA);
				foreach (String s in strArray)
				{
					m_useLocalDnsIfEnabledInterfaceList.Add(s);
				}
			}

			m_doNotSetDnsOnAdapterList = new ArrayList();

			if (!isEmpty(m_doNotSetDnsOnAdapters))
			{
				String[] strArray = m_doNotSetDnsOnAdapters.Split(REGEX_COMMA);
				foreach (String s in strArray)
				{
					m_doNotSetDnsOnAdapterList.Add(s);
				}
			}

			m_remoteDnsIp = getStringParam(REMOTE_DNS_SERVER_IP_PARAM, "", false);

			m_remoteRegIp = getStringParam(REMOTE_REG_IP_PARAM, "", false);

			m_securityKey = getStringParam(SECURITY_KEY_PARAM, DEFAULT_SECURITY_KEY, false);

			// Reported to the registration server as the hid parameter.
			m_hardwareId = getHardwareId();
			if (isEmpty(m_hardwareId))
			{
				EventLog.WriteEntry(sSource, "Failed to load hardware ID!");
			}

			// Only negatives are corrected; zero is kept and means the system default timeout, as
			// the summary below shows.
			if (m_communicationTimeoutMillis < 0)
			{
				if (m_debugLevel >= DEBUG_LEVEL_2)
				{
					EventLog.WriteEntry(sSource, "Communication timeout is out of range: " + m_communicationTimeoutMillis + ". Defaulting to 2 seconds.");
				}
				m_communicationTimeoutMillis = 2000;
			}

			// The summary leaves out the security key.
			if (m_debugLevel >= DEBUG_LEVEL_1)
			{
				String message = "";
				message += "Loaded Parameters:\r\n\r\n";
				message += "Debug Level: " + m_debugLevel + "\r\n";
				foreach (Object netbiosName in m_lanlevoNetbiosNameList)
				{
					message = message + "lanleVo Netbios Name: " + netbiosName.ToString() + "\r\n";
				}

				foreach (Object pattern in m_useLocalDnsIfEnabledInterfaceList)
				{
					message = message + "Use Local DNS If Interface Enabled: " + pattern.ToString() + "\r\n";
				}

				foreach (Object pattern in m_useRemoteDnsIfEnabledInterfaceList)
				{
					message = message + "Use Remote DNS If Interface Enabled: " + pattern.ToString() + "\r\n";
				}

				foreach (Object pattern in m_doNotSetDnsOnAdapterList)
				{
					message = message + "Will not set DNS settings on adapter: " + pattern.ToString() + "\r\n";
				}

				message = message + "lanleVo Local IP: " + m_lanlevoLocalIp + "\r\n";
				message = message + "Outside Network IP: " + m_outsideNetworkIp + "\r\n";
				message = message + "Remote DNS IP: " + m_remoteDnsIp + "\r\n";
				message = message + "Remote Registration IP: " + m_remoteRegIp + "\r\n";
				message = message + "Remote Port: " + m_remotePort + "\r\n";
				message = message + "Hardware ID: " + m_hardwareId + "\r\n";
				message = message + "DNS Resolution Delay Seconds: " + m_resolutionDelaySeconds + "\r\n";
				message = message + "Resolution version: " + m_resolutionVersion + "\r\n";
				message = message + "Registration Interval Millis: " + m_registrationIntervalMillis + "\r\n";
				message = message + "Default Local: " + m_defaultLocal + "\r\n";
				if (m_communicationTimeoutMillis == 0)
				{
					message += "Communication Timeout set to system default.";
				}
				else
				{
					message += "Communication Timeout Millis: " + m_communicationTimeoutMillis + "\r\n";
				}
							
							
				EventLog.WriteEntry(sSource, message);
			}
			return true;
		}
		catch (Exception e)
		{
			EventLog.WriteEntry(sSource, "Exception thrown while loading parameters: " + e.ToString());
			return false;
		}

	}

	/// <summary>
	/// Queries WMI Win32_Processor and returns the processorID of the first instance enumerated. It
	/// returns "" when there are no instances or when anything throws, for example a missing
	/// property value.
	/// </summary>
	public String getHardwareId()
	{
		try
		{
			ManagementClass mClass = new ManagementClass("win32_processor");
			ManagementObjectCollection processors = mClass.GetInstances();
			foreach (ManagementObject mObj in processors)
			{
				return mObj.Properties["processorID"].Value.ToString();
			}

			return "";
		}
		catch (Exception e)
		{
			if (m_debugLevel >= DEBUG_LEVEL_2)
			{
				EventLog.WriteEntry(sSource, "Exception thrown while loading hardware ID: " + e.ToString());
			}
			return "";
		}
	}

		
	/// <summary>
	/// The order matters. The event source must exist before any logging. The cache and proxy
	/// defaults are set before any request. Parameters are loaded before the timer and the first
	/// check.
	/// </summary>
	protected override void OnStart(string[] args)
	{
		if (!EventLog.SourceExists(sSource))
		{
			EventLog.CreateEventSource(sSource, sLog);
		}

		EventLog.WriteEntry(sSource, "lanleVo Mobile Client service starting (Version: " + version + ")...");



		// disable HTTP caching on our requests (so we always get fresh data)
		noCachePolicy = new HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
		// Applies to every WebRequest created in this process, not just the ones below.
		WebRequest.DefaultCachePolicy = noCachePolicy;
		// A null default proxy makes requests connect directly to the target host.
		WebRequest.DefaultWebProxy = null;


		if (!loadParameters())
		{
			if (m_debugLevel >= DEBUG_LEVEL_1)
			{
				EventLog.WriteEntry(sSource, "Failed to load parameters!");
			}
		}
		else
		{
			// Example: 300000 fires every five minutes; 3000 creates no timer and logs the "too
			// low" message instead.
			if (m_registrationIntervalMillis >= 5000)
			{
				registrationTimer = new System.Timers.Timer();
				registrationTimer.Elapsed += new ElapsedEventHandler(registerClientEvent);
				registrationTimer.Interval = m_registrationIntervalMillis;
				registrationTimer.Enabled = true;
			}
			else if (m_registrationIntervalMillis == 0)
			{
				EventLog.WriteEntry(sSource, "Registration interval is disabled.");
			}
			else 
			{
				EventLog.WriteEntry(sSource, "RegistrationIntervalMillis is set too low (< 5 seconds), will not do interval registration.");
			}
				

			// Runs synchronously inside OnStart, so startup waits for the resolution delay plus
			// any network calls.
			checkDnsSettings();



		}

		// Subscribed even when loading failed, so later network changes still run checkDnsSettings
		// with whatever values the fields hold.
		NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkAvailabilityChanged);
		NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkAddressChanged);
	}


	/// <summary>
	/// Timer handler: despite the name, it runs the whole DNS check, which registers only if remote
	/// DNS was applied to some adapter.
	/// </summary>
	private void registerClientEvent(Object source, ElapsedEventArgs e)
	{
		checkDnsSettings();
	}

	/// <summary>
	/// A registry value that is present is returned as a string cast; a null value means absent and
	/// yields the default.
	/// </summary>
	private String getStringParam(String paramName, String defaultValue, bool logIfMissing)
	{
		Object registryParam = getRegParam(paramName);
		if (registryParam == null)
		{
			if (logIfMissing)
			{
				EventLog.WriteEntry(sSource, "Failed to load " + paramName + " value from registry. Defaulting to: " + defaultValue);
			}
			return defaultValue;
		}
		return ((String) registryParam);
	}

	/// <summary>
	/// A present value is unboxed as int, which matches a REG_DWORD value.
	/// </summary>
	private int getIntParam(String paramName, int defaultValue, bool logIfMissing)
	{
		Object registryParam = getRegParam(paramName);
		if (registryParam == null)
		{
			if (logIfMissing)
			{
				EventLog.WriteEntry(sSource, "Failed to load " + paramName + " value from registry. Defaulting to: " + defaultValue);
			}
			return defaultValue;
		}
		return ((int) registryParam);
	}

	/// <summary>
	/// Example: DWORD 0 gives false and DWORD 1 or 5 gives true; a missing value gives
	/// defaultValue.
	/// </summary>
	private bool getBoolParam(String paramName, bool defaultValue, bool logIfMissing)
	{
		Object registryParam = getRegParam(paramName);
		if (registryParam == null)
		{
			if (logIfMissing)
			{
				EventLog.WriteEntry(sSource, "Failed to load " + paramName + " value from registry. Defaulting to: " + defaultValue);
			}
			return defaultValue;
		}
		if ((int) registryParam == 0)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Walks HKLM\System\CurrentControlSet\Services\&lt;service&gt;\Parameters with read-only keys,
	/// all disposed by the using chain. It returns the raw value or null when the name is absent.
	/// Any exception, such as a missing subkey, is logged and an empty string is returned instead
	/// of null.
	/// </summary>
	private Object getRegParam(String paramName)
	{
		try
		{
			using (RegistryKey sys = Registry.LocalMachine.OpenSubKey("System"))
			using (RegistryKey cur = sys.OpenSubKey("CurrentControlSet"))
			using (RegistryKey svc = cur.OpenSubKey("Services"))
			using (RegistryKey skey = svc.OpenSubKey(SERVICE_NAME, false))
			using (RegistryKey parm = skey.OpenSubKey("Parameters", false))
			{
				return parm.GetValue(paramName);
			}
		}
		catch (System.Exception ex)
		{
			EventLog.WriteEntry(sSource, "Exception thrown while reading registry argument " + paramName + ": " + ex.ToString());
			return "";
		}

	}

	/// <summary>
	/// Treats null and "" alike, so callers need no separate null checks.
	/// </summary>
	private bool isEmpty(String val)
	{
		return val == null || val.Length == 0;
	}


	/// <summary>
	/// Sends an HTTP GET to the registration IP and port with action=reg, the hardware ID, the key,
	/// the machine name and the escaped logged-on user name. Registration counts as successful only
	/// when the first response line is exactly "SUCCESS". Every failure is logged at level 2 and
	/// swallowed, so the next attempt happens only on the next DNS change.
	/// </summary>
	private void registerClient()
	{

		try
		{
			string request = "http://" + m_remoteRegIp + ":" + m_remotePort + "/mc?action=reg" + "&hid=" + m_hardwareId + "&key=" + m_securityKey+"&cn="+ Environment.MachineName+ "&user=" + Uri.EscapeDataString(getLoggedOnUsername());
			if (m_debugLevel >= DEBUG_LEVEL_2)
			{
				// The key is masked before logging, so it never appears in the event log.
				EventLog.WriteEntry(sSource, "Sending registration request: " + request.Replace("&key=" + m_securityKey, "&key=****"));
			}
			WebRequest webRequest;
			StreamReader reader;
			try
			{
				webRequest = WebRequest.Create(request);
				webRequest.Proxy = null;
                		webRequest.CachePolicy = noCachePolicy;
				// A non-positive timeout leaves the WebRequest default in place.
				if (m_communicationTimeoutMillis > 0)
				{
					webRequest.Timeout = m_communicationTimeoutMillis;
				}
				reader = new StreamReader(webRequest.GetResponse().GetResponseStream());
			}
			catch (System.Exception ex)
			{
				if (m_debugLevel >= DEBUG_LEVEL_2)
				{
					EventLog.WriteEntry(sSource, "Failed to open connection with lanleVo at Ip: " + m_remoteRegIp + ". Exception: " + ex.ToString());
				}
				return;
			}
			// Only the first line matters; the reader is closed before it is inspected.
			String str = reader.ReadLine();
			reader.Close();
			if (str == null)
			{
				if (m_debugLevel >= DEBUG_LEVEL_2)
				{
					EventLog.WriteEntry(sSource, "lanleVo at Ip: " + m_remoteRegIp + " returned null response for registration event.");
				}
				return;
			}
					
			if (!str.Equals("SUCCESS"))
			{
				if (m_debugLevel >= DEBUG_LEVEL_2)
				{
					EventLog.WriteEntry(sSource, "lanleVo at Ip: " + m_remoteRegIp + " did not return success for registration event. Response: " + str);
				}
				return;
			}

			if (m_debugLevel >= DEBUG_LEVEL_2)
			{
				EventLog.WriteEntry(sSource, "Successfully registered with lanleVo at IP: " + m_remoteRegIp);
			}
		}
		catch (System.Exception ex)
		{
			if (m_debugLevel >= DEBUG_LEVEL_2)
			{
				EventLog.WriteEntry(sSource, "Failed to register client: " + ex.ToString());
			}
		}

	}

	/// <summary>
	/// Fetches the body of m_outsideIpUrl and returns it trimmed, or "" when the body is empty or
	/// anything throws. No Timeout is set here, so the WebRequest default applies.
	/// </summary>
	private String getOutsideIp()
	{
		try
		{
			
			HttpWebRequest webRequest = (HttpWebRequest) WebRequest.Create(m_outsideIpUrl);
			webRequest.Method = "Get";
			webRequest.Proxy = null;
			webRequest.CachePolicy = noCachePolicy;
			
	
			HttpWebResponse response = (HttpWebResponse) webRequest.GetResponse();
			StreamReader reader = new StreamReader(response.GetResponseStream());
			String str = reader.ReadToEnd();
			reader.Close();

			if (str == null || str.Length == 0)
			{
				if (m_debugLevel >= DEBUG_LEVEL_2)
				{
					EventLog.WriteEntry(sSource, "Failed to get external IP.");
				}
				return "";
			}
			if (m_debugLevel >= DEBUG_LEVEL_3)
			{
				EventLog.WriteEntry(sSource, "External IP is: " + str);
			}
			return str.Trim();
		}
		catch (System.Exception ex)
		{
			if (m_debugLevel >= DEBUG_LEVEL_2)
			{
				EventLog.WriteEntry(sSource, "Exception thrown while attempting to get external IP. Exception: " + ex.ToString());
			}
			return "";
		}

	}
    
	private static uint IpInUint(IPAddress ip)
	{
		var sb = new StringBuilder();

		foreach (var s in ip.ToString().Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
			sb.Append(Convert.ToString(Convert.ToInt32(s), 2).PadLeft(8, '0'));
		return Convert.ToUInt32(sb.ToString(), 2);
	}

	public static bool IsInRange(IPAddress source, IPAddress start, IPAddress end)
	{
		return IPAddress.IsLoopback(source) ? true : IpInUint(source) >= IpInUint(start) && !(IpInUint(source) > IpInUint(end));
	}

	/// <summary>
	/// Works in three stages. It first sets lanlevoResolved by outside-IP matching or by per-name
	/// probing. Interface pattern lists may then flip that result. Finally it sets each IPv4
	/// adapter to automatic or remote DNS, and registers if remote DNS was written to at least one
	/// adapter.
	/// </summary>
	private void checkDnsSettings()
	{

		if (m_resolutionDelaySeconds > 0)
		{
			// Example: a delay of 2 sleeps 2000 ms on the calling thread before any check.
			Thread.Sleep(m_resolutionDelaySeconds*1000);
		}
		// Starts false, so every path that fails to confirm the network leads to remote DNS.
		bool lanlevoResolved = false;

		/*
		 * Outside network IP resolution (version 3).
		 * 
		 * This resolution method will compare a list of lanleVo IP ranges to the outside IP of the 
		 * endpoint. If there is a match, we know that the system is on the lanleVo network. 
		 * 
		 * If the resolution is successful, we will ensure the NIC is set to auto DNS.
		 * If resolution is not successful, the NIC is set to the remote DNS IP.
		 */
		if (m_resolutionVersion == 3 && !isEmpty(m_outsideNetworkIp))
		{
			// get outside ip
			String outsideIp = getOutsideIp();
			
			// An empty outside IP means the lookup failed; DefaultLocal then decides, in the else
			// branch below.
			if (!isEmpty(outsideIp))
			{
				// Entries are tried in configured order and the first match ends the loop.
				foreach (Object outsideNetworkIp in m_outsideNetworkIpList)
				{
					try
					{
						
						// A dash marks a range; entries without one are compared as plain text.
						if (outsideNetworkIp.ToString().Contains(REGEX_DASH))
						{
							if (m_debugLevel >= DEBUG_LEVEL_3)
							{
								EventLog.WriteEntry(sSource, "Detected IP Range to determine if we are on local network.");
							}
							
							// if there is a dash, we will use a range of IPs to determine if we are on the network.
							String[] ipRange = outsideNetworkIp.ToString().Split(REGEX_DASH);
							
							// if the range is not valid, we'll skip.
							if (ipRange.Length != 2) 
							{
								if (m_debugLevel >= DEBUG_LEVEL_2)
								{
									EventLog.WriteEntry(sSource, "Invalid Ip Range detected, skipping: " + outsideNetworkIp.ToString());
								}
								continue;
							}
							String startIp = ipRange[0];
							String endIp = ipRange[1];
							
							if (m_debugLevel >= DEBUG_LEVEL_3)
							{
								EventLog.WriteEntry(sSource, "Ip Range for comparision, startIp: " + startIp + ", endIp: " + endIp + ", Outside Ip: " + outsideIp);
							}
							
							// IPAddress.Parse throws on text that is not an address; the catch
							// below logs it and moves on to the next entry.
							if (IsInRange(IPAddress.Parse(outsideIp.Trim()), IPAddress.Parse(startIp.Trim()), IPAddress.Parse(endIp.Trim())))
							{
								if (m_debugLevel >= DEBUG_LEVEL_3)
								{
									EventLog.WriteEntry(sSource, "Detected that we are on the local network. Outside IP is in Ip Range. Outside Ip: " + outsideIp + ", Start Ip: " + startIp + ", End Ip: " + endIp);
								}
								lanlevoResolved = true;
								break;
								
							}
							else
							{
								if (m_debugLevel >= DEBUG_LEVEL_3)
								{
									EventLog.WriteEntry(sSource, "Ip is not in local Ip Range. Outside Ip: " + outsideIp + ", Start Ip: " + startIp + ", End Ip: " + endIp);
								}
							}
						}
						else 
						{
							// the dash isn't there, must be a single IP we can compare.
						
							if (m_debugLevel >= DEBUG_LEVEL_3)
							{
								EventLog.WriteEntry(sSource, "Comparing external IP " + outsideIp + " to " + outsideNetworkIp.ToString());
							}
							if (outsideNetworkIp.ToString().Equals(outsideIp))
							{
								if (m_debugLevel >= DEBUG_LEVEL_3)
								{
									EventLog.WriteEntry(sSource, "Detected that we are on the local network. Outside IP matches current IP.");
								}
								lanlevoResolved = true;
								break;
							}
						}

					}
					catch (System.Exception ex)
					{
						// Catching per entry lets one bad entry fail without stopping the others.
						if (m_debugLevel >= DEBUG_LEVEL_3)
						{
							EventLog.WriteEntry(sSource, "Exception thrown while enumerating outside IPs. Exception: " + ex.ToString());
						}
					}
				}
			
			}
			else
			{
				if (m_debugLevel >= DEBUG_LEVEL_3)
				{
					EventLog.WriteEntry(sSource, "Failed to get external IP.");
				}
				// When the outside IP cannot be determined, DefaultLocal (true unless configured)
				// treats the machine as local.
				if (m_defaultLocal)
				{
					if (m_debugLevel >= DEBUG_LEVEL_2)
					{
						EventLog.WriteEntry(sSource, "Defaulting to local because DefaultLocal is set to true and agent failed to determine outside IP.");
					}
					lanlevoResolved = true;
				}
				
			}
				
		}
		else
		{
			// Used when the resolution version is not 3 or no outside-network IPs are configured.
			// Each configured name is checked in turn, paired with the next local IP from its own
			// list.
			String lanlevoLocalIp;
			IPHostEntry hostEntry;
			IPAddress[] addresses;
			IEnumerator lanlevoLocalIpListEnumerator =m_lanlevoLocalIpList.GetEnumerator();
				
			foreach (Object netbiosName in m_lanlevoNetbiosNameList)
			{
				try
				{
					if (lanlevoLocalIpListEnumerator.MoveNext())
					{
						lanlevoLocalIp = lanlevoLocalIpListEnumerator.Current.ToString();
					}
					else 
					{
						lanlevoLocalIp = "";
					}
						
					bool foundLanlevo = false;
						
					if (m_useV2Resolution)
					{

						try
						{
							String lanlevoStatusRequest = "http://"+lanlevoLocalIp+":"+m_remotePort+"/mcs";
							
							if (m_debugLevel >= DEBUG_LEVEL_2)
							{
								EventLog.WriteEntry(sSource, "V2 Request URL: " + lanlevoStatusRequest);
							}
										
							WebRequest webRequest;
							StreamReader reader;

							webRequest = WebRequest.Create(lanlevoStatusRequest);
							webRequest.Proxy = null;
							webRequest.CachePolicy = noCachePolicy;
							if (m_communicationTimeoutMillis > 0)
							{
								webRequest.Timeout = m_communicationTimeoutMillis;
							}
							reader = new StreamReader(webRequest.GetResponse().GetResponseStream());

							String str = reader.ReadLine();
							reader.Close();
							if (str == null)
							{
								if (m_debugLevel >= DEBUG_LEVEL_2)
								{
									EventLog.WriteEntry(sSource, "lanleVo at Ip: " + lanlevoLocalIp + " returned null response for status request.");
								}
							}
							else if (!str.Equals("SUCCESS"))
							{
								if (m_debugLevel >= DEBUG_LEVEL_2)
								{
									EventLog.WriteEntry(sSource, "lanleVo at Ip: " + lanlevoLocalIp + " did not return success for status request. Response: " + str);
								}
							}
							else
							{
							
								if (m_debugLevel >= DEBUG_LEVEL_2)
								{
									EventLog.WriteEntry(sSource, "lanleVo V2 was status check was successful!");
								}
							
								foundLanlevo = true;
							}
						}
						catch (System.Exception ex)
						{
							if (m_debugLevel >= DEBUG_LEVEL_2)
							{
								EventLog.WriteEntry(sSource, "Failed to open connection with lanleVo at Ip: " + lanlevoLocalIp + ". Exception: " + ex.ToString());
							}
						}
						} 
						else
						{
							// The resolver cache is flushed first so GetHostEntry reflects the
							// current network rather than an earlier cached answer.
							flushDns();
							// GetHostEntry throws when the name cannot be resolved; the outer
							// catch logs it and the loop tries the next name.
							hostEntry = Dns.GetHostEntry(netbiosName.ToString());
							 addresses = hostEntry.AddressList;
							if (addresses.Length <= 0)
							{
								if (m_debugLevel >= DEBUG_LEVEL_2)
								{
									EventLog.WriteEntry(sSource, "Failed to resolve lanlevo netbios name.");
								}
							}
							else
							{
								// With a paired IP, only the first resolved address is compared,
								// trimmed and case-insensitively; without one, any successful
								// resolution counts as found.
								if (!isEmpty(lanlevoLocalIp))
								{
									if (m_debugLevel >= DEBUG_LEVEL_2)
									{
										EventLog.WriteEntry(sSource, "lanleVo corresponding local IP is not empty, will match IP " + addresses[0].ToString() + " to " + lanlevoLocalIp);
									}
									if (!lanlevoLocalIp.Trim().ToLower().Equals(addresses[0].ToString().Trim().ToLower()))
									{
										if (m_debugLevel >= DEBUG_LEVEL_2)
										{
											EventLog.WriteEntry(sSource, "Although lanleVo was resolved, the response did not match the local lanleVo IP configured. Will ignore response.");
										}
									}
									else
									{
							
										foundLanlevo = true;
									}
								}
								else
								{
									foundLanlevo = true;
								}
								
							}
						}
					// The first name confirmed ends the search.
					if (foundLanlevo)
					{
						if (m_debugLevel >= DEBUG_LEVEL_2)
						{
							EventLog.WriteEntry(sSource, "lanleVo was resolved!");
						}
						lanlevoResolved = true;
						break;
					}
				}
				catch (System.Exception ex)
				{
					if (m_debugLevel >= DEBUG_LEVEL_2)
					{
						EventLog.WriteEntry(sSource, "Failed to resolve lanleVo DNS: " + ex.ToString());
					}
				}
			}
		}
			
			
		// Shared by both override loops: once the remote-pattern loop sets it, the local-pattern
		// loop breaks at once, so a remote match wins over a local one.
		bool finished = false;

			
		if (lanlevoResolved)
		{
			// try to resolve remotely via useRemoteDnsInterfaceEnabled
			finished = false;
			// Runs only when local was decided: any Up adapter whose description contains a remote
			// pattern forces remote DNS.
			if (m_useRemoteDnsIfEnabledInterfaceList.Count > 0)
			{
				foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
				{
					if (finished)
					{
						break;
					}
					if (adapter.OperationalStatus == OperationalStatus.Up)
					{
						if (m_debugLevel >= DEBUG_LEVEL_2)
						{
							EventLog.WriteEntry(sSource, "Interface: " + adapter.Description + " is up, will check for ignore pattern.");
						}
						IEnumerator patternEnumerator = m_useRemoteDnsIfEnabledInterfaceList.GetEnumerator();
						while (patternEnumerator.MoveNext())
						{
							if (adapter.Description.ToLower().Contains(patternEnumerator.Current.ToString().ToLower()))
							{
								if (m_debugLevel >= DEBUG_LEVEL_2)
								{
									EventLog.WriteEntry(sSource, "Will use remote DNS because interface contains remote dns interface pattern and interface is enabled. Interface: " + adapter.Description);
								}
								lanlevoResolved = false;
								finished = true;
								break;									
							}
						}
					}
						
				}
			}
		}

		// Runs for both outcomes unless a remote match already finished: any Up adapter matching a
		// local pattern forces local DNS, even after resolution failed.
		if (m_useLocalDnsIfEnabledInterfaceList.Count > 0)
		{
			foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (finished)
				{
					break;
				}
				if (adapter.OperationalStatus == OperationalStatus.Up)
				{
					if (m_debugLevel >= DEBUG_LEVEL_2)
					{
						EventLog.WriteEntry(sSource, "Interface: " + adapter.Description + " is up, will check to see if we should use local dns if this interface is enabled.");
					}
					IEnumerator patternEnumerator = m_useLocalDnsIfEnabledInterfaceList.GetEnumerator();
					while (patternEnumerator.MoveNext())
					{
						if (adapter.Description.ToLower().Contains(patternEnumerator.Current.ToString().ToLower()))
						{
							if (m_debugLevel >= DEBUG_LEVEL_2)
							{
								EventLog.WriteEntry(sSource, "Will use local DNS because interface is enabled and is part of the useLocalDnsIfEnabled list. Interface: " + adapter.Description);
							}
							lanlevoResolved = true;
							finished = true;
							break;									
						}
					}
				}
						
			}
		}

		{
			// Set only when setDNS is called, which is the sole trigger for registering below.
			bool foundNicConfiguration = false;
			bool skipAdapter;
			foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
			{
				skipAdapter = false;

				// Adapters without IPv4 are skipped before any setting is touched.
				if (!adapter.Supports(NetworkInterfaceComponent.IPv4))
				{
					if (m_debugLevel >= DEBUG_LEVEL_3)
					{
						EventLog.WriteEntry(sSource, "NIC: " + adapter.Description + ", skipping adapter because it does not support ipv4...");
					}
					continue;
				}
						
				if (m_debugLevel >= DEBUG_LEVEL_3)
				{
					EventLog.WriteEntry(sSource, "NIC Description: " + adapter.Description);
				}

				// Adapters that report no DNS server addresses are left untouched.
				if (adapter.GetIPProperties().DnsAddresses.Count > 0)
				{
					// determine if we should ignore this adapter
					if (m_doNotSetDnsOnAdapterList.Count > 0) 
					{
						// Every pattern is checked; any match marks the adapter as skipped, and
						// later patterns do not undo it.
						IEnumerator patternEnumerator = m_doNotSetDnsOnAdapterList.GetEnumerator();
						while (patternEnumerator.MoveNext())
						{
							if (adapter.Description.ToLower().Contains(patternEnumerator.Current.ToString().ToLower()))
							{
								if (m_debugLevel >= DEBUG_LEVEL_2)
								{
									EventLog.WriteEntry(sSource, "Will NOT set DNS on adapter as it is in the adpater DNS ignore list. Interface: " + adapter.Description);
								}
								skipAdapter = true;
							}
						}
					}

					if (lanlevoResolved)
					{
						if (skipAdapter)
						{
							if (m_debugLevel >= DEBUG_LEVEL_2)
							{
								EventLog.WriteEntry(sSource, "Will not touch DNS settings for interface. Interface: " + adapter.Description);
							}
						}
						else
						{
							// Auto DNS is applied when the adapter has no dictionary entry or its
							// entry is true.
							if (m_networkIfUsingRemoteDns.ContainsKey(adapter.Description))
							{
								if (m_networkIfUsingRemoteDns[adapter.Description])
								{
									setObtainDNSAutomatically(adapter.Description);
								}
							}
							else
							{
								setObtainDNSAutomatically(adapter.Description);
							}

						}

					}
					else 
					{
						if (skipAdapter)
						{
							if (m_debugLevel >= DEBUG_LEVEL_2)
							{
								EventLog.WriteEntry(sSource, "Will not touch DNS settings for interface. Interface: " + adapter.Description);
							}
						}
						else 
						{
							// An empty remote DNS IP returns from the whole method, so later
							// adapters are not visited and no registration is sent.
							if (isEmpty(m_remoteDnsIp))
							{
								if (m_debugLevel >= DEBUG_LEVEL_2)
								{
									EventLog.WriteEntry(sSource, "Failed to set remote DNS settings. Remote DNS IP parameter is empty.");
								}
								return;
							}
							// Remote DNS is applied when the adapter has no dictionary entry or
							// its entry is false.
							if (m_networkIfUsingRemoteDns.ContainsKey(adapter.Description))
							{
							
								if (!m_networkIfUsingRemoteDns[adapter.Description])
								{	
									setDNS(adapter.Description, m_remoteDnsIp);
									foundNicConfiguration = true;
								}
							}
							else
							{
								setDNS(adapter.Description, m_remoteDnsIp);
								foundNicConfiguration = true;
							}
						
						}
						
					}
				}
				else
				{
					if (m_debugLevel >= DEBUG_LEVEL_3)
					{
						EventLog.WriteEntry(sSource, "Adapter does not have any DNS entries.");
					}

				}
			}
				
			// register.
			if (foundNicConfiguration)
			{
				registerClient();
			}
		}
	}

	/// <summary>
	/// Runs "ipconfig /flushdns" and waits for it to exit; a failure to start or run it is logged
	/// at level 2 and otherwise ignored.
	/// </summary>
	private void flushDns()
	{
		try
		{	
			using (Process flush = Process.Start("ipconfig", "/flushdns"))
			{
				flush.WaitForExit();
			}
		}
		catch (System.Exception ex)
		{
			if (m_debugLevel >= DEBUG_LEVEL_2)
			{
				EventLog.WriteEntry(sSource, "Exception thrown while flushing dns cache: " + ex.ToString());
			}
		}
	}

	/// <summary>
	/// Every address change runs the full check, including the resolution delay, on the event's
	/// thread.
	/// </summary>
	private void NetworkAddressChanged(Object sender, EventArgs e)
	{
		if (m_debugLevel >= DEBUG_LEVEL_2)
		{
			EventLog.WriteEntry(sSource, "Network address change detected...");
		}
		checkDnsSettings();
	}
        
	/// <summary>
	/// Only a transition to available triggers a check; losing the network only logs.
	/// </summary>
	private void NetworkAvailabilityChanged(Object sender, NetworkAvailabilityEventArgs e)
	{
		if (e.IsAvailable)
		{
			if (m_debugLevel >= DEBUG_LEVEL_2)
			{
				EventLog.WriteEntry(sSource, "Network Available");
			}

			checkDnsSettings();
		}
		else
		{
			if (m_debugLevel >= DEBUG_LEVEL_2)
			{
				EventLog.WriteEntry(sSource, "Network Unavailable");
			}
		}
	}

	/// <summary>
	/// Finds the WMI Win32_NetworkAdapterConfiguration instances that are IP-enabled and whose
	/// Description equals the NetworkInterface description, and sets their DNS search order. The
	/// DNS string is split on commas, so "a,b" sets a primary and a secondary server. Only
	/// exceptions are logged; the WMI method's return value is not inspected.
	/// </summary>
	public void setDNS(String NIC, String DNS)
	{
		ManagementClass MC = new ManagementClass("Win32_NetworkAdapterConfiguration");
		ManagementObjectCollection MOC = MC.GetInstances();
		foreach (ManagementObject MO in MOC)
		{
			if ((Boolean) MO["IPEnabled"] == true && MO["Description"].Equals(NIC))
			{
				try
				{
					if (m_debugLevel >= DEBUG_LEVEL_2)
					{
						EventLog.WriteEntry(sSource, "Setting dns for adapter: " + MO["Description"]);
					}
					ManagementBaseObject newDNS = MO.GetMethodParameters("SetDNSServerSearchOrder");
					newDNS["DNSServerSearchOrder"] = DNS.Split(REGEX_COMMA);
					MO.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
				}
				catch (Exception)
				{
					if (m_debugLevel >= DEBUG_LEVEL_2)
					{
						EventLog.WriteEntry(sSource, "Exception thrown while setting DNS settings.");
					}
				}
			}
		}
	}

	/// <summary>
	/// Uses the same adapter matching as setDNS but passes an empty search order, which clears the
	/// static server list so the adapter uses automatically obtained DNS.
	/// </summary>
	public void setObtainDNSAutomatically(String NIC)
	{
		
		if (m_debugLevel >= DEBUG_LEVEL_2)
		{
			EventLog.WriteEntry(sSource, "Setting local DNS, automatic configuration for " + NIC);
		}

		ManagementClass MC = new ManagementClass("Win32_NetworkAdapterConfiguration");
		ManagementObjectCollection MOC = MC.GetInstances();
		foreach (ManagementObject MO in MOC)
		{
			if ((Boolean) MO["IPEnabled"] == true && MO["Description"].Equals(NIC))
			{
				try
				{
					if (m_debugLevel >= DEBUG_LEVEL_2)
					{
						EventLog.WriteEntry(sSource, "Setting dns for adapter: " + MO["Description"]);
					}
					ManagementBaseObject newDNS = MO.GetMethodParameters("SetDNSServerSearchOrder");
					newDNS["DNSServerSearchOrder"] = new String[] { };
					MO.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
				}
				catch (Exception e)
				{
					if (m_debugLevel >= DEBUG_LEVEL_2)
					{
						EventLog.WriteEntry(sSource, "Exception thrown while setting DNS settings: " + e.ToString());
					}
				}
			}
		}
	}
        

	/// <summary>
	/// Stops the timer and unsubscribes the handlers, which works because new delegates with the
	/// same target and method compare equal. It then resets DNS to automatic on every IPv4 adapter
	/// with DNS entries, ignoring the ignore list and the per-adapter dictionary.
	/// </summary>
	protected override void OnStop()
	{
		if (registrationTimer != null)
		{
			registrationTimer.Stop();
		}
		NetworkChange.NetworkAvailabilityChanged -= new NetworkAvailabilityChangedEventHandler(NetworkAvailabilityChanged);
		NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(NetworkAddressChanged);
		if (m_debugLevel >= DEBUG_LEVEL_2)
		{
			EventLog.WriteEntry(sSource, "Service is stopping, will set all DNS back to auto.");
		}
		foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
		{

			if (!adapter.Supports(NetworkInterfaceComponent.IPv4))
			{
				if (m_debugLevel >= DEBUG_LEVEL_3)
				{
					EventLog.WriteEntry(sSource, "NIC: " + adapter.Description + ", skipping adapter because it does not support ipv4...");
				}
				continue;
			}
					
			if (m_debugLevel >= DEBUG_LEVEL_3)
			{
				EventLog.WriteEntry(sSource, "NIC Description: " + adapter.Description);

			}

			if (adapter.GetIPProperties().DnsAddresses.Count > 0)
			{
				setObtainDNSAutomatically(adapter.Description);
						
			}
		}
			
	}

	/// <summary>
	/// Reads UserName from the first Win32_ComputerSystem instance and strips any domain prefix. It
	/// returns after that first instance, and exceptions leave the value read so far.
	/// </summary>
	private String getLoggedOnUsername()
	{
		String res = "";
		try
		{

			ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem");
			foreach (ManagementObject queryObj in searcher.Get()) {
				res = (String) queryObj["UserName"];
				if (res != null && res.Length > 0)
				{
					if (m_debugLevel >= DEBUG_LEVEL_3)
					{
						EventLog.WriteEntry(sSource, "Found logged on username: " + res);
					}
					int index = res.IndexOf('\\');
						if (index <= 0)
						{
							index = res.IndexOf('/');
						}
						
						if (index > 0)
						{
							res = res.Substring(index+1);
						}
						
						if (m_debugLevel >= DEBUG_LEVEL_2)
						{
							EventLog.WriteEntry(sSource, "Found logged on username (adjusted): " + res);
						}
					
				}
					
				return res;

			}
			return res;
		}
		catch (System.Exception ex)
		{
			if (m_debugLevel >= DEBUG_LEVEL_2)
			{
				EventLog.WriteEntry(sSource, "Exception thrown while getting logged on username: " + ex.ToString());
			}
			return res;
		}
	}

    }
}
