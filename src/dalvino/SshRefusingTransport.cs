/*
 * Refuses a connection on a channel and tears it down again as one awaitable operation.
 * RefuseChannelAsync loads a resumable state machine with the channel, both endpoints, message, reason and
 * parameters, then starts it. The machine builds an SshRefusingTransport over that channel, awaits its RefuseAsync call
 * with message and reason, does one read from the channel, and then disposes the channel. The SshRefusingTransport is
 * disposed whether or not those steps fail. Any failure is rethrown only after that disposal, so
 * it becomes the failure of the returned task.
 */
using System.Runtime.CompilerServices;

namespace dalvino
{
    internal class SshRefusingTransport : SshTransport
    {
        /// <summary>
        /// Copies every argument into a fresh state machine and marks it as not started with state
        /// -1. It then hands the machine to the builder's Start and returns the task exposed by the
        /// builder's Task.
        /// </summary>
        [AsyncStateMachine(typeof(SshRefusingTransport.RefuseChannelStateMachine))]
        internal static System.Threading.Tasks.Task RefuseChannelAsync(ISessionChannel channel, System.Net.EndPoint localEndPoint, System.Net.EndPoint remoteEndPoint, string message, int reason, Rebex.Net.SshParameters parameters)
        {
            SshRefusingTransport.RefuseChannelStateMachine stateMachine = new SshRefusingTransport.RefuseChannelStateMachine();
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.channel = channel;
            stateMachine.localEndPoint = localEndPoint;
            stateMachine.remoteEndPoint = remoteEndPoint;
            stateMachine.message = message;
            stateMachine.reason = reason;
            stateMachine.parameters = parameters;
            stateMachine.state = -1;
            stateMachine.builder.Start<SshRefusingTransport.RefuseChannelStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// This transport always reports false. In SshServerTransport the value comes from the provider's
        /// options instead.
        /// </summary>
        internal override bool OffersStrictKex => false;

        /// <summary>
        /// Passes its own type, zero for both integer options and TransportMode.Refusal to the base. Callers
        /// choose only the channel, the endpoints and the parameters.
        /// </summary>
        public SshRefusingTransport(ISessionChannel channel, System.Net.EndPoint localEndPoint, System.Net.EndPoint remoteEndPoint, Rebex.Net.SshParameters parameters) : base(channel, localEndPoint, remoteEndPoint, typeof(SshRefusingTransport), 0, 0, TransportMode.Refusal, parameters)
        {
        }

        /// <summary>
        /// State values are -1 for running or not yet started, 0 to 3 for suspended at one of the
        /// four awaits, and -2 for finished. Each suspension saves its awaiter in a field so the
        /// next call to MoveNext can resume at that point.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct RefuseChannelStateMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder builder;

            public ISessionChannel channel;

            public System.Net.EndPoint localEndPoint;

            public System.Net.EndPoint remoteEndPoint;

            public Rebex.Net.SshParameters parameters;

            public string message;

            public int reason;

            /// <summary>
            /// Created only on the first entry and kept across suspensions. It is set to null on
            /// both the success exit and the failure exit.
            /// </summary>
            private SshRefusingTransport transport;

            /// <summary>
            /// Holds a failure from the connect, read or channel-dispose step until the transport
            /// has been disposed.
            /// </summary>
            private System.Exception pendingException;

            /// <summary>
            /// Shared by the awaits at states 0, 2 and 3, which use the same awaiter type. The read
            /// at state 1 uses pendingReadAwaiter.
            /// </summary>
            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;

            private ConfiguredTaskAwaitable<int>.ConfiguredTaskAwaiter pendingReadAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                // Reading state once into a local lets each branch below test where to resume.
                // State 3 skips the inner try entirely because only the transport disposal is left
                // to finish.
                int currentState = state;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    if (currentState != 3)
                    {
                        if (currentState < 0)
                        {
                            // Runs only on the first entry. A resumed machine must keep using the
                            // transport it created before it suspended.
                            transport = new SshRefusingTransport(channel, localEndPoint, remoteEndPoint, parameters);
                            pendingException = null;
                        }
                        try
                        {
                            if (currentState < 1)
                            {
                                if (currentState == 0)
                                {
                                    // Resuming after the connect: take the saved awaiter, clear
                                    // the field and mark the machine running before reading the
                                    // result.
                                    awaiter = pendingAwaiter;
                                    pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                                    state = currentState = -1;
                                }
                                else
                                {
                                    // If this call has not completed, the machine records state 0,
                                    // saves the awaiter, asks the builder to call MoveNext again
                                    // later and returns. The same pattern guards every await
                                    // below.
                                    awaiter = TaskUtils.ConfigureAwait(transport.RefuseAsync(message, reason), false).GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        state = currentState = 0;
                                        pendingAwaiter = awaiter;
                                        builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                        return;
                                    }
                                }
                                // Getting the result rethrows any failure from RefuseAsync. That failure
                                // lands in the catch below, which skips both the read and the
                                // channel disposal.
                                awaiter.GetResult();
                            }
                            if (currentState < 2)
                            {
                                ConfiguredTaskAwaitable<int>.ConfiguredTaskAwaiter readAwaiter;
                                if (currentState == 1)
                                {
                                    readAwaiter = pendingReadAwaiter;
                                    pendingReadAwaiter = default(ConfiguredTaskAwaitable<int>.ConfiguredTaskAwaiter);
                                    state = currentState = -1;
                                }
                                else
                                {
                                    // A single read into a 4096-byte buffer, with 5000 passed as
                                    // the third argument. The returned int is discarded, so only
                                    // whether the read completes or fails matters here.
                                    readAwaiter = TaskUtils.ConfigureAwait<int>(ChannelHelpers.ReceiveWithTimeoutAsync(channel, new System.ArraySegment<byte>(new byte[1024 * 4]), 5000), false).GetAwaiter();
                                    if (!readAwaiter.IsCompleted)
                                    {
                                        state = currentState = 1;
                                        pendingReadAwaiter = readAwaiter;
                                        builder.AwaitUnsafeOnCompleted(ref readAwaiter, ref this);
                                        return;
                                    }
                                }
                                readAwaiter.GetResult();
                            }
                            if (currentState == 2)
                            {
                                awaiter = pendingAwaiter;
                                pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                                state = currentState = -1;
                            }
                            else
                            {
                                // The channel is disposed only after the connect and the read have
                                // both succeeded.
                                awaiter = TaskUtils.ConfigureAwait(channel.DisposeAsync(), false).GetAwaiter();
                                if (!awaiter.IsCompleted)
                                {
                                    state = currentState = 2;
                                    pendingAwaiter = awaiter;
                                    builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                    return;
                                }
                            }
                            awaiter.GetResult();
                        }
                        catch (System.Exception exception)
                        {
                            // Stored instead of thrown so that the transport disposal below still
                            // runs.
                            pendingException = exception;
                        }
                        // Runs after both success and failure of the steps above.
                        awaiter = TaskUtils.ConfigureAwait(transport.DisposeAsync(), false).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            state = currentState = 3;
                            pendingAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        state = currentState = -1;
                    }
                    awaiter.GetResult();
                    // Rethrown only now, after the disposals. The outer catch turns it into the
                    // task's failure.
                    System.Exception exceptionToThrow = pendingException;
                    if (exceptionToThrow != null)
                    {
                        throw exceptionToThrow;
                    }
                    pendingException = null;
                }
                catch (System.Exception exception)
                {
                    // Any failure, including a rethrown stored one, ends the machine at -2 and
                    // passes the exception to the builder's SetException.
                    state = -2;
                    transport = null;
                    builder.SetException(exception);
                    return;
                }
                // Normal completion: mark the machine finished and complete the builder without a
                // value.
                state = -2;
                transport = null;
                builder.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                // Hands the given IAsyncStateMachine on to the builder's SetStateMachine unchanged.
                builder.SetStateMachine(stateMachine);
            }
        }
    }
}
