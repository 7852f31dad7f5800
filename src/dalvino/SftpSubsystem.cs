/*
 * Serves the SFTP protocol over one SSH channel. ProcessAsync queues incoming bytes, a processing loop
 * splits them into length-prefixed packets, and ProcessRequestAsync hands each packet to a
 * per-request handler. Every reply is written into a pooled packet and queued for a separate send
 * loop that writes it to the channel. Open files and directories live in the handles list, and a
 * handle's slot index is the value returned to the client. The host must call InitializeAsync to set the
 * channel, then StartAsync exactly once. EndOfFileAsync marks end of input, and StopAsync or DisposeAsync shut the
 * subsystem down.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.IO;
using Rebex.IO.FileSystem;
using Rebex.Net.Servers;
using Rebex.Security.Cryptography;

namespace dalvino
{
    /// <summary>
    /// Holds all per-session state: the protocolVersion and encoding negotiated at init, the handle
    /// table, the two data queues, and the tasks and cancellation sources of the two loops. Only
    /// the processing loop calls ProcessRequestAsync, and it awaits each request before reading the
    /// next, so handlers run one at a time. The handles list is still locked because StopCoreAsync
    /// reads it from another task.
    /// </summary>
    internal class SftpSubsystem : IAsyncSubSystem, IDisposableAsync
    {
        private const string ChannelNotSetMessage = "IOutgoingChannel is not set. Call InitializeAsync first.";
        private const string InvalidLifecycleMessage = "Invalid Sftp lifecycle. Start method must be called exactly once.";
        /// <summary>
        /// Offsets are read into a signed 64-bit value, so a wire value above 2^63-1 shows up as
        /// negative; ReadOffsetAsync sends this message in that case.
        /// </summary>
        private const string OffsetTooLargeMessage = "Offsets higher than 2^63-1 are not supported.";
        private const string LengthTooLargeMessage = "Lengths higher than 2^63-1 are not supported.";
        private const string SubsystemName = "sftp";
        /// <summary>
        /// Upper bound for one read reply and for the copy-data buffer; reads asking for more are
        /// capped to it, not refused.
        /// </summary>
        private const int MaxReadBlockSize = 65536;
        /// <summary>
        /// Default receive window, used when the context supplies zero or a negative size.
        /// </summary>
        public const int DefaultReceiveBufferSize = 524288;
        /// <summary>
        /// Largest value accepted in a packet's length field; a larger value makes the processing
        /// loop throw, which ends the session.
        /// </summary>
        private const int MaxPacketLength = 266240;
        private const string FsyncExtension = "fsync@openssh.com";
        private const string CopyDataExtension = "copy-data";
        private const string CheckFileExtension = "check-file";
        private const string CheckFileNameExtension = "check-file-name";
        private const string CheckFileHandleExtension = "check-file-handle";
        private const uint RenameOverwrite = 1u;
        private const uint RenameNative = 4u;
        /// <summary>
        /// Every bit except RenameOverwrite and RenameNative; a version 5+ rename carrying any of
        /// these bits without RenameNative is refused.
        /// </summary>
        private const uint UnsupportedRenameFlags = 4294967290u;
        /// <summary>
        /// Version 5+ desired-access bits. Only the low two bits (ReadWriteAccess) become the
        /// access mode; AppendAccess and the two attribute bits are stripped before the check.
        /// </summary>
        private const int ReadWriteAccess = 3;
        private const int AppendAccess = 4;
        private const int ReadAttributesAccess = 128;
        private const int WriteAttributesAccess = 256;
        /// <summary>
        /// The low three bits of the version 5+ open flags hold the disposition; ProcessOpenAsync
        /// adds 1 to get the open mode and accepts only 1 through 5.
        /// </summary>
        private const int AccessDispositionMask = 7;
        private const int AppendDataFlag = 8;
        private const int AppendDataAtomicFlag = 16;
        private const int TextModeFlag = 32;
        /// <summary>
        /// Any of the three lock bits makes ProcessOpenAsync refuse the open with a status.
        /// </summary>
        private const int BlockReadFlag = 64;
        private const int BlockWriteFlag = 128;
        private const int BlockDeleteFlag = 256;
        /// <summary>
        /// Limit on names gathered for one read-directory reply, used together with a size limit in
        /// ProcessReadDirAsync.
        /// </summary>
        private const int MaxNamesPerResponse = 64;
        private const string ReceivedDataQueueName = "Sftp-ReceivedDataQueue";
        private const string SendDataQueueName = "Sftp-SendDataQueue";

        private static readonly char[] CommaSeparator = new char[] { ',' };
        /// <summary>
        /// Built once on first use, in a thread-safe way, and shared by all instances; only version
        /// 5 sessions send it in the init reply.
        /// </summary>
        private static readonly Lazy<byte[]> SupportedData = new Lazy<byte[]>(CreateSupportedData, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// packetPool is created with 65549, which is 13 header bytes plus MaxReadBlockSize, the
        /// largest reply ProcessReadAsync writes straight into a pooled buffer. smallPacketPool
        /// serves the fixed-size handle and OK replies.
        /// </summary>
        private readonly PacketPool packetPool;
        private readonly PacketPool smallPacketPool;
        private readonly string homeDirectory;
        /// <summary>
        /// Passed to SftpPathHelper.NormalizePath by ReadPath for every path the client sends.
        /// </summary>
        private readonly bool resolvePathFlag;
        private readonly int maxProtocolVersion;
        /// <summary>
        /// Permission bits merged into reported attributes. writablePermissions is added only for
        /// items without FilesystemItemAttributes.ReadOnly; filePermissions or directoryPermissions is then added by item
        /// type.
        /// </summary>
        private readonly uint filePermissions;
        private readonly uint writablePermissions;
        private readonly uint directoryPermissions;
        private readonly string ownerName;
        private readonly string groupName;
        /// <summary>
        /// True when a group name is configured. Owner and group are reported only when this holds
        /// and both names are non-empty.
        /// </summary>
        private readonly bool hasOwnerGroup;
        private readonly LogLevel fileSystemErrorLogLevel;
        private readonly IFileStreamProvider fileSystem;
        private readonly FilesystemFeatures fileSystemHelper;
        private readonly IServerContext context;
        private IOutgoingChannel channel;
        /// <summary>
        /// Set in InitializeAsync from the channel's client string and passed to the long-name formatter used
        /// for version 3 and below.
        /// </summary>
        private bool isWinScp;
        /// <summary>
        /// Zero until init arrives. ProcessRequestAsync uses zero to accept nothing but init, and
        /// the handlers branch on the negotiated value afterwards.
        /// </summary>
        private int protocolVersion;
        /// <summary>
        /// Starts as the context's encoding; version 4 and later sessions replace it with UTF-8
        /// during init.
        /// </summary>
        private Encoding encoding;
        /// <summary>
        /// Handle table. The list index is the handle id sent to clients, and closed entries become
        /// null so AddHandle can reuse the slot. Every access takes lock (handles).
        /// </summary>
        private readonly List<HandleInfo> handles;
        /// <summary>
        /// started completes when StartAsync has launched the loops, and both loops wait on it before
        /// working. stopped completes when StopCoreAsync finishes and is what later stop callers
        /// await.
        /// </summary>
        private readonly AsyncCompletionSource<VoidResult> started;
        private readonly AsyncCompletionSource<VoidResult> stopped;
        /// <summary>
        /// Bytes the subsystem can still accept. ProcessAsync subtracts each incoming chunk and the
        /// processing loop adds it back on dequeue, always through Interlocked.
        /// </summary>
        private int receiveWindow;
        private Task processingLoopTask;
        private readonly ManyProducersSingleConsumerCollection<ArraySequence<byte>> receivedDataQueue;
        private readonly ManyProducersSingleConsumerCollection<SshPacketBuffer> sendDataQueue;
        private readonly CancellationTokenSource sendLoopCts;
        private readonly CancellationTokenSource processLoopCts;
        /// <summary>
        /// When maxPendingSends is positive, sendSlots holds that many slots. EnqueueSendAsync
        /// takes a slot before queuing a reply, and the send loop gives one back for each packet it
        /// dequeues.
        /// </summary>
        private readonly int maxPendingSends;
        private readonly AsyncSemaphore sendSlots;
        /// <summary>
        /// Counts DisposeAsync calls; only the debug-only ThrowIfDisposed reads it.
        /// </summary>
        private int disposeCount;
        /// <summary>
        /// Shared stop state. StopCoreAsync does the shutdown work only when TryClaim returns true,
        /// and IsClaimed is checked under the handles lock and in ProcessAsync to refuse work once stopping
        /// has begun.
        /// </summary>
        private readonly OneShotLatch stopState;
        private Task sendLoopTask;

        public SftpSubsystem(IServerContext context, IFileStreamProvider fs)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (fs == null)
            {
                throw new ArgumentNullException("fs");
            }
            // Computed before the queues exist so ReceiveWindow reports a window even before any data
            // arrives.
            receiveWindow = GetReceiveBufferSize(context);
            receivedDataQueue = new ManyProducersSingleConsumerCollection<ArraySequence<byte>>(CollectionOptions.Default.With(default(bool?), ReceivedDataQueueName, ChannelQueueSettings.EnableDisposeGuards));
            sendDataQueue = new ManyProducersSingleConsumerCollection<SshPacketBuffer>(CollectionOptions.Default.With(default(bool?), SendDataQueueName, ChannelQueueSettings.EnableDisposeGuards));
            sendLoopCts = new CancellationTokenSource();
            processLoopCts = new CancellationTokenSource();
            packetPool = new PacketPool(65549, 16);
            smallPacketPool = new PacketPool(256, 16);
            handles = new List<HandleInfo>();
            started = new AsyncCompletionSource<VoidResult>();
            stopped = new AsyncCompletionSource<VoidResult>();
            this.context = context;
            encoding = context.GetEncoding();
            homeDirectory = context.GetGreeting();
            resolvePathFlag = context.IsSecure;
            maxProtocolVersion = context.ReadTimeout;
            filePermissions = (uint)context.BufferSize;
            writablePermissions = (uint)context.MaxConnections;
            directoryPermissions = (uint)context.MaxLineLength;
            ownerName = context.ServerName;
            groupName = context.RootPath;
            // Only the group name is tested here; CreateAttributes also requires a non-empty owner
            // before reporting either name.
            hasOwnerGroup = !string.IsNullOrEmpty(groupName);
            fileSystemErrorLogLevel = context.MinimumLogLevel;
            maxPendingSends = context.WriteTimeout;
            // Small positive limits are raised to 16; zero or negative leaves sendSlots null, so
            // sends are never throttled. For example, a configured 5 becomes 16, while 8 stays 8.
            if (maxPendingSends > 0 && maxPendingSends < 8)
            {
                maxPendingSends = 16;
            }
            if (maxPendingSends > 0)
            {
                sendSlots = new AsyncSemaphore(maxPendingSends, maxPendingSends);
            }
            // Both loop tasks start as an already completed task, so StopCoreAsync can await them
            // safely even when StartAsync never ran.
            sendLoopTask = processingLoopTask = TaskEx.CompletedTask;
            fileSystem = fs;
            // The helper from fs supplies path combining, path normalization and the fsync
            // capability flag used at init.
            fileSystemHelper = fs.GetFeatures();
            disposeCount = 0;
            stopState = new OneShotLatch();
        }

        /// <summary>
        /// Returns the configured receive buffer size, falling back to DefaultReceiveBufferSize for zero or negative
        /// values; only a size other than the default is logged. For example, 0 gives 524288 with
        /// no log entry, while 131072 is returned and logged.
        /// </summary>
        private static int GetReceiveBufferSize(IServerContext context)
        {
            int size = context.IdleTimeout;
            if (size <= 0)
            {
                size = DefaultReceiveBufferSize;
            }
            if (size != DefaultReceiveBufferSize)
            {
                context.Log(LogLevel.Verbose, "Receive buffer size: {0}", size);
            }
            return size;
        }

        /// <summary>
        /// Reports an error to the host through context.ReportError. A failure inside that callback is
        /// only logged, so it cannot break the loop that reported the error.
        /// </summary>
        private void NotifyError(Exception error)
        {
            try
            {
                context.ReportError(channel, error);
            }
            catch (Exception ex)
            {
                LogError("Sftp.OnError failed with exception: {0}", ex);
            }
        }

        /// <summary>
        /// Shuts the subsystem down. A later caller that is one of the loops returns at once; any
        /// other later caller waits for stopped. A loop must not wait there, because the first
        /// caller may be awaiting that same loop's task, and the two would then wait on each other
        /// forever.
        /// </summary>
        private async Task StopCoreAsync(StopSource source)
        {
            if (!stopState.TryClaim())
            {
                if (source == StopSource.ProcessingLoop || source == StopSource.SendLoop)
                {
                    return;
                }
                await stopped.Task.ConfigureAwait(false);
                return;
            }

            // Each step has its own try so one failure cannot skip the later steps. The finally
            // always completes stopped, which releases waiting callers even when shutdown fails.
            try
            {
                try
                {
                    try
                    {
                        // Ending the processing loop first stops new requests while the send loop
                        // still runs, so replies queued by the last request can still go out
                        // before the send loop is cancelled.
                        processLoopCts.Cancel();
                    }
                    catch (Exception ex)
                    {
                        LogError("Error while calling processLoopsCts.Cancel: {0}", ex);
                    }

                    // When the processing loop is the caller, its task is the one running this
                    // code, so awaiting it would never finish.
                    if (source != StopSource.ProcessingLoop)
                    {
                        try
                        {
                            await processingLoopTask.ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            LogError("Error while waiting for ProcessingLoop task: {0}", ex);
                        }
                    }

                    try
                    {
                        // On cancellation the send loop may drain what is left in its queue before
                        // it ends; see RunSendLoopAsync.
                        sendLoopCts.Cancel();
                    }
                    catch (Exception ex)
                    {
                        LogError("Error while calling sendLoopsCts.Cancel: {0}", ex);
                    }

                    // The same guard as for the processing loop: the send loop cannot await its
                    // own task.
                    if (source != StopSource.SendLoop)
                    {
                        try
                        {
                            await sendLoopTask.ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            LogError("Error while waiting for SendLoop task: {0}", ex);
                        }
                    }

                    // Handles are copied under the lock and closed outside it, so the awaits in
                    // CloseAsync never run while the lock is held.
                    HandleInfo[] openHandles;
                    lock (handles)
                    {
                        openHandles = handles.ToArray();
                    }

                    foreach (HandleInfo handle in openHandles)
                    {
                        if (handle == null)
                        {
                            continue;
                        }
                        try
                        {
                            // Passes false, while ProcessCloseAsync passes true. A failure on one
                            // handle is reported and logged, and the remaining handles still
                            // close.
                            await handle.CloseAsync(false).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            NotifyError(ex);
                            LogError("Error while closing file system handle: {0}", ex);
                        }
                    }

                    try
                    {
                        if (channel != null)
                        {
                            // CloseAsync is called with no value; a null channel means InitializeAsync was never
                            // called, and that step is skipped.
                            await channel.CloseAsync(default(int?)).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An SshException whose IsQuiet is set is not logged; every other error
                        // raised while closing the channel is logged.
                        Rebex.Net.SshException sshError = ex as Rebex.Net.SshException;
                        if (sshError == null || !sshError.IsQuiet)
                        {
                            LogError("Error while closing SSH channel: {0}", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError("Sftp.StopAsync finished with error: {0}", ex);
                }
            }
            finally
            {
                started.TrySetCanceled();
                // Completing stopped releases callers waiting in the early-return branch above and
                // anyone awaiting Stopped.
                stopped.TrySetResult(VoidResult.Value);
                context.Log(LogLevel.Debug, "Sftp.StopSftpCoreAsync finished (source: {0}).", source);
            }
        }

        /// <summary>
        /// Logging helper that never throws, so catch blocks and shutdown paths can call it without
        /// risking a second exception.
        /// </summary>
        private void LogError(string message, Exception error)
        {
            try
            {
                context.Log(LogLevel.Error, message, error);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resolves a client path against homeDirectory through fileSystemHelper.CombinePath. An empty
        /// path means the home directory itself. An ArgumentException from the helper becomes a
        /// protocol error, which ProcessRequestAsync turns into a failure status.
        /// </summary>
        private string GetFullPath(string path)
        {
            if (path.Length == 0)
            {
                return homeDirectory;
            }
            try
            {
                return fileSystemHelper.CombinePath(homeDirectory, path);
            }
            catch (ArgumentException)
            {
                throw new SftpProtocolException("Invalid path.");
            }
        }

        /// <summary>
        /// Stores a handle in the first null slot, or at the end when no slot is free, and gives it
        /// that index as its id. For example, with slots [A, null, C] a new handle gets id 1; with
        /// [A, B] it gets id 2. Returns null once IsClaimed is set.
        /// </summary>
        private HandleInfo AddHandle(string path, IItemInfoTarget itemHandle, IAsyncFileServerFile fileHandle, bool isAppend = false, bool isTextMode = false)
        {
            lock (handles)
            {
                if (stopState.IsClaimed)
                {
                    return null;
                }
                int index = handles.IndexOf(null);
                bool append = false;
                if (index < 0)
                {
                    index = handles.Count;
                    append = true;
                }
                HandleInfo handle = new HandleInfo(index, path, itemHandle, fileHandle, isAppend, isTextMode);
                if (append)
                {
                    handles.Add(handle);
                }
                else
                {
                    handles[index] = handle;
                }
                return handle;
            }
        }

        /// <summary>
        /// The handle arrives as a string length of 4 followed by the 4-byte slot index, the form
        /// SendHandleAsync writes. Any other length, an out-of-range index or an empty slot sends
        /// an invalid-handle status and returns null, so callers simply return. With remove set,
        /// the slot is cleared inside the same lock, which is how a close frees the id.
        /// </summary>
        private async Task<HandleInfo> GetHandleAsync(SshPacketBuffer packet, int requestId, bool remove = false)
        {
            if (packet.ReadInt32() == 4)
            {
                int index = packet.ReadInt32();
                lock (handles)
                {
                    if (stopState.IsClaimed)
                    {
                        throw new SftpProtocolException("SFTP subsystem already closed.");
                    }
                    if (index >= 0 && index < handles.Count)
                    {
                        HandleInfo handle = handles[index];
                        if (handle != null)
                        {
                            if (remove)
                            {
                                handles[index] = null;
                            }
                            return handle;
                        }
                    }
                }
            }
            await SendStatusAsync(requestId, SftpStatusCode.Failure, "Invalid handle.").ConfigureAwait(false);
            return null;
        }

        /// <summary>
        /// Like GetHandleAsync, but directory handles are refused with a status because they carry
        /// no FileHandle.
        /// </summary>
        private async Task<HandleInfo> GetFileHandleAsync(SshPacketBuffer packet, int requestId)
        {
            HandleInfo handle = await GetHandleAsync(packet, requestId, false).ConfigureAwait(false);
            if (handle == null)
            {
                return null;
            }
            if (handle.FileHandle != null)
            {
                return handle;
            }
            await SendStatusAsync(requestId, SftpStatusCode.Failure, "Not a file handle.").ConfigureAwait(false);
            return null;
        }

        /// <summary>
        /// A negative result means the wire offset exceeded 2^63-1. Callers read the returned -1 as
        /// "status already sent" and stop.
        /// </summary>
        private async Task<long> ReadOffsetAsync(SshPacketBuffer packet, int requestId)
        {
            long offset = packet.ReadUInt64();
            if (offset >= 0L)
            {
                return offset;
            }
            await SendStatusAsync(requestId, SftpStatusCode.Failure, OffsetTooLargeMessage).ConfigureAwait(false);
            return -1L;
        }

        /// <summary>
        /// Returns the first open handle, file or directory, whose full path matches exactly by
        /// ordinal string equality. Setting attributes on a path uses it to go through a handle
        /// that is already open.
        /// </summary>
        private HandleInfo FindHandleByPath(string path)
        {
            lock (handles)
            {
                if (stopState.IsClaimed)
                {
                    throw new SftpProtocolException("SFTP subsystem already closed.");
                }
                for (int i = 0; i < handles.Count; i++)
                {
                    HandleInfo handle = handles[i];
                    if (handle != null && handle.Path == path)
                    {
                        return handle;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the attribute block reported for an item. Size and permissions are always
        /// included. Version 3 and below report one time flag; version 4 and above add two more
        /// time flags and use a different owner flag. Owner and group are sent only when both names
        /// are configured.
        /// </summary>
        private SftpAttributes CreateAttributes(FilesystemItem item)
        {
            SftpAttributeFlags flags = SftpAttributeFlags.Size | SftpAttributeFlags.Permissions;
            SftpAttributeFlags ownerFlag;
            if (protocolVersion < 4)
            {
                flags |= SftpAttributeFlags.AccessTime;
                ownerFlag = SftpAttributeFlags.UidGid;
            }
            else
            {
                flags |= SftpAttributeFlags.AccessTime | SftpAttributeFlags.CreateTime | SftpAttributeFlags.ModifyTime;
                ownerFlag = SftpAttributeFlags.OwnerGroup;
            }

            string owner = ownerName;
            string group = groupName;
            if (hasOwnerGroup && !string.IsNullOrEmpty(owner) && !string.IsNullOrEmpty(group))
            {
                flags |= ownerFlag;
            }
            else
            {
                owner = null;
                group = null;
            }

            // writablePermissions is added only when the FilesystemItemAttributes.ReadOnly bit is clear. The switch then
            // merges in the fixed type bits and the permission set for the item kind. Devices and
            // unknown kinds assign the value with =, so they never carry writablePermissions.
            uint permissions = (item.Attributes & FilesystemItemAttributes.ReadOnly) == 0 ? writablePermissions : 0u;
            SftpFileType type;
            switch (item.Type)
            {
                case ItemType.Directory:
                    permissions |= 16384u;
                    permissions |= directoryPermissions;
                    type = SftpFileType.Directory;
                    break;
                case ItemType.File:
                    permissions |= 32768u;
                    permissions |= filePermissions;
                    type = SftpFileType.Regular;
                    break;
                case ItemType.Device:
                    permissions = 24576u;
                    permissions |= filePermissions;
                    type = SftpFileType.Special;
                    break;
                default:
                    permissions = 0u;
                    permissions |= filePermissions;
                    type = SftpFileType.Unknown;
                    break;
            }

            DateTime accessed = item.Accessed;
            DateTime modified = item.Modified;
            DateTime created = item.Created;
            return new SftpAttributes(protocolVersion, flags, item.Length, 0, 0, owner, group, permissions, type, created, accessed, modified);
        }

        /// <summary>
        /// Version 3 and below get a preformatted long name from SftpPathHelper.FormatLongName, built with the shared
        /// timestamp now; later versions send no long name.
        /// </summary>
        private SftpNameEntry CreateNameEntry(FilesystemItem item, DateTime now)
        {
            string longName;
            if (protocolVersion < 4)
            {
                longName = SftpPathHelper.FormatLongName(item, now, isWinScp, context, 1);
            }
            else
            {
                longName = null;
            }
            return new SftpNameEntry(item.Name, longName, CreateAttributes(item));
        }

        /// <summary>
        /// Converts a client's attribute block into a FilesystemItem that carries only the fields whose
        /// flags are set; type, attributes and name stay unset. Below version 4, one flag covers
        /// both access and modify time; later versions flag each time separately.
        /// </summary>
        private static FilesystemItem ToItemInfo(SftpAttributes attributes)
        {
            SftpAttributeFlags flags = attributes.validFlags;
            DateTime? accessed = null;
            DateTime? created = null;
            DateTime? modified = null;
            long? length = null;
            if (attributes.protocolVersion < 4)
            {
                if ((flags & SftpAttributeFlags.AccessTime) != 0)
                {
                    accessed = attributes.accessTime;
                    modified = attributes.modifyTime;
                }
            }
            else
            {
                if ((flags & SftpAttributeFlags.AccessTime) != 0)
                {
                    accessed = attributes.accessTime;
                }
                if ((flags & SftpAttributeFlags.CreateTime) != 0)
                {
                    created = attributes.createTime;
                }
                if ((flags & SftpAttributeFlags.ModifyTime) != 0)
                {
                    modified = attributes.modifyTime;
                }
            }
            if ((flags & SftpAttributeFlags.Size) != 0)
            {
                length = attributes.fileSize;
            }
            return new FilesystemItem(default(ItemType?), default(FilesystemItemAttributes?), null, length, created, modified, accessed);
        }

        /// <summary>
        /// Maps version 3-4 open flags to an open mode. With Create set, Truncate wins over Exclusive.
        /// Without Create, either of those two makes it return default(OpenModeKind), which
        /// ProcessOpenAsync rejects as an invalid mode.
        /// </summary>
        private static OpenModeKind GetOpenMode(SftpOpenFlags flags)
        {
            if ((flags & SftpOpenFlags.Create) != 0)
            {
                if ((flags & SftpOpenFlags.Truncate) != 0)
                {
                    return OpenModeKind.Create;
                }
                if ((flags & SftpOpenFlags.Exclusive) != 0)
                {
                    return OpenModeKind.CreateNew;
                }
                return OpenModeKind.OpenOrCreate;
            }
            if ((flags & SftpOpenFlags.Truncate) != 0)
            {
                return default(OpenModeKind);
            }
            if ((flags & SftpOpenFlags.Exclusive) != 0)
            {
                return default(OpenModeKind);
            }
            return OpenModeKind.Open;
        }

        /// <summary>
        /// Builds the access mode from the two access bits. With neither bit set the result is
        /// default(NodeContentAccess), and ProcessOpenAsync refuses the open.
        /// </summary>
        private static NodeContentAccess GetAccessMode(SftpOpenFlags flags)
        {
            NodeContentAccess access = default(NodeContentAccess);
            if ((flags & SftpOpenFlags.Read) != 0)
            {
                access |= NodeContentAccess.Read;
            }
            if ((flags & SftpOpenFlags.Write) != 0)
            {
                access |= NodeContentAccess.Write;
            }
            return access;
        }

        /// <summary>
        /// Reads the packet type and routes the request. Returns false only when the session must
        /// end: a first packet that is not init, or a second init. Parser, protocol and filesystem
        /// exceptions become a status reply for the same request id; any other exception propagates
        /// and ends the processing loop.
        /// </summary>
        private async Task<bool> ProcessRequestAsync(SshPacketBuffer packet)
        {
            SftpPacketType type = (SftpPacketType)packet.ReadByte();
            // Until init arrives, protocolVersion is zero and only init is accepted.
            if (protocolVersion == 0)
            {
                if (type != SftpPacketType.Init)
                {
                    context.Log(LogLevel.Debug, "Unexpected SFTP packet type {0} received. Expected SSH_FXP_INIT.", (int)type);
                    return false;
                }
                await ProcessInitAsync(packet).ConfigureAwait(false);
                return true;
            }

            if (type == SftpPacketType.Init)
            {
                context.Log(LogLevel.Debug, "Unexpected SSH_FXP_INIT packet received.");
                return false;
            }

            // Every request after init starts with a request id, which the reply echoes.
            int requestId = packet.ReadInt32();
            Task errorResponse = null;
            try
            {
                switch (type)
                {
                    case SftpPacketType.Open:
                        await ProcessOpenAsync(packet, requestId).ConfigureAwait(false);
                        break;
                    case SftpPacketType.Close:
                        await ProcessCloseAsync(packet, requestId).ConfigureAwait(false);
                        break;
                    case SftpPacketType.Read:
                        await ProcessReadAsync(packet, requestId).ConfigureAwait(false);
                        break;
                    case SftpPacketType.Write:
                        await ProcessWriteAsync(packet, requestId).ConfigureAwait(false);
                        break;
                    case SftpPacketType.LStat:
                    case SftpPacketType.FStat:
                    case SftpPacketType.Stat:
                        await ProcessStatAsync(packet, requestId, type).ConfigureAwait(false);
                        break;
                    case SftpPacketType.SetStat:
                    case SftpPacketType.Remove:
                    case SftpPacketType.MkDir:
                    case SftpPacketType.RmDir:
                    case SftpPacketType.RealPath:
                        await ProcessPathRequestAsync(packet, requestId, type).ConfigureAwait(false);
                        break;
                    case SftpPacketType.FSetStat:
                        await ProcessSetStatHandleAsync(packet, requestId).ConfigureAwait(false);
                        break;
                    case SftpPacketType.OpenDir:
                        await ProcessOpenDirAsync(packet, requestId).ConfigureAwait(false);
                        break;
                    case SftpPacketType.ReadDir:
                        await ProcessReadDirAsync(packet, requestId).ConfigureAwait(false);
                        break;
                    // This request needs version 2 or later; the two requests handled below need
                    // version 3.
                    case SftpPacketType.Rename:
                        if (protocolVersion >= 2)
                        {
                            await ProcessPathRequestAsync(packet, requestId, type).ConfigureAwait(false);
                        }
                        else
                        {
                            await SendStatusAsync(requestId, SftpStatusCode.OpUnsupported, "Request not supported.").ConfigureAwait(false);
                        }
                        break;
                    case SftpPacketType.ReadLink:
                    case SftpPacketType.Symlink:
                        if (protocolVersion >= 3)
                        {
                            await ProcessPathRequestAsync(packet, requestId, type).ConfigureAwait(false);
                        }
                        else
                        {
                            await SendStatusAsync(requestId, SftpStatusCode.OpUnsupported, "Request not supported.").ConfigureAwait(false);
                        }
                        break;
                    case SftpPacketType.Extended:
                        await ProcessExtendedAsync(packet, requestId).ConfigureAwait(false);
                        break;
                    default:
                        await SendStatusAsync(requestId, SftpStatusCode.OpUnsupported, "Request not supported.").ConfigureAwait(false);
                        break;
                }
            }
            catch (SftpParseException ex)
            {
                context.Log(LogLevel.Debug, "SFTP packet parser error: {0}", ex.Message);
                // The reply task is only started here and awaited after the try statement, which
                // keeps every await out of the catch blocks.
                errorResponse = SendStatusAsync(requestId, SftpStatusCode.BadMessage, "Error while parsing request.");
            }
            catch (SftpProtocolException ex)
            {
                context.Log(LogLevel.Debug, "SFTP protocol error: {0}", ex.Message);
                errorResponse = SendStatusAsync(requestId, SftpStatusCode.Failure, ex.Message);
            }
            catch (FilesystemException ex)
            {
                // Example: a message "Access denied." with an inner message "The file is
                // locked.\r\n" gives message "Access denied" and detail ": The file is locked.",
                // so the log reads "Access denied: The file is locked.".
                string message = ex.Message;
                string detail;
                if (ex.InnerException != null)
                {
                    message = ex.Message.TrimEnd(new char[] { '.' });
                    detail = string.Concat(": ", ex.InnerException.Message.TrimEnd(new char[] { '\r', '\n', '.' }), ".");
                }
                else
                {
                    detail = string.Empty;
                }

                // A native code is shown in hex only when the status is the default one; for
                // example, code 5 logs as (0x00000005).
                if (ex.NativeErrorCode != 0 && ex.Status == default(FilesystemExceptionStatus))
                {
                    context.Log(fileSystemErrorLogLevel, "Filesystem access error: {0} (0x{1:X8}){2}", message, ex.NativeErrorCode, detail);
                }
                else
                {
                    context.Log(fileSystemErrorLogLevel, "Filesystem access error: {0}{1}", message, detail);
                }
                // The client gets the outer message only, mapped to a status code by
                // SendFilesystemErrorAsync.
                errorResponse = SendFilesystemErrorAsync(requestId, ex);
            }

            if (errorResponse != null)
            {
                await errorResponse.ConfigureAwait(false);
            }
            return true;
        }

        /// <summary>
        /// Routes an extended request by its name string; names not listed here get an unsupported
        /// status. Both check-file variants end in ComputeHashesAsync.
        /// </summary>
        private async Task ProcessExtendedAsync(SshPacketBuffer packet, int requestId)
        {
            switch (packet.ReadString())
            {
                case CopyDataExtension:
                    await ProcessCopyDataAsync(packet, requestId).ConfigureAwait(false);
                    break;
                case CheckFileNameExtension:
                    await ProcessCheckFileNameAsync(packet, requestId).ConfigureAwait(false);
                    break;
                case CheckFileHandleExtension:
                    await ProcessCheckFileHandleAsync(packet, requestId).ConfigureAwait(false);
                    break;
                case FsyncExtension:
                    await ProcessFsyncAsync(packet, requestId).ConfigureAwait(false);
                    break;
                default:
                    await SendStatusAsync(requestId, SftpStatusCode.OpUnsupported, "Extended request not supported.").ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Implements copy-data. Fields are read in wire order: source handle, source offset,
        /// length, target handle, target offset. Each field is checked as it is read, so a bad
        /// field sends one status and stops. A length of zero means copy until the source reaches
        /// end of file.
        /// </summary>
        private async Task ProcessCopyDataAsync(SshPacketBuffer packet, int requestId)
        {
            HandleInfo source = await GetFileHandleAsync(packet, requestId).ConfigureAwait(false);
            if (source == null)
            {
                return;
            }
            IAsyncFileServerFile sourceFile = source.FileHandle;
            if (source.IsAppend)
            {
                await SendStatusAsync(requestId, SftpStatusCode.Failure, "Cannot read in append mode.").ConfigureAwait(false);
                return;
            }

            long sourceOffset = await ReadOffsetAsync(packet, requestId).ConfigureAwait(false);
            if (sourceOffset < 0L)
            {
                return;
            }

            long length = packet.ReadUInt64();
            if (length < 0L)
            {
                await SendStatusAsync(requestId, SftpStatusCode.Failure, LengthTooLargeMessage).ConfigureAwait(false);
                return;
            }

            HandleInfo target = await GetFileHandleAsync(packet, requestId).ConfigureAwait(false);
            if (target == null)
            {
                return;
            }
            IAsyncFileServerFile targetFile = target.FileHandle;

            long targetOffset = await ReadOffsetAsync(packet, requestId).ConfigureAwait(false);
            if (targetOffset < 0L)
            {
                return;
            }

            // Refuses copies where both handles share one file object or one path.
            if (object.ReferenceEquals(sourceFile, targetFile) || source.Path == target.Path)
            {
                await SendStatusAsync(requestId, SftpStatusCode.Failure, "Copy within the same file not supported.").ConfigureAwait(false);
                return;
            }

            // Position caches the file pointer, so a seek is issued only when the requested offset
            // differs. Text-mode handles never seek, and append targets always reposition with
            // FileSeekOrigin.End, ignoring the client's offset.
            if (!source.IsTextMode && sourceOffset != source.Position)
            {
                source.Position = sourceFile.Seek(FileSeekOrigin.Begin, sourceOffset);
            }

            if (target.IsAppend)
            {
                target.Position = targetFile.Seek(FileSeekOrigin.End, 0L);
            }
            else if (!target.IsTextMode && targetOffset != target.Position)
            {
                target.Position = targetFile.Seek(FileSeekOrigin.Begin, targetOffset);
            }

            // Example: a length of 100000 gives a 65536-byte buffer; the first pass reads 65536,
            // leaving 34464 for the next, and a read returning 0 ends early. A length of 0 reads
            // full buffers until end of file.
            bool copyAll = length == 0L;
            int bufferSize = copyAll ? MaxReadBlockSize : (int)Math.Min(length, 65536L);
            byte[] buffer = new byte[bufferSize];
            bool completed = false;
            try
            {
                while (true)
                {
                    int count = copyAll ? bufferSize : (int)Math.Min(length, (long)bufferSize);
                    if (count == 0)
                    {
                        completed = true;
                        break;
                    }

                    int read = await sourceFile.ReadAsync(buffer, 0, count).ConfigureAwait(false);
                    // A read reporting a negative count, or more bytes than requested, is treated
                    // as a protocol error.
                    if (read < 0 || read > count)
                    {
                        throw new SftpProtocolException("Invalid read result.");
                    }
                    if (read == 0)
                    {
                        completed = true;
                        break;
                    }

                    source.Position += read;
                    if (!copyAll)
                    {
                        length -= read;
                    }

                    await targetFile.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                    target.Position += read;
                }
            }
            finally
            {
                // If a read or write failed part way, both cached positions are cleared, so the
                // next request on either handle seeks explicitly.
                if (!completed)
                {
                    source.Position = null;
                    target.Position = null;
                }
            }

            await SendOkAsync(requestId).ConfigureAwait(false);
        }

        private async Task ProcessCheckFileHandleAsync(SshPacketBuffer packet, int requestId)
        {
            HandleInfo handle = await GetFileHandleAsync(packet, requestId).ConfigureAwait(false);
            if (handle == null)
            {
                return;
            }
            await ComputeHashesAsync(packet, requestId, handle.FileHandle, handle).ConfigureAwait(false);
        }

        /// <summary>
        /// Opens the named file just for this request, with OpenModeKind.Open and read access. It is
        /// always closed with CloseAsync(true) before any hashing error is rethrown, so a failed check
        /// never leaves the file open.
        /// </summary>
        private async Task ProcessCheckFileNameAsync(SshPacketBuffer packet, int requestId)
        {
            string path = ReadPath(packet);
            path = GetFullPath(path);
            IAsyncFileServerFile file = fileSystem.OpenFileAsync(path, OpenModeKind.Open, NodeContentAccess.Read);
            Exception error = null;
            try
            {
                await ComputeHashesAsync(packet, requestId, file, null).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                error = ex;
            }

            await file.CloseAsync(true).ConfigureAwait(false);
            if (error != null)
            {
                throw error;
            }
        }

        /// <summary>
        /// Reads the algorithm list, offset, length and block size, hashes that range with
        /// CheckFileHashing.ComputeHashesAsync, and replies with the chosen algorithm name and the hash bytes. A block size
        /// of zero is allowed; 1 to 255 is refused. Handles in append or text mode are refused.
        /// </summary>
        private async Task ComputeHashesAsync(SshPacketBuffer packet, int requestId, IAsyncFileServerFile file, HandleInfo handle)
        {
            string algorithms = packet.ReadString();
            long offset = await ReadOffsetAsync(packet, requestId).ConfigureAwait(false);
            if (offset < 0L)
            {
                return;
            }

            long length = packet.ReadUInt64();
            if (length < 0L)
            {
                await SendStatusAsync(requestId, SftpStatusCode.Failure, LengthTooLargeMessage).ConfigureAwait(false);
                return;
            }

            uint blockSize = packet.ReadUInt32();
            if (blockSize > 0u && blockSize < 256u)
            {
                await SendStatusAsync(requestId, SftpStatusCode.Failure, "Block size must be at least 256 bytes.").ConfigureAwait(false);
                return;
            }

            if (handle != null)
            {
                if (handle.IsAppend)
                {
                    await SendStatusAsync(requestId, SftpStatusCode.Failure, "Hashing not supported for append mode files.").ConfigureAwait(false);
                    return;
                }
                if (handle.IsTextMode)
                {
                    await SendStatusAsync(requestId, SftpStatusCode.Failure, "Hashing not supported for text mode files.").ConfigureAwait(false);
                    return;
                }
            }

            string algorithm = null;
            Func<IHashTransform> hashFactory = null;
            // Picks the first listed name that CheckFileHashing.GetHashFactory recognizes, so the client's order sets
            // the preference. For "a,b" where only b is known, b is used; with no match a status
            // is sent.
            foreach (string name in algorithms.Split(CommaSeparator))
            {
                hashFactory = CheckFileHashing.GetHashFactory(name);
                if (hashFactory != null)
                {
                    algorithm = name;
                    break;
                }
            }

            if (hashFactory == null)
            {
                await SendStatusAsync(requestId, SftpStatusCode.Failure, "No common hashing algorithms.").ConfigureAwait(false);
                return;
            }

            IHashTransform hash = hashFactory();
            byte[] hashes;
            try
            {
                if (handle != null)
                {
                    // Hashing reads move the file pointer, so the handle's cached position is
                    // dropped before the seek.
                    handle.Position = null;
                }

                // The seek result must equal the requested offset; otherwise a status is sent and
                // nothing is hashed.
                if (file.Seek(FileSeekOrigin.Begin, offset) != offset)
                {
                    await SendStatusAsync(requestId, SftpStatusCode.Failure, "Unable to seek to offset.").ConfigureAwait(false);
                    return;
                }

                hashes = await CheckFileHashing.ComputeHashesAsync(file, hash, length, blockSize).ConfigureAwait(false);
            }
            finally
            {
                // The hash transform is disposed on every path, including the early return after a
                // failed seek.
                hash.Dispose();
            }

            // An empty hash result is reported to the client as end of file.
            if (hashes.Length == 0)
            {
                await SendStatusAsync(requestId, SftpStatusCode.Eof, "End-of-file reached while computing hashes.").ConfigureAwait(false);
                return;
            }

            SftpCheckFileReply response = new SftpCheckFileReply(algorithm, hashes);
            await SendPacketAsync(requestId, response).ConfigureAwait(false);
        }

        /// <summary>
        /// Clamps the client's version into 1..maxProtocolVersion: a client sending 6 to a server
        /// allowing 4 gets 4, and a client sending 0 gets 1. The extension list is built as
        /// alternating name and value entries.
        /// </summary>
        private async Task ProcessInitAsync(SshPacketBuffer packet)
        {
            int clientVersion = packet.ReadInt32();
            protocolVersion = Math.Max(1, Math.Min(clientVersion, maxProtocolVersion));

            var extensions = ArrayBuilder.CreateBuilder<string>(8);
            if (protocolVersion <= 3)
            {
                extensions.Add("newline@sftp.ws");
                extensions.Add(SftpConstants.NewLine);
                extensions.Add("charset@sftp.ws");
                extensions.Add(encoding.WebName);
            }
            else
            {
                // Version 4 and later always use UTF-8 for strings, so the configured encoding is
                // replaced for the rest of the session.
                encoding = Encoding.UTF8;
                extensions.Add("newline");
                extensions.Add(SftpConstants.NewLine);
            }

            // fsync is advertised only when the file system helper reports support for it.
            if (fileSystemHelper.SupportsFlush)
            {
                extensions.Add(FsyncExtension);
                extensions.Add("1");
            }

            // Below version 5, copy-data is advertised by name; version 5 announces it inside
            // SupportedData instead.
            if (protocolVersion < 5)
            {
                extensions.Add(CopyDataExtension);
                extensions.Add("1");
            }

            byte[] supported = null;
            if (protocolVersion == 5)
            {
                supported = SupportedData.Value;
            }

            context.Log(LogLevel.Debug, "Using SFTPv{0}.", protocolVersion);
            SftpVersionReply version = new SftpVersionReply(protocolVersion, extensions.ToArray(), supported);
            // The processing loop reuses this same packet object for every later request, so
            // setting its encoding here makes all later strings decode with the negotiated
            // encoding.
            packet.TextEncoding = encoding;
            // The version reply carries no request id, hence null.
            await SendPacketAsync(null, version).ConfigureAwait(false);
        }

        /// <summary>
        /// Serializes the fixed block sent to version 5 clients: five numeric fields followed by
        /// the two extension names, returned as bytes by ToArray.
        /// </summary>
        private static byte[] CreateSupportedData()
        {
            using (SshPacketBuffer packet = new SshPacketBuffer())
            {
                packet.WriteUInt32(445u);
                packet.WriteUInt32(0u);
                packet.WriteUInt32(47u);
                packet.WriteUInt32(3u);
                packet.WriteUInt32(65536u);
                packet.WriteString(CheckFileExtension);
                packet.WriteString(CopyDataExtension);
                return packet.ToArray();
            }
        }

        /// <summary>
        /// Opens a directory listing with the pattern "*" and returns the new slot index as the
        /// handle.
        /// </summary>
        private async Task ProcessOpenDirAsync(SshPacketBuffer packet, int requestId)
        {
            string path = ReadPath(packet);
            path = GetFullPath(path);
            IFileServerDirectory directory = fileSystem.OpenDirectory(path, "*");
            HandleInfo handle = AddHandle(path, directory, null, false, false);
            if (handle == null)
            {
                directory.Close(false);
                throw new SftpProtocolException("SFTP subsystem already closed.");
            }
            await SendHandleAsync(requestId, handle.Id).ConfigureAwait(false);
        }

        /// <summary>
        /// Opens a file from either the version 3-4 flag word or the version 5+ access mask and
        /// flag word. Each part is checked in turn, and the first bad part gets a status reply. The
        /// file is then opened through fileSystem and registered as a handle.
        /// </summary>
        private async Task ProcessOpenAsync(SshPacketBuffer packet, int requestId)
        {
            string path = ReadPath(packet);
            OpenModeKind openMode;
            NodeContentAccess accessMode;
            bool isAppend;
            bool isTextMode;

            if (protocolVersion <= 4)
            {
                uint openFlags = packet.ReadUInt32();
                // Only the low seven flag bits are understood; for example, 0x80 is refused as
                // unsupported.
                if ((openFlags & ~127u) != 0u)
                {
                    await SendStatusAsync(requestId, SftpStatusCode.Failure, "Unsupported file open mode.").ConfigureAwait(false);
                    return;
                }
                SftpOpenFlags flags = (SftpOpenFlags)openFlags;

                openMode = GetOpenMode(flags);
                if (openMode == default(OpenModeKind))
                {
                    await SendStatusAsync(requestId, SftpStatusCode.Failure, "Invalid file open mode.").ConfigureAwait(false);
                    return;
                }

                accessMode = GetAccessMode(flags);
                if (accessMode == default(NodeContentAccess))
                {
                    await SendStatusAsync(requestId, SftpStatusCode.Failure, "Invalid file access mode.").ConfigureAwait(false);
                    return;
                }

                isAppend = (flags & SftpOpenFlags.Append) != 0;
                isTextMode = (flags & SftpOpenFlags.Text) != 0;
            }
            else
            {
                int access = packet.ReadInt32();
                int openFlags = packet.ReadInt32();
                isAppend = (openFlags & AppendDataFlag) != 0;
                isTextMode = (openFlags & TextModeFlag) != 0;

                // Append and attribute-access bits are accepted but dropped, and what remains must
                // fit ReadWriteAccess. Example: access 0x181, read plus both attribute bits,
                // becomes 1.
                access &= ~AppendAccess;
                access &= ~(ReadAttributesAccess | WriteAttributesAccess);
                if ((access & ~ReadWriteAccess) != 0)
                {
                    await SendStatusAsync(requestId, SftpStatusCode.Failure, "Unsupported file access mode.").ConfigureAwait(false);
                    return;
                }
                accessMode = (NodeContentAccess)access;

                // Example: openFlags 0x0A has AppendDataFlag set and low bits 2, giving
                // disposition 3 and isAppend true. Low bits of 5, 6 or 7 give 6 to 8 and are
                // refused.
                int disposition = 1 + (openFlags & AccessDispositionMask);
                if (disposition < 1 || disposition > 5)
                {
                    await SendStatusAsync(requestId, SftpStatusCode.Failure, "Invalid file open mode.").ConfigureAwait(false);
                    return;
                }
                openMode = (OpenModeKind)disposition;

                // Atomic append is accepted only together with plain append.
                if ((openFlags & AppendDataAtomicFlag) != 0 && (openFlags & AppendDataFlag) == 0)
                {
                    await SendStatusAsync(requestId, SftpStatusCode.Failure, "Atomic append not supported.").ConfigureAwait(false);
                    return;
                }

                if ((openFlags & (BlockReadFlag | BlockWriteFlag | BlockDeleteFlag)) != 0)
                {
                    await SendStatusAsync(requestId, SftpStatusCode.Failure, "File locks not supported.").ConfigureAwait(false);
                    return;
                }
            }

            new SftpAttributes(packet, protocolVersion);
            string fullPath = GetFullPath(path);
            IAsyncFileServerFile file = fileSystem.OpenFileAsync(fullPath, openMode, accessMode);
            HandleInfo handle = AddHandle(fullPath, null, file, isAppend, isTextMode);
            if (handle == null)
            {
                await file.CloseAsync(false).ConfigureAwait(false);
                throw new SftpProtocolException("SFTP subsystem already closed.");
            }

            await SendHandleAsync(requestId, handle.Id).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes the handle from the table before closing it, so the id cannot be used while the
        /// close is awaited. OK is sent only after the close succeeds.
        /// </summary>
        private async Task ProcessCloseAsync(SshPacketBuffer packet, int requestId)
        {
            HandleInfo handle = await GetHandleAsync(packet, requestId, true).ConfigureAwait(false);
            if (handle == null)
            {
                return;
            }
            await handle.CloseAsync(true).ConfigureAwait(false);
            await SendOkAsync(requestId).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads straight into a pooled reply buffer, after a 13-byte header gap, looping over
        /// short reads until the capped request is filled or end of file. Example: a request for
        /// 100000 bytes is capped at 65536; if the file yields 1000 bytes and then 0, total is
        /// 1000.
        /// </summary>
        private async Task ProcessReadAsync(SshPacketBuffer packet, int requestId)
        {
            HandleInfo handle = await GetFileHandleAsync(packet, requestId).ConfigureAwait(false);
            if (handle == null)
            {
                return;
            }
            IAsyncFileServerFile file = handle.FileHandle;
            if (handle.IsAppend)
            {
                await SendStatusAsync(requestId, SftpStatusCode.Failure, "Cannot read in append mode.").ConfigureAwait(false);
                return;
            }

            long offset = await ReadOffsetAsync(packet, requestId).ConfigureAwait(false);
            if (offset < 0L)
            {
                return;
            }

            int requested = packet.ReadInt32();
            int remaining = Math.Min(requested, MaxReadBlockSize);
            int total = 0;
            bool endOfFile = false;
            bool completed = false;
            SshPacketBuffer response = null;
            byte[] buffer = null;
            try
            {
                // Text-mode handles never seek, so their offsets are ignored.
                if (!handle.IsTextMode && offset != handle.Position)
                {
                    handle.Position = file.Seek(FileSeekOrigin.Begin, offset);
                }

                // EnsureCapacity is asked for 13 plus the capped count, so the reads can write into the
                // packet's own array from offset 13.
                response = packetPool.GetPacket();
                response.EnsureCapacity(13 + remaining);
                buffer = response.GetBuffer();

                while (remaining > 0)
                {
                    int read = await file.ReadAsync(buffer, 13 + total, remaining).ConfigureAwait(false);
                    if (read < 0 || read > remaining)
                    {
                        throw new SftpProtocolException("Invalid read result.");
                    }
                    if (read == 0)
                    {
                        endOfFile = true;
                        break;
                    }

                    handle.Position += read;
                    remaining -= read;
                    total += read;
                }
                completed = true;
            }
            finally
            {
                if (!completed)
                {
                    handle.Position = null;
                }
            }

            // End of file is reported as a status only when nothing was read; bytes already read
            // are returned even when end of file followed them.
            if (endOfFile && total == 0)
            {
                response.Dispose();
                await SendStatusAsync(requestId, SftpStatusCode.Eof, "End of file.").ConfigureAwait(false);
                return;
            }

            // Fills the header in place. The length field at offset 0 counts everything after
            // itself (total + 9 for type, request id and data length); the type byte goes at 4,
            // the request id at 5 and the data length at 9. For 1000 bytes it writes 1009 and sets
            // the packet length to 1013.
            ByteArrayHelper.WriteUInt32BigEndian(buffer, 0, total + 9);
            buffer[4] = (byte)SftpPacketType.Data;
            ByteArrayHelper.WriteUInt32BigEndian(buffer, 5, requestId);
            ByteArrayHelper.WriteUInt32BigEndian(buffer, 9, total);
            response.Length = 13 + total;
            await EnqueueSendAsync(response).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the data of a write request at the given offset and replies OK once every byte is
        /// written.
        /// </summary>
        private async Task ProcessWriteAsync(SshPacketBuffer packet, int requestId)
        {
            HandleInfo handle = await GetFileHandleAsync(packet, requestId).ConfigureAwait(false);
            if (handle == null)
            {
                return;
            }
            IAsyncFileServerFile file = handle.FileHandle;

            long offset = await ReadOffsetAsync(packet, requestId).ConfigureAwait(false);
            if (offset < 0L)
            {
                return;
            }

            // The declared data length must equal the bytes left after the read position Position.
            // For a 1040-byte packet at position 40 it must be 1000; anything else is answered as
            // a badly formed packet.
            int length = packet.ReadInt32();
            int start = packet.Position;
            if (length != packet.Length - start)
            {
                await SendStatusAsync(requestId, SftpStatusCode.BadMessage, "Badly formed packet received.").ConfigureAwait(false);
                return;
            }

            bool completed = false;
            try
            {
                // Append handles ignore the client's offset and always reposition with
                // FileSeekOrigin.End; text-mode handles never seek.
                if (handle.IsAppend)
                {
                    handle.Position = file.Seek(FileSeekOrigin.End, 0L);
                }
                else if (!handle.IsTextMode && offset != handle.Position)
                {
                    handle.Position = file.Seek(FileSeekOrigin.Begin, offset);
                }

                // The data is sliced out of the packet's buffer without copying. A contiguous
                // slice is written in one call, and a composite one is written segment by segment.
                ArraySequence<byte> buffer = packet.GetSegment();
                ArraySequence<byte> data = buffer.Slice(start, length);
                if (!data.IsEmpty)
                {
                    if (data.IsSingleSegment)
                    {
                        await file.WriteAsync(data.SegmentArray, data.SegmentOffset, data.Count).ConfigureAwait(false);
                        handle.Position += data.Count;
                    }
                    else
                    {
                        await WriteSegmentsAsync(data, file, handle).ConfigureAwait(false);
                    }
                }
                completed = true;
            }
            finally
            {
                if (!completed)
                {
                    handle.Position = null;
                }
            }

            await SendOkAsync(requestId).ConfigureAwait(false);
        }

        /// <summary>
        /// Walks a composite buffer depth first, writing each contiguous segment in order and
        /// advancing Position after each write. If one write fails, ProcessWriteAsync clears
        /// Position.
        /// </summary>
        private static async Task WriteSegmentsAsync(ArraySequence<byte> data, IAsyncFileServerFile file, HandleInfo handle)
        {
            foreach (ArraySequence<byte> segment in data.Parts)
            {
                if (segment.IsSingleSegment)
                {
                    await file.WriteAsync(segment.SegmentArray, segment.SegmentOffset, segment.Count).ConfigureAwait(false);
                    handle.Position += segment.Count;
                }
                else
                {
                    await WriteSegmentsAsync(segment, file, handle).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Returns the next batch of entries from a directory handle. Items come from repeated
        /// Read calls until it returns null; when a call yields no entries at all, an
        /// end-of-directory status is sent.
        /// </summary>
        private async Task ProcessReadDirAsync(SshPacketBuffer packet, int requestId)
        {
            HandleInfo handle = await GetHandleAsync(packet, requestId, false).ConfigureAwait(false);
            if (handle == null)
            {
                return;
            }

            IFileServerDirectory directory = handle.ItemHandle as IFileServerDirectory;
            if (directory == null)
            {
                await SendStatusAsync(requestId, SftpStatusCode.Failure, "Not a directory handle.").ConfigureAwait(false);
                return;
            }

            // One timestamp is shared by every long name in the batch.
            DateTime now = DateTime.Now;
            List<SftpNameEntry> entries = new List<SftpNameEntry>(MaxNamesPerResponse);
            SftpNameReply response = new SftpNameReply(entries);
            int size = 0;
            // The loop stops when the listing ends, when the summed entry sizes reach 16384, or
            // when the count passes MaxNamesPerResponse.
            do
            {
                FilesystemItem item = directory.Read();
                if (item == null)
                {
                    break;
                }
                SftpNameEntry entry = CreateNameEntry(item, now);
                entries.Add(entry);
                size += entry.EstimatedSize;
            }
            while (entries.Count <= MaxNamesPerResponse && size < 16384);

            if (entries.Count > 0)
            {
                await SendPacketAsync(requestId, response).ConfigureAwait(false);
            }
            else
            {
                await SendStatusAsync(requestId, SftpStatusCode.Eof, "End of directory.").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Handles requests whose first field is a path. Most map to one fileSystem call and answer
        /// OK. RealPath replies with a name entry for the resolved path, and the symlink types and
        /// failed checks send their own status and return.
        /// </summary>
        private async Task ProcessPathRequestAsync(SshPacketBuffer packet, int requestId, SftpPacketType type)
        {
            string path = ReadPath(packet);
            path = GetFullPath(path);
            switch (type)
            {
                case SftpPacketType.SetStat:
                    {
                        // If the path is open as a handle, the attributes go through that handle,
                        // which also clears its cached position.
                        FilesystemItem info = ToItemInfo(new SftpAttributes(packet, protocolVersion));
                        HandleInfo handle = FindHandleByPath(path);
                        if (handle != null)
                        {
                            handle.SetAttributes(info);
                        }
                        else
                        {
                            fileSystem.SetItemInfo(path, info);
                        }
                        break;
                    }
                case SftpPacketType.Remove:
                    fileSystem.DeleteFile(path);
                    break;
                case SftpPacketType.MkDir:
                    {
                        FilesystemItem info = ToItemInfo(new SftpAttributes(packet, protocolVersion));
                        // Attribute requests setting any FilesystemItemFields.Length bit are refused before
                        // anything is created.
                        if ((info.Fields & FilesystemItemFields.Length) != 0)
                        {
                            await SendStatusAsync(requestId, SftpStatusCode.Failure, "Cannot set specified flags.").ConfigureAwait(false);
                            return;
                        }
                        fileSystem.CreateDirectory(path);
                        break;
                    }
                case SftpPacketType.RmDir:
                    fileSystem.RemoveDirectory(path);
                    break;
                case SftpPacketType.RealPath:
                    await SendPacketAsync(requestId, new SftpNameReply(new SftpNameEntry(protocolVersion, path))).ConfigureAwait(false);
                    return;
                case SftpPacketType.Rename:
                    {
                        string newPath = ReadPath(packet);
                        newPath = GetFullPath(newPath);
                        // Version 5+ rename flags. With RenameNative set, the rename proceeds
                        // without further checks; otherwise unknown bits are refused and, unless
                        // RenameOverwrite is set, an existing target is refused. Example: flags 1
                        // may replace a target, flags 0 may not, and flags 2 is refused. Lower
                        // versions rename without these checks.
                        if (protocolVersion >= 5)
                        {
                            uint flags = packet.ReadUInt32();
                            if ((flags & RenameNative) == 0u)
                            {
                                if ((flags & UnsupportedRenameFlags) != 0u)
                                {
                                    await SendStatusAsync(requestId, SftpStatusCode.OpUnsupported, "Unsupported rename flag.").ConfigureAwait(false);
                                    return;
                                }
                                if ((flags & RenameOverwrite) == 0u && fileSystem.GetItemInfo(newPath) != null)
                                {
                                    await SendStatusAsync(requestId, SftpStatusCode.FileAlreadyExists, "Already exists.").ConfigureAwait(false);
                                    return;
                                }
                            }
                        }
                        fileSystem.MoveFile(path, newPath);
                        break;
                    }
                case SftpPacketType.Symlink:
                    await SendStatusAsync(requestId, SftpStatusCode.Failure, "Symlinks not supported.").ConfigureAwait(false);
                    return;
                case SftpPacketType.ReadLink:
                    await SendStatusAsync(requestId, SftpStatusCode.Failure, "Not a symlink.").ConfigureAwait(false);
                    return;
                default:
                    await SendStatusAsync(requestId, SftpStatusCode.Failure, "Bad packet type.").ConfigureAwait(false);
                    return;
            }

            await SendOkAsync(requestId).ConfigureAwait(false);
        }

        /// <summary>
        /// Finds the target from a path or, for FStat, from an open handle's stored path, then
        /// replies with freshly built attributes or a not-found status.
        /// </summary>
        private async Task ProcessStatAsync(SshPacketBuffer packet, int requestId, SftpPacketType type)
        {
            string path;
            switch (type)
            {
                case SftpPacketType.LStat:
                case SftpPacketType.Stat:
                    path = ReadPath(packet);
                    path = GetFullPath(path);
                    break;
                case SftpPacketType.FStat:
                    {
                        HandleInfo handle = await GetHandleAsync(packet, requestId, false).ConfigureAwait(false);
                        if (handle == null)
                        {
                            return;
                        }
                        path = handle.Path;
                        break;
                    }
                default:
                    await SendStatusAsync(requestId, SftpStatusCode.Failure, "Bad packet type.").ConfigureAwait(false);
                    return;
            }

            // Requests from version 4 onward carry an extra flags word at this point, which is
            // read past.
            if (protocolVersion >= 4)
            {
                packet.ReadUInt32();
            }

            // A null result from GetItemInfo means the item does not exist.
            FilesystemItem item = fileSystem.GetItemInfo(path);
            if (item == null)
            {
                await SendStatusAsync(requestId, SftpStatusCode.NoSuchFile, "File not found.").ConfigureAwait(false);
                return;
            }

            SftpAttributes attributes = CreateAttributes(item);
            await SendPacketAsync(requestId, new SftpAttributesReply(attributes)).ConfigureAwait(false);
        }

        /// <summary>
        /// Applies client attributes through an open handle of either kind and answers OK.
        /// </summary>
        private async Task ProcessSetStatHandleAsync(SshPacketBuffer packet, int requestId)
        {
            HandleInfo handle = await GetHandleAsync(packet, requestId, false).ConfigureAwait(false);
            if (handle == null)
            {
                return;
            }
            FilesystemItem info = ToItemInfo(new SftpAttributes(packet, protocolVersion));
            handle.SetAttributes(info);
            await SendOkAsync(requestId).ConfigureAwait(false);
        }

        /// <summary>
        /// Flushes a file handle through LockAsync. A NotSupportedException becomes an unsupported
        /// status, and directory handles get OK without any flush.
        /// </summary>
        private async Task ProcessFsyncAsync(SshPacketBuffer packet, int requestId)
        {
            HandleInfo handle = await GetHandleAsync(packet, requestId, false).ConfigureAwait(false);
            if (handle == null)
            {
                return;
            }

            IAsyncFileServerFile file = handle.FileHandle;
            if (file != null)
            {
                bool supported;
                try
                {
                    await file.LockAsync().ConfigureAwait(false);
                    supported = true;
                }
                catch (NotSupportedException)
                {
                    supported = false;
                }

                if (!supported)
                {
                    await SendStatusAsync(requestId, SftpStatusCode.OpUnsupported, "Extended request not supported on this file system.").ConfigureAwait(false);
                    return;
                }
            }

            await SendOkAsync(requestId).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads a path string and normalizes it through SftpPathHelper.NormalizePath with resolvePathFlag;
        /// GetFullPath then applies the home directory.
        /// </summary>
        private string ReadPath(SshPacketBuffer packet)
        {
            string path = packet.ReadText();
            context.Log(LogLevel.Verbose, "Resolving path: {0}", path);
            path = SftpPathHelper.NormalizePath(path, fileSystemHelper, resolvePathFlag);
            return path;
        }

        /// <summary>
        /// Maps filesystem failure kinds to status codes. Path errors below version 4 and disk-full
        /// below version 5 fall back to NoSuchFile or Failure.
        /// </summary>
        private Task SendFilesystemErrorAsync(int requestId, FilesystemException error)
        {
            SftpStatusCode code;
            switch (error.Status)
            {
                case FilesystemExceptionStatus.FileNotFound:
                    code = SftpStatusCode.NoSuchFile;
                    break;
                case FilesystemExceptionStatus.InvalidPath:
                case FilesystemExceptionStatus.PathNotFound:
                    code = protocolVersion < 4 ? SftpStatusCode.NoSuchFile : SftpStatusCode.NoSuchPath;
                    break;
                case FilesystemExceptionStatus.AccessDenied:
                case FilesystemExceptionStatus.OperationCanceled:
                    code = SftpStatusCode.PermissionDenied;
                    break;
                case FilesystemExceptionStatus.InvalidHandle:
                    code = SftpStatusCode.InvalidHandle;
                    break;
                case FilesystemExceptionStatus.AlreadyExists:
                    code = SftpStatusCode.FileAlreadyExists;
                    break;
                case FilesystemExceptionStatus.DiskFull:
                    code = protocolVersion < 5 ? SftpStatusCode.Failure : SftpStatusCode.NoSpaceOnFilesystem;
                    break;
                default:
                    code = SftpStatusCode.Failure;
                    break;
            }
            return SendStatusAsync(requestId, code, error.Message);
        }

        /// <summary>
        /// Clients below version 4 never receive a code above OpUnsupported; any higher code is replaced
        /// with Failure.
        /// </summary>
        private Task SendStatusAsync(int requestId, SftpStatusCode code, string message)
        {
            if (protocolVersion < 4 && code > SftpStatusCode.OpUnsupported)
            {
                code = SftpStatusCode.Failure;
            }
            return SendPacketAsync(requestId, new SftpStatusReply(code, message));
        }

        /// <summary>
        /// Writes a handle reply by hand into a small pooled buffer: length 13, the type byte, the
        /// request id, a string length of 4 and the handle index, 17 bytes in all. GetHandleAsync
        /// expects exactly this 4-byte form back.
        /// </summary>
        private Task SendHandleAsync(int requestId, int handleId)
        {
            SshPacketBuffer packet = smallPacketPool.GetPacket();
            byte[] buffer = packet.GetBuffer();
            ByteArrayHelper.WriteUInt32BigEndian(buffer, 0, 13);
            buffer[4] = (byte)SftpPacketType.Handle;
            ByteArrayHelper.WriteUInt32BigEndian(buffer, 5, requestId);
            ByteArrayHelper.WriteUInt32BigEndian(buffer, 9, 4);
            ByteArrayHelper.WriteUInt32BigEndian(buffer, 13, handleId);
            packet.Length = 17;
            return EnqueueSendAsync(packet);
        }

        /// <summary>
        /// Builds the OK status reply by hand: length 19, the type byte, the request id, a zero
        /// code, a 2-byte message and an empty language string, 23 bytes in all.
        /// </summary>
        private Task SendOkAsync(int requestId)
        {
            SshPacketBuffer packet = smallPacketPool.GetPacket();
            byte[] buffer = packet.GetBuffer();
            ByteArrayHelper.WriteUInt32BigEndian(buffer, 0, 19);
            buffer[4] = (byte)SftpPacketType.Status;
            ByteArrayHelper.WriteUInt32BigEndian(buffer, 5, requestId);
            ByteArrayHelper.WriteUInt32BigEndian(buffer, 9, 0);
            ByteArrayHelper.WriteUInt32BigEndian(buffer, 13, 2);
            buffer[17] = 79;
            buffer[18] = 75;
            ByteArrayHelper.WriteUInt32BigEndian(buffer, 19, 0);
            packet.Length = 23;
            return EnqueueSendAsync(packet);
        }

        /// <summary>
        /// Serializes any reply through response.WriteTo after a zero placeholder length, the type
        /// byte and, when given, the request id; the real length is then written into bytes 1 to 3.
        /// </summary>
        private Task SendPacketAsync(int? requestId, SftpReply response)
        {
            SshPacketBuffer packet = packetPool.GetPacket();
            packet.TextEncoding = encoding;
            packet.Length = 0;
            packet.WriteInt32(0);
            packet.WriteByte((byte)response.PacketType);
            if (requestId.HasValue)
            {
                packet.WriteInt32(requestId.Value);
            }
            response.WriteTo(packet);
            // Taken after WriteTo: a large reply may have grown the packet into a new array.
            byte[] buffer = packet.GetBuffer();
            int length = packet.Length;
            // The length field excludes its own 4 bytes. Only the low three bytes are written, so
            // byte 0 keeps the zero from the placeholder; a 50-byte packet gets 46.
            length -= 4;
            buffer[1] = (byte)(length >> 16 & 255);
            buffer[2] = (byte)(length >> 8 & 255);
            buffer[3] = (byte)(length & 255);
            return EnqueueSendAsync(packet);
        }

        /// <summary>
        /// Queues a finished packet for the send loop. When sending is throttled, it first waits
        /// for a free slot. The wait uses sendLoopCts, so once the send loop is cancelled, a
        /// waiting producer fails with OperationCanceledException and its packet is not sent.
        /// </summary>
        private async Task EnqueueSendAsync(SshPacketBuffer packet)
        {
            if (sendSlots != null)
            {
                try
                {
                    context.Log(LogLevel.Debug, "Sftp.InitiateSendAsync will wait for slot in send queue.");
                    await sendSlots.WaitAsync(sendLoopCts.Token).ConfigureAwait(false);
                    context.Log(LogLevel.Debug, "Sftp.InitiateSendAsync acquired slot in send queue.");
                }
                catch (OperationCanceledException)
                {
                    context.Log(LogLevel.Debug, "Waiting for slot in Sftp.InitiateSendAsync canceled. Data ({0} bytes) not sent.", packet.Length);
                    throw;
                }
                catch (Exception ex)
                {
                    context.Log(LogLevel.Error, "Waiting for slot in Sftp.InitiateSendAsync failed with exception: {0}. Data ({1} bytes) not sent.", ex, packet.Length);
                    throw;
                }
            }

            await sendDataQueue.AddAsync(packet).ConfigureAwait(false);
        }

        /// <summary>
        /// Takes packets from sendDataQueue and writes each one fully to the channel, looping over
        /// partial writes, then releases and disposes the packet. Nothing is sent before started
        /// completes, and any exit leads to StopCoreAsync.
        /// </summary>
        private async Task RunSendLoopAsync(CancellationToken cancellationToken)
        {
            CancellationToken token = cancellationToken;
            ArraySequence<SshPacketBuffer>? pending = null;
            try
            {
                await started.Task.ConfigureAwait(false);
                context.Log(LogLevel.Debug, "Sftp.RunSendDataLoop started.");
                SshPacketBuffer packet = null;
                ArraySequence<byte> data = ArraySequence<byte>.Empty;
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // pending is null during normal running. After a drained cancellation it
                        // holds the leftover packets, which are then taken one by one until the
                        // list is empty.
                        if (!pending.HasValue)
                        {
                            packet = (await sendDataQueue.TakeAsync(token)).Item;
                        }
                        else
                        {
                            ArraySequence<SshPacketBuffer> remaining = pending.Value;
                            if (remaining.IsEmpty)
                            {
                                break;
                            }
                            packet = remaining[0];
                            pending = remaining.Skip(1);
                        }

                        // A slot is released as soon as a packet leaves the queue, not after it is
                        // sent, so a producer can queue the next packet while this one is being
                        // written.
                        if (sendSlots != null)
                        {
                            sendSlots.Release();
                        }

                        ArraySequence<byte> buffer = packet.GetSegment();
                        data = buffer.Slice(0, packet.Length);
                        int count = data.Count;
                        if (context.IsLogEnabled(LogLevel.Verbose))
                        {
                            context.Log(LogLevel.Verbose, "Sftp.RunSendDataLoop. Sending {0} bytes.", count);
                        }

                        // SendAsync may accept only part of the data; the rest goes out in further
                        // calls.
                        while (!data.IsEmpty)
                        {
                            int sent = await channel.SendAsync(data, token).ConfigureAwait(false);
                            data = data.Skip(sent);
                            if (context.IsLogEnabled(LogLevel.Verbose))
                            {
                                context.Log(LogLevel.Verbose, "Sftp.RunSendDataLoop. Sent {0} bytes.", sent);
                            }
                        }

                        packet.Clear();
                        packet.Dispose();
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is drained only when ChannelQueueSettings.DrainOnCancel is set, the loop's own
                        // token was cancelled and no drain is already running; in every other case
                        // it ends the loop.
                        if (!ChannelQueueSettings.DrainOnCancel)
                        {
                            throw;
                        }
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            throw;
                        }
                        if (pending.HasValue)
                        {
                            throw;
                        }

                        // Takes everything still queued. If the current packet was only partly
                        // sent, its sent prefix goes to DataWiper.Wipe, the packet is pointed at the
                        // unsent rest, and it is added to pending.
                        pending = (ArraySequence<SshPacketBuffer>)sendDataQueue.TakeAll();
                        if (!data.IsEmpty)
                        {
                            ArraySequence<byte> buffer = packet.GetSegment();
                            DataWiper.Wipe(buffer.Slice(0, packet.Length - data.Length));
                            packet.SetData(data);
                            ArraySequence<SshPacketBuffer> remaining = pending.Value;
                            pending = remaining.Append(packet);
                        }

                        if (context.IsLogEnabled(LogLevel.Debug))
                        {
                            context.Log(LogLevel.Debug, "Sftp.RunSendDataLoop canceled. Remaining send requests: {0}.", pending.Value.Length);
                        }
                        // Later sends use no token, so the drain cannot be cancelled a second
                        // time.
                        token = CancellationToken.None;
                    }
                }
            }
            catch (Exception ex)
            {
                // Counts the dropped packets for the log, taking the queue contents first if no
                // drain had started.
                if (!pending.HasValue)
                {
                    pending = (ArraySequence<SshPacketBuffer>)sendDataQueue.TakeAll();
                }
                int abandoned = pending.Value.Length;
                if (ex is OperationCanceledException)
                {
                    if (context.IsLogEnabled(LogLevel.Debug))
                    {
                        context.Log(LogLevel.Debug, "Sftp.RunSendDataLoop canceled. Abandoned send requests: {0}.", abandoned);
                    }
                }
                else if (context.IsLogEnabled(LogLevel.Debug))
                {
                    context.Log(LogLevel.Debug, "Sftp.RunSendDataLoop. Error while sending data: {0}. Abandoned send request {1}", ex, abandoned);
                }
            }

            try
            {
                // Whatever ended the loop triggers shutdown; a loop caller returns at once if
                // shutdown is already under way.
                await StopCoreAsync(StopSource.SendLoop).ConfigureAwait(false);
                context.Log(LogLevel.Debug, "Sftp.RunSendDataLoop finished.");
            }
            catch (Exception ex)
            {
                LogError("Sftp.RunSendDataLoop. Error while stopping SFTP subsystem: {0}", ex);
            }
        }

        /// <summary>
        /// Returns -1 before InitializeAsync sets the channel.
        /// </summary>
        public int Id
        {
            get
            {
                if (channel == null)
                {
                    return -1;
                }
                return channel.ChannelId;
            }
        }

        public Type OwnerType
        {
            get { return typeof(Rebex.Net.Servers.Core.SftpModule); }
        }

        public Task Started
        {
            get { return started.Task; }
        }

        public Task Stopped
        {
            get { return stopped.Task; }
        }

        public string Name
        {
            get { return SubsystemName; }
        }

        /// <summary>
        /// The current receive window, lowered by ProcessAsync and raised back by the processing loop.
        /// </summary>
        public int ReceiveWindow
        {
            get { return receiveWindow; }
        }

        public IOutgoingChannel Channel
        {
            get { return channel; }
        }

        /// <summary>
        /// Stores the channel and sets isWinScp by an ordinal prefix match on the channel's client
        /// string. Must be called before StartAsync, which refuses to run without a channel.
        /// </summary>
        public Task InitializeAsync(IOutgoingChannel channel, string name)
        {
            if (channel == null)
            {
                throw new ArgumentNullException("channel");
            }
            context.Log(LogLevel.Debug, "Sftp.InitializeAsync called.");
            this.channel = channel;
            isWinScp = channel.ClientSoftwareIdentifier.StartsWith("WinSCP", StringComparison.Ordinal);
            context.Log(LogLevel.Debug, "Sftp.InitializeAsync finished.");
            return TaskEx.CompletedTask;
        }

        /// <summary>
        /// Starts both loops, exactly once. Without a channel, both started and stopped are faulted
        /// so waiters see the error; a second call throws because started is already complete. The
        /// loops are launched before started completes, which works because each loop first awaits
        /// started.
        /// </summary>
        public Task StartAsync()
        {
            if (channel == null)
            {
                InvalidOperationException error = new InvalidOperationException(ChannelNotSetMessage);
                started.TrySetException(error);
                stopped.TrySetException(error);
                throw error;
            }
            if (started.Task.IsCompleted)
            {
                throw new InvalidOperationException(InvalidLifecycleMessage);
            }
            try
            {
                context.Log(LogLevel.Debug, "Sftp.StartAsync called.");
                processingLoopTask = TaskEx.Run(StartProcessingLoop);
                sendLoopTask = TaskEx.Run(StartSendLoop);
                started.TrySetResult(VoidResult.Value);
                context.Log(LogLevel.Debug, "Sftp.StartAsync completed.");
                return TaskEx.CompletedTask;
            }
            catch (Exception ex)
            {
                started.TrySetException(ex);
                LogError("Sftp.StartAsync method completed with error.{0}", ex);
                throw;
            }
        }

        /// <summary>
        /// Puts a chunk of channel data into receivedDataQueue and shrinks the receive window by
        /// its size; the processing loop grows it back on dequeue. Empty chunks and data arriving
        /// after stop are ignored. If queuing fails, the subsystem is stopped and ExceptionHelper.Rethrow is
        /// then called with the error.
        /// </summary>
        public Task ProcessAsync(ArraySequence<byte> data)
        {
            if (data.IsEmpty)
            {
                context.Log(LogLevel.Debug, "Sftp.ProcessAsync received empty data. Data ignored.");
                return TaskEx.Completed;
            }
            if (stopState.IsClaimed)
            {
                context.Log(LogLevel.Debug, "Sftp Stop requested. Data in Process method ignored.");
                return TaskEx.Completed;
            }

            AdjustReceiveWindow(-data.Length);
            Exception error = null;
            try
            {
                receivedDataQueue.Add(data);
            }
            catch (Exception ex)
            {
                error = ex;
                LogError("An error occurred while running Sftp.ProcessAsync method: {0}", ex);
            }

            if (error != null)
            {
                return TaskUtils.Wrap(TaskUtils.ContinueWith(TaskUtils.IgnoreExceptions(StopCoreAsync(StopSource.ProcessError)), task => ExceptionHelper.Rethrow(error)));
            }
            return TaskEx.Completed;
        }

        /// <summary>
        /// Rebuilds packets from the chunk stream. Each packet is a 4-byte length followed by that
        /// many bytes, and chunks may split or join packets in any way. An empty chunk, queued by
        /// EndOfFileAsync, ends the loop. One SshPacketBuffer is reused for all requests by pointing it at each
        /// packet's bytes.
        /// </summary>
        private async Task RunProcessingLoopAsync(CancellationToken cancellationToken)
        {
            SshPacketBuffer packet = null;
            ArraySequence<byte> data = ArraySequence<byte>.Empty;
            try
            {
                try
                {
                    await started.Task.ConfigureAwait(false);
                    HashSet<byte[]> buffers = new HashSet<byte[]>();
                    packet = new SshPacketBuffer();
                    packet.TextEncoding = encoding;
                    context.Log(LogLevel.Debug, "Sftp.RunProcessingLoopAsync started.");

                    while (true)
                    {
                        if (data.IsEmpty)
                        {
                            data = (await receivedDataQueue.TakeAsync(cancellationToken)).Item;
                            AdjustReceiveWindow(data.Length);
                            if (data.IsEmpty)
                            {
                                break;
                            }
                            await channel.AdjustWindowAsync().ConfigureAwait(false);
                            // Byte 0 of a chunk that starts a packet must be zero, because the
                            // length below is taken from bytes 1 to 3 only.
                            if (data[0] != 0)
                            {
                                throw new SftpProtocolException("Invalid SFTP packet.");
                            }
                        }

                        // Keeps appending chunks until the 4 length bytes are present; end of data
                        // at this point leaves a partial packet and ends the loop.
                        if (data.Length < 4)
                        {
                            bool endOfData = false;
                            while (data.Length < 4)
                            {
                                ArraySequence<byte> more = (await receivedDataQueue.TakeAsync(cancellationToken)).Item;
                                AdjustReceiveWindow(more.Length);
                                if (more.IsEmpty)
                                {
                                    endOfData = true;
                                    break;
                                }
                                await channel.AdjustWindowAsync().ConfigureAwait(false);
                                data = data.Concat(more);
                            }
                            if (endOfData)
                            {
                                break;
                            }
                        }

                        // Example: bytes 00 00 01 05 give 1*256 + 5 = 261, so 265 bytes are needed
                        // in total.
                        int length = data[1] * 65536 + data[2] * 256 + data[3];
                        if (length > MaxPacketLength)
                        {
                            throw new SftpProtocolException(string.Concat("Oversized SFTP packet (", length.ToString(), " bytes)."));
                        }
                        if (length < 1)
                        {
                            throw new SftpProtocolException("Undersized SFTP packet.");
                        }

                        int totalLength = length + 4;
                        // Appends chunks until the whole packet is present; data from later
                        // packets may arrive in the same chunk.
                        if (totalLength > data.Length)
                        {
                            bool endOfData = false;
                            while (totalLength > data.Length)
                            {
                                ArraySequence<byte> more = (await receivedDataQueue.TakeAsync(cancellationToken)).Item;
                                AdjustReceiveWindow(more.Length);
                                if (more.IsEmpty)
                                {
                                    endOfData = true;
                                    break;
                                }
                                await channel.AdjustWindowAsync().ConfigureAwait(false);
                                data = data.Concat(more);
                            }
                            if (endOfData)
                            {
                                break;
                            }
                        }

                        // The packet sees only the payload after the length field. A false result
                        // from ProcessRequestAsync ends the session.
                        packet.SetData(data.Slice(4, length));
                        if (!await ProcessRequestAsync(packet).ConfigureAwait(false))
                        {
                            context.Log(LogLevel.Debug, "ProcessRequestAsync in Sftp.RunProcessingLoopAsync returned false.");
                            break;
                        }

                        // The packet is detached before buffers are released, so it never points
                        // into returned arrays.
                        packet.SetData(ArraySequence<byte>.Empty);
                        ArraySequence<byte> processed = data;
                        // Drops the processed bytes; whatever remains is the start of the next
                        // packet and stays in data for the next pass.
                        data = data.Skip(totalLength);
                        bool consumed = data.IsEmpty;
                        // Arrays that are fully consumed are returned; the last array is kept when
                        // unconsumed bytes still live in it.
                        ReleaseBuffers(processed, buffers, consumed);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancelled by StopCoreAsync: chunks still queued are discarded and only
                    // counted for the log.
                    ArraySequence<byte>[] abandoned = receivedDataQueue.TakeAll();
                    if (context.IsLogEnabled(LogLevel.Debug))
                    {
                        context.Log(LogLevel.Debug, "Sftp.RunProcessingLoopAsync canceled. Abandoned items in queue: {0}. Unprocessed last packet data: {1}", abandoned.Length, data.Length);
                    }
                }
                catch (Exception ex)
                {
                    context.Log(LogLevel.Debug, "Sftp.RunProcessingLoopAsync loop failed: {0}", ex);
                    NotifyError(ex);
                }
            }
            finally
            {
                // The reused packet is disposed on every exit path, before shutdown starts.
                if (packet != null)
                {
                    packet.Dispose();
                }
            }

            try
            {
                context.Log(LogLevel.Debug, "Sftp.RunProcessingLoopAsync is ending.");
                await StopCoreAsync(StopSource.ProcessingLoop).ConfigureAwait(false);
                context.Log(LogLevel.Debug, "Sftp.RunProcessingLoopAsync finished.");
            }
            catch (Exception ex)
            {
                context.Log(LogLevel.Debug, "Sftp.RunProcessingLoopAsync failed when calling Stop: {0}", ex);
                NotifyError(ex);
            }
        }

        /// <summary>
        /// Returns the arrays under the processed data to ReceiveBufferPool.Shared through Return. When
        /// releaseLast is false, the last array is kept because the remaining data still points
        /// into it. Example: data spanning arrays A and B, with bytes of B left over, releases only
        /// A; a single contiguous array with leftovers releases nothing.
        /// </summary>
        private static void ReleaseBuffers(ArraySequence<byte> data, HashSet<byte[]> buffers, bool releaseLast)
        {
            buffers.Clear();
            if (data.IsEmpty || !releaseLast && data.IsSingleSegment)
            {
                return;
            }
            if (data.IsSingleSegment)
            {
                ReceiveBufferPool.Shared.Return(data.SegmentArray);
                return;
            }

            byte[] last = CollectBuffers(data, buffers);
            if (!releaseLast)
            {
                buffers.Remove(last);
            }
            foreach (byte[] buffer in buffers)
            {
                ReceiveBufferPool.Shared.Return(buffer);
            }
            buffers.Clear();
        }

        /// <summary>
        /// Collects the distinct non-empty arrays of a composite buffer depth first; the HashSet
        /// keeps an array from being released twice. Returns the array of the final segment even
        /// when that segment is empty.
        /// </summary>
        private static byte[] CollectBuffers(ArraySequence<byte> data, HashSet<byte[]> buffers)
        {
            byte[] last = null;
            foreach (ArraySequence<byte> segment in data.Parts)
            {
                if (segment.IsComposite)
                {
                    last = CollectBuffers(segment, buffers);
                }
                else
                {
                    if (!segment.IsEmpty)
                    {
                        buffers.Add(segment.SegmentArray);
                    }
                    last = segment.SegmentArray;
                }
            }
            return last;
        }

        /// <summary>
        /// ProcessAsync and the processing loop run on different tasks, so the update must be atomic to
        /// avoid lost changes.
        /// </summary>
        private void AdjustReceiveWindow(int delta)
        {
            Interlocked.Add(ref receiveWindow, delta);
        }

        /// <summary>
        /// Marks end of input by queuing an empty chunk, which the processing loop treats as end of
        /// stream. Before start it logs an error but still queues the chunk.
        /// </summary>
        public Task EndOfFileAsync()
        {
            context.Log(LogLevel.Debug, "Sftp.IAsyncSubSystem.EndOfFileAsync called.");
            if (!started.Task.IsCompleted)
            {
                context.Log(LogLevel.Error, "Ssh Channel EOF received in invalid state. EOF ignored.");
            }
            receivedDataQueue.Add(ArraySequence<byte>.Empty);
            return TaskEx.CompletedTask;
        }

        /// <summary>
        /// Requests shutdown from the host through StopCoreAsync.
        /// </summary>
        public Task StopAsync()
        {
            context.Log(LogLevel.Debug, "Sftp.IAsyncSubSystem.StopAsync called.");
            return TaskUtils.IgnoreExceptions(StopCoreAsync(StopSource.StopRequest));
        }

        /// <summary>
        /// Increments disposeCount, stops and releases resources through DisposeCoreAsync, then suppresses
        /// finalization.
        /// </summary>
        public async Task DisposeAsync()
        {
            context.Log(LogLevel.Debug, "Sftp.IAsyncSubSystem.DisposeAsync called.");
            Interlocked.Increment(ref disposeCount);
            await DisposeCoreAsync().ConfigureAwait(false);
            GC.SuppressFinalize(this);
            context.Log(LogLevel.Debug, "Sftp.IAsyncSubSystem.DisposeAsync finished.");
        }

        /// <summary>
        /// Stops first, so neither loop still uses the queues, sendSlots or the token sources when
        /// they are disposed.
        /// </summary>
        protected virtual async Task DisposeCoreAsync()
        {
            await StopCoreAsync(StopSource.Dispose).ConfigureAwait(false);
            if (sendSlots != null)
            {
                sendSlots.Dispose();
            }
            receivedDataQueue.Dispose();
            sendDataQueue.Dispose();
            processLoopCts.Dispose();
            sendLoopCts.Dispose();
        }

        /// <summary>
        /// Debug-only guard; Conditional("DEBUG") removes its calls from release builds.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        protected void ThrowIfDisposed()
        {
            if (disposeCount > 0)
            {
                throw new ObjectDisposedException("Sftp");
            }
        }

        /// <summary>
        /// Terminal size changes are ignored by this subsystem.
        /// </summary>
        public void SetTerminal(string terminalType, int columns, int rows)
        {
        }

        /// <summary>
        /// Wrappers that start each loop with its own token; StartAsync passes them to TaskEx.Run.
        /// </summary>
        private Task StartProcessingLoop()
        {
            return RunProcessingLoopAsync(processLoopCts.Token);
        }

        private Task StartSendLoop()
        {
            return RunSendLoopAsync(sendLoopCts.Token);
        }

        /// <summary>
        /// Its message goes back to the client as a failure status when thrown inside a request;
        /// thrown by the processing loop itself, it ends the session.
        /// </summary>
        private class SftpProtocolException : Exception
        {
            public SftpProtocolException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// One entry of the handle table. AddHandle passes either a directory ItemHandle or a
        /// FileHandle. Position caches the file pointer: 0 when opened, and null when unknown,
        /// which makes the next read or write seek.
        /// </summary>
        internal class HandleInfo
        {
            public readonly int Id;
            public readonly string Path;
            public readonly bool IsAppend;
            public readonly bool IsTextMode;
            public long? Position;
            public readonly IItemInfoTarget ItemHandle;
            public readonly IAsyncFileServerFile FileHandle;

            public HandleInfo(int id, string path, IItemInfoTarget itemHandle, IAsyncFileServerFile fileHandle, bool isAppend, bool isTextMode)
            {
                if (path == null)
                {
                    throw new ArgumentNullException("path");
                }
                // At least one handle is required; CloseAsync and SetAttributes fall back to
                // ItemHandle whenever FileHandle is null.
                if (itemHandle == null && fileHandle == null)
                {
                    throw new ArgumentException("Missing handle.");
                }
                Id = id;
                Path = path;
                ItemHandle = itemHandle;
                FileHandle = fileHandle;
                if (fileHandle != null)
                {
                    Position = 0L;
                }
                IsAppend = isAppend;
                IsTextMode = isTextMode;
            }

            /// <summary>
            /// Closes whichever handle this entry holds and passes flag through; ProcessCloseAsync
            /// uses true and shutdown uses false.
            /// </summary>
            public async Task CloseAsync(bool flag)
            {
                if (FileHandle != null)
                {
                    await FileHandle.CloseAsync(flag).ConfigureAwait(false);
                }
                else
                {
                    ItemHandle.Close(flag);
                }
            }

            /// <summary>
            /// Applies attributes through the held handle and clears Position, so the next read or
            /// write seeks explicitly.
            /// </summary>
            public void SetAttributes(FilesystemItem info)
            {
                if (FileHandle != null)
                {
                    FileHandle.SetItemInfo(info);
                }
                else
                {
                    ItemHandle.SetItemInfo(info);
                }
                Position = null;
            }
        }

        /// <summary>
        /// Who started a shutdown. StopCoreAsync uses it to avoid awaiting the calling loop and
        /// logs it when done.
        /// </summary>
        internal enum StopSource
        {
            None = 0,
            ProcessingLoop = 1,
            SendLoop = 2,
            StopRequest = 3,
            Dispose = 4,
            ProcessError = 5,
        }
    }
}
