/*
 * Tests of ZalveroService, each built on a ServiceRun that writes name/value settings into a
 * scratch registry, starts the stub server on a free port and then starts the service. The tests
 * then read three results: the event log text, the lines the stub server prints, and the
 * NameServer value that the WMI stub writes for each adapter ("" for automatic, REMOTE_DNS for
 * remote, null if never written). Each run is disposed by its using block before the next one
 * starts.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace zalvero.Tests
{
	// One test for each job of the service, then the rules and error paths they rest on.
	public class ServiceTests
	{
		/// <summary>
		/// ServiceRun writes pairs in order with SetValue, so a pair appended here overrides an
		/// earlier one of the same name, as SecurityKey "other-key" overrides the default test key.
		/// </summary>
		private static object[] with(object[] settings, params object[] more)
		{
			return settings.Concat(more).ToArray();
		}

		/// <summary>
		/// The NotEmpty check makes sure at least one adapter is compared, since an empty loop
		/// would pass. Adapters named in except must stay null, meaning the service never wrote
		/// them.
		/// </summary>
		private static void assertDns(string expected, params string[] except)
		{
			Assert.NotEmpty(ServiceRun.DnsAdapters.Except(except));
			foreach (string adapter in ServiceRun.DnsAdapters)
			{
				Assert.Equal(except.Contains(adapter) ? null : expected, ServiceRun.NameServer(adapter));
			}
		}

		[Fact]
		public void StartLoadsTheParameters()
		{
			using (ServiceRun run = new ServiceRun("lanleVoNetbiosName", "alpha,beta").Start())
			{
				string log = run.Log;
				Assert.Contains("lanleVo Mobile Client service starting (Version: 1.1.210)...", log);
				Assert.Contains("Loaded Parameters:", log);
				// The comma-separated name list yields one log line per name, each ending in \r\n.
				Assert.Contains("lanleVo Netbios Name: alpha\r\nlanleVo Netbios Name: beta\r\n", log);
				Assert.Contains("Remote Port: " + run.Port + "\r\n", log);
				Assert.Contains("Remote DNS IP: " + ServiceRun.REMOTE_DNS + "\r\n", log);
				Assert.Matches("Hardware ID: [0-9A-F]+\r\n", log);
			}
		}

		[Fact]
		public void MissingParametersKey_FailsToLoad()
		{
			// A lone null binds to the params array itself, so settings is null and no Parameters
			// key is written.
			using (ServiceRun run = new ServiceRun(null).Start())
			{
				Assert.Contains("Failed to load parameters!", run.Log);
				Assert.DoesNotContain("Loaded Parameters:", run.Log);
				assertDns(null);
			}
		}

		[Fact]
		public void OutsideIpInRange_IsLocal()
		{
			using (ServiceRun run = new ServiceRun("ResolutionVersionParam", 3, "OutsideNetworkIp", "198.51.100.7,127.0.0.1-127.0.0.9", "DefaultLocal", 0).Start())
			{
				Assert.Contains("Outside IP is in Ip Range. Outside Ip: 127.0.0.1", run.Log);
				assertDns("");
			}
		}

		[Fact]
		public void IsInRange_ComparesAddressesAndTakesLoopbackAsInside()
		{
			IPAddress start = IPAddress.Parse("192.0.2.10"), end = IPAddress.Parse("192.0.2.20");
			// The end address counts as inside.
			Assert.True(ZalveroService.IsInRange(IPAddress.Parse("192.0.2.20"), start, end));
			Assert.False(ZalveroService.IsInRange(IPAddress.Parse("192.0.2.21"), start, end));
			Assert.False(ZalveroService.IsInRange(IPAddress.Parse("192.0.1.15"), start, end));
			Assert.True(ZalveroService.IsInRange(IPAddress.Loopback, start, end));
		}

		[Fact]
		public void OutsideIpUnavailable_DefaultLocalDecides()
		{
			// Nothing listens on port 1, so no outside IP comes back.
			object[] noOutsideIp = { "ResolutionVersionParam", 3, "OutsideNetworkIp", "127.0.0.1", "OutsideIpUrl", "http://127.0.0.1:1/media/action/myip" };
			// With no outside IP, DefaultLocal 1 means local (automatic DNS) and 0 means away
			// (remote DNS).
			using (ServiceRun run = new ServiceRun(with(noOutsideIp, "DefaultLocal", 1)).Start())
			{
				assertDns("");
			}
			using (ServiceRun run = new ServiceRun(with(noOutsideIp, "DefaultLocal", 0)).Start())
			{
				assertDns(ServiceRun.REMOTE_DNS);
			}
		}

		[Fact]
		public void StatusCheckSucceeds_IsLocal()
		{
			// The stub answers /mcs with SUCCESS, which makes the location local.
			using (ServiceRun run = new ServiceRun("UseV2Resolution", 1).Start())
			{
				Assert.Contains("lanleVo V2 was status check was successful!", run.Log);
				Assert.Contains(run.ServerLines, l => l.StartsWith("status check"));
				assertDns("");
			}
		}

		[Fact]
		public void NameResolvesToTheLocalIp_IsLocal_ElseAway()
		{
			using (ServiceRun run = new ServiceRun("lanleVoNetbiosName", "localhost", "lanleVoLocalIp", "127.0.0.1").Start())
			{
				Assert.Contains("lanleVo was resolved!", run.Log);
				assertDns("");
			}
			using (ServiceRun run = new ServiceRun("lanleVoNetbiosName", "localhost", "lanleVoLocalIp", "127.0.0.2").Start())
			{
				Assert.Contains("the response did not match the local lanleVo IP configured", run.Log);
				assertDns(ServiceRun.REMOTE_DNS);
			}
		}

		[Fact]
		public void InterfaceListsOverrideTheLocation()
		{
			// An up adapter listed here forces remote DNS even though the status check says local.
			// The next run shows the reverse: UseLocalDnsIfInterfaceEnabled forces automatic DNS
			// while away.
			using (ServiceRun run = new ServiceRun("UseV2Resolution", 1, "UseRemoteDnsIfInterfaceEnabled", ServiceRun.UpAdapter).Start())
			{
				assertDns(ServiceRun.REMOTE_DNS);
			}
			using (ServiceRun run = new ServiceRun(with(ServiceRun.AWAY, "UseLocalDnsIfInterfaceEnabled", ServiceRun.UpAdapter)).Start())
			{
				assertDns("");
			}
		}

		[Fact]
		public void AwaySetsTheRemoteDns_ExceptOnIgnoredAdapters()
		{
			// Because of the NotEmpty check in assertDns, this needs at least two DNS adapters.
			// The unknown name in the list has no effect.
			string ignored = ServiceRun.DnsAdapters.Last();
			using (ServiceRun run = new ServiceRun(with(ServiceRun.AWAY, "DoNotSetDnsOnAdapters", "no-such-adapter," + ignored)).Start())
			{
				Assert.Contains("Comparing external IP 127.0.0.1 to 198.51.100.7", run.Log);
				assertDns(ServiceRun.REMOTE_DNS, ignored);
			}
		}

		[Fact]
		public void AwayWithoutRemoteDns_SetsNothing()
		{
			// The empty value overrides REMOTE_DNS, so no adapter is written and no registration
			// follows.
			using (ServiceRun run = new ServiceRun(with(ServiceRun.AWAY, "RemoteDnsServerIp", "")).Start())
			{
				Assert.Contains("Failed to set remote DNS settings. Remote DNS IP parameter is empty.", run.Log);
				assertDns(null);
				Assert.Empty(run.Registrations);
			}
		}

		[Fact]
		public void AwayRegistersWithTheServer_WithTheKeyMasked()
		{
			using (ServiceRun run = new ServiceRun(ServiceRun.AWAY).Start())
			{
				string hardwareId = Regex.Match(run.Log, "Hardware ID: (\\w+)").Groups[1].Value;
				// The expected user is Environment.UserName alone, without the domain prefix the
				// WMI stub gives UserName.
				Assert.Equal(new[] { "registered hid=" + hardwareId + " cn=" + System.Environment.MachineName + " user=" + System.Environment.UserName }, run.Registrations);
				Assert.Contains("&key=****&", run.Log);
				// The raw key must appear nowhere in the log, only as ****.
				Assert.DoesNotContain(ServiceRun.SECURITY_KEY, run.Log);
				Assert.Contains("Successfully registered with lanleVo at IP: 127.0.0.1", run.Log);
			}
		}

		[Fact]
		public void RegistrationWithAnotherKey_IsRefused()
		{
			using (ServiceRun run = new ServiceRun(with(ServiceRun.AWAY, "SecurityKey", "other-key")).Start())
			{
				Assert.Empty(run.Registrations);
				Assert.Contains(run.ServerLines, l => l.StartsWith("refused"));
				Assert.Contains("did not return success for registration event", run.Log);
			}
		}

		[Fact]
		public void TimerRunsTheCheckAgain()
		{
			// Each check asks for the status, then registers: the third check needs the earlier answers closed.
			using (ServiceRun run = new ServiceRun("UseV2Resolution", 1, "UseRemoteDnsIfInterfaceEnabled", ServiceRun.UpAdapter, "RegistrationIntervalMillis", 5000).Start())
			{
				// Single right after Start means the first check has already registered. At the
				// 5000 ms interval, the wait returns at the third registration, so the count is
				// exactly 3 when read.
				Assert.Single(run.Registrations);
				ServiceRun.WaitFor(() => run.Registrations.Length >= 3, 20000);
				Assert.Equal(3, run.Registrations.Length);
				// Each of those checks also asked /mcs once.
				Assert.Equal(3, run.ServerLines.Count(l => l.StartsWith("status check")));
			}
		}

		[Fact]
		public void OutOfRangeIntervalAndTimeout_AreRefused()
		{
			// 4999 is one below the 5 s minimum, and -1 is out of range, so the timeout falls back
			// to 2000.
			using (ServiceRun run = new ServiceRun("RegistrationIntervalMillis", 4999, "CommunicationTimeoutMillis", -1).Start())
			{
				string log = run.Log;
				Assert.Contains("RegistrationIntervalMillis is set too low (< 5 seconds), will not do interval registration.", log);
				Assert.Contains("Communication timeout is out of range: -1. Defaulting to 2 seconds.", log);
				Assert.Contains("Communication Timeout Millis: 2000", log);
			}
		}

		[Fact]
		public void AddressChangeRunsTheCheckAgain()
		{
			// This runs under mono-service rather than in an AppDomain, so the wait is needed for
			// the first registration.
			using (ServiceRun run = new ServiceRun(ServiceRun.AWAY).StartHost())
			{
				ServiceRun.WaitFor(() => run.Registrations.Any(), 10000);
				Assert.Single(run.Registrations);
				// OnStart asks for the network events right after its first check.
				Thread.Sleep(1000);
				try
				{
					// Creating the veth pair and giving zvtest0 an address both change the network
					// addresses. The ip command needs network admin rights.
					ip("link add zvtest0 type veth peer name zvtest1");
					ip("addr add 198.18.0.1/24 dev zvtest0");
					ServiceRun.WaitFor(() => run.Registrations.Length >= 2, 10000);
				}
				finally
				{
					// Deleting one end of a veth pair also removes its peer zvtest1.
					ip("link del zvtest0");
				}
				Assert.Contains("Network address change detected...", run.Log);
				// Each step may start its own check, so only a lower bound is asserted.
				Assert.True(run.Registrations.Length >= 2);
			}
		}

		private static void ip(string arguments)
		{
			// Asserting exit code 0 makes a failed setup step fail the test at that point.
			Process process = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false });
			process.WaitForExit();
			Assert.Equal(0, process.ExitCode);
		}

		[Fact]
		public void StopSetsDnsBackToAutomatic()
		{
			using (ServiceRun run = new ServiceRun(ServiceRun.AWAY).Start())
			{
				assertDns(ServiceRun.REMOTE_DNS);
				// OnStop puts the adapters it set back to automatic DNS, shown as "".
				run.Stop();
				assertDns("");
			}
		}
	}
}
