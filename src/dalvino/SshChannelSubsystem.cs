/*
 * Runs the life of one SSH channel subsystem on top of a Rebex channel read stream: initialize,
 * start once, accept incoming data, take end of input, stop, and dispose, while subclasses supply
 * the actual work through abstract hooks. Each asynchronous entry point is a hand-written state
 * machine struct that resumes at the await it suspended on. Two shared completion objects, started
 * and stopped, let callers observe the start result and the end of the stop hook. A stop guard
 * chooses which of several concurrent stop paths runs the stop hook; the others wait for stopped.
 * Disposal always stops first and only then disposes the receive stream, and stop requests
 * arriving after disposal has begun are ignored.
 */
namespace dalvino
{
    using System;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    /// <summary>
    /// Subclasses implement the five abstract hooks; this base adds ordering, logging and error
    /// containment around them, so a hook never has to guard against being called out of lifecycle
    /// order by these entry points.
    /// </summary>
    internal abstract class SshChannelSubsystem : IAsyncSubSystem, IDisposableAsync, IStopRequestHandler
    {
        /// <summary>
        /// Carried by the InvalidOperationException that StartAsync puts on its returned task when
        /// started has already completed.
        /// </summary>
        private const string InvalidLifecycleMessage = "Invalid SshChannelSubsystem lifecycle. Start method must be called exactly once.";
        private readonly ObjectLogger logger;
        private readonly int instanceId;
        private readonly Rebex.Net.SshChannelReadStream receiver;
        /// <summary>
        /// The same object as receiver, viewed through IReceiveBuffer; incoming data (TryAddData) and end-of-file
        /// (TrySetEndOfInput) go through this view, while disposal and ReceiveWindow use receiver.
        /// </summary>
        private readonly IReceiveBuffer receiveBuffer;
        /// <summary>
        /// Completed by DoStopAsync only after the stop hook has finished, whether it succeeded or threw;
        /// late stop callers wait on this task.
        /// </summary>
        private readonly AsyncCompletionSource<VoidResult> stopped;
        /// <summary>
        /// Completed by StartAsync when the start hook succeeds, or given the hook's exception when it
        /// fails; DoStopAsync also calls TrySetCanceled on it once stopping ends.
        /// </summary>
        private readonly AsyncCompletionSource<VoidResult> started;
        /// <summary>
        /// Raised with Interlocked.Increment by every DisposeAsync call and never lowered; any
        /// positive value makes StopAsync drop stop requests and ThrowIfDisposed throw.
        /// </summary>
        private int disposeCount;
        /// <summary>
        /// TryClaim picks the caller that runs the stop hook inside DoStopAsync, and IsClaimed makes ProcessAsync drop
        /// data once a stop is requested.
        /// </summary>
        private readonly OneShotLatch stopGuard;
        /// <summary>
        /// Set to true by StopAsync and EndOfFileAsync; nothing shown here ever resets it.
        /// </summary>
        private bool endOfInput;
        /// <summary>
        /// Reached only through IAsyncSubSystem.SetTerminal, which passes its arguments on unchanged.
        /// </summary>
        protected abstract void SetTerminalCore(string name, int firstValue, int secondValue);
        /// <summary>
        /// Initialization hook awaited by InitializeAsync after the channel has passed the null check.
        /// </summary>
        protected abstract System.Threading.Tasks.Task InitializeCoreAsync(IOutgoingChannel channel, string argument);
        /// <summary>
        /// Start hook awaited by StartAsync; its outcome decides whether started completes or faults.
        /// </summary>
        protected abstract System.Threading.Tasks.Task StartCoreAsync();
        /// <summary>
        /// Stop hook. Through DoStopAsync it runs only for the caller that wins stopGuard.TryClaim, and its
        /// exceptions there are logged, not rethrown. ProcessAsync also calls it directly with ProcessingEnded after
        /// a processing error.
        /// </summary>
        protected abstract System.Threading.Tasks.Task StopCoreAsync(SshChannelSubsystem.StopReason reason);
        /// <summary>
        /// Returned unchanged by IStopRequestHandler.OnDataConsumedAsync.
        /// </summary>
        protected abstract System.Threading.Tasks.Task OnDataConsumedCoreAsync();
        /// <summary>
        /// True once Stop or end-of-file has been seen; the setter is private, so only this class
        /// raises it.
        /// </summary>
        public bool EndOfInput
        {
            get
            {
                return this.endOfInput;
            }
            private set
            {
                this.endOfInput = value;
            }
        }
        /// <summary>
        /// Null arguments throw here, synchronously, before any state exists; everything else in
        /// the class assumes receiver and logger are non-null.
        /// </summary>
        protected SshChannelSubsystem(Rebex.Net.SshChannelReadStream receiver, ObjectLogger logger)
        {
            if (receiver == null)
            {
                throw new System.ArgumentNullException("receiver");
            }
            if (logger == null)
            {
                throw new System.ArgumentNullException("logger");
            }
            this.receiver = receiver;
            // receiveBuffer is not a second stream: it is the receiver itself, so data and
            // end-of-file go to the same stream that DisposeCoreAsync later disposes.
            this.receiveBuffer = receiver;
            this.logger = logger;
            this.stopGuard = new OneShotLatch();
            this.stopped = new AsyncCompletionSource<VoidResult>();
            this.started = new AsyncCompletionSource<VoidResult>();
            // The value from InstanceIdGenerator<SshChannelSubsystem>.NextId() is fixed for the object's lifetime and exposed
            // through Id.
            this.instanceId = InstanceIdGenerator<SshChannelSubsystem>.NextId();
        }
        /// <summary>
        /// Writes under the "SSH" category with no level check of its own; the filtering helpers
        /// below check the level before calling it.
        /// </summary>
        protected void WriteLog(Rebex.LogLevel level, string message)
        {
            this.logger.Write(level, "SSH", message);
        }
        /// <summary>
        /// Conditional, so calls compile away entirely, argument expressions included, unless
        /// SSH_CHECKED_BUILD is defined where the caller is compiled.
        /// </summary>
        [System.Diagnostics.Conditional("SSH_CHECKED_BUILD")]
        protected void WriteCheckedLog<TA1>(Rebex.LogLevel level, string format, TA1 argument)
        {
            if (this.logger == null)
            {
                return;
            }
            // Compares levels and returns before StringHelper.Format formats anything, so
            // messages under the logger's level cost no formatting.
            if (level < this.logger.Level)
            {
                return;
            }
            this.WriteLog(level, StringHelper.Format(format, argument));
        }
        [System.Diagnostics.Conditional("SSH_CHECKED_BUILD")]
        protected void WriteCheckedLog(Rebex.LogLevel level, string message)
        {
            if (this.logger == null)
            {
                return;
            }
            if (level < this.logger.Level)
            {
                return;
            }
            this.WriteLog(level, message);
        }
        /// <summary>
        /// Stop reason handed to DoStopAsync and the stop hook: StopAsync uses Stop, disposal Dispose, a
        /// processing error ProcessingEnded, and a stop request ReadStreamRequest for a read stream, WriteStreamRequest for a write
        /// stream and OtherRequest for any other source.
        /// </summary>
        protected enum StopReason : int
        {
            None = 0, Dispose = 1, Stop = 2, ProcessingEnded = 3, ReadStreamRequest = 4, WriteStreamRequest = 5, OtherRequest = 6, 
        }
        /// <summary>
        /// Runs the stop hook at most once per stopGuard claim: the winner awaits StopCoreAsync(reason),
        /// then completes started and stopped; the others await stopped, except ProcessingEnded callers, who
        /// return at once without waiting.
        /// </summary>
        [AsyncStateMachine(typeof(SshChannelSubsystem.DoStopStateMachine))]
        protected virtual System.Threading.Tasks.Task DoStopAsync(SshChannelSubsystem.StopReason reason)
        {
            SshChannelSubsystem.DoStopStateMachine stateMachine = new SshChannelSubsystem.DoStopStateMachine();
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.owner = this;
            stateMachine.reason = reason;
            stateMachine.state = -1;
            stateMachine.builder.Start<SshChannelSubsystem.DoStopStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }
        /// <summary>
        /// state is -1 on entry and while running, 0 while waiting on stopped, 1 while waiting on
        /// the stop hook, and -2 once the returned task is settled.
        /// </summary>
        private struct DoStopStateMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public SshChannelSubsystem owner;
            public SshChannelSubsystem.StopReason reason;
            private ConfiguredTaskAwaitable<VoidResult>.ConfiguredTaskAwaiter stoppedAwaiter;
            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter stopAwaiter;
            void IAsyncStateMachine.MoveNext()
            {
                // step is a local copy so that the finally block further down can tell a real
                // finish (step below zero) from a mere suspension (step set to 1 just before
                // returning).
                int step = this.state;
                SshChannelSubsystem self = this.owner;
                try
                {
                    bool runStop;
                    // Resumed after waiting for another caller's stop: reading the awaiter's
                    // result rethrows any fault, and then the method ends without running the
                    // hook.
                    if (step == 0)
                    {
                        ConfiguredTaskAwaitable<VoidResult>.ConfiguredTaskAwaiter awaiter = this.stoppedAwaiter;
                        this.stoppedAwaiter = default(ConfiguredTaskAwaitable<VoidResult>.ConfiguredTaskAwaiter);
                        step = -1;
                        this.state = -1;
                        awaiter.GetResult();
                        runStop = false;
                    }
                    else if (step == 1 || self.stopGuard.TryClaim())
                    {
                        runStop = true;
                    }
                    else if (this.reason == SshChannelSubsystem.StopReason.ProcessingEnded)
                    {
                        runStop = false;
                    }
                    else
                    {
                        // A losing caller waits on the stopped task; it is released by the finally
                        // block below once the winner's hook has finished.
                        ConfiguredTaskAwaitable<VoidResult> awaitable = TaskUtils.ConfigureAwait<VoidResult>(self.stopped.Task, false);
                        ConfiguredTaskAwaitable<VoidResult>.ConfiguredTaskAwaiter awaiter = awaitable.GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            this.state = 0;
                            this.stoppedAwaiter = awaiter;
                            this.builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable<VoidResult>.ConfiguredTaskAwaiter, SshChannelSubsystem.DoStopStateMachine>(ref awaiter, ref this);
                            return;
                        }
                        awaiter.GetResult();
                        runStop = false;
                    }
                    if (runStop)
                    {
                        try
                        {
                            try
                            {
                                ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                                // First pass starts the hook; state 1 picks up the awaiter saved
                                // before suspending.
                                if (step != 1)
                                {
                                    ConfiguredTaskAwaitable awaitable = TaskUtils.ConfigureAwait(self.StopCoreAsync(this.reason), false);
                                    awaiter = awaitable.GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        // step becomes 1 before returning so the enclosing finally
                                        // sees a non-negative step and does not complete stopped
                                        // early; e.g. a hook that is still pending leaves stopped
                                        // incomplete until the resume at state 1 sets step to -1.
                                        step = 1;
                                        this.state = 1;
                                        this.stopAwaiter = awaiter;
                                        this.builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, SshChannelSubsystem.DoStopStateMachine>(ref awaiter, ref this);
                                        return;
                                    }
                                }
                                else
                                {
                                    awaiter = this.stopAwaiter;
                                    this.stopAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                                    step = -1;
                                    this.state = -1;
                                }
                                awaiter.GetResult();
                            }
                            catch (System.Exception ex)
                            {
                                // Hook failures end here: they are logged as errors, and the task
                                // returned by DoStopAsync still completes successfully.
                                LogHelper.WriteException(self.logger, Rebex.LogLevel.Error, "SSH", "SshChannelSubsystem.DoStopAsync finished with error: {0}", ex);
                            }
                        }
                        finally
                        {
                            if (step < 0)
                            {
                                // Runs after both success and failure of the hook; completing
                                // stopped here is what releases every caller waiting at the
                                // stopped await.
                                self.started.TrySetCanceled();
                                self.stopped.TrySetResult(VoidResult.Value);
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Only faults thrown outside the inner handlers reach here, such as an
                    // exception read from the stopped awaiter; they fault the returned task.
                    this.state = -2;
                    this.builder.SetException(ex);
                    return;
                }
                this.state = -2;
                this.builder.SetResult();
            }
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                // Hands the boxed state machine to the builder so later resumptions run on that
                // copy.
                this.builder.SetStateMachine(stateMachine);
            }
        }
        public virtual string Name
        {
            get
            {
                // Fixed name that matches the text used in every log message of this class.
                return "SshChannelSubsystem";
            }
        }
        public virtual int Id
        {
            get
            {
                // Value taken once in the constructor.
                return this.instanceId;
            }
        }
        public virtual System.Type OwnerType
        {
            get
            {
                // Reports Rebex.Net.SshChannel as the handled type for every instance of this
                // base.
                return typeof(Rebex.Net.SshChannel);
            }
        }
        [AsyncStateMachine(typeof(SshChannelSubsystem.InitializeStateMachine))]
        public System.Threading.Tasks.Task InitializeAsync(IOutgoingChannel channel, string argument)
        {
            SshChannelSubsystem.InitializeStateMachine stateMachine = new SshChannelSubsystem.InitializeStateMachine();
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.owner = this;
            stateMachine.channel = channel;
            stateMachine.argument = argument;
            stateMachine.state = -1;
            stateMachine.builder.Start<SshChannelSubsystem.InitializeStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }
        [AsyncStateMachine(typeof(SshChannelSubsystem.StartStateMachine))]
        public System.Threading.Tasks.Task StartAsync()
        {
            SshChannelSubsystem.StartStateMachine stateMachine = new SshChannelSubsystem.StartStateMachine();
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.owner = this;
            stateMachine.state = -1;
            stateMachine.builder.Start<SshChannelSubsystem.StartStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }
        private struct InitializeStateMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public IOutgoingChannel channel;
            public SshChannelSubsystem owner;
            public string argument;
            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;
            void IAsyncStateMachine.MoveNext()
            {
                int step = this.state;
                SshChannelSubsystem self = this.owner;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    if (step != 0)
                    {
                        if (this.channel == null)
                        {
                            throw new System.ArgumentNullException("channel");
                        }
                        self.Logger.Write(Rebex.LogLevel.Debug, "SSH", "SshChannelSubsystem.InitializeAsync called.");
                        ConfiguredTaskAwaitable awaitable = TaskUtils.ConfigureAwait(self.InitializeCoreAsync(this.channel, this.argument), false);
                        awaiter = awaitable.GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            this.state = 0;
                            this.pendingAwaiter = awaiter;
                            this.builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, SshChannelSubsystem.InitializeStateMachine>(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = this.pendingAwaiter;
                        this.pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        this.state = -1;
                    }
                    awaiter.GetResult();
                }
                catch (System.Exception ex)
                {
                    this.state = -2;
                    this.builder.SetException(ex);
                    return;
                }
                this.state = -2;
                this.builder.SetResult();
            }
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }
        private struct StartStateMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public SshChannelSubsystem owner;
            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;
            void IAsyncStateMachine.MoveNext()
            {
                int step = this.state;
                SshChannelSubsystem self = this.owner;
                try
                {
                    // Checked only on first entry: if started has already completed, successfully
                    // or not, a second call gets a faulted task carrying InvalidLifecycleMessage
                    // and the hook is not run.
                    if (step != 0 && self.started.Task.IsCompleted)
                    {
                        throw new System.InvalidOperationException(InvalidLifecycleMessage);
                    }
                    try
                    {
                        ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                        if (step != 0)
                        {
                            self.Logger.Write(Rebex.LogLevel.Debug, "SSH", "SshChannelSubsystem.StartAsync called.");
                            ConfiguredTaskAwaitable awaitable = TaskUtils.ConfigureAwait(self.StartCoreAsync(), false);
                            awaiter = awaitable.GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                step = 0;
                                this.state = 0;
                                this.pendingAwaiter = awaiter;
                                this.builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, SshChannelSubsystem.StartStateMachine>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.pendingAwaiter;
                            this.pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                            step = -1;
                            this.state = -1;
                        }
                        awaiter.GetResult();
                        // started completes only after the hook's awaiter has returned without
                        // throwing.
                        self.started.TrySetResult(VoidResult.Value);
                    }
                    catch (System.Exception ex)
                    {
                        self.Logger.Write(Rebex.LogLevel.Debug, "SSH", StringHelper.Format("SshChannelSubsystem.StartAsync failed with exception: {0}", ex));
                        // The start hook's exception is moved onto started and logged, so the task
                        // returned by StartAsync still completes successfully.
                        self.started.TrySetException(ex);
                    }
                    finally
                    {
                        // Skipped when the method is only suspending at state 0, so "finished" is
                        // logged once.
                        if (step < 0)
                        {
                            self.Logger.Write(Rebex.LogLevel.Debug, "SSH", "SshChannelSubsystem.StartAsync finished.");
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    this.state = -2;
                    this.builder.SetException(ex);
                    return;
                }
                this.state = -2;
                this.builder.SetResult();
            }
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }
        public System.Threading.Tasks.Task Started
        {
            get
            {
                // Completes when the start hook succeeds and faults with its exception when it
                // fails.
                return this.started.Task;
            }
        }
        public System.Threading.Tasks.Task Stopped
        {
            get
            {
                // Completes only after DoStopAsync's winning caller has finished the stop hook.
                return this.stopped.Task;
            }
        }
        int IAsyncSubSystem.ReceiveWindow
        {
            get
            {
                // Forwarded from the receive stream; this class adds nothing to the value.
                return this.receiver.FreeSpace;
            }
        }
        public ObjectLogger Logger
        {
            get
            {
                return this.logger;
            }
        }
        public OneShotLatch StopGuard
        {
            get
            {
                return this.stopGuard;
            }
        }
        /// <summary>
        /// Passes one chunk of incoming data to the receive stream. Empty data and data that
        /// arrives after a stop request are dropped with a completed task; a rejected write is only
        /// logged. If the write throws, the returned task runs the stop hook and then fails with
        /// the original exception.
        /// </summary>
        public System.Threading.Tasks.Task ProcessAsync(ArraySequence<byte> data)
        {
            SshChannelSubsystem.ProcessClosure closure = new SshChannelSubsystem.ProcessClosure();
            if (data.IsEmpty)
            {
                this.Logger.Write(Rebex.LogLevel.Debug, "SSH", "SshChannelSubsystem.ProcessAsync received empty data. Data ignored.");
                return TaskEx.Completed;
            }
            // IsClaimed reflects the stop guard, so once any stop path has claimed it, further data
            // never reaches the receive buffer.
            if (this.stopGuard.IsClaimed)
            {
                this.Logger.Write(Rebex.LogLevel.Debug, "SSH", "SshChannelSubsystem Stop requested. Data in Process method ignored.");
                return TaskEx.Completed;
            }
            closure.error = null;
            try
            {
                // A false result means the buffer discarded the chunk; the discarded byte count
                // (data.Count) is logged and processing goes on normally.
                if (!this.receiveBuffer.TryAddData(data))
                {
                    LogHelper.Write(this.Logger, Rebex.LogLevel.Debug, "SSH", "SshChannelSubsystem.ProcessAsync - discarded {0} bytes.", data.Count);
                }
            }
            catch (System.Exception ex)
            {
                closure.error = ex;
                LogHelper.Write(this.Logger, Rebex.LogLevel.Error, "SSH", "An error occurred while running SshChannelSubsystem.ProcessAsync method: {0}", ex);
            }
            if (closure.error != null)
            {
                // Calls the stop hook directly with ProcessingEnded rather than through DoStopAsync, so stopGuard
                // is not claimed here and stopped is not completed by this path; closure.Rethrow
                // then makes the result fault with the saved exception.
                return TaskUtils.Wrap(TaskUtils.ContinueWith(TaskUtils.IgnoreExceptions(this.StopCoreAsync(SshChannelSubsystem.StopReason.ProcessingEnded)), new System.Action<System.Threading.Tasks.Task>(closure.Rethrow)));
            }
            return TaskEx.Completed;
        }
        /// <summary>
        /// Carries the processing exception to the continuation that runs after the stop hook.
        /// </summary>
        private sealed class ProcessClosure
        {
            public System.Exception error;
            internal void Rethrow(System.Threading.Tasks.Task task)
            {
                // Ignores the finished stop task and rethrows the stored exception, so a fault of
                // the stop hook itself does not replace the original error.
                ExceptionHelper.Rethrow(this.error);
            }
        }
        [AsyncStateMachine(typeof(SshChannelSubsystem.StopStateMachine))]
        public System.Threading.Tasks.Task StopAsync()
        {
            SshChannelSubsystem.StopStateMachine stateMachine = new SshChannelSubsystem.StopStateMachine();
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.owner = this;
            stateMachine.state = -1;
            stateMachine.builder.Start<SshChannelSubsystem.StopStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }
        private struct StopStateMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public SshChannelSubsystem owner;
            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;
            void IAsyncStateMachine.MoveNext()
            {
                int step = this.state;
                SshChannelSubsystem self = this.owner;
                try
                {
                    try
                    {
                        ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                        if (step != 0)
                        {
                            self.Logger.Write(Rebex.LogLevel.Debug, "SSH", "SshChannelSubsystem.StopAsync called.");
                            // End of input is marked and the buffer closed before the stop hook
                            // runs, so the hook already sees the buffer closed.
                            self.EndOfInput = true;
                            // The buffer's accept or reject result is ignored here, unlike in
                            // EndOfFileAsync.
                            self.receiveBuffer.TrySetEndOfInput();
                            ConfiguredTaskAwaitable awaitable = TaskUtils.ConfigureAwait(self.DoStopAsync(SshChannelSubsystem.StopReason.Stop), false);
                            awaiter = awaitable.GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                step = 0;
                                this.state = 0;
                                this.pendingAwaiter = awaiter;
                                this.builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, SshChannelSubsystem.StopStateMachine>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.pendingAwaiter;
                            this.pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                            step = -1;
                            this.state = -1;
                        }
                        awaiter.GetResult();
                    }
                    catch (System.Exception ex)
                    {
                        // Failures are logged at Verbose and swallowed, so this task always
                        // completes successfully.
                        LogHelper.WriteException(self.Logger, Rebex.LogLevel.Verbose, "SSH", "StopAsync method failed with exception: {0}", ex);
                    }
                    finally
                    {
                        if (step < 0)
                        {
                            self.Logger.Write(Rebex.LogLevel.Debug, "SSH", "SshChannelSubsystem.StopAsync finished.");
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    this.state = -2;
                    this.builder.SetException(ex);
                    return;
                }
                this.state = -2;
                this.builder.SetResult();
            }
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }
        /// <summary>
        /// Handles end of file from the peer; it does not stop the subsystem, it only marks end of
        /// input and closes the receive buffer.
        /// </summary>
        System.Threading.Tasks.Task IAsyncSubSystem.EndOfFileAsync()
        {
            this.Logger.Write(Rebex.LogLevel.Debug, "SSH", "SshChannelSubsystem.EndOfFileAsync called.");
            // EOF before a successful start is logged as an error but still handled in full below.
            if (!this.started.Task.IsCompleted)
            {
                this.Logger.Write(Rebex.LogLevel.Error, "SSH", "Ssh Channel EOF received in invalid state. EOF ignored.");
            }
            this.EndOfInput = true;
            if (!this.receiveBuffer.TrySetEndOfInput())
            {
                this.Logger.Write(Rebex.LogLevel.Debug, "SSH", "SshChannelSubsystem.EndOfFileAsync - receive buffer rejected EndOfFile request.");
            }
            this.Logger.Write(Rebex.LogLevel.Debug, "SSH", "SshChannelSubsystem.EndOfFileAsync finished.");
            // Always returns TaskEx.CompletedTask; any failure here would be thrown synchronously rather
            // than carried on a task.
            return TaskEx.CompletedTask;
        }
        [AsyncStateMachine(typeof(SshChannelSubsystem.DisposeStateMachine))]
        public System.Threading.Tasks.Task DisposeAsync()
        {
            SshChannelSubsystem.DisposeStateMachine stateMachine = new SshChannelSubsystem.DisposeStateMachine();
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.owner = this;
            stateMachine.state = -1;
            stateMachine.builder.Start<SshChannelSubsystem.DisposeStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }
        private struct DisposeStateMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public SshChannelSubsystem owner;
            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;
            void IAsyncStateMachine.MoveNext()
            {
                int step = this.state;
                SshChannelSubsystem self = this.owner;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    if (step != 0)
                    {
                        self.Logger.Write(Rebex.LogLevel.Debug, "SSH", "SshChannelSubsystem.DisposeAsync called.");
                        // Counted before DisposeCoreAsync starts, so stop requests arriving during the
                        // disposal are already dropped by StopAsync.
                        System.Threading.Interlocked.Increment(ref self.disposeCount);
                        ConfiguredTaskAwaitable awaitable = TaskUtils.ConfigureAwait(self.DisposeCoreAsync(), false);
                        awaiter = awaitable.GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            this.state = 0;
                            this.pendingAwaiter = awaiter;
                            this.builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, SshChannelSubsystem.DisposeStateMachine>(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = this.pendingAwaiter;
                        this.pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        this.state = -1;
                    }
                    awaiter.GetResult();
                    // Reached only after DisposeCoreAsync has completed successfully.
                    System.GC.SuppressFinalize(self);
                    self.Logger.Write(Rebex.LogLevel.Debug, "SSH", "SshChannelSubsystem.DisposeAsync finished.");
                }
                catch (System.Exception ex)
                {
                    this.state = -2;
                    this.builder.SetException(ex);
                    return;
                }
                this.state = -2;
                this.builder.SetResult();
            }
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }
        [AsyncStateMachine(typeof(SshChannelSubsystem.DisposeCoreStateMachine))]
        protected virtual System.Threading.Tasks.Task DisposeCoreAsync()
        {
            SshChannelSubsystem.DisposeCoreStateMachine stateMachine = new SshChannelSubsystem.DisposeCoreStateMachine();
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.owner = this;
            stateMachine.state = -1;
            stateMachine.builder.Start<SshChannelSubsystem.DisposeCoreStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }
        private struct DisposeCoreStateMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public SshChannelSubsystem owner;
            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;
            void IAsyncStateMachine.MoveNext()
            {
                int step = this.state;
                SshChannelSubsystem self = this.owner;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    // State 1 resumes after the stream's disposal and only reads its result; state
                    // 0 resumes after the stop and goes on to dispose the stream.
                    if (step == 1)
                    {
                        awaiter = this.pendingAwaiter;
                        this.pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        this.state = -1;
                    }
                    else
                    {
                        if (step == 0)
                        {
                            awaiter = this.pendingAwaiter;
                            this.pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                            this.state = -1;
                        }
                        else
                        {
                            // DoStopAsync swallows the stop hook's errors, so a failing hook does not
                            // stop the stream's disposal; on a repeated disposal this caller
                            // normally loses the guard and waits for stopped.
                            ConfiguredTaskAwaitable stopAwaitable = TaskUtils.ConfigureAwait(self.DoStopAsync(SshChannelSubsystem.StopReason.Dispose), false);
                            awaiter = stopAwaitable.GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                this.state = 0;
                                this.pendingAwaiter = awaiter;
                                this.builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, SshChannelSubsystem.DisposeCoreStateMachine>(ref awaiter, ref this);
                                return;
                            }
                        }
                        awaiter.GetResult();
                        // The stream's disposal is started only after the stop has finished; a
                        // fault from it propagates to DisposeAsync's task.
                        ConfiguredTaskAwaitable disposeAwaitable = TaskUtils.ConfigureAwait(self.receiver.DisposeAsync(), false);
                        awaiter = disposeAwaitable.GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            this.state = 1;
                            this.pendingAwaiter = awaiter;
                            this.builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, SshChannelSubsystem.DisposeCoreStateMachine>(ref awaiter, ref this);
                            return;
                        }
                    }
                    awaiter.GetResult();
                }
                catch (System.Exception ex)
                {
                    this.state = -2;
                    this.builder.SetException(ex);
                    return;
                }
                this.state = -2;
                this.builder.SetResult();
            }
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }
        /// <summary>
        /// Passes the three values straight to the SetTerminalCore hook.
        /// </summary>
        void IAsyncSubSystem.SetTerminal(string name, int firstValue, int secondValue)
        {
            this.SetTerminalCore(name, firstValue, secondValue);
        }
        /// <summary>
        /// Returns the OnDataConsumedCoreAsync hook's task unchanged.
        /// </summary>
        System.Threading.Tasks.Task IStopRequestHandler.OnDataConsumedAsync()
        {
            return this.OnDataConsumedCoreAsync();
        }
        [AsyncStateMachine(typeof(SshChannelSubsystem.StopRequestStateMachine))]
        System.Threading.Tasks.Task IStopRequestHandler.StopAsync(object source)
        {
            SshChannelSubsystem.StopRequestStateMachine stateMachine = new SshChannelSubsystem.StopRequestStateMachine();
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.owner = this;
            stateMachine.source = source;
            stateMachine.state = -1;
            stateMachine.builder.Start<SshChannelSubsystem.StopRequestStateMachine>(ref stateMachine);
            return stateMachine.builder.Task;
        }
        private struct StopRequestStateMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public SshChannelSubsystem owner;
            public object source;
            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;
            void IAsyncStateMachine.MoveNext()
            {
                int step = this.state;
                SshChannelSubsystem self = this.owner;
                try
                {
                    // disposeCount is read only on first entry, so a disposal that starts while
                    // this request is suspended does not cut it short.
                    if (step == 0 || self.disposeCount <= 0)
                    {
                        try
                        {
                            if (step != 0)
                            {
                                // A null source skips the stop entirely; because step stays -1,
                                // the finally block still logs "finished".
                                if (this.source != null)
                                {
                                    SshChannelSubsystem.StopReason reason = SshChannelSubsystem.StopReason.OtherRequest;
                                    System.Type type = this.source.GetType();
                                    // Compares exact runtime types, so a subclass of either Rebex
                                    // stream falls through to OtherRequest; e.g. a plain
                                    // SshChannelWriteStream gives WriteStreamRequest, while any other object
                                    // gives OtherRequest.
                                    if (type == typeof(Rebex.Net.SshChannelWriteStream))
                                    {
                                        reason = SshChannelSubsystem.StopReason.WriteStreamRequest;
                                    }
                                    else if (type == typeof(Rebex.Net.SshChannelReadStream))
                                    {
                                        reason = SshChannelSubsystem.StopReason.ReadStreamRequest;
                                    }
                                    self.Logger.Write(Rebex.LogLevel.Debug, "SSH", StringHelper.Format("IStopRequestHandler.StopAsync called. Request source: {0}", reason));
                                    ConfiguredTaskAwaitable awaitable = TaskUtils.ConfigureAwait(self.DoStopAsync(reason), false);
                                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = awaitable.GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        step = 0;
                                        this.state = 0;
                                        this.pendingAwaiter = awaiter;
                                        this.builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, SshChannelSubsystem.StopRequestStateMachine>(ref awaiter, ref this);
                                        return;
                                    }
                                    awaiter.GetResult();
                                }
                            }
                            else
                            {
                                ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = this.pendingAwaiter;
                                this.pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                                step = -1;
                                this.state = -1;
                                awaiter.GetResult();
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // Logged at Verbose and swallowed, as in StopAsync, so the requester never
                            // sees a failure.
                            LogHelper.WriteException(self.Logger, Rebex.LogLevel.Verbose, "SSH", "IStopRequestHandler.StopAsync failed with exception: {0}", ex);
                        }
                        finally
                        {
                            if (step < 0)
                            {
                                self.Logger.Write(Rebex.LogLevel.Debug, "SSH", "IStopRequestHandler.StopAsync finished.");
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    this.state = -2;
                    this.builder.SetException(ex);
                    return;
                }
                this.state = -2;
                this.builder.SetResult();
            }
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }
        /// <summary>
        /// DEBUG-only check: calls vanish from other builds, and in DEBUG builds it throws
        /// ObjectDisposedException once DisposeAsync has been called at least once.
        /// </summary>
        [Conditional("DEBUG")]
        protected void ThrowIfDisposed()
        {
            if (this.disposeCount > 0)
            {
                throw new System.ObjectDisposedException("SshChannelSubsystem");
            }
        }
    }
}
