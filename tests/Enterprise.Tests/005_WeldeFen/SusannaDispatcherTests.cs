using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Transactions;
using global::WeldeFen;
using Xunit;

namespace Enterprise.Tests.WeldeFenGui
{
    public class SusannaDispatcherTests
    {
        /// <summary>The agent side of the test: keeps the callback channel of the connecting GUI.</summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
        public class AgentHost : ISusannaAgent
        {
            public ISusannaAgentCallback Callback;
            public readonly ManualResetEventSlim Connected = new ManualResetEventSlim();
            public bool DccPrompting;

            public void InitiateConnection(bool x)
            {
                DccPrompting = x;
                Callback = OperationContext.Current.GetCallbackChannel<ISusannaAgentCallback>();
                Connected.Set();
            }

            public string GetDCCAndCapture(string result) => result;
            public string GetTokenFromSusanna() => "";
            public string GetTestTokenFromSusanna() => "";
            public void Ping() { }
            public void ResetDevice(int laneID) { }
            public KeyValuePair<string, string>[] GetConfig() => new KeyValuePair<string, string>[0];
            public void UseDCC(bool useDCC1) { }
            public void BatchIgnoreDCC() { }
            public void HonorDCC() { }
            public void ForceRBAFileWrite() { }
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static void Send(Action callback)
        {
            ThreadPool.QueueUserWorkItem(_ => { try { callback(); } catch (Exception) { } });
        }

        [Fact]
        public void AgentCallbacksOverNetTcpReachTheDispatcherEvents()
        {
            // Mono's net.tcp factory and listener open inside a TransactionScope they never dispose,
            // which leaves an ambient transaction on this thread; a later test's SQLite connection
            // would enlist in it and never commit, so it is put back in the finally below.
            var ambient = Transaction.Current;
            var address = new Uri("net.tcp://127.0.0.1:" + FreePort() + "/SusannaAgent/SusannaAgent");
            var agent = new AgentHost();
            var host = new ServiceHost(agent);
            // Mono's service side does not take the reply of a callback (its dispatcher reads it as a
            // request), so the agent's calls are sent aside and give up after a short time.
            host.AddServiceEndpoint(typeof(ISusannaAgent), new NetTcpBinding(SecurityMode.None) { SendTimeout = TimeSpan.FromSeconds(2) }, address);
            host.Open();

            var dispatcher = new SusannaDispatcher(null, null, null, null, null, null, null, null, null, null, null, null);
            var states = new BlockingCollection<DeviceState>();
            var logs = new BlockingCollection<string>();
            dispatcher.StateUpdated += s => states.Add(s);
            dispatcher.WriteLog += (level, text) => logs.Add(level + ":" + text);
            var client = new SusannaAgentClient(new InstanceContext(dispatcher), new NetTcpBinding(SecurityMode.None), new EndpointAddress(address));
            try
            {
                client.InitiateConnection(true);
                Assert.True(agent.Connected.Wait(TimeSpan.FromSeconds(20)));
                Assert.True(agent.DccPrompting);

                // Mono opens the callback's inner channel on its first call, and two first calls at
                // once race ("not at created state"), so the second is sent once the first arrived.
                Send(() => agent.Callback.UpdateDeviceState(DeviceState.AwaitingSwipe));
                Assert.True(states.TryTake(out var state, TimeSpan.FromSeconds(10)));
                Assert.Equal(DeviceState.AwaitingSwipe, state);

                Send(() => agent.Callback.WriteLogEntry(LogLevel.Warning, "Lane 1 reset"));
                Assert.True(logs.TryTake(out var log, TimeSpan.FromSeconds(10)));
                Assert.Equal("Warning:Lane 1 reset", log);
            }
            finally
            {
                // Mono's net.tcp Close can wait a long time; the test only needs the sockets gone.
                client.Abort();
                host.Abort();
                Transaction.Current = ambient;
            }
        }

        [Fact]
        public void UnreadableSignatureIsLoggedAndNotThrownBackToTheAgent()
        {
            var dispatcher = new SusannaDispatcher(null, null, null, null, null, null, null, null, null, null, null, null);
            var logs = new List<LogLevel>();
            dispatcher.WriteLog += (level, text) => logs.Add(level);

            dispatcher.UpdateSignature(new byte[] { 1, 2, 3 });

            Assert.Equal(LogLevel.Error, Assert.Single(logs));
        }
    }
}
