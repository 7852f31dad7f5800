#pragma warning disable 1591
#region Using directives

using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.IO;
using Rebex.IO.FileSystem;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Net.Tls13;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
#endregion

namespace dalvino
{
    /// <summary>
    /// Has the same base list as IFastChannel plus vubff, so an implementation must also supply
    /// SendAsync and ShutdownAsync from IAsyncSender. The two read overloads take the same pair of
    /// Optional&lt;Tls13Secret&gt; arguments, once as options and once as cancel options, and differ only by
    /// the trailing direct flag.
    /// </summary>
    internal interface IAsyncChannel : ISessionChannel, IAsyncSender, coinl, IDisposable, IDisposableAsync, mwqly, vubff
    {
        Task SendMessageAsync(ChannelMessage message);
        Task WriteAllAsync(WriteBuffer buffer);
        Task ReadIntoAsync(ReadIntoBuffer buffer);
        Task<int> ReadAsync(ReadBuffer buffer, Optional<Tls13Secret> options, Optional<Tls13Secret> cancelOptions);
        Task<int> ReadDirectAsync(ReadBuffer buffer, Optional<Tls13Secret> options, Optional<Tls13Secret> cancelOptions, bool direct);
        Task<DataWaitResult> WaitForDataAsync();
        Task WaitForDataOrEndAsync(Optional<Tls13Secret> options);
    }
    internal enum StateKind: int
    {
        Value0=0,
        Value1=1,
        Value2=2
    }
    /// <summary>
    /// Values go in and come out as object, so a caller casts what GetValue returns to the type it
    /// stored, and value types are boxed when stored.
    /// </summary>
    internal interface IEnvironment
    {
        object GetValue(string key);
        void SetValue(string key, object value);
    }

