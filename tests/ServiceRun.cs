using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace zalvero.Tests
{
	// Calls the protected OnStart and OnStop, as the service host does.
	public class HostedService : ZalveroService
	{
		public void HostStart()
		{
			OnStart(new string[0]);
		}

		public void HostStop()
		{
			OnStop();
		}
	}

	// One run of the service, as mono-service starts it: in an AppDomain of its own (so that its
	// timer and network events end with the run), on Mono's registry and event log in a scratch
	// folder, talking to the lanleVo stand-in server from stubs/ on a free loopback port.
	public sealed class ServiceRun : IDisposable
	{
		public const string SECURITY_KEY = "test-key";
		public const string REMOTE_DNS = "127.0.0.53";
		// A single outside IP that is not the caller's: resolution version 3 decides "away".
		public static readonly object[] AWAY = { "ResolutionVersionParam", 3, "OutsideNetworkIp", "198.51.100.7" };

		private const string PARAMETERS_KEY = @"System\CurrentControlSet\Services\lanleVoMobileClient\Parameters";
		private const string INTERFACES_KEY = @"System\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
		private static readonly string s_scratch = Path.Combine(Path.GetTempPath(), "zalvero-tests-" + Guid.NewGuid().ToString("N"));

		private readonly Process m_server;
		private readonly List<string> m_serverLines = new List<string>();
		private AppDomain m_domain;
		private Process m_host;
		private HostedService m_service;

		public int Port;

		static ServiceRun()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(s_scratch, "registry"));
		}

		// settings: name, value pairs over the defaults below; null leaves the Parameters key out.
		public ServiceRun(params object[] settings)
		{
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(s_scratch, Guid.NewGuid().ToString("N")));
			Registry.LocalMachine.DeleteSubKeyTree(PARAMETERS_KEY, false);
			Registry.LocalMachine.DeleteSubKeyTree(INTERFACES_KEY, false);

			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop();
			m_server = Process.Start(new ProcessStartInfo("mono", "lanleVoServer.exe " + Port + " " + SECURITY_KEY)
			{
				WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
				UseShellExecute = false,
				RedirectStandardOutput = true,
			});
			m_server.OutputDataReceived += (sender, e) => { lock (m_serverLines) { if (e.Data != null) m_serverLines.Add(e.Data); } };
			m_server.BeginOutputReadLine();
			WaitFor(() => ServerLines.Any(), 10000);

			if (settings == null)
			{
				return;
			}
			object[] values = new object[] {
				"LogLevel", 3, "ResolutionDelaySeconds", 0, "RegistrationIntervalMillis", 0,
				"RemotePortParam", Port, "RemoteRegIp", "127.0.0.1", "lanleVoLocalIp", "127.0.0.1",
				"SecurityKey", SECURITY_KEY, "RemoteDnsServerIp", REMOTE_DNS,
				"OutsideIpUrl", "http://127.0.0.1:" + Port + "/media/action/myip" }.Concat(settings).ToArray();
			using (RegistryKey parameters = Registry.LocalMachine.CreateSubKey(PARAMETERS_KEY))
			{
				for (int i = 0; i < values.Length; i += 2)
				{
					parameters.SetValue((string) values[i], values[i + 1]);
				}
			}
		}

		public ServiceRun Start()
		{
			m_domain = AppDomain.CreateDomain("service", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
			m_service = (HostedService) m_domain.CreateInstanceAndUnwrap(typeof(HostedService).Assembly.FullName, typeof(HostedService).FullName);
			m_service.HostStart();
			return this;
		}

		// Under mono-service itself, for the network events: Mono delivers them to the first
		// AppDomain of a process that asks for them, and no other.
		public ServiceRun StartHost()
		{
			m_host = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(s_scratch, Guid.NewGuid().ToString("N")) + " zalvero.exe")
			{
				WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
				UseShellExecute = false,
			});
			return this;
		}

		public void Stop()
		{
			m_service.HostStop();
		}

		public string Log
		{
			get { return string.Join("\n", new EventLog("Application").Entries.Cast<EventLogEntry>().Select(e => e.Message)); }
		}

		public string[] ServerLines
		{
			get { lock (m_serverLines) { return m_serverLines.ToArray(); } }
		}

		public string[] Registrations
		{
			get { return ServerLines.Where(l => l.StartsWith("registered")).ToArray(); }
		}

		// The adapters that the service sets: IPv4 adapters with DNS entries (and, for WMI, an IPv4 address).
		public static string[] DnsAdapters
		{
			get
			{
				return NetworkInterface.GetAllNetworkInterfaces()
					.Where(a => a.Supports(NetworkInterfaceComponent.IPv4) && a.GetIPProperties().DnsAddresses.Count > 0
						&& a.GetIPProperties().UnicastAddresses.Any(u => u.Address.AddressFamily == AddressFamily.InterNetwork))
					.Select(a => a.Description).ToArray();
			}
		}

		public static string UpAdapter
		{
			get { return NetworkInterface.GetAllNetworkInterfaces().First(a => a.OperationalStatus == OperationalStatus.Up).Description; }
		}

		// What the WMI stand-in keeps as the adapter's DNS servers: "" automatic, null never set.
		public static string NameServer(string adapter)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(INTERFACES_KEY + "\\" + adapter))
			{
				return key == null ? null : (string) key.GetValue("NameServer");
			}
		}

		public static void WaitFor(Func<bool> condition, int timeoutMillis)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition() && watch.ElapsedMilliseconds < timeoutMillis)
			{
				Thread.Sleep(100);
			}
		}

		public void Dispose()
		{
			if (m_domain != null)
			{
				AppDomain.Unload(m_domain);
			}
			if (m_host != null)
			{
				m_host.Kill();
				m_host.WaitForExit();
			}
			m_server.Kill();
			m_server.WaitForExit();
		}
	}
}
