using System.IO;
using System.Threading;
using GarnoRio.Ipc;
using GarnoRio.Service;
using Microsoft.Win32;
using Xunit;

namespace GarnoRio.Tests
{
    public class ServiceTests
    {
        private static readonly string Tunnel = Path.Combine(RunningService.StandIns, "connections", "GarnoRio");

        /// <summary>
        /// Principal for direct HandleRequest calls that the admin-only SetConfig must refuse.
        /// </summary>
        private sealed class NotAdministrator : IClientPrincipal
        {
            public bool IsAdministrator()
            {
                return false;
            }
        }

        private static void AssertState(string state, IpcMessage message)
        {
            Assert.Equal(IpcMessageKinds.StatusChanged, message.Kind);
            Assert.Equal(state, message.State);
        }

        /// <summary>Connects through the pipe and waits for Connecting, then Connected.</summary>
        private static void Connect(Client client, bool autoReconnect)
        {
            client.Pipe.RequestConnect("alice", "secret", autoReconnect);
            AssertState(VpnStates.Connecting, client.Next());
            AssertState(VpnStates.Connected, client.Next());
        }

        /// <summary>Drops the tunnel once the stand-in's watcher, which looks a few times a second, has seen it.</summary>
        private static void DropTunnel()
        {
            // The watcher polls every 250 ms; a file created and deleted between two polls would
            // raise no event, so the wait lets it record the file as known first.
            Thread.Sleep(1000);
            File.Delete(Tunnel);
        }

        [Fact]
        public void StartEnsuresTheEntryAndAnswersGetStatusOverThePipe()
        {
            // With the all-user phonebook deleted, the check below shows that OnStart rebuilt the
            // entry.
            File.Delete(VpnEngine.AllUserPhoneBookPath);
            using (new RunningService())
            using (var client = new Client())
            {
                Assert.True(VpnEntryManager.EntryExists());
                client.Pipe.RequestStatus();
                AssertState(VpnStates.Disconnected, client.Next());
            }
        }

        [Fact]
        public void ConnectAppliesTheRuleAndDisconnectRemovesIt()
        {
            using (new RunningService())
            using (var client = new Client())
            {
                // Saving after OnStart still works here, because Dial loads the configuration
                // afresh before applying the networking.
                MachineConfigStore.Save(new MachineConfig { RouteCidr = "10.101.97.0/24", DnsServer = "10.101.97.1", DnsSuffix = "ralnono.test" });
                Connect(client, false);
                // Dial applies the networking before it reports Connected, so the rule already
                // exists once Connected arrives.
                Assert.NotNull(Registry.LocalMachine.OpenSubKey(RunningService.NrptRuleKey));

                client.Pipe.RequestStatus();
                AssertState(VpnStates.Connected, client.Next());

                client.Pipe.RequestDisconnect();
                // Only one broadcast follows: Disconnect sets the state before hanging up, so the
                // watcher's drop event finds the state no longer Connected and reports nothing.
                AssertState(VpnStates.Disconnected, client.Next());
                Assert.Null(Registry.LocalMachine.OpenSubKey(RunningService.NrptRuleKey));
                Assert.False(File.Exists(Tunnel));
            }
        }

        [Fact]
        public void DisconnectDuringTheDialLeavesTheTunnelDown()
        {
            using (var running = new RunningService())
            using (var client = new Client())
            {
                client.Pipe.RequestConnect("alice", "secret", false);
                // Waits on the file, so the dial has created its connection but may not yet have
                // reported Connected.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(Tunnel), 10000));
                // Either way the tunnel must end down: Disconnect hangs it up, or the Dial thread
                // finds its attempt overtaken while idle and hangs up itself.
                running.Service.HandleRequest(new IpcRequest { Command = IpcCommands.Disconnect }, null);
                // Gives an overtaken Dial time to finish its own hang-up and networking removal.
                Thread.Sleep(1000);
                AssertState(VpnStates.Disconnected, running.Service.HandleRequest(new IpcRequest { Command = IpcCommands.GetStatus }, null));
                Assert.False(File.Exists(Tunnel));
                Assert.Null(Registry.LocalMachine.OpenSubKey(RunningService.NrptRuleKey));
            }
        }