    /// <summary>
    /// Slouží k předání informací o používaném SshAuthenticationAgent
    /// </summary>
    internal interface IAgentConnection : IDisposable
    {
        /// <summary>
        /// Close is declared separately from the Dispose inherited from IDisposable, and Read and
        /// Write each report an int for a transfer through ArraySequence&lt;byte&gt;.
        /// </summary>
        void Open(SshAuthenticationAgentType type, int handle);
        void Close();
        int Read(ArraySequence<byte> buffer);
        int Write(ArraySequence<byte> buffer);
    }
    /// <summary>
    /// Each named member is a single bit, and All is exactly their union: 1+2+4+32+512+1024 = 1575.
    /// A new flag added without updating All is not covered by All.
    /// </summary>
    [Flags]
    internal enum FeatureFlags: int
    {
        Feature1=1,
        Feature2=2,
        Feature4=4,
        Feature32=32,
        Feature512=512,
        Feature1024=1024,
        All=1575
    }
    /// <summary>
    /// A mutable struct with public fields: copying it copies the name and the three array
    /// references, not the array contents, so both copies share the same byte arrays.
    /// </summary>
    internal struct NamedKeyData
    {
        public string Name;
        public byte[] First;
        public byte[] Second;
        public byte[] Third;
    }
    /// <summary>
    /// SSH message numbers. Several names share a number: 30 and 31 are reused by each key exchange
    /// method, and 60 and 61 by each user authentication method, because the protocol ties their
    /// meaning to the negotiated method. A switch on this enum cannot have two cases for 30, and
    /// ToString on 30 may return any of the names that share it.
    /// </summary>
    internal enum SshMessageNumber: byte
    {
        Disconnect=1,
        Ignore=2,
        Unimplemented=3,
        Debug=4,
        ServiceRequest=5,
        ServiceAccept=6,
        ExtInfo=7,
        KexInit=20,
        NewKeys=21,
        KexDhInit=30,
        KexDhReply=31,
        /// <summary>
        /// Reuses 30 and 31 from KexDhInit and KexDhReply, so only the negotiated key exchange
        /// method, not this byte, tells group exchange apart from plain Diffie-Hellman.
        /// </summary>
        KexDhGexRequestOld=30,
        KexDhGexGroup=31,
        KexDhGexInit=32,
        KexDhGexReply=33,
        KexDhGexRequest=34,
        KexEcdhInit=30,
        KexEcdhReply=31,
        KexHybridInit=30,
        KexHybridReply=31,
        UserAuthRequest=50,
        UserAuthFailure=51,
        UserAuthSuccess=52,
        UserAuthBanner=53,
        /// <summary>
        /// Four names share 60, across public key, password, keyboard-interactive and GSSAPI
        /// authentication; the authentication method in progress decides which one applies.
        /// </summary>
        UserAuthPkOk=60,
        UserAuthPasswdChangeReq=60,
        UserAuthInfoRequest=60,
        UserAuthInfoResponse=61,
        UserAuthGssapiResponse=60,
        UserAuthGssapiToken=61,
        UserAuthGssapiExchangeComplete=63,
        UserAuthGssapiError=64,
        UserAuthGssapiErrTok=65,
        UserAuthGssapiMic=66,
        GlobalRequest=80,
        RequestSuccess=81,
        RequestFailure=82,
        ChannelOpen=90,
        ChannelOpenConfirmation=91,
        ChannelOpenFailure=92,
        ChannelWindowAdjust=93,
        ChannelData=94,
        ChannelExtendedData=95,
        ChannelEof=96,
        ChannelClose=97,
        ChannelRequest=98,
        ChannelSuccess=99,
        ChannelFailure=100,
    }
    /// <summary>
    /// Stored as a byte so that it maps one to one onto a one-byte field; a byte other than 0 or 1
    /// still casts to this type but has no name.
    /// </summary>
    internal enum ByteSwitch: byte
    {
        Off=0,
        On=1,
    }
    /// <summary>
    /// The same return type KeyInfo is produced from a default, from a Rebex PKCS PrivateKeyInfo or
    /// from a PublicKeyInfo.
    /// </summary>
    internal interface IKeyInfoFactory
    {
        KeyInfo CreateDefault();
        KeyInfo FromPrivateKeyInfo(PrivateKeyInfo privateKeyInfo);
        KeyInfo FromPublicKeyInfo(PublicKeyInfo publicKeyInfo);
    }
    /// <summary>
    /// Default is 111 = 1+2+4+8+32+64, so it sets every named option except Option16. Default &amp;
    /// Option16 is 0, so turning Option16 on needs an explicit OR.
    /// </summary>
    [Flags]
    internal enum OptionFlags: int
    {
        Option1=1,
        Option2=2,
        Option4=4,
        Option8=8,
        Option16=16,
        Option32=32,
        Option64=64,
        Default=111
    }
    /// <summary>
    /// DetachAsync takes no argument, so the target given to AttachAsync is held by the
    /// implementation between the two calls.
    /// </summary>
    internal interface IAsyncTarget
    {
        Task AttachAsync(object target);
        Task DetachAsync();
    }
    internal enum EccKeyBlobMagic: int
    {
        None=0,
        EcsPrefix=1162040064,
        EckPrefix=1162038016,
        EcdsaPublicGeneric=1162036304,
        EcdsaPrivateGeneric=1162036310,
        EcdhPublicGeneric=1162038096,
        EcdhPrivateGeneric=1162038102,
        EcdPrefix=1162036224,
        EckTag=4539211,
    }
    /// <summary>
    /// Taken by the second IChannelManager.OpenChannel overload; None is the zero value that
    /// default(OpenOptions) also produces.
    /// </summary>
    [Flags]
    internal enum OpenOptions: int
    {
        None=0,
        Value1=1,
    }
    internal enum ResultKind: int
    {
        Value0=0,
        Value1=1,
        Value2=2,
        Value3=3,
        Value4=4,
        Value5=5,
    }
    /// <summary>
    /// Has the same Sign and Verify shape as IHashSignatureProvider, which adds Supports so that a
    /// caller can test an SigningHashAlgorithm first. Sign takes data, while Verify takes a hash and the signature
    /// to check.
    /// </summary>
    internal interface IHashSigner
    {
        byte[] Sign(byte[] data, SigningHashAlgorithm hashAlgorithm);
        bool Verify(byte[] hash, byte[] signature, SigningHashAlgorithm hashAlgorithm);
    }
    internal enum ModeKind: int
    {
        Value0=0,
        Value1=1,
        Value2=2,
    }
    /// <summary>
    /// The enum starts at 1, so default(CommandKind), which is 0, matches no member; the same holds
    /// for OperationKind, CipherModeKind, PairKind and OpenModeKind.
    /// </summary>
    internal enum CommandKind: int
    {
        Value1=1,
        Value2=2,
        Value3=3,
        Value4=4,
        Value5=5,
        Value6=6,
        Value7=7,
        Value8=8,
        Value9=9,
        Value10=10,
        Value11=11,
        Value12=12,
        Value13=13,
        Value14=14,
        Value15=15,
        Value16=16,
        Value17=17,
        Value18=18,
        Value19=19,
        Value20=20,
    }
    /// <summary>
    /// Both overloads take the payload, a TlsRecordType, the cipher and the mode; the versioned
    /// form also takes the TlsWireVersion to write, so a caller can choose the version for each
    /// record.
    /// </summary>
    internal interface IRecordEncoder
    {
        Result<EncodedRecord> EncodeRecord(ArraySequence<byte> data, TlsRecordType recordType, Optional<Tls13RecordReader> cipher, RecordEncodingMode mode);
        Result<EncodedRecord> EncodeVersionedRecord(ArraySequence<byte> data, TlsRecordType recordType, TlsWireVersion version, Optional<Tls13RecordReader> cipher, RecordEncodingMode mode);
    }
    /// <summary>
    /// Matches, member for member, the shape of .NET's SymmetricAlgorithm (Key, IV, KeySize,
    /// LegalKeySizes, encryptor and decryptor overloads, GenerateKey, GenerateIV), and its factory
    /// methods return standard ICryptoTransform objects.
    /// </summary>
    internal interface ISymmetricCipher
    {
        byte[] Key { get; set; }
        byte[] IV { get; set; }
        int KeySize { get; set; }
        KeySizes[] LegalKeySizes { get; }
        ICryptoTransform CreateEncryptor();
        ICryptoTransform CreateEncryptor(byte[] key, byte[] iv);
        ICryptoTransform CreateDecryptor();
        ICryptoTransform CreateDecryptor(byte[] key, byte[] iv);
        void GenerateKey();
        void GenerateIV();
    }
    internal enum ReservedByte: byte
    {
        Value0=0,
    }
    /// <summary>
    /// The transport parameter is ISessionChannel, which IAsyncChannel and IFastChannel both implement, so
    /// either kind of channel can be passed in as the transport for a new one.
    /// </summary>
    internal interface IChannelFactory : IDisposableAsync
    {
        ChannelHandle CreateChannel(ISessionChannel transport, int bufferSize, ResourceOwner owner, ChannelUri uri);
    }
    /// <summary>
    /// Items go in through Add or AddAsync. TakeAsync is the only member that removes an item and
    /// the only one that takes a CancellationToken, so that token is how this contract lets a
    /// caller end a pending take.
    /// </summary>
    internal interface IAsyncQueue<T> : IDisposable
    {
        void Add(T item);
        Task AddAsync(T item);
        Task<T> TakeAsync(CancellationToken cancellationToken);
        T[] ToArray();
    }
    /// <summary>
    /// CreateTransform returns the SshPacketBuffer that ITransformSink.SetTransform accepts. The IDisposable
    /// base puts disposal on whoever holds the key state.
    /// </summary>
    internal interface IKeyState : IDisposable
    {
        CipherAlgorithmInfo Algorithm { get; }
        SshPacketBuffer CreateTransform();
        ArraySequence<byte> Key { get; }
        ArraySequence<byte> IV { get; }

    }
    /// <summary>
    /// C# allows an int to be cast to any enum, so these constants carry the raw values 9 and 10 as
    /// AsymmetricKeyAlgorithmId and compare equal to any member with the same number.
    /// </summary>
    internal static class ExtraAsymmetricAlgorithms
    {
        public const AsymmetricKeyAlgorithmId Algorithm9=(AsymmetricKeyAlgorithmId)9;
        public const AsymmetricKeyAlgorithmId Algorithm10=(AsymmetricKeyAlgorithmId)10;
    }
    /// <summary>
    /// Every method takes raw key bytes and the same PrimitiveParameters parameters. The updater and finalizer
    /// both extend IKeyedHash, and the DSA and ElGamal verifiers declared here return int from Verify,
    /// not bool.
    /// </summary>
    internal interface IPrimitiveFactory
    {
        IKeyedHashFinalizer CreateFinalizer(byte[] key, PrimitiveParameters parameters);
        IKeyedHashUpdater CreateUpdater(byte[] key, PrimitiveParameters parameters);
        IDsaVerifier CreateDsaVerifier(byte[] key, PrimitiveParameters parameters);
        IElGamalVerifier CreateElGamalVerifier(byte[] key, PrimitiveParameters parameters);
    }
    /// <summary>
    /// Lookups are keyed by StandardCipherSuite: IsSupported answers for one suite and
    /// GetSupportedSuites lists them. Both TLS cipher factories inherit these lookups.
    /// </summary>
    internal interface ICipherSuiteProvider : IDisposable
    {
        KeyAlgorithmInfo GetCipherInfo(StandardCipherSuite suite);
        bool IsSupported(StandardCipherSuite suite);
        IVAlgorithmInfo GetHashInfo(StandardCipherSuite suite);
        KeyDerivationInfo GetKeyDerivation(StandardCipherSuite suite);
        CipherAlgorithmInfo GetAlgorithm(StandardCipherSuite suite);
        ArraySequence<StandardCipherSuite> GetSupportedSuites();
    }
    [Flags]
    internal enum ExtraFlags: int
    {
        None=0,
        Value1=1,
    }
    /// <summary>
    /// GetOption&lt;T&gt; returns the type of defaultValue, so one call names both the fallback and
    /// the expected type. TryExecute returns a bool and sets both resultCode and operation.
    /// </summary>
    internal interface IServerContext : Rebex.Net.Servers.ServerTools.ILogWriter
    {
        T GetOption<T>(ShellEnvironmentValue key, T defaultValue);
        int ReadTimeout { get; }
        int WriteTimeout { get; }
        int IdleTimeout { get; }
        int BufferSize { get; }
        int MaxConnections { get; }
        int MaxLineLength { get; }
        bool IsSecure { get; }
        LogLevel MinimumLogLevel { get; }
        /// <summary>
        /// Returns IFileStreamProvider, which extends IFileSystemProvider, so the result can be
        /// used wherever ISessionContext.FileSystem's type is expected.
        /// </summary>
        IFileStreamProvider GetFileSystem();
        string GetGreeting();
        object Tag { get; }
        string ServerName { get; }
        string RootPath { get; }
        bool TryExecute(ISessionContext session, IReplyWriter writer, string command, CommandArguments state, out int resultCode, out IPendingOperation operation);
        System.Text.Encoding GetEncoding();
        void ReportError(IOutgoingChannel source, Exception error);
        bool IsLogEnabled(LogLevel level);
        void Log(LogLevel level, string message);
        /// <summary>
        /// Calls with one to three arguments bind to these fixed overloads and avoid allocating the
        /// array that the params overload needs; IsLogEnabled lets a caller check a level before
        /// building arguments.
        /// </summary>
        void Log(LogLevel level, string format, object arg0);
        void Log(LogLevel level, string format, object arg0, object arg1);
        void Log(LogLevel level, string format, object arg0, object arg1, object arg2);
        void Log(LogLevel level, string format, params object[] args);
        // The session file system logs through the same writer.
        void Rebex.Net.Servers.ServerTools.ILogWriter.Write(LogLevel level, string format, params object[] args) => Log(level, format, args);
        bool Rebex.Net.Servers.ServerTools.ILogWriter.IsEnabled(LogLevel level) => IsLogEnabled(level);
    }
    /// <summary>
    /// Initialize takes the key as a slice of an array (offset and length) together with
    /// ProcessFlags; Process returns an int per call, and Finish returns an int without taking
    /// input.
    /// </summary>
    internal interface ICipherEngine
    {
        CipherModeKind Mode { get; }
        void Initialize(byte[] key, int offset, int length, ProcessFlags flags);
        int Process(byte[] buffer, int offset, int count);
        int Finish();
    }
    internal interface IStatusSource
    {
        SourceStatus Status { get; }

    }
    /// <summary>
    /// Extends ISequenceNumberSource, so the same counter can go to IAeadCipher.SetSequence and to
    /// IHandshakeProcessor.Process. Next returns ulong, giving a 64-bit counting range.
    /// </summary>
    internal interface ISequenceCounter : ISequenceNumberSource
    {
        ulong Next();
    }
    /// <summary>
    /// Values are not contiguous: 2 and 7 to 14 have no name, so those ints cast to values without
    /// names, and Enum.GetValues returns only the seven listed.
    /// </summary>
    internal enum LevelKind: int
    {
        Value0=0,
        Value1=1,
        Value3=3,
        Value4=4,
        Value5=5,
        Value6=6,
        Value15=15,
    }
    /// <summary>
    /// SetItemInfo takes the FilesystemItem type that IFileSystemProvider.GetItemInfo returns and SetItemInfo
    /// accepts, so item details pass between them without conversion.
    /// </summary>
    internal interface IItemInfoTarget
    {
        void Close(bool closeRequested);
        void SetItemInfo(FilesystemItem info);
    }
    /// <summary>
    /// Two-byte TLS named group numbers; the five groups run in sequence from 256 (0x0100) to 260
    /// (0x0104).
    /// </summary>
    internal enum FfdheGroup: ushort
    {
        None=0,
        Ffdhe2048=256,
        Ffdhe3072=257,
        Ffdhe4096=258,
        Ffdhe6144=259,
        Ffdhe8192=260,
    }
    /// <summary>
    /// Position has a setter, so a reader can move back and read again. The typed readers follow
    /// SSH wire types (boolean, uint32, uint64, string, mpint, name-list), and the Segment readers
    /// return ArraySequence&lt;byte&gt; where their counterparts return byte[].
    /// </summary>
    internal interface IPacketReader : IDisposable
    {
        int Length { get; }
        int Position { get; set; }
        void Skip(int length);
        byte ReadByte();
        void Read(byte[] buffer, int startIndex, int length);
        byte[] ReadBytes(int length);
        ArraySequence<byte> ReadSegment(int length);
        byte[] ReadToEnd();
        bool ReadBoolean();
        long ReadInt64();
        ulong ReadUInt64();
        int ReadInt32();
        uint ReadUInt32();
        short ReadInt16();
        ushort ReadUInt16();
        byte[] ReadBinary();
        string ReadString();
        string ReadAsciiString();
        string[] ReadNameList();
        byte[] ReadMpint();
        string ReadUtf8String();
        ArraySequence<byte> ReadBinarySegment();
        ArraySequence<byte> ReadMpintSegment();
        ArraySequence<byte> ReadInto(ArraySequence<byte> data);
    }
    internal enum PhaseKind: int
    {
        Value0=0,
        Value1=1,
        Value2=2,
        Value3=3,
    }
    /// <summary>
    /// Takes one handshake message with a context, a Optional&lt;IRecordProtectionReader&gt; reader
    /// (ITls12CipherFactory.CreateReader returns IRecordProtectionReader) and the shared ISequenceCounter.
    /// </summary>
    internal interface IHandshakeProcessor
    {
        Result<HandshakeResult> Process(ArraySequence<byte> message, Optional<HandshakeContext> context, Optional<IRecordProtectionReader> reader, ISequenceCounter sequence);
    }
    internal enum RoleKind: int
    {
        Value0=0,
        Value1=1,
        Value2=2,
    }
    /// <summary>
    /// Bit21 is 2097152 = 1 &lt;&lt; 21 and Bit22 is 4194304 = 1 &lt;&lt; 22; as single bits cast
    /// onto SshOptions, they can be OR-ed with its members.
    /// </summary>
    internal static class ExtraSshOptions
    {
        public const SshOptions Bit21=(SshOptions)2097152;
        public const SshOptions Bit22=(SshOptions)4194304;
    }
    /// <summary>
    /// Each operation has a plain form and a From form that also takes a SegmentPool pool. The Cleared
    /// variants have the same parameters as the plain ones, and every allocation takes an ResourceOwner
    /// owner.
    /// </summary>
    internal interface ISegmentAllocator : IDisposable
    {
        MemorySegment Allocate(int size, ResourceOwner owner);
        MemorySegment AllocateCleared(int size, ResourceOwner owner);
        MemorySegment AllocateFrom(int size, SegmentPool pool, ResourceOwner owner);
        MemorySegment AllocateClearedFrom(int size, SegmentPool pool, ResourceOwner owner);
        MemorySegment Copy(MemorySegment segment, SegmentContent content);
        MemorySegment CopyFrom(MemorySegment segment, SegmentContent content, SegmentPool pool);
    }
    /// <summary>
    /// Single-bit members from 1 to 67108864, with 32768 and 16777216 left unnamed; a value that
    /// holds an unnamed bit formats through ToString as a number, not as a list of names.
    /// </summary>
    [Flags]
    internal enum CapabilityFlags: int
    {
        Flag1=1,
        Flag2=2,
        Flag4=4,
        Flag8=8,
        Flag16=16,
        Flag32=32,
        Flag64=64,
        Flag128=128,
        Flag256=256,
        Flag512=512,
        Flag1024=1024,
        Flag2048=2048,
        Flag4096=4096,
        Flag8192=8192,
        Flag16384=16384,
        Flag65536=65536,
        Flag131072=131072,
        Flag262144=262144,
        Flag524288=524288,
        Flag1048576=1048576,
        Flag2097152=2097152,
        Flag4194304=4194304,
        Flag8388608=8388608,
        Flag33554432=33554432,
        Flag67108864=67108864,
    }
    /// <summary>
    /// Returns ConnectResult directly, not a Task, so invoking the delegate blocks the caller until the
    /// handler returns.
    /// </summary>
    internal delegate ConnectResult ConnectHandler(System.Net.EndPoint remoteEndPoint, CancellationToken ct);
    internal enum OperationKind: int
    {
        Value1=1,
        Value2=2,
        Value3=3,
        Value4=4,
        Value5=5,
        Value6=6,
        Value7=7,
        Value8=8,
        Value9=9,
        Value10=10,
        Value11=11,
        Value12=12,
        Value13=13,
        Value14=14,
        Value15=15,
    }
    internal enum TriggerKind: int
    {
        Value0=0,
        Value1=1,
        Value2=2,
    }
    internal enum StatusKind: int
    {
        Value0=0,
        Value1=1,
        Value2=2,
    }
    internal enum CipherModeKind: int
    {
        Value1=1,
        Value2=2,
        Value3=3,
    }
    internal enum PairKind: int
    {
        Value1=1,
        Value2=2,
    }
    /// <summary>
    /// Both members take an ojorn hash and a HashingAlgorithmId. Verify checks against a SigningKey
    /// public key, and GetSignature returns ArraySequence&lt;byte&gt; for a key.
    /// </summary>
    internal interface ISignatureVerifier : IDisposable
    {
        bool Verify(SigningKey publicKey, ojorn hashAlgorithm, ArraySequence<byte> data, HashingAlgorithmId algorithmId);
        ArraySequence<byte> GetSignature(SigningKey key, ojorn hashAlgorithm, HashingAlgorithmId algorithmId);
    }
    /// <summary>
    /// Clone returns a separate IHashContext that is itself IDisposable, so its caller must dispose
    /// it in addition to the original.
    /// </summary>
    internal interface IHashContext : IDisposable
    {
        ojorn Source { get; }
        HashingAlgorithmId AlgorithmId { get; }
        HashDescriptor Descriptor { get; }
        void Update(ArraySequence<byte> data);
        ojorn Result { get; }
        IHashContext Clone();
    }
    /// <summary>
    /// Takes the signed data, p, g, y and the signature as separate ArraySequence&lt;byte&gt; slices, and
    /// returns int like IDsaVerifier.
    /// </summary>
    internal interface IElGamalVerifier : IDisposable
    {
        int Verify(ArraySequence<byte> signedData, ArraySequence<byte> p, ArraySequence<byte> g, ArraySequence<byte> y, ArraySequence<byte> signature);
    }
    internal enum OpenModeKind: int
    {
        CreateNew=1,
        Create=2,
        Open=3,
        OpenOrCreate=4,
        Truncate=5,
        Append=6,
    }
    internal enum AccessKind: int
    {
        Value0=0,
        Value1=1,
        Value2=2,
    }
    /// <summary>
    /// WaitAsync's token defaults to default(CancellationToken), which can never be cancelled, so a
    /// call without a token waits until the operation itself ends.
    /// </summary>
    internal interface ISessionContext
    {
        string UserName { get; }
        string ClientAddress { get; }
        System.Text.Encoding Encoding { get; }
        IFileSystemProvider FileSystem { get; }
        string CurrentDirectory { get; set; }
        System.Collections.Generic.IDictionary<string, string> Variables { get; }
        bool IsAuthenticated { get; }
        PseudoTerminal Transfer { get; }
        int Wait(IPendingOperation operation);
        System.Threading.Tasks.Task<int> WaitAsync(
            IPendingOperation operation,
            System.Threading.CancellationToken ct = default);
        bool IsEnabled(string name);
        bool IsSecure { get; }
        System.IO.Stream OpenInput();
        System.IO.Stream OpenOutput();
        System.IO.Stream OpenError();
        void ReportError(Exception error);
        void Log(LogLevel level, string message);
    }
    internal enum TransferKind: int
    {
        Value0=0,
        Value1=1,
        Value2=2,
        Value3=3,
    }
    /// <summary>
    /// Process takes data, key, IV, additional data and output as separate slices and returns an
    /// int; SetSequence accepts any ISequenceNumberSource, including an ISequenceCounter.
    /// </summary>
    internal interface IAeadCipher : IKeyState, IDisposable
    {
        int Process(ArraySequence<byte> data, ArraySequence<byte> key, ArraySequence<byte> iv, ArraySequence<byte> additionalData, ArraySequence<byte> output);
        void SetSequence(ISequenceNumberSource sequence);
    }
    internal interface ISegmentVerifier
    {
        bool Verify(SegmentContent expected, SegmentContent data, VerificationContext context);
        bool VerifySegment(MemorySegment expected, MemorySegment data, VerificationContext context);
        bool VerifyWithKey(MemorySegment expected, MemorySegment data, KeyHandle key);
    }
    /// <summary>
    /// Negative and positive codes share one enum with no zero member, so default(ErrorKind) is
    /// unnamed. Enum.GetValues sorts by unsigned value, so it lists Value12 between Value10 and
    /// Value16 and puts -4 to -1 after Value30.
    /// </summary>
    internal enum ErrorKind: int
    {
        ValueMinus4=-4,
        ValueMinus3=-3,
        ValueMinus2=-2,
        ValueMinus1=-1,
        Value1=1,
        Value2=2,
        Value3=3,
        Value4=4,
        Value5=5,
        Value6=6,
        Value10=10,
        Value16=16,
        Value17=17,
        Value19=19,
        Value20=20,
        Value22=22,
        Value23=23,
        Value24=24,
        Value25=25,
        Value26=26,
        Value27=27,
        Value28=28,
        Value30=30,
        Value12=12
    }
    /// <summary>
    /// The synchronous form of AsyncSegmentCallback&lt;T&gt;: both take one ArraySegment&lt;T&gt;
    /// and yield an int, here directly and there through a Task.
    /// </summary>
    internal delegate int SegmentCallback<T>(System.ArraySegment<T> segment);
    internal enum EventKind: int
    {
        Value0=0,
        Value1=1,
        Value2=2,
        Value3=3,
        Value4=4,
        Value5=5,
        Value6=6,
        Value7=7,
        Value8=8,
        Value9=9,
        Value10=10,
        Value11=11,
        Value12=12,
        Value13=13,
        Value14=14,
        Value15=15,
        Value16=16,
        Value17=17,
        Value18=18,
        Value19=19,
        Value20=20,
        Value21=21,
        Value22=22,
        Value23=23,
        Value24=24,
        Value25=25,
        Value26=26,
        Value27=27,
        Value28=28,
        Value29=29,
        Value30=30,
        Value31=31,
        Value32=32,
        Value33=33,
        Value34=34,
        Value35=35,
        Value36=36,
        Value37=37,
        Value38=38,
        Value39=39,
    }
    /// <summary>
    /// Update reads an array slice given by offset and length; the matching
    /// IKeyedHashFinalizer.Finish writes into an output array at an offset. Both share the IKeyedHash
    /// base.
    /// </summary>
    internal interface IKeyedHashUpdater : IKeyedHash, IDisposable
    {
        void Update(byte[] input, int inputOffset, int inputLength);
    }
    internal interface IDsaVerifier : IDisposable
    {
        int Verify(ArraySequence<byte> data, ArraySequence<byte> p, ArraySequence<byte> q, ArraySequence<byte> g, ArraySequence<byte> signature);
    }
    /// <summary>
    /// Returns PropertyTarget, the type of target, so each result can be passed as the target of the next
    /// call.
    /// </summary>
    internal interface IPropertyWriter : bahiw
    {
        PropertyTarget SetValue<T>(PropertyTarget target, string name, T value);
    }
    /// <summary>
    /// Offset and Length are long, so positions past int.MaxValue bytes (about 2 GB) fit.
    /// </summary>
    internal interface ITransferInfo : IOutgoingChannel
    {
        string Path { get; }
        System.DateTime Time { get; }
        long Offset { get; }
        long Length { get; }
        IAsyncSubSystem Direction { get; }

    }
    /// <summary>
    /// One-byte TLS alert descriptions. CloseNotify is 0, the value default(TlsAlertCode) produces,
    /// so an unset field reads as CloseNotify.
    /// </summary>
    internal enum TlsAlertCode: byte
    {
        CloseNotify=0,
        UnexpectedMessage=10,
        BadRecordMac=20,
        RecordOverflow=22,
        HandshakeFailure=40,
        BadCertificate=42,
        UnsupportedCertificate=43,
        CertificateRevoked=44,
        CertificateExpired=45,
        CertificateUnknown=46,
        IllegalParameter=47,
        UnknownCa=48,
        AccessDenied=49,
        DecodeError=50,
        DecryptError=51,
        ProtocolVersion=70,
        InsufficientSecurity=71,
        InternalError=80,
        InappropriateFallback=86,
        UserCanceled=90,
        MissingExtension=109,
        UnsupportedExtension=110,
        UnrecognizedName=112,
        BadCertificateStatusResponse=113,
        UnknownPskIdentity=115,
        CertificateRequired=116,
        NoApplicationProtocol=120,
    }
    internal interface ICommandResolver
    {
        ResolvedCommand ResolveCommand(string command, CommandIndex index, CommandManager manager);
        ResolvedType ResolveType(string typeName, CommandIndex row, CommandManager manager);
        CommandIndex ResolveKey(string key, CommandIndex start, CommandManager manager);
    }
    /// <summary>
    /// The two handlers take raw message bytes and return Optional&lt;ManagedChannel&gt;, while OpenChannel
    /// returns ManagedChannel directly.
    /// </summary>
    internal interface IChannelManager : atbdr, IDisposable
    {
        ManagedChannel OpenChannel(ChannelType type, Tls13Secret buffer);
        ManagedChannel OpenChannel(ChannelType type, Tls13Secret buffer, OpenOptions options);
        Optional<ManagedChannel> HandleOpenRequest(ArraySequence<byte> data);
        Optional<ManagedChannel> HandleOpenConfirmation(ArraySequence<byte> data);
    }
    internal enum LinkKind: int
    {
        Value0=0,
        Value1=1,
        Value2=2,
    }
    /// <summary>
    /// Accept returns void and HandleAsync returns a Task for the same Socket, giving a blocking
    /// and an awaitable entry point; Log takes an Exception together with the message.
    /// </summary>
    internal interface IConnectionHandler
    {
        void Accept(System.Net.Sockets.Socket socket);
        Task HandleAsync(System.Net.Sockets.Socket socket);
        void Log(LogLevel level, string message, Exception ex);
    }
    internal enum ProgressKind: int
    {
        Value0=0,
        Value1=1,
        Value2=2,
        Value3=3,
        Value4=4,
        Value5=5,
    }
    /// <summary>
    /// WriteLine and WriteLines share a format-plus-params signature, and WriteValue and WriteFinal
    /// share a single object parameter.
    /// </summary>
    internal interface IReplyWriter
    {
        void WriteLine(string format, params object[] args);
        void WriteLines(string format, params object[] args);
        void WriteValue(object value);
        void WriteFinal(object value);
        void Flush();
    }
    internal interface IKeyExporter
    {
        ArraySequence<byte> Export(KeyHandle key);
    }
    /// <summary>
    /// Raw value 7 cast onto SymmetricKeyAlgorithmId, in the same way as the asymmetric and SSH
    /// option constants.
    /// </summary>
    internal static class ExtraSymmetricAlgorithms
    {
        public const SymmetricKeyAlgorithmId Algorithm7=(SymmetricKeyAlgorithmId)7;
    }
    /// <summary>
    /// Builds ITlsRecordCipher writers and IRecordProtectionReader readers from Tls12KeyMaterial keys, each with one overload that takes an
    /// RecordKeyRole role and one that does not.
    /// </summary>
    internal interface ITls12CipherFactory : ICipherSuiteProvider, IDisposable
    {
        ITlsRecordCipher CreateWriter(StandardCipherSuite suite, Tls12KeyMaterial keys, RecordKeyRole role);
        ITlsRecordCipher CreateWriter(StandardCipherSuite suite, Tls12KeyMaterial keys);
        IRecordProtectionReader CreateReader(StandardCipherSuite suite, Tls12KeyMaterial keys, RecordKeyRole role);
        IRecordProtectionReader CreateReader(StandardCipherSuite suite, Tls12KeyMaterial keys);
    }
    /// <summary>
    /// Two-byte protocol versions as sent on the wire: 769 is 0x0301 (major 3, minor 1) and 772 is
    /// 0x0304, so a later version compares greater.
    /// </summary>
    internal enum TlsWireVersion: ushort
    {
        None=0,
        Tls10=769,
        Tls11=770,
        Tls12=771,
        Tls13=772,
    }
    internal interface IKeyedHashFinalizer : IKeyedHash, IDisposable
    {
        int Finish(byte[] output, int outputOffset);
    }
    /// <summary>
    /// Adds to IAeadCipher the same Configure(InitializationVector) that ITrafficKeyState declares.
    /// </summary>
    internal interface IConfigurableAeadCipher : IAeadCipher, IKeyState, IDisposable
    {
        void Configure(InitializationVector settings);
    }
    /// <summary>
    /// StartSend and StartReceive return PendingResult&lt;int&gt; rather than Task&lt;int&gt;; SendAsync
    /// from IAsyncSender remains part of the contract.
    /// </summary>
    internal interface IFastChannel : ISessionChannel, IAsyncSender, coinl, IDisposable, IDisposableAsync, mwqly
    {
        PendingResult<int> StartSend(System.ArraySegment<byte> buffer);
        PendingResult<int> StartReceive(System.ArraySegment<byte> buffer);
    }
    internal interface IAsyncSender : coinl, IDisposable, IDisposableAsync
    {
        System.Threading.Tasks.Task<int> SendAsync(System.ArraySegment<byte> data);
        System.Threading.Tasks.Task ShutdownAsync();
    }
    internal interface ITrafficKeyState : mytcu, IKeyState, IDisposable
    {
        void Configure(InitializationVector settings);
    }
    /// <summary>
    /// Builds from an CipherKey secret instead of Tls12KeyMaterial keys. The writer is an ITrafficKeyState, which
    /// is also an IKeyState, and the reader is Tls13RecordReader, the type IRecordEncoder takes as its cipher.
    /// </summary>
    internal interface ITls13CipherFactory : ICipherSuiteProvider, IDisposable
    {
        ITrafficKeyState CreateWriter(StandardCipherSuite suite, CipherKey secret, RecordKeyRole role);
        ITrafficKeyState CreateWriter(StandardCipherSuite suite, CipherKey secret);
        Tls13RecordReader CreateReader(StandardCipherSuite suite, CipherKey secret, RecordKeyRole role);
        Tls13RecordReader CreateReader(StandardCipherSuite suite, CipherKey secret);
    }
    internal interface IPrivateKeySource
    {
        string KeyName { get; }
        string GetDescription();
        SshPrivateKey GetPrivateKey();
    }
    internal enum CheckKind: int
    {
        Value0=0,
        Value1=1,
        Value2=2,
    }
    internal enum SwitchKind: int
    {
        Value0=0,
        Value1=1,
    }
    internal enum PolicyKind: int
    {
        Value0=0,
        Value1=1,
        Value2=2,
    }
    /// <summary>
    /// OpenFileAsync takes the same path, OpenModeKind and NodeContentAccess options as OpenFile but returns IAsyncFileServerFile
    /// instead of IFileServerFile.
    /// </summary>
    internal interface IFileStreamProvider : IFileSystemProvider
    {
        IAsyncFileServerFile OpenFileAsync(string path, OpenModeKind mode, NodeContentAccess options);
    }
    internal interface ITransformSink
    {
        void SetTransform(SshPacketBuffer transform);
    }
    internal enum ToggleKind: int
    {
        Value0=0,
        Value1=1,
    }
    internal delegate Task<int> AsyncSegmentCallback<T>(System.ArraySegment<T> segment);
    internal interface IFileSystemProvider
    {
        IFileServerDirectory OpenDirectory(string path, string pattern);
        IFileServerFile OpenFile(string path, OpenModeKind mode, NodeContentAccess options);
        void DeleteFile(string path);
        void CreateDirectory(string path);
        void RemoveDirectory(string path);
        FilesystemItem GetItemInfo(string path);
        void SetItemInfo(string path, FilesystemItem info);
        void MoveFile(string source, string target);
        void CopyFile(string source, string target);
        FilesystemFeatures GetFeatures();
    }
    internal enum SelectionKind: int
    {
        Value0=0,
        Value1=1,
        Value2=2,
    }
    /// <summary>
    /// Two-byte extension type numbers. The list has gaps (2 to 4, 6 to 9, 46 and others), and a
    /// number in a gap still casts to this type without a name.
    /// </summary>
    internal enum TlsExtensionCode: ushort
    {
        ServerName=0,
        MaxFragmentLength=1,
        StatusRequest=5,
        SupportedGroups=10,
        SignatureAlgorithms=13,
        UseSrtp=14,
        Heartbeat=15,
        ApplicationLayerProtocolNegotiation=16,
        SignedCertificateTimestamp=18,
        ClientCertificateType=19,
        ServerCertificateType=20,
        Padding=21,
        PreSharedKey=41,
        EarlyData=42,
        SupportedVersions=43,
        Cookie=44,
        PskKeyExchangeModes=45,
        CertificateAuthorities=47,
        OidFilters=48,
        PostHandshakeAuth=49,
        SignatureAlgorithmsCert=50,
        KeyShare=51,
    }
    /// <summary>
    /// Two-byte scheme numbers. The RSA PKCS1, ECDSA and DSA entries put the hash in the high byte
    /// and the signature kind in the low byte: 1025 is 0x0401, 1027 is 0x0403, 513 is 0x0201 and
    /// 514 is 0x0202. Ed25519, at 2055 = 0x0807, names a whole scheme.
    /// </summary>
    internal enum SignatureSchemeCode: ushort
    {
        None=0,
        RsaPkcs1Sha256=1025,
        RsaPkcs1Sha384=1281,
        RsaPkcs1Sha512=1537,
        EcdsaSecp256r1Sha256=1027,
        EcdsaSecp384r1Sha384=1283,
        EcdsaSecp521r1Sha512=1539,
        Ed25519=2055,
        Ed448=2056,
        RsaPssRsaeSha256=2052,
        RsaPssRsaeSha384=2053,
        RsaPssRsaeSha512=2054,
        RsaPkcs1Sha1=513,
        EcdsaSha1=515,
        DsaSha1=514,
    }

