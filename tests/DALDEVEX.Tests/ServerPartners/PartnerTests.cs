/*
 * Partners starts a CloudStandIn, an activated Master instance and an unactivated Single instance,
 * and xUnit shares it across all tests of PartnerTests. The tests check that instances list each
 * other in DIAG PARTNER, and that a sub-register activated through the master forwards
 * transactions while the master runs. They also check that it answers from its own pool while the
 * master is stopped, and that its offline transaction shows up at the master once the master is
 * back. Further tests check that SUBACTIVATE refuses without a suitable master, and that an update
 * offered by the cloud ends in an install request no earlier than the hold time. Because the
 * fixture is shared, the sub-register test's changes to Second and Master remain for tests run
 * after it.
 */
using System;
using System.IO;
using System.Threading;

using MELTARO.DALDEVEX.Cloud;
using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.DALDEVEX.Loader.Updater;
using DALDEVEX.Tests.Server;
using Xunit;

namespace DALDEVEX.Tests.ServerPartners
{
    /// <summary>The cloud stand-in, an activated master and a second, not activated instance on this host.</summary>
    public sealed class Partners : IDisposable
    {
        /// <summary>
        /// Master is activated with this number; Second looks for it in DIAG PARTNER and names it
        /// in SUBACTIVATE.
        /// </summary>
        public const string RegisterNumber = "AT900000009";

        private readonly IDisposable _cloud;
        public readonly string CloudAddress;
        public readonly PartnerInstance Master;
        public readonly PartnerInstance Second;

        public Partners()
        {
            int port = ServerHost.FreePort();
            CloudAddress = "http://127.0.0.1:" + port + "/";
            // One cloud serves all instances in the fixture.
            _cloud = new CloudStandIn().Open(port);
            Master = new PartnerInstance(DALDEVEXMode.Master, CloudAddress);
            // Activate blocks until Master reports OPMODE=Ready, so Master is ready before Second
            // starts.
            Master.Activate(RegisterNumber);
            Second = new PartnerInstance(DALDEVEXMode.Single, CloudAddress);
        }

        public void Dispose()
        {
            // Instances are disposed before the cloud they talk to.
            Second.Dispose();
            Master.Dispose();
            _cloud.Dispose();
        }
    }

    public class PartnerTests : IClassFixture<Partners>
    {
        private readonly Partners _p;

        public PartnerTests(Partners partners)
        {
            _p = partners;
        }

        [Fact]
        public void Instances_hear_each_others_announcement_and_DIAG_PARTNER_lists_them()
        {
            // Master must list Second by its instance id.
            string guid = "GUID=" + _p.Second.Server.Register.InstanceId;
            string answer = _p.Master.WaitFor("DIAG PARTNER", a => a.Contains(guid), 60);
            Assert.Contains(guid, answer);
            // The joined answer ends with the final OK line.
            Assert.EndsWith("OK", answer);
        }

        [Fact]
        public void Sub_register_works_through_its_master_and_from_its_pool_while_the_master_is_away()
        {
            // Waits until Second has heard Master announce this number as a master; the result is
            // not asserted, and SUBACTIVATE below fails if it never came.
            _p.Second.WaitFor("DIAG PARTNER", a => a.Contains("RN=" + Partners.RegisterNumber + " MODE=Master"), 60);
            // The whole answer must be the single line OK.
            Assert.Equal("OK", _p.Second.Ask("SUBACTIVATE RN=" + Partners.RegisterNumber));
            // Read from disk: SUBACTIVATE must have stored a sub-register id and switched the mode
            // to SlaveOnline.
            var stored = _p.Second.StoredConfig;
            Assert.NotNull(stored.SubRegisterId);
            Assert.Equal(DALDEVEXMode.SlaveOnline, stored.DaldevexMode);

            // online: the master answers (its own SQ, no offline numbers)
            string online = _p.Second.WaitFor("TRA CI=1/1 TN=1 T=1.00", a => a.StartsWith("OK SQ="), 60);
            Assert.StartsWith("OK SQ=", online);
            Assert.DoesNotContain("ORN=", online);

            // client sessions in a row through the sub's proxy: each gets the master's answer, and each proxy handler
            // ends when its client closes
            for (int i = 0; i < 100; i++)
            {
                // 100 separate connections in a row, each answered with Master's state.
                Assert.Contains("MODE=Master", _p.Second.Ask("STATE"));
            }
            // Polls every 100 ms, up to 600 times (60 seconds), for the proxy connections to drop
            // to zero.
            for (int i = 0; i < 600 && _p.Second.Server.ActiveConnectionsToMaster > 0; i++) Thread.Sleep(100);
            Assert.Equal(0, _p.Second.Server.ActiveConnectionsToMaster);

            // master away: the sub-register answers from its pool
            _p.Master.Stop();
            _p.Second.WaitFor("STATE", a => a.Contains("MODE=SlaveOffline"), 90);
            string offline = _p.Second.WaitFor("TRA CI=1/1 TN=2 T=2.00", a => a.StartsWith("OK"), 90);
            // The offline answer carries the stored sub-register id as ORN with its own OSQ, plus
            // an FN starting with the master's register number.
            Assert.Contains("ORN=" + stored.SubRegisterId + " OSQ=", offline);
            Assert.Contains("FN=" + Partners.RegisterNumber + "-", offline);
            Assert.Contains("SLAVEOFFLINE", offline);

            // master back: the outstanding line is replayed to it, then clients go through it again
            _p.Master.Start(_p.CloudAddress);
            // Polls LIST until the row for TN=2 with the sub-register's ORN appears at the master.
            string list = _p.Master.WaitFor("LIST ROWS=30", a => a.Contains("TN=2 ORN=" + stored.SubRegisterId), 90);
            Assert.Contains("TN=2 ORN=" + stored.SubRegisterId + " OSQ=", list);
            // A new transaction number, expected to be answered by the master again.
            string again = _p.Second.WaitFor("TRA CI=1/1 TN=3 T=3.00", a => a.StartsWith("OK SQ="), 60);
            Assert.StartsWith("OK SQ=", again);
        }