        [Fact]
        public void DroppedTunnelIsRedialedOnlyWithAutoReconnect()
        {
            using (new RunningService())
            using (var client = new Client())
            {
                Connect(client, true);
                DropTunnel();
                // A drop while Connected with AutoReconnect bumps the attempt and starts a redial,
                // which pauses two seconds before dialing again.
                AssertState(VpnStates.Reconnecting, client.Next());
                AssertState(VpnStates.Connected, client.Next());
                Assert.True(File.Exists(Tunnel));

                // Dialing while connected rewrites the existing file, so the watcher sees no
                // change and only Connecting then Connected arrive; AutoReconnect is now off.
                Connect(client, false);
                DropTunnel();
                // Without AutoReconnect the drop removes the networking and reports Disconnected,
                // with no redial.
                AssertState(VpnStates.Disconnected, client.Next());
            }
        }

        [Fact]
        public void ConnectWithoutUserNameFailsWithRasError()
        {
            using (new RunningService())
            using (var client = new Client())
            {
                client.Pipe.RequestConnect("", "secret", false);
                AssertState(VpnStates.Connecting, client.Next());
                IpcMessage failed = client.Next();
                AssertState(VpnStates.Failed, failed);
                Assert.Contains("691", failed.Detail);
            }
        }

        [Fact]
        public void PipeReadStopsAtALineTooLongForAMessage()
        {
            // Zero bytes with no line end, four times the limit, so a reader that stopped only at
            // a newline would run far past it.
            var stream = new MemoryStream(new byte[4 * PipeProtocol.MaxLineBytes]);
            Assert.Throws<InvalidDataException>(() => PipeProtocol.Read<IpcRequest>(stream));
            // The reader may consume at most the limit plus one byte before it gives up.
            Assert.True(stream.Position <= PipeProtocol.MaxLineBytes + 1);
        }

        [Fact]
        public void SetConfigSavesWritesTheEntryAndTellsEveryClient()
        {
            using (new RunningService())
            using (var admin = new Client())
            using (var other = new Client())
            {
                // SetConfig returns no reply of its own, so the message each client receives is
                // the ConfigChanged broadcast.
                admin.Pipe.Send(new IpcRequest
                {
                    Command = IpcCommands.SetConfig,
                    RouteCidr = "10.101.97.0/24",
                    DnsServer = "10.101.97.1",
                    DnsSuffix = "ralnono.test",
                    UseWindowsCredentialsForResources = true
                });
                foreach (Client client in new[] { admin, other })
                {
                    IpcMessage changed = client.Next();
                    Assert.Equal(IpcMessageKinds.ConfigChanged, changed.Kind);
                    Assert.Equal("ralnono.test", changed.DnsSuffix);
                }
                Assert.Equal("10.101.97.1", MachineConfigStore.Load().DnsServer);
                string phonebook = File.ReadAllText(VpnEngine.AllUserPhoneBookPath);
                Assert.Contains("UseRasCredentials=1", phonebook);
                Assert.Contains("IpDnsSuffix=ralnono.test", phonebook);
                Assert.Contains("IpDnsAddress=10.101.97.1", phonebook);

                // GetConfig answers only the asking client, using the same ConfigChanged kind as
                // the broadcast.
                other.Pipe.Send(new IpcRequest { Command = IpcCommands.GetConfig });
                IpcMessage config = other.Next();
                Assert.Equal(IpcMessageKinds.ConfigChanged, config.Kind);
                Assert.Equal("10.101.97.0/24", config.RouteCidr);
                Assert.True(config.UseWindowsCredentialsForResources);
            }
        }

        [Fact]
        public void SetConfigIsRefusedToNonAdministrators()
        {
            using (var running = new RunningService())
            {
                // The refusal comes before anything is loaded or saved, so no config file appears.
                IpcMessage reply = running.Service.HandleRequest(
                    new IpcRequest { Command = IpcCommands.SetConfig, DnsSuffix = "evil.test" }, new NotAdministrator());
                Assert.Equal(IpcMessageKinds.Error, reply.Kind);
                Assert.False(File.Exists(MachineConfigStore.ConfigPath));
            }
        }
    }
}