    internal interface IHashSignatureProvider
    {
        bool Supports(SigningHashAlgorithm hashAlgorithm);
        byte[] Sign(byte[] data, SigningHashAlgorithm hashAlgorithm);
        bool Verify(byte[] hash, byte[] signature, SigningHashAlgorithm hashAlgorithm);
    }
    /// <summary>
    /// One-byte record content types 20 to 23. Invalid is 0, the value default(TlsRecordType)
    /// produces, so an unset record type reads as Invalid.
    /// </summary>
    internal enum TlsRecordType: byte
    {
        Invalid=0,
        ChangeCipherSpec=20,
        Alert=21,
        Handshake=22,
        ApplicationData=23,
    }
    /// <summary>
    /// Raw values 2 and 42 cast onto SshChannelExtendedDataMode, so they compare equal to any
    /// member with the same number.
    /// </summary>
    internal static class ExtraExtendedDataModes
    {
        public const SshChannelExtendedDataMode Mode2=(SshChannelExtendedDataMode)2;
        public const SshChannelExtendedDataMode Mode42=(SshChannelExtendedDataMode)42;
    }
    internal interface IBufferSource
    {
        SourceBuffer<byte> GetBuffer();
        bool HasData { get; }
        long Length { get; }
        bool IsCompleted { get; }

    }
    /// <summary>
    /// Value3 (binary 011) and Value5 (101) both contain Value1's bit, so HasFlag(Value1) is true
    /// for either one; HasFlag(Value3) is false for Value5 because bit 2 is missing.
    /// </summary>
    [Flags]
    internal enum ProcessFlags: int
    {
        None=0,
        Value1=1,
        Value3=3,
        Value5=5,
    }
    /// <summary>
    /// StartAsync takes a CancellationToken but StopAsync does not; LogWriter has a setter, so a
    /// writer can be attached after construction.
    /// </summary>
    internal interface IListener
    {
        ListenerState State { get; }
        string Name { get; }
        Task StartAsync(CancellationToken cancellationToken);
        Task StopAsync();
        ILogWriter LogWriter { get; set; }

    }
    /// <summary>
    /// Supports lets a caller test an HandshakeSignatureAlgorithm before calling Sign or SignHandshake, which both take
    /// data and the same algorithm and return byte[].
    /// </summary>
    internal interface IHandshakeSigner
    {
        bool Supports(HandshakeSignatureAlgorithm algorithm);
        byte[] Sign(byte[] data, HandshakeSignatureAlgorithm algorithm);
        byte[] SignHandshake(byte[] data, HandshakeSignatureAlgorithm algorithm);
    }
    internal interface IResultCollector : IDisposable
    {
        bool TryGetResult(ArraySequence<byte> result);
        bool IsReady();
    }
    /// <summary>
    /// NegotiateVersionAsync yields a Result around Rebex.Net.TlsVersion; ShutdownAsync and
    /// CloseNotifyAsync are separate members.
    /// </summary>
    internal interface ITlsChannel : cgkyd, nlhfr, IDisposable, IDisposableAsync
    {
        Task AuthenticateAsync();
        Task<int> ReceiveAsync(ArraySegment<byte> buffer);
        Task<int> SendAsync(ArraySegment<byte> buffer);
        Task ShutdownAsync();
        Task<Result<Rebex.Net.TlsVersion>> NegotiateVersionAsync();
        Task CloseNotifyAsync();
    }
    /// <summary>
    /// Result is a Task&lt;int&gt; property, so the final int can be awaited without going through
    /// WaitAsync, whose token defaults to one that never cancels.
    /// </summary>
    internal interface IPendingOperation
    {
        void Start();
        Task WaitAsync(CancellationToken cancellationToken = default);
        void Cancel();
        void Complete();
        Task<int> Result { get; }

    }
    internal enum MarkerByte: byte
    {
        Value0=0,
        Value1=1,
        Value2=2,
    }
    /// <summary>
    /// String constants compared by exact value: == and the default string.Equals are
    /// case-sensitive, so only the casing shown, for example MLKem768, matches.
    /// </summary>
    internal static class MlKemNames
    {
        public const string MlKem512="MLKem512";
        public const string MlKem768="MLKem768";
        public const string MlKem1024="MLKem1024";
    }
    /// <summary>
    /// Takes the same SigningKey key type that ISignatureVerifier verifies with, together with data and
    /// a HashingAlgorithmId, and returns SshSignature.
    /// </summary>
    internal interface ISshSigner : IDisposable
    {
        SshSignature Sign(SigningKey key, ArraySequence<byte> data, HashingAlgorithmId algorithmId);
    }
}
