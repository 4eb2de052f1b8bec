/*
 * Runs Core instances with cloud transmission against one CloudStandIn fixture, which also serves
 * a public key file for XID1 and an update package "R9.1". NewCore gives each core its own
 * numbered subfolder and starts it. Tests then point core.Cloud at a loopback port with no
 * listener to make the cloud unreachable. Delivery and events happen asynchronously, so WaitFor
 * polls every 50 ms for up to 60 seconds. The tests cover delivery and queueing, heartbeat and
 * update download, public key checks, and a master handing its regmain and fiscal number serials
 * to a sub-register that heartbeats back to it over TCP.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MELTARO.Agent.FR.Declarations;
using MELTARO.DALDEVEX.Cloud;
using MELTARO.DALDEVEX.CloudClient;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.DALDEVEX.Register;
using DALDEVEX.Tests.Server;
using Xunit;

namespace DALDEVEX.Tests.RegisterCloud
{
	/// <summary>
	/// One cloud stand-in on a free loopback port, with a key folder and an update package.
	/// </summary>
	public sealed class CloudStandInFixture : IDisposable
	{
		public readonly CloudStandIn Cloud = new CloudStandIn();
		public readonly string KeyFolder = Path.Combine(Path.GetTempPath(), "daldevex-cloud-keys-" + Guid.NewGuid().ToString("N"));
		public readonly byte[] Package = Encoding.ASCII.GetBytes("update package R9.1");
		public readonly string Address;
		private readonly IDisposable _host;

		public CloudStandInFixture()
		{
			Directory.CreateDirectory(KeyFolder);
			File.WriteAllText(Path.Combine(KeyFolder, "XID1.pem"), "-----BEGIN PUBLIC KEY-----\nMFwwDQYJ\n-----END PUBLIC KEY-----\n");
			Cloud.KeyFolder = KeyFolder;
			// The heartbeat test expects this version to be announced and exactly these bytes to
			// be downloaded.
			Cloud.SetUpdatePackage("R9.1", Package);
			int port = ServerHost.FreePort();
			_host = Cloud.Open(port);
			Address = "http://127.0.0.1:" + port + "/";
		}

		public void Dispose()
		{
			_host.Dispose();
			// The host is disposed before the key folder is deleted.
			Directory.Delete(KeyFolder, true);
		}
	}

	public class RegisterCloudTests : IClassFixture<CloudStandInFixture>, IDisposable
	{
		private readonly CloudStandInFixture _fixture;
		private readonly string _folder = Path.Combine(Path.GetTempPath(), "daldevex-cloud-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Counts the cores created by one test instance, so each core gets a separate folder: r1,
		/// r2 and so on.
		/// </summary>
		private int _registers;

		public RegisterCloudTests(CloudStandInFixture fixture)
		{
			_fixture = fixture;
		}

		public void Dispose()
		{
			// DirectoryNotFoundException derives from IOException, so a test that never created
			// its folder still disposes without error.
			try
			{
				Directory.Delete(_folder, true);
			}
			catch (IOException)
			{
			}
		}

		/// <summary>A started core on its own folder, talking to the given cloud address.</summary>
		private Core NewCore(string cloudAddress)
		{
			// The pre-increment makes the first core's folder "r1".
			var folder = Path.Combine(_folder, "r" + ++_registers);
			var config = new CommonConfiguration
			{
				RegisterFileName1 = Path.Combine(folder, "reg.dat"),
				RegisterFileName2 = Path.Combine(folder, "reg2.dat"),
				CloudAddress = cloudAddress,
			};
			var core = new Core(config, null, null, "R1.0");
			core.Cloud = new CloudService(cloudAddress);
			// Start is given a null progress callback. Unlike CoreTests, AllowTransitToReady is
			// not called here.
			Assert.True(core.Start(null, true));
			return core;
		}

		private Core NewActivatedCore(string rn)
		{
			var core = NewCore(_fixture.Address);
			Assert.Equal(RegisterResponseKind.Success, core.Activate(rn + "-123456").Kind);
			return core;
		}

		private static string UnreachableAddress()
		{
			// No listener is opened on this free port, so transmissions to it fail.
			return "http://127.0.0.1:" + ServerHost.FreePort() + "/";
		}

		private static RegisterResponse Tra(Core core, string tn)
		{
			// Builds the parameter collection directly instead of through the parser. The same CI
			// and T are used each time, so only tn tells transactions apart.
			return core.RegisterTransaction(new Collection<CommandParameter>
			{
				new CommandParameter("CI", "K1"),
				new CommandParameter("TN", tn),
				new CommandParameter("T", "12.50"),
			}, null);
		}

		private static void WaitFor(Func<bool> condition, string what)
		{
			var end = DateTime.UtcNow.AddSeconds(60);
			while (!condition())
			{
				// The deadline is checked on each pass, so a condition that never holds fails the
				// test with a message naming what was awaited.
				Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
				Thread.Sleep(50);
			}
		}

		[Fact]
		public void Tra_reaches_the_cloud_and_its_record_becomes_committed()
		{
			using (var core = NewActivatedCore("10000000001"))
			{
				var response = Tra(core, "1");
				Assert.Equal(RegisterResponseKind.Success, response.Kind);
				// .Value throws if the answer carried no sequence number.
				uint sq = response.SequenceNumber.Value;

				// The label names the answer the server's STATE SQ= gives for this same record
				// state.
				WaitFor(() => core.GetRecordState(sq).Cloud == CloudState.Delivered, "TRANSFER=DONE");
				Assert.Equal(0, core.MainState.CloudQueueEntries);
				Assert.True(core.CloudConnectionActive);
				// The fixture's Transmissions list is enumerated under a lock on itself, the same
				// lock ServerCommandTests takes.
				lock (_fixture.Cloud.Transmissions)
				{
					// Only a transmission for this register number whose special parameter data
					// contains "^IID" counts.
					Assert.Contains(_fixture.Cloud.Transmissions, t => t.RegisterNumber == "10000000001" && t.Data.EncodedSpecialParameterData.Contains("^IID"));
				}
			}
		}

		[Fact]
		public void Cloud_unreachable_keeps_records_queued_until_a_start_with_the_cloud()
		{
			using (var core = NewActivatedCore("10000000002"))
			{
				WaitFor(() => core.MainState.CloudQueueEntries == 0, "key entry delivered");
				core.Cloud = new CloudService(UnreachableAddress());
				uint sq = Tra(core, "1").SequenceNumber.Value;

				// The failure shows up in the HTTP diagnostics text before the connection flag and
				// queue are checked.
				WaitFor(() => core.CloudDiagHttp.Contains("failed"), "a failed transmission");
				Assert.False(core.CloudConnectionActive);
				Assert.Equal(1, core.MainState.CloudQueueEntries);
				Assert.Equal(CloudState.Local, core.GetRecordState(sq).Cloud);
				TimeSpan throttle;
				// The throttle value is not checked. Only the OFFLINE warning code is.
				Assert.Contains("OFFLINE", core.GetWarningCodes(out throttle));

				// not committed records are queued again at Start
				core.Stop();
				// The cloud is switched back before Start, so the requeued record can be
				// delivered.
				core.Cloud = new CloudService(_fixture.Address);
				Assert.True(core.Start(null, true));
				WaitFor(() => core.GetRecordState(sq).Cloud == CloudState.Delivered, "delivery after restart");
				Assert.Equal(0, core.MainState.CloudQueueEntries);
			}
		}

		[Fact]
		public void Heartbeat_sets_reference_time_and_an_announced_update_is_raised_and_downloaded()
		{
			using (var core = NewCore(_fixture.Address))
			{
				// subscribed before activation, as the server does: the update is announced once
				UpdateDataEventArgs announced = null;
				// The handler is attached before Activate because the update is announced only
				// once.
				core.StartUpdateProcedure += (s, e) => announced = e;
				Assert.Equal(RegisterResponseKind.Success, core.Activate("10000000003-123456").Kind);
				// An explicit heartbeat makes the cloud contact that sets the reference time and
				// carries the update announcement.
				core.IssueHeartbeat();
				WaitFor(() => announced != null, "StartUpdateProcedure");

				Assert.True(core.HeartbeatActive);
				Assert.NotNull(core.MainState.LastCloudContact);
				Assert.NotNull(core.MainState.CloudOffset);
				Assert.True(core.UpdateWarningActive);
				Assert.Equal("R9.1", announced.PackageVersion);
				Assert.Equal(_fixture.Package, core.DownloadUpdate(announced.PackageVersion, announced.PackageSize));
				// Asking for one byte more than the announced size yields null instead of the
				// package.
				Assert.Null(core.DownloadUpdate(announced.PackageVersion, announced.PackageSize + 1));
			}
		}

		[Fact]
		public void Verify_known_and_unknown_xid_and_with_the_cloud_stopped()
		{
			using (var core = NewActivatedCore("10000000004"))
			{
				Assert.Equal(PublicKeyState.Valid, core.GetPublicKeyState("XID1", null));
				Assert.Equal(PublicKeyState.Invalid, core.GetPublicKeyState("XID9", null));
				core.Cloud = new CloudService(UnreachableAddress());
				// With the cloud unreachable, a key that was Valid is reported as Offline rather
				// than Invalid.
				Assert.Equal(PublicKeyState.Offline, core.GetPublicKeyState("XID1", null));
			}
		}

		[Fact]
		public void Master_hands_regmain_and_serials_to_a_sub_register_which_issues_from_its_pool()
		{
			using (var master = NewActivatedCore("10000000005"))
			using (var sub = NewCore(UnreachableAddress()))
			{
				// The master creates the sub-register's id and reserves exactly one serial for it.
				string subid = master.RegisterSubRegister();
				Collection<int> serials = master.ReserveFnSerials(subid, 1);
				Assert.Single(serials);

				// what SUBACTIVATE does with the answer of GET SUBCONFIG
				sub.AddToPool(new Collection<string>(serials.Select(s => s.ToString(CultureInfo.InvariantCulture)).ToList()), subid);
				// The sub takes the master's regmain buffer before SubActivate and then reports
				// the master's register number.
				sub.SetRegmain(master.GetRegmain().Buffer, true);
				Assert.Equal(RegisterResponseKind.Success, sub.SubActivate(subid).Kind);
				Assert.Equal("10000000005", sub.RegisterNumber);

				var issued = Tra(sub, "1");
				Assert.Equal(RegisterResponseKind.Success, issued.Kind);
				var fn = new FiscalNumber(issued.FiscalNumber);
				// The sub's fiscal number carries the reserved serial, packed from its year
				// offset, month, day and serial.
				Assert.Equal(serials[0], new SubNumber(fn.YearOffset, fn.Month, fn.Day, fn.Serial).ToInt32());
				// pool exhausted
				Assert.Equal(RegisterResponseKind.ErrorFiscalNumberPoolDepleted, Tra(sub, "2").Kind);

				// the TRA waits for the master, marked with the sub-register's id and its sequence number
				var outstanding = sub.GetOutstandingCommandLines(true);
				// Exactly one outstanding line is a TRA. It carries the sub's SQ, the issued FN
				// and ORN= with the sub's id.
				var tra = outstanding.Single(o => o.Command.StartsWith("TRA"));
				Assert.Equal(issued.SequenceNumber.Value, tra.SequenceNumber);
				Assert.Contains("FN=" + issued.FiscalNumber, tra.Command);
				Assert.Contains("ORN=" + subid, tra.Command);
				foreach (var o in outstanding)
				{
					// Validating every outstanding SQ empties the list.
					sub.OutstandingValidation(o.SequenceNumber);
				}
				Assert.Empty(sub.GetOutstandingCommandLines(true));

				// with its master set, the sub-register heartbeats there (the master's side of HEARTBEAT SUBID=)
				var listener = new TcpListener(IPAddress.Loopback, 0);
				// Port 0 lets the OS pick a free port, which the broadcast below announces.
				listener.Start();
				string reportedSubid = null;
				// Runs as a long-running task so the blocking Accept and ReadLine get their own
				// thread. It reads one heartbeat line, hands it to the master, and answers with a
				// fixed reference time.
				var masterSide = Task.Factory.StartNew(() =>
				{
					using (var client = listener.AcceptTcpClient())
					using (var reader = new StreamReader(client.GetStream()))
					{
						string error;
						var hb = new HeartbeatData();
						reportedSubid = hb.FromInternalCommand(Parser.ParseClientCommand(reader.ReadLine() + "\r\n", out error));
						master.UpdateSubRegisterStatus(reportedSubid, hb);
						var answer = Encoding.ASCII.GetBytes("OK D=2030-01-02T03:04:05.000+00:00\r\n");
						client.GetStream().Write(answer, 0, answer.Length);
					}
				}, TaskCreationOptions.LongRunning);
				int index = 0;
				string parseError;
				// The broadcast names this register number as Master and gives the listener's
				// port, so the sub sends its heartbeat there.
				var broadcast = Parser.ParseResponseBroadcast("EFRSERVER RN=10000000005 MODE=Master OPMODE=Ready GUID=" + Guid.NewGuid() +
					" PORT=" + ((IPEndPoint)listener.LocalEndpoint).Port + " SV=R1.0 V=D\r\n", ref index, out parseError);
				sub.SetActiveDaldevexPartner(new PartnerDaldevexServerInfo(IPAddress.Loopback, broadcast.Parameters));
				sub.IssueHeartbeat();
				// If no heartbeat arrives within 20 seconds, the test fails instead of hanging.
				Assert.True(masterSide.Wait(TimeSpan.FromSeconds(20)));
				listener.Stop();
				Assert.Equal(subid, reportedSubid);
				WaitFor(() => sub.ReferenceDateTimeOffset.Year == 2030, "reference time from the master");
			}
		}
	}
}
