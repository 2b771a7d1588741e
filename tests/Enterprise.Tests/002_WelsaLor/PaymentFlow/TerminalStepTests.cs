using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using MsrLib;
using MsrLib.Logging;
using WelsaLor;
using WelsaLor.PoiDrivers;
using Xunit;

namespace Enterprise.Tests.WelsaLorPaymentFlow
{
    /// <summary>
    /// The terminal's steps in a lane's sale as the payment flow takes them: the tip prompt and
    /// the progress it reports to the agent's client.
    /// </summary>
    public class TerminalStepTests
    {
        /// <summary>Answers every call on an interface with what the test gives for its name.</summary>
        private class Answering : RealProxy
        {
            private readonly Func<string, object> _answer;

            public Answering(Type type, Func<string, object> answer) : base(type) { _answer = answer; }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                return new ReturnMessage(_answer(call.MethodName), null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>The agent's client (WeldeFen): records the device states it is shown.</summary>
        private class AgentClient : ISusannaCallBacks
        {
            public readonly List<DeviceState> States = new List<DeviceState>();
            public void UpdateDeviceState(DeviceState state) { States.Add(state); }
            public void DisplayOnDeviceSettings(string[] dccInfo) { }
            public void UpdateDCCPrompt() { }
            public void DisplayDCC(string[] lines) { }
            public void WriteLogEntry(LogLevel level, string log) { }
            public void UpdateSignature(object blob) { }
            public void DisplayFileWriteProgress(int total, int written) { }
        }

        [Fact]
        public void ATipPromptThatTimesOutWithNoAnswerIsATimeout()
        {
            // The terminal shows the tip form and never answers, not even to the abort.
            var prompt = (IMsrUserInputOperation)new Answering(typeof(IMsrUserInputOperation),
                name => name == "Run" ? (object)MsrOperationRunResult.Timeout : null).GetTransparentProxy();
            var device = (IMsrDeviceInstance)new Answering(typeof(IMsrDeviceInstance),
                name => name == "OpenUserInputOperation" ? prompt : name == "GetLogger" ? (object)NullMsrLogger.NullLogger : null).GetTransparentProxy();
            object driver = Activator.CreateInstance(typeof(DCCHandler).Assembly.GetType("WelsaLor.PoiDrivers.MsrLibPoiDriver"), device);
            var tip = new PromptForTipRequest
            {
                BaseAmount = 20m, PercentTip = true, Timeout = 100,
                Value1 = new TipLabelAndValue(10, true), Value2 = new TipLabelAndValue(15, true), Value3 = new TipLabelAndValue(20, true),
            };

            var thrown = Assert.Throws<TargetInvocationException>(() => driver.GetType().GetMethod("PromptForTip").Invoke(driver, new object[] { tip }));
            Assert.IsType<TimeoutException>(thrown.InnerException);
        }

        [Fact]
        public void TheTapOrInsertStepShowsTheTapOrInsertPrompt()
        {
            MsrDeviceLaneFactory factory = MsrLibKernel.LaneFactory;
            MsrLibKernel.LaneFactory = cp => new SynolixLane(cp);
            var lane = (SynolixLane)MsrLibKernel.GetLane(88, true);
            MsrLibKernel.LaneFactory = factory;
            MethodInfo onProgress = typeof(SynolixLane).Assembly.GetType("WelsaLor.Transactions.PaymentFlow.ProgressReportEventHandler")
                .GetMethod("OnPaymentEvent", BindingFlags.Static | BindingFlags.NonPublic);
            var ui = new AgentClient();
            SusannaAgent.dispatcher = ui;
            try
            {
                foreach (var step in new[] { MsrProgressReportStep.TapInsertSelectionNeeded, MsrProgressReportStep.TapSwipeSelectionNeeded })
                {
                    var e = MsrOperationEventArgs.Create(new MsrOperationEventFields { EventType = MsrEventType.ProgressReport, Progress = step });
                    onProgress.Invoke(null, new object[] { lane, e });
                }
            }
            finally
            {
                SusannaAgent.dispatcher = null;
            }

            Assert.Equal(new List<DeviceState> { DeviceState.CardTapOrInsertPrompt, DeviceState.CardTapOrSwipePrompt }, ui.States);
        }
    }
}
