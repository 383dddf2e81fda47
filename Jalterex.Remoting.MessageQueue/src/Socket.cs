/*
 * Runs a ZeroMQ ROUTER socket in a blocking poll loop. Each received message is passed to a
 * callback, and messages from a supplier-backed queue are sent. Every received message that is not
 * an acknowledgement also queues a three-frame acknowledgement back to its sender. Connect and
 * Bind record their endpoints so Initialize can replay them on a fresh socket. RunCore tears the
 * socket down and rebuilds it after a poll, send or receive error, or after too many cycles
 * without traffic.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Jalterex.Logging;
using ZeroMQ;
using ZeroMQ.lib;

namespace Jalterex.Remoting.MessageQueue
{
    public sealed class Socket : IDisposable
    {
        /// <summary>
        /// Process combines these flags with |=, so one cycle can report both Sent and Received.
        /// </summary>
        [Flags]
        private enum RunResult : byte { Idle = 0, Sent = 0x01, Received = 0x02, Error = 0x04 }

        private static readonly ILog Log = LogManager.GetLogger(typeof(Socket));

        /// <summary>
        /// Invoked on the polling thread for each received message that is not an acknowledgement.
        /// </summary>
        private readonly Action<ZMessage> _received;
        /// <summary>
        /// Built with 64 and the getPendingMessage supplier; RunCore calls Fill at the start of
        /// every cycle.
        /// </summary>
        private readonly AutoFillQueue<ZMessage> _pending;
        /// <summary>
        /// Endpoints are recorded so Initialize can reapply them after a rebuild; the ordinal set
        /// stores a repeated endpoint only once.
        /// </summary>
        private readonly HashSet<String> _bind = new HashSet<String>(StringComparer.Ordinal);
        private readonly HashSet<String> _connect = new HashSet<String>(StringComparer.Ordinal);
        /// <summary>
        /// Set as the Identity of every new socket, so the socket keeps the same routing identity
        /// across rebuilds.
        /// </summary>
        private readonly Byte[] _identity;

        /// <summary>
        /// Swapped with Interlocked.Exchange on each rebuild, and set to null by Destroy.
        /// </summary>
        private ZSocket _socket;

        public Socket(Guid identity, Func<ZMessage> getPendingMessage, Action<ZMessage> received)
        {
            _identity = identity.ToByteArray();
            _pending = new AutoFillQueue<ZMessage>(64, getPendingMessage);
            _received = received;
            // The socket is created here so Connect and Bind can use _socket immediately.
            Initialize();
        }

        public void Connect([NotNull]String endpoint)
        {
            // The endpoint is recorded only after Connect returns, so one that throws is not
            // replayed on rebuild.
            _socket.Connect(endpoint);
            lock (_connect)
                _connect.Add(endpoint);
        }

        public void Bind([NotNull]String endpoint)
        {
            _socket.Bind(endpoint);
            lock (_bind)
                _bind.Add(endpoint);
        }

        /// <summary>
        /// Blocks the caller, running poll cycles until the token is cancelled; the timeout applies
        /// to each single poll.
        /// </summary>
        public void Run(Int64 millisecondsTimeout = 1000, CancellationToken cancellationToken = new CancellationToken())
        {
            RunCore(millisecondsTimeout, cancellationToken);
        }

        public void Run(TimeSpan timeout, CancellationToken cancellationToken = new CancellationToken())
        {
            // Rounds to the nearest millisecond: 1.6 ms gives (Int64)2.1 = 2, and 1.4 ms gives
            // (Int64)1.9 = 1.
            var millisecondsTimeout = (Int64)(timeout.TotalMilliseconds + .5);
            RunCore(millisecondsTimeout, cancellationToken);
        }

        private unsafe void RunCore(Int64 millisecondsTimeout, CancellationToken cancellationToken)
        {
            // The poll item holds the raw socket pointer, so it must be rebuilt whenever _socket
            // is replaced.
            var item = new zmq_pollitem_windows_t(_socket.SocketPtr, ZPoll.In | ZPoll.Out);
            Boolean received = false;
            Boolean sent = false;
            var silentCycles = 0;
            var unsentCycles = 0;

            while (!cancellationToken.IsCancellationRequested)
            {
                _pending.Fill();
                // Sampled before the cycle so unsentCycles counts cycles that had work queued yet sent
                // nothing.
                var pending = !_pending.IsEmpty;

                var result = RunCycle(&item, millisecondsTimeout, cancellationToken);
                // sent and received stay true from the first success until the next rebuild resets
                // them.
                sent |= (result & RunResult.Sent) == RunResult.Sent;
                received |= (result & RunResult.Received) == RunResult.Received;
                // unsentCycles resets on a send or when nothing was queued; otherwise it counts
                // consecutive unsent cycles.
                unsentCycles = ((result & RunResult.Sent) == RunResult.Sent || !pending) ? 0 : unsentCycles + 1;
                // silentCycles counts consecutive cycles without any received message, including idle
                // timeouts.
                silentCycles = (result & RunResult.Received) == RunResult.Received ? 0 : silentCycles + 1;

                Log.DebugFormat("{0} - [R: {1}, S: {2}]", result, silentCycles, unsentCycles);

                // Rebuilds on any error. It also rebuilds after 120 consecutive cycles without a
                // receive, or after 30 if nothing has been received since the last rebuild. It
                // also rebuilds after 30 consecutive cycles that had work queued but sent nothing.
                // For example, a fresh socket whose peer never answers is rebuilt on its 30th
                // silent cycle.
                if ((result & RunResult.Error) == RunResult.Error || silentCycles >= 120 || (!received && silentCycles >= 30) || (!sent && unsentCycles >= 30) || (pending && unsentCycles >= 30))
                {
                    Destroy();
                    Initialize();
                    // The old item still points at the disposed socket.
                    item = new zmq_pollitem_windows_t(_socket.SocketPtr, ZPoll.In | ZPoll.Out);
                    sent = false;
                    unsentCycles = 0;
                    received = false;
                    silentCycles = 0;
                }
            }
        }

        private void Initialize()
        {
            Log.Info("Initializing ... ");

            ZSocket socket;
            try
            {
                // Each socket gets its own context, and DisposeSocket disposes both together.
                // Linger zero means disposal does not wait to send queued messages. ProbeRouter
                // sends an empty message to each connected peer. RouterHandover lets a
                // reconnecting peer with the same identity take over its route.
                socket = new ZSocket(new ZContext(), ZSocketType.ROUTER)
                {
                    ProbeRouter = true,
                    RouterHandover = true,
                    RouterMandatory = RouterMandatory.Drop,
                    ReconnectInterval = TimeSpan.FromMilliseconds(100),
                    ReconnectIntervalMax = TimeSpan.FromSeconds(5),
                    Identity = _identity,
                    Linger = TimeSpan.Zero,
                    Immediate = true,
                    Conflate = true,
                };
            }
            catch (Exception e)
            {
                // FailFast ends the process; the throw only satisfies the compiler's
                // definite-assignment rule for socket.
                Environment.FailFast(String.Format("Error while creating ZeroMQ context/socket. Error: {0}", e), e);
                throw;
            }

            // Swaps in the new socket before disposing the old one; on the first call the old
            // value is null, which DisposeSocket ignores.
            DisposeSocket(Interlocked.Exchange(ref _socket, socket));

            // Replays every recorded endpoint, so a rebuilt socket reaches the same peers.
            lock (_connect)
                foreach (var connect in _connect)
                    socket.Connect(connect);

            lock (_bind)
                foreach (var bind in _bind)
                    socket.Bind(bind);

            Log.Info("Initialized");
        }

        private static void DisposeSocket([CanBeNull]ZSocket socket)
        {
            if (socket == null)
                return;

            try
            {
                // The context is read before the socket is disposed, then disposed after it.
                var context = socket.Context;
                socket.Dispose();
                if (context != null)
                    context.Dispose();
            }
            catch (Exception e)
            {
                Environment.FailFast(String.Format("Error while disposing socket. Error: {0}", e), e);
                throw;
            }
        }

        private void Destroy()
        {
            Log.Info("Destroying ... ");

            DisposeSocket(Interlocked.Exchange(ref _socket, null));

            Log.Info("Destroyed");
        }

        private unsafe RunResult RunCycle([NotNull]zmq_pollitem_windows_t* item, Int64 timeout, CancellationToken cancellationToken)
        {
            // Input is always polled. Out is added only when something is queued; otherwise a
            // writable socket would make poll return immediately on every cycle.
            var flags = ZPoll.In;
            if (!_pending.IsEmpty)
                flags |= ZPoll.Out;

            item->Events = (Int16)flags;
            // rc > 0 means events are ready, 0 means the timeout passed, and -1 means an error;
            // EAGAIN is treated as idle rather than as an error.
            var rc = zmq.poll(item, 1, timeout);
            if (rc > 0)
                return Process(item, cancellationToken);
            if (rc == -1)
            {
                var error = ZError.GetLastErr();
                if (error.Equals(ZError.EAGAIN))
                    return RunResult.Idle;

                Log.WarnFormat("[{0:X8}] {1} - {2}", error.Number, error.Name, error.Text);
                return RunResult.Error;
            }

            return RunResult.Idle;
        }

        private unsafe RunResult Process([NotNull]zmq_pollitem_windows_t* item, CancellationToken cancellationToken)
        {
            var result = RunResult.Idle;
            // Both routines can run in one call when the socket is readable and writable.
            var readyEvents = item->ReadyEvents;

            // READ Routine
            if ((readyEvents & (short)(ZPoll.In)) == (short)(ZPoll.In))
                result |= DoReceive(cancellationToken);

            // WRITE Routine
            if ((readyEvents & (short)(ZPoll.Out)) == (short)(ZPoll.Out))
                result |= DoSend(cancellationToken);

            return result;
        }

        private RunResult DoReceive(CancellationToken cancellationToken)
        {
            var receivedMessage = false;
            while (!cancellationToken.IsCancellationRequested)
            {
                ZMessage message = null;
                ZError error;
                // DontWait lets the loop drain every available message and stop on EAGAIN instead
                // of blocking.
                var recv = _socket.ReceiveMessage(ref message, ZSocketFlags.DontWait, out error);
                if (recv && message != null)
                {
                    Log.DebugFormat("Received {0} frames", message.Count);
                    receivedMessage = true;

                    // A message of three frames with the last two empty counts as an
                    // acknowledgement. It gets no reply and no callback, yet still marks the cycle
                    // Received, which resets silentCycles.
                    if (message.Count == 3 && message[1].Length == 0 && message[2].Length == 0)
                    {
                        // MQ Broker or python ACK
                    }
                    else
                    {
                        // The duplicated identity frame routes the reply to the sender. The two
                        // empty frames match the shape checked above, so acknowledgements are
                        // never acknowledged back.
                        _pending.Enqueue(new ZMessage { message[0].Duplicate(), new ZFrame(), new ZFrame() });
                        _received(message);
                    }
                    continue;
                }

                if (error.Equals(ZError.EAGAIN))
                    break;

                Log.WarnFormat("[{0:X8}] {1} - {2}", error.Number, error.Name, error.Text);
                return RunResult.Error;
            }

            return receivedMessage ? RunResult.Received : RunResult.Idle;
        }

        private RunResult DoSend(CancellationToken cancellationToken)
        {
            var sentMessage = false;
            while (!_pending.IsEmpty && !cancellationToken.IsCancellationRequested)
            {
                // Peek, then Dequeue only after a successful send, so a message that hits EAGAIN
                // stays at the head for the next cycle.
                var message = _pending.Peek();
                if (message == null)
                    break;


                ZError error;
                // DontWait makes a full send buffer return EAGAIN instead of blocking the loop.
                var sent = _socket.Send(message, ZSocketFlags.DontWait, out error);
                if (sent)
                {
                    Log.DebugFormat("Sent {0} frames", message.Count);

                    _pending.Dequeue();
                    sentMessage = true;

                    continue;
                }

                if (error.Equals(ZError.EAGAIN))
                    break;

                Log.WarnFormat("[{0:X8}] {1} - {2}", error.Number, error.Name, error.Text);
                return RunResult.Error;
            }

            return sentMessage ? RunResult.Sent : RunResult.Idle;
        }

        public void Dispose()
        {
            // Disposes the socket and its context, and leaves _socket null.
            Destroy();
        }
    }
}