        [Fact]
        public void SUBACTIVATE_without_a_partner_or_with_a_partner_giving_no_config_refuses()
        {
            // A third unactivated instance, disposed at the end of the test.
            using (var third = new PartnerInstance(DALDEVEXMode.Single, _p.CloudAddress))
            {
                // no master with this register number
                Assert.Contains("EC=INSTALL_NOPARTNER", third.Ask("SUBACTIVATE RN=AT900000099"));

                // a master that is not ready (restarted without its cloud, waiting for the first heartbeat)
                using (var other = new PartnerInstance(DALDEVEXMode.Master, _p.CloudAddress))
                {
                    // This master must first be activated and ready before it is restarted.
                    other.Activate("AT900000019");
                    other.Stop();
                    // The new cloud address is a port just found free, so this master stays at
                    // OPMODE=Loaded.
                    other.Start("http://127.0.0.1:" + ServerHost.FreePort() + "/");
                    // third must see the partner announced in that state before SUBACTIVATE names
                    // it.
                    string found = third.WaitFor("DIAG PARTNER", a => a.Contains("RN=AT900000019 MODE=Master OPMODE=Loaded"), 60);
                    Assert.True(found.Contains("RN=AT900000019"), found + "\n" + string.Join("\n", other.Log));
                    string answer = third.Ask("SUBACTIVATE RN=AT900000019");
                    Assert.StartsWith("NO", answer);
                    Assert.Contains("EC=INSTALL_NOPARTNERRESPONSE", answer);
                }

                // After both refusals third is still unactivated and has stored no sub-register
                // id.
                Assert.Contains("OPMODE=NotActivated", third.Ask("STATE"));
                Assert.Null(third.StoredConfig.SubRegisterId);
            }
        }

        [Fact]
        public void Update_offered_by_the_cloud_ends_in_an_install_request_after_the_hold_time()
        {
            var cloud = new CloudStandIn();
            // The fixed seed 9 gives the same 5000 bytes on every run.
            byte[] package = new byte[5000];
            new Random(9).NextBytes(package);
            int port = ServerHost.FreePort();
            using (cloud.Open(port))
            using (var instance = new PartnerInstance(DALDEVEXMode.Single, "http://127.0.0.1:" + port + "/"))
            {
                IUpdateV3 updater = instance.Server;
                string setupPath = Path.Combine(instance.Folder, "R9.9.setup");
                // Starting at MaxValue makes the check installedAt >= hold fail unless the update
                // handler has run.
                DateTimeOffset hold = DateTimeOffset.MaxValue;
                byte[] wrongLength = null;
                InstallRequestEventArgsV3 install = null;
                DateTimeOffset installedAt = DateTimeOffset.MinValue;
                var done = new ManualResetEvent(false);
                updater.UpdateRequest += (s, e) =>
                {
                    // what the loader does
                    wrongLength = updater.DownloadUpdate(e.PackageVersion, e.PackageLength + 1);
                    File.WriteAllBytes(setupPath, updater.DownloadUpdate(e.PackageVersion, e.PackageLength));
                    // The install may come no earlier than 15 seconds after the download.
                    hold = DateTimeOffset.Now.AddSeconds(15);
                    updater.GetReadyForUpdate(hold, setupPath);
                };
                updater.InstallRequest += (s, e) =>
                {
                    install = e;
                    installedAt = DateTimeOffset.Now;
                    done.Set();
                };

                // offered once the register runs (an update pending while it starts up is installed at once)
                instance.Activate("AT900000029");
                // The package is offered only after Activate has returned with the register ready.
                cloud.SetUpdatePackage("R9.9", package);
                // HEARTBEAT is sent right after the offer is set; its answer is not checked.
                instance.Ask("HEARTBEAT");
                // Polls STATE for up to 40 seconds until it contains SHUTDOWN, then waits up to 60
                // seconds for the install request.
                string warned = instance.WaitFor("STATE", a => a.Contains("SHUTDOWN"), 40);
                Assert.Contains("SHUTDOWN", warned);
                Assert.True(done.WaitOne(TimeSpan.FromSeconds(60)));

                Assert.Null(wrongLength);
                // The downloaded file must equal the offered bytes exactly.
                Assert.Equal(package, File.ReadAllBytes(setupPath));
                // The install request must not come before the hold time passed to
                // GetReadyForUpdate.
                Assert.True(installedAt >= hold);
                Assert.Equal(setupPath, install.FullSetupPath);
                // The request names the setup path passed on and the instance's first register
                // file.
                Assert.Equal(Path.Combine(instance.Folder, "register.dat"), install.DatFilePath);
            }
        }
    }
}
