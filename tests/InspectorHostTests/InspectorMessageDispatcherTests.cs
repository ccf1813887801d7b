/*
 * Drives the dispatcher that runs inspector commands one at a time from a queue. BlockedDispatcher
 * starts a first command whose handler records itself and then waits on gate, so later Dispatch
 * calls pile up until the test completes gate. The three fields carry the executed log and these
 * two signals between the handler and the test. The tests cover the queue's count and byte limits,
 * the replacement of passive ShowSession snapshots, HttpBodyDecoded going around the queue, and a
 * failing handler ending the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Fiddler.InspectorHost;
using Fiddler.InspectorHost.Contracts;
using Xunit;

namespace InspectorHostTests
{
    public class InspectorMessageDispatcherTests
    {
        /// <summary>
        /// Holds "type + raw payload" for each handled command and is locked because the handler
        /// runs off the test thread.
        /// </summary>
        private readonly List<string> executed = new List<string>();
        private readonly TaskCompletionSource<bool> firstTaken = new TaskCompletionSource<bool>();
        private readonly TaskCompletionSource<bool> gate = new TaskCompletionSource<bool>();

        /// <summary>
        /// Returns only once the ActivateHost handler has started and is parked on gate, so that
        /// command is no longer pending and only later dispatches count against the limits.
        /// </summary>
        private InspectorMessageDispatcher BlockedDispatcher(Action<JsonElement> completeDecode = null)
        {
            var dispatcher = new InspectorMessageDispatcher(async (type, payload) =>
            {
                lock (executed) executed.Add(type + payload.GetRawText());
                firstTaken.TrySetResult(true);
                await gate.Task;
            }, completeDecode ?? (_ => { }));
            dispatcher.Dispatch(IpcMessageType.ActivateHost, Json("{}"));
            firstTaken.Task.Wait();
            return dispatcher;
        }

        private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

        [Fact]
        public void QueueRefusesTheCommandPastItsCountAndByteLimits()
        {
            InspectorMessageDispatcher dispatcher = BlockedDispatcher();
            // A JSON string of MaxPendingPayloadBytes characters, plus its two quotes, is over the
            // byte limit by itself, so it is refused even though the queue is empty.
            JsonElement huge = Json("\"" + new string('x', InspectorMessageDispatcher.MaxPendingPayloadBytes) + "\"");

            Assert.Throws<IpcProtocolViolationException>(() => dispatcher.Dispatch(IpcMessageType.SetTheme, huge));
            // These ShowSession payloads lack "activate": false and none of them replaces another,
            // so exactly MaxPendingCommands fill the queue and the next command throws.
            for (int i = 0; i < InspectorMessageDispatcher.MaxPendingCommands; i++)
            {
                dispatcher.Dispatch(IpcMessageType.ShowSession, Json("{}"));
            }
            Assert.Throws<IpcProtocolViolationException>(() => dispatcher.Dispatch(IpcMessageType.SetTopMost, Json("{}")));
        }

        [Fact]
        public async Task PassiveSnapshotsReplaceEachOtherWhileDecodeRepliesBypassTheQueue()
        {
            var decoded = new List<string>();
            InspectorMessageDispatcher dispatcher = BlockedDispatcher(payload => decoded.Add(payload.GetRawText()));

            // Twice the count limit does not throw, because each snapshot with "activate": false
            // replaces the pending one; none of them appears in executed after ClearSession.
            for (int i = 0; i < 2 * InspectorMessageDispatcher.MaxPendingCommands; i++)
            {
                dispatcher.Dispatch(IpcMessageType.ShowSession, Json("{\"sessionId\":\"" + i + "\",\"activate\":false}"));
            }
            dispatcher.Dispatch(IpcMessageType.ClearSession, Json("{}"));
            // A duplicate key with a different case, and a string "no", are not treated as
            // passive; both are queued and run.
            dispatcher.Dispatch(IpcMessageType.ShowSession, Json("{\"activate\":false,\"Activate\":true}"));
            dispatcher.Dispatch(IpcMessageType.ShowSession, Json("{\"activate\":\"no\"}"));
            // The decode reply reaches completeDecode at once, while gate is still closed and the
            // queue is blocked.
            dispatcher.Dispatch(IpcMessageType.HttpBodyDecoded, Json("{\"requestId\":\"r\"}"));
            Assert.Equal(new[] { "{\"requestId\":\"r\"}" }, decoded);

            gate.SetResult(true);
            await dispatcher.Completion;

            Assert.Equal(new[]
            {
                "ActivateHost{}",
                "ClearSession{}",
                "ShowSession{\"activate\":false,\"Activate\":true}",
                "ShowSession{\"activate\":\"no\"}"
            }, executed);
        }

        [Fact]
        public async Task AFailedCommandStopsTheQueueForGood()
        {
            // The handler throws synchronously on the first command.
            var dispatcher = new InspectorMessageDispatcher((type, payload) => throw new InvalidOperationException("bad"), _ => { });

            dispatcher.Dispatch(IpcMessageType.SetTopMost, Json("{}"));

            // Completion faults with the handler's exception, and after that every Dispatch throws
            // ObjectDisposedException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => dispatcher.Completion);
            Assert.Throws<ObjectDisposedException>(() => dispatcher.Dispatch(IpcMessageType.SetTopMost, Json("{}")));
        }
    }
}
