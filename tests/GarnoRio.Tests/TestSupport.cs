using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using GarnoRio.Ipc;
using GarnoRio.Service;
using Xunit;

// The tests share config.json, the phonebook, the registry, the pipe name and the stand-ins' state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarnoRio.Tests
{
    /// <summary>
    /// A VpnService started in this process as the service manager starts it, over machine
    /// state reset before and after: no config.json, no tunnel, no NRPT rule, no added route.
    /// </summary>
    internal sealed class RunningService : IDisposable
    {
        /// <summary>
        /// The NRPT rule the tests look for; Reset removes it through NrptManager.
        /// </summary>
        public const string NrptRuleKey = @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig\{A05C9E11-7C3A-4D2B-9F6E-AC5C1D0F0001}";

        public static readonly string StandIns = Path.Combine(Path.GetTempPath(), "garnorio-standins");

        public readonly VpnService Service = new VpnService();

        /// <summary>
        /// Resets first so that state left by an earlier test cannot leak in.
        /// </summary>
        public RunningService()
        {
            Reset();
            // OnStart is protected, so it is reached through reflection, with empty arguments as
            // the service manager passes.
            Invoke("OnStart", new object[] { new string[0] });
        }

        public static void Reset()
        {
            File.Delete(MachineConfigStore.ConfigPath);
            File.Delete(Path.Combine(StandIns, "routes"));
            // Directory.Delete throws for a missing directory, hence the check.
            if (Directory.Exists(Path.Combine(StandIns, "connections")))
            {
                Directory.Delete(Path.Combine(StandIns, "connections"), true);
            }
            NrptManager.Remove();
        }

        public void Dispose()
        {
            // Stops the service before resetting, so its pipe and watcher are gone before the
            // state is cleared.
            Invoke("OnStop", new object[0]);
            Reset();
        }

        private void Invoke(string method, object[] args)
        {
            typeof(VpnService).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Service, args);
        }
    }

    /// <summary>A PipeVpnClient that queues what the service sends.</summary>
    internal sealed class Client : IDisposable
    {
        private readonly BlockingCollection<IpcMessage> _messages = new BlockingCollection<IpcMessage>();

        public readonly PipeVpnClient Pipe = new PipeVpnClient();

        public Client()
        {
            // Attached before Connect so that no early message is lost.
            Pipe.MessageReceived += (sender, message) => _messages.Add(message);
            Pipe.Connect();
        }

        /// <summary>The next message, waiting up to ten seconds.</summary>
        public IpcMessage Next()
        {
            IpcMessage message;
            // Fails the test after 10000 ms instead of hanging when no message comes.
            Assert.True(_messages.TryTake(out message, 10000), "The service sent nothing.");
            return message;
        }

        public void Dispose()
        {
            Pipe.Dispose();
        }
    }
}
