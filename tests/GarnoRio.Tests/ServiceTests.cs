using System.IO;
using GarnoRio.Ipc;
using GarnoRio.Service;
using Xunit;

namespace GarnoRio.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartEnsuresTheEntryAndAnswersGetStatusOverThePipe()
        {
            File.Delete(VpnEngine.AllUserPhoneBookPath);
            using (new RunningService())
            using (var client = new Client())
            {
                Assert.True(VpnEntryManager.EntryExists());
                client.Pipe.RequestStatus();
                IpcMessage status = client.Next();
                Assert.Equal(IpcMessageKinds.StatusChanged, status.Kind);
                Assert.Equal(VpnStates.Disconnected, status.State);
            }
        }
    }
}
