/*
 * Holds the configuration that a file server reads for its FTP, SFTP and SSH shell sessions. The
 * internal constructor sets the defaults, and the property setters do the validation. The encoding
 * and protection setters go through shared test helpers that throw on unsupported input and
 * otherwise return the value unchanged. Idle durations are stored in seconds and exposed as
 * milliseconds by derived properties. Clone makes a shallow copy marked as a clone; on that copy
 * the TLS, SSH and Diffie-Hellman objects can no longer be replaced. Internal-only settings are
 * reached by name through the advanced-setting get and set overrides, and unknown names go to the
 * base class.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net;
using Rebex.Net.Servers.Core;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Represents a server settings collection.
	/// </summary>
	public class FileServerSettings : ServerSettings
	{
		// session timeouts

		internal readonly TimeSpan SessionDefaultTimeoutSsh = TimeSpan.FromSeconds(20);
		/// <summary>
		/// These session timeouts are per-instance readonly fields fixed at construction, and
		/// MemberwiseClone copies them unchanged into every clone.
		/// </summary>
		internal readonly TimeSpan SessionDefaultTimeoutDelete = TimeSpan.FromSeconds(15);
		internal readonly TimeSpan SessionDefaultTimeoutClose = TimeSpan.FromSeconds(10);
		internal readonly TimeSpan SessionDefaultTimeoutTransfer = TimeSpan.FromSeconds(15);
		internal readonly TimeSpan SessionDefaultTimeoutIdle = TimeSpan.FromSeconds(10);

		// settings

		private SshParameters m_sshParameters;
		/// <summary>
		/// Clone never replaces this reference, so every clone shares the same cache object with
		/// the instance it came from.
		/// </summary>
		private DiffieHellmanParametersCache m_diffieHellmanParametersCache;
		private Encoding m_shellEncoding;
		private Encoding m_sftpEncoding;
		private Encoding m_ftpEncoding;
		private FtpProtection m_ftpControlProtection;
		private FtpProtection m_ftpDataProtection;
		private TlsParameters m_tlsParameters;
		private IPAddress m_ftpServerAddress;
		private int? m_ftpMaxIdleDuration;
		private int m_ftpDataTransferMaxIdleDuration;
		/// <summary>
		/// Only Clone sets this flag; when it is true, the TLS, SSH and Diffie-Hellman setters
		/// throw InvalidOperationException.
		/// </summary>
		private bool m_isClone;
		private bool m_useNativeFilesystem;
		private FileShare m_fileShareMode;
		/// <summary>
		/// The constructor never assigns this field, so it starts as FileShare.None (zero) until
		/// FileShareMask sets it.
		/// </summary>
		private FileShare m_fileShareMask;

		private int m_maxCachedDirectories = 1000;
		private string m_shellHostName;
		private string m_shellWelcomeMessage;
		private bool m_forceShellWelcomeMessage;
		private string m_shellPrompt;
		private string m_shellName;
		private string m_shellSystemType;
		private string m_shellSystemVersion;
		private bool m_showHiddenItems;
		private bool m_acceptWindowsPaths;
		private bool m_getItemInfoRequiresListPermission;
		private bool m_enableEventsForFailedTransfers;
		private bool m_enableReverseTunneling;
		private bool m_ftpLoginRequiresUserName;
		private bool m_ftpLoginRequiresPassword;
		private bool m_ftpRepresentLinkAsFile;
		private bool m_ftpSetRestartPointOnlyForStor;
		private PortRange m_ftpDataPortRange;
		private bool m_ftpClientRequiresSecureUserName;
		private bool m_ftpClientRequiresSecurePassword;
		private bool m_ftpRequireDataSessionResumption;
		private bool m_ftpRequireCredentialsMatch;
		private bool m_ftpAllowListOptions;
		private int m_sftpMaxVersion;
		private int m_sftpMaxSendQueueLength;
		private int m_sftpChannelBufferSize;
		private string m_serverSoftwareName;
		private string m_serverSoftwareVersion;
		private bool m_allowAuthenticationWithAnyKey;
		private LogLevel m_fileSystemErrorLogLevel;
		private int m_sftpReadPermissions;
		private int m_sftpWritePermissions;
		private int m_sftpDirectoryPermissions;
		/// <summary>
		/// Both callbacks start null; MemberwiseClone copies the delegate references, so clones
		/// invoke the same handlers.
		/// </summary>
		private Func<FtpGetServerEndPointArgs, Task> m_ftpGetServerEndPoint;
		private Func<FtpSiteCommandHandlerArgs, Task> m_ftpSiteCommandHandler;
		private string m_customData;

		/// <summary>
		/// Being internal, the constructor can only be called from this assembly. Every field not
		/// assigned here keeps its type's default value, for example ForceShellWelcomeMessage is
		/// false and the shell strings are null.
		/// </summary>
		internal FileServerSettings()
		{
			m_sshParameters = new SshParameters();
			m_diffieHellmanParametersCache = new DiffieHellmanParametersCache();
			m_useNativeFilesystem = true;
			// FileShare flags that permit concurrent readers and deletion of an open file, but not
			// concurrent writers.
			m_fileShareMode = FileShare.Read | FileShare.Delete;
			m_shellEncoding = Encoding.UTF8;
			m_sftpEncoding = Encoding.UTF8;
			m_ftpEncoding = Encoding.UTF8;
			m_ftpControlProtection = FtpProtection.Required;
			m_ftpDataProtection = FtpProtection.Required;
			m_ftpLoginRequiresUserName = true;
			// Measured in seconds, since FtpDataTransferMaxIdleDurationMilliseconds multiplies it
			// by 1000. The value 30 also satisfies the public setter's minimum of 10.
			m_ftpDataTransferMaxIdleDuration = 30;
			m_ftpClientRequiresSecureUserName = true;
			m_ftpClientRequiresSecurePassword = true;
			m_ftpRequireDataSessionResumption = true;
			m_ftpRequireCredentialsMatch = true;
			m_ftpAllowListOptions = true;

			m_tlsParameters = new TlsParameters();
			m_tlsParameters.Entity = TlsConnectionEnd.Server;
			m_tlsParameters.Version = TlsVersion.Any;
			// The OR keeps whatever options a new TlsParameters already has and adds the two
			// renegotiation flags.
			m_tlsParameters.Options |= TlsOptions.RequireSecureRenegotiation | TlsOptions.AllowClientRenegotiation;

			m_showHiddenItems = true;
			m_sftpMaxVersion = 5;
			// This is 524288 bytes, inside the 128 kB to 64 MB range that the
			// SftpChannelBufferSize setter enforces.
			m_sftpChannelBufferSize = 512 * 1024; // 512 kB

			m_sftpReadPermissions = 256; // r--------
			m_sftpWritePermissions = 128; // -w-------
			// 320 is owner read (256) plus owner execute (64).
			m_sftpDirectoryPermissions = 256 + 64; // r-x------

			m_fileSystemErrorLogLevel = LogLevel.Verbose;
		}

		/// <summary>
		/// Gets or sets server's use of the native filesystem.
		/// </summary>
		/// <remarks>
		/// <para>Default value is <b>true</b>.</para>
		/// </remarks>
		public bool UseNativeFilesystem
		{
			get { return m_useNativeFilesystem; }
			set { m_useNativeFilesystem = value; }
		}

		/// <summary>
		/// Indicates how the file should be shared over the server's native filesystem.
		/// </summary>
		/// <remarks>
		/// <para>Default value is <see cref="FileShare.Read"/> | <see cref="FileShare.Delete"/>.</para>
		/// </remarks>
		/// <seealso cref="UseNativeFilesystem"/>
		public FileShare FileShareMode { get { return m_fileShareMode; } set { m_fileShareMode = value; } }

		internal FileShare FileShareMask { get { return m_fileShareMask; } set { m_fileShareMask = value; } }

		/// <summary>
		/// How many directory listings a server file system keeps cached (0 means no limit).
		/// </summary>
		internal int MaxCachedDirectories { get { return m_maxCachedDirectories; } set { m_maxCachedDirectories = value; } }

		/// <summary>
		/// Gets or sets host name to be used by the SSH shell.
		/// </summary>
		public string ShellHostName
		{
			get { return m_shellHostName; }
			set { m_shellHostName = value; }
		}

		/// <summary>
		/// Gets or sets welcome message to be displayed by the SSH shell.
		/// </summary>
		public string ShellWelcomeMessage
		{
			get { return m_shellWelcomeMessage; }
			set { m_shellWelcomeMessage = value; }
		}

		/// <summary>
		/// Gets or sets a value that indicates whether welcome message should be shown on shell
		/// initialization, even if the <see cref="ShellWelcomeMessage"/> is empty or null.
		/// </summary>
		public bool ForceShellWelcomeMessage
		{
			get { return m_forceShellWelcomeMessage; }
			set { m_forceShellWelcomeMessage = value; }
		}

		/// <summary>
		/// Gets or sets prompt to be used by the SSH shell.
		/// </summary>
		public string ShellPrompt
		{
			get { return m_shellPrompt; }
			set { m_shellPrompt = value; }
		}

		/// <summary>
		/// Gets or sets the name used by the SSH shell.
		/// </summary>
		public string ShellName
		{
			get { return m_shellName; }
			set { m_shellName = value; }
		}

		/// <summary>
		/// Gets or sets value of system type as returned on SSH shell login.
		/// </summary>
		public string ShellSystemType
		{
			get { return m_shellSystemType; }
			set { m_shellSystemType = value; }
		}

		/// <summary>
		/// Gets or sets value of system version as returned on SSH shell login.
		/// </summary>
		public string ShellSystemVersion
		{
			get { return m_shellSystemVersion; }
			set { m_shellSystemVersion = value; }
		}

		/// <summary>
		/// Indicates whether hidden files should be shown by file listings.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>true</b>.</para>
		/// </remarks>
		public bool ShowHiddenItems
		{
			get { return m_showHiddenItems; }
			set { m_showHiddenItems = value; }
		}

		/// <summary>
		/// Enables the shell to accept Windows-style paths.
		/// </summary>
		public bool AcceptWindowsPaths
		{
			get { return m_acceptWindowsPaths; }
			set { m_acceptWindowsPaths = value; }
		}

		/// <summary>
		/// Determines whether getting item information requires list permission.
		/// </summary>
		public bool GetItemInfoRequiresListPermission
		{
			get { return m_getItemInfoRequiresListPermission; }
			set { m_getItemInfoRequiresListPermission = value; }
		}

		/// <summary>
		/// Gets or sets whether filesystem events should be raised even for failed transfers.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>false</b>.</para>
		/// </remarks>
		public bool EnableEventsForFailedTransfers
		{
			get { return m_enableEventsForFailedTransfers; }
			set { m_enableEventsForFailedTransfers = value; }
		}

		/// <summary>
		/// Enables server port forwarding initiated by client.
		/// </summary>
		public bool EnableReverseTunneling
		{
			get { return m_enableReverseTunneling; }
			set { m_enableReverseTunneling = value; }
		}

		/// <summary>
		/// Maximum supported SFTP version.
		/// </summary>
		/// <remarks>
		/// <para>Versions 3, 4 and 5 are supported.</para>
		/// <para>The default value is <b>5</b>.</para>
		/// </remarks>
		public int SftpMaxVersion
		{
			get { return m_sftpMaxVersion; }
			set
			{
				// The bounds are inclusive: 3, 4 and 5 pass, while 2 or 6 throw
				// ArgumentOutOfRangeException and leave the stored version unchanged.
				if (value < 3 || value > 5)
					throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");

				m_sftpMaxVersion = value;
			}
		}

		/// <summary>
		/// Limits maximum length of SEND queue.
		/// </summary>
		/// <remarks>
		/// <para>Values lower than -1 are not allowed.</para>
		/// <para>The default value is <b>0</b>.</para>
		/// </remarks>
		public int SftpMaxSendQueueLength
		{
			get { return m_sftpMaxSendQueueLength; }
			set
			{
				// -1 is the only negative value accepted; -2 throws and the previous length is
				// kept.
				if (value < -1)
					throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");

				m_sftpMaxSendQueueLength = value;
			}
		}

		/// <summary>
		/// Maximum supported channel's local window size.
		/// </summary>
		/// <remarks>
		/// <para>The value must be between 128 kB and 64 MB.</para>
		/// <para>The default value is <b>512 kB</b>.</para>
		/// </remarks>
		internal int SftpChannelBufferSize
		{
			get { return m_sftpChannelBufferSize; }
			set
			{
				// The bounds are inclusive, in bytes: 131072 (128 × 1024) up to 67108864 (64 ×
				// 1024 × 1024). Writes through SetOption also reach this check.
				if (value < 128 * 1024 || value > 64 * 1024 * 1024)
					throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");

				m_sftpChannelBufferSize = value;
			}
		}

		/// <summary>
		/// Gets or sets the server software name.
		/// </summary>
		internal string FtpSoftwareName
		{
			get { return m_serverSoftwareName; }
			set { m_serverSoftwareName = value; }
		}

		/// <summary>
		/// Gets or sets the server software version.
		/// </summary>
		internal string FtpSoftwareVersion
		{
			get { return m_serverSoftwareVersion; }
			set { m_serverSoftwareVersion = value; }
		}

		/// <summary>
		/// Indicates whether authentication with any key should be allowed.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>false</b>.</para>
		/// </remarks>
		internal bool AllowAuthenticationWithAnyKey
		{
			get { return m_allowAuthenticationWithAnyKey; }
			set { m_allowAuthenticationWithAnyKey = value; }
		}

		/// <summary>
		/// Host name for GSSAPI service targets; null means the machine name.
		/// </summary>
		internal string GssapiHostName { get; set; }

		/// <summary>
		/// Log level of filesystem errors.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>Verbose</b>.</para>
		/// </remarks>
		internal LogLevel FileSystemErrorLogLevel
		{
			get { return m_fileSystemErrorLogLevel; }
			set { m_fileSystemErrorLogLevel = value; }
		}

		/// <summary>
		/// Read access permissions of items accessed over SFTP.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>256</b> == <c>r--------</c>.</para>
		/// </remarks>
		internal int SftpReadPermissions
		{
			get { return m_sftpReadPermissions; }
			set
			{
				// 0x1ff is 511, all nine rwx bits for owner, group and others. Any combination of
				// those bits is accepted; negatives and higher bits throw and keep the old mask.
				if (value < 0 || value > 0x1ff)
					throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");

				m_sftpReadPermissions = value;
			}
		}

		/// <summary>
		/// Write access permissions of items accessed over SFTP.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>128</b> == <c>-w-------</c>.</para>
		/// </remarks>
		internal int SftpWritePermissions
		{
			get { return m_sftpWritePermissions; }
			set
			{
				// Same nine-bit range check as SftpReadPermissions.
				if (value < 0 || value > 0x1ff)
					throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");

				m_sftpWritePermissions = value;
			}
		}

		/// <summary>
		/// Directory access permissions of items accessed over SFTP.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>256+64</b> == <c>r-x------</c>.</para>
		/// </remarks>
		internal int SftpDirectoryPermissions
		{
			get { return m_sftpDirectoryPermissions; }
			set
			{
				// Same nine-bit range check as SftpReadPermissions; the default 320 is within it.
				if (value < 0 || value > 0x1ff)
					throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");

				m_sftpDirectoryPermissions = value;
			}
		}

		/// <summary>
		/// Shared validator for ShellEncoding and FtpEncoding. A null throws ArgumentNullException,
		/// and an encoding that EncodingTools reports as neither single-byte nor UTF-8 throws
		/// NotSupportedException. Anything else is returned unchanged, so a setter can assign the
		/// call's result directly.
		/// </summary>
		private static Encoding EncodingTest(Encoding value)
		{
			if (value == null)
				throw new ArgumentNullException("value");

			if (!EncodingTools.IsSingleByte(value) && !EncodingTools.IsUtf8(value))
				throw new NotSupportedException("Specified charset is not supported.");

			return value;
		}

		/// <summary>
		/// Returns the value only when it equals one of the three named FtpProtection members. Any
		/// other value, such as an integer cast to the enum, throws ArgumentOutOfRangeException.
		/// </summary>
		private static FtpProtection ProtectionTest(FtpProtection value)
		{
			if (value == FtpProtection.Disabled || value == FtpProtection.Optional || value == FtpProtection.Required)
				return value;

			throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
		}

		/// <summary>
		/// Gets or sets encoding used on SSH shell connection.
		/// </summary>
		/// <remarks>
		/// <para>Value may be single-byte character set encoding (SBCS encoding) or
		/// UTF8 encoding. Default Value is <b>UTF-8</b>.</para>
		/// </remarks>
		public Encoding ShellEncoding
		{
			get { return m_shellEncoding; }
			// EncodingTest throws before the assignment, so a rejected encoding leaves the
			// previous one in place.
			set { m_shellEncoding = EncodingTest(value); }
		}

		/// <summary>
		/// Gets or sets encoding used on SFTP connection.
		/// </summary>
		/// <remarks>
		/// <para>Value may be arbitrary valid encoding instance. Default value is <b>UTF-8</b>.</para>
		/// </remarks>
		public Encoding SftpEncoding
		{
			get { return m_sftpEncoding; }
			set
			{
				// Unlike the shell and FTP encodings, this setter skips EncodingTest, so any
				// non-null encoding is stored, multi-byte ones included.
				if (value == null)
					throw new ArgumentNullException("value");

				m_sftpEncoding = value;
			}
		}

		/// <summary>
		/// Gets or sets encoding used on FTP connection.
		/// </summary>
		/// <remarks>
		/// <para>Value may be single-byte character set encoding (SBCS encoding) or
		/// UTF8 encoding. Default value is UTF-8.</para>
		/// </remarks>
		public Encoding FtpEncoding
		{
			get { return m_ftpEncoding; }
			set { m_ftpEncoding = EncodingTest(value); }
		}

		/// <summary>
		/// Gets or sets FTP control connection protection mode.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>FtpProtection.Required</b>.</para>
		/// </remarks>
		public FtpProtection FtpControlProtection
		{
			get { return m_ftpControlProtection; }
			// ProtectionTest runs before the field is written, so an invalid mode leaves the
			// current one unchanged.
			set { m_ftpControlProtection = ProtectionTest(value); }
		}

		/// <summary>
		/// Gets or sets FTP data connection protection mode.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>FtpProtection.Required</b>.</para>
		/// </remarks>
		public FtpProtection FtpDataProtection
		{
			get { return m_ftpDataProtection; }
			set { m_ftpDataProtection = ProtectionTest(value); }
		}

		/// <summary>
		/// Gets or sets whether clients must send USER command before the PASS command.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>true</b>.</para>
		/// </remarks>
		internal bool FtpLoginRequiresUserName
		{
			get { return m_ftpLoginRequiresUserName; }
			set { m_ftpLoginRequiresUserName = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether clients must send the PASS command after successful USER command.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>false</b>.</para>
		/// </remarks>
		internal bool FtpLoginRequiresPassword
		{
			get { return m_ftpLoginRequiresPassword; }
			set { m_ftpLoginRequiresPassword = value; }
		}

		/// <summary>
		/// Gets or sets whether links should be represented as files.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>false</b>.</para>
		/// </remarks>
		internal bool FtpRepresentLinkAsFile
		{
			get { return m_ftpRepresentLinkAsFile; }
			set { m_ftpRepresentLinkAsFile = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether a restart point should be set only for STOR commands.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>false</b>.</para>
		/// </remarks>
		internal bool FtpSetRestartPointOnlyForStor
		{
			get { return m_ftpSetRestartPointOnlyForStor; }
			set { m_ftpSetRestartPointOnlyForStor = value; }
		}

		internal long FtpMaxIdleDurationMilliseconds
		{
			// The FTP-specific value is used when set; otherwise the inherited MaxIdleDuration is
			// used. Seconds become milliseconds, so FtpMaxIdleDuration = 45 gives 45000.
			get { return FtpMaxIdleDuration.GetValueOrDefault(MaxIdleDuration) * 1000L; }
		}

		/// <summary>
		/// Gets or sets FTP maximum idle duration.
		/// </summary>
		/// <remarks>
		/// <para>When not set, the general maximum idle duration is used.</para>
		/// </remarks>
		public int? FtpMaxIdleDuration
		{
			get { return m_ftpMaxIdleDuration; }
			set
			{
				// Public callers get a minimum of 30, while internal callers can go lower through
				// InternalSetFtpMaxIdleDuration, whose default minimum is 0.
				InternalSetFtpMaxIdleDuration(value, 30);
			}
		}

		internal void InternalSetFtpMaxIdleDuration(int? value, int minValue = 0)
		{
			// Null, 0 and -1 always pass regardless of minValue; the HasValue test is needed
			// because a lifted >= on null yields false. With minValue 30, the values 30 and 120
			// are stored, 0 and -1 pass, and 10 or -5 throw ArgumentOutOfRangeException.
			if (!value.HasValue || value >= minValue || value == 0 || value == -1)
				m_ftpMaxIdleDuration = value;
			else
				throw new ArgumentOutOfRangeException("value", value, "Invalid value.");
		}

		internal long FtpDataTransferMaxIdleDurationMilliseconds
		{
			// The stored seconds times 1000, so the default 30 yields 30000.
			get { return m_ftpDataTransferMaxIdleDuration * 1000L; }
		}

		/// <summary>
		/// Gets or sets FTP data transfer maximum idle duration.
		/// </summary>
		public int FtpDataTransferMaxIdleDuration
		{
			get { return m_ftpDataTransferMaxIdleDuration; }
			set
			{
				// The public minimum is 10 seconds, but the helper still accepts 0 and -1.
				InternalSetFtpDataTransferMaxIdleDuration(value, 10);
			}
		}

		internal void InternalSetFtpDataTransferMaxIdleDuration(int value, int minValue = 0)
		{
			// Same rule as the FTP idle helper, minus the null case: with minValue 10, the value 5
			// throws, while 0, -1 and 10 are stored.
			if (value >= minValue || value == 0 || value == -1)
				m_ftpDataTransferMaxIdleDuration = value;
			else
				throw new ArgumentOutOfRangeException("value", value, "Invalid value.");
		}

		/// <summary>
		/// Gets or sets a range of FTP passive data transfer port numbers for the server.
		/// </summary>
		public PortRange FtpDataPortRange
		{
			get { return m_ftpDataPortRange; }
			set { m_ftpDataPortRange = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether FTP client must send USER command via a secure channel.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>true</b>.</para>
		/// </remarks>
		internal bool FtpClientRequiresSecureUserName
		{
			get { return m_ftpClientRequiresSecureUserName; }
			set { m_ftpClientRequiresSecureUserName = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether FTP client must send PASS command via a secure channel.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>true</b>.</para>
		/// </remarks>
		internal bool FtpClientRequiresSecurePassword
		{
			get { return m_ftpClientRequiresSecurePassword; }
			set { m_ftpClientRequiresSecurePassword = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether FTP client must support data channel session resumption.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>true</b>.</para>
		/// </remarks>
		public bool FtpRequireDataSessionResumption
		{
			get { return m_ftpRequireDataSessionResumption; }
			set { m_ftpRequireDataSessionResumption = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether FTP client must authenticate the same on the command and data connection.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>true</b>.</para>
		/// </remarks>
		internal bool FtpRequireCredentialsMatch
		{
			get { return m_ftpRequireCredentialsMatch; }
			set { m_ftpRequireCredentialsMatch = value; }
		}

		/// <summary>
		/// Gets or sets the IPv4 address reported to the client in PASV reply.
		/// </summary>
		/// <remarks>
		/// <para>The value specified must be an IPv4 address or <b>null</b>.</para>
		/// </remarks>
		public IPAddress FtpServerAddress
		{
			get { return m_ftpServerAddress; }
			set
			{
				// Null clears the address. An IPv6 address throws ArgumentException, and the old
				// value stays.
				if (value != null && value.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
					throw new ArgumentException("IPv4 address is required.");

				m_ftpServerAddress = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether list options are allowed.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <b>true</b>.</para>
		/// </remarks>
		public bool FtpAllowListOptions
		{
			get { return m_ftpAllowListOptions; }
			set { m_ftpAllowListOptions = value; }
		}

		/// <summary>
		/// Gets or sets FTP server message of the day.
		/// </summary>
		/// <remarks>
		/// <para>The default value is <c>null</c>.</para>
		/// </remarks>
		internal string FtpSiteHelpMotd { get; set; }

		/// <summary>
		/// Gets or sets a callback that can alter the end point
		/// that is reported to a client for passive data transfers.
		/// </summary>
		/// <remarks>
		/// <para>To alter a server's end point, set the <see cref="FtpGetServerEndPointArgs.EndPoint"/>.</para>
		/// </remarks>
		public Func<FtpGetServerEndPointArgs, Task> FtpGetServerEndPoint
		{
			get { return m_ftpGetServerEndPoint; }
			set { m_ftpGetServerEndPoint = value; }
		}

		/// <summary>
		/// Gets or sets a callback that is called on the SITE command.
		/// </summary>
		/// <remarks>
		/// <para>To alter the response, set the <see cref="FtpSiteCommandHandlerArgs.ResponseCode"/> and
		/// <see cref="FtpSiteCommandHandlerArgs.ResponseDescription"/>.</para>
		/// </remarks>
		public Func<FtpSiteCommandHandlerArgs, Task> FtpSiteCommandHandler
		{
			get { return m_ftpSiteCommandHandler; }
			set { m_ftpSiteCommandHandler = value; }
		}

		/// <summary>
		/// Both flags default to true. Passing false leaves that parameter object shared by
		/// reference between the original and the clone, so changing its members affects both.
		/// MemberwiseClone copies every field shallowly, so the encodings, callbacks and
		/// Diffie-Hellman cache are always shared.
		/// </summary>
		internal FileServerSettings Clone(bool sshParameters = true, bool tlsParameters = true)
		{
			// do not call base.Clone() because we want FileServerSettings and not ServerSettings

			FileServerSettings settings = (FileServerSettings)this.MemberwiseClone();
			// Marking the copy makes its TLS, SSH and Diffie-Hellman setters throw; the original's
			// own flag is not touched.
			settings.m_isClone = true;
			if (sshParameters)
				settings.m_sshParameters = m_sshParameters.Clone();
			if (tlsParameters)
				settings.m_tlsParameters = m_tlsParameters.Clone();

			return settings;
		}

		/// <summary>
		/// Gets or sets the TLS parameters.
		/// </summary>
		/// <remarks>
		/// <para>The default value is:
		/// <list type="bullet">
		///     <item><term><see cref="TlsParameters.Entity"/></term><description><b>TlsConnectionEnd.Server</b></description></item>
		///     <item><term><see cref="TlsParameters.Version"/></term><description><b>TlsVersion.Any</b></description></item>
		///     <item><term><see cref="TlsParameters.Options"/></term><description><b>
		///     TlsOptions.RequireSecureRenegotiation |
		///     TlsOptions.AllowClientRenegotiation</b></description></item>
		/// </list></para>
		/// </remarks>
		public TlsParameters TlsParameters
		{
			get { return m_tlsParameters; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");

				// Only replacement is refused on clones. The null check runs first, so setting
				// null on a clone reports ArgumentNullException rather than
				// InvalidOperationException.
				if (m_isClone)
					throw new InvalidOperationException("Cannot set TLS parameters on a cloned instance.");

				m_tlsParameters = value;
			}
		}

		/// <summary>
		/// Gets or sets the SSH parameters.
		/// </summary>
		public SshParameters SshParameters
		{
			get { return m_sshParameters; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");

				// Same order as in TlsParameters: the null check comes before the clone check.
				if (m_isClone)
					throw new InvalidOperationException("Cannot set SSH parameters on a cloned instance.");

				m_sshParameters = value;
			}
		}

		internal string CustomData
		{
			get { return m_customData; }
			set { m_customData = value; }
		}

		/// <summary>
		/// Gets or sets the Diffie-Hellman parameters cache.
		/// </summary>
		public DiffieHellmanParametersCache DiffieHellmanParametersCache
		{
			get { return m_diffieHellmanParametersCache; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");

				// MemberwiseClone shares the cache with clones, so only a non-clone instance can
				// swap it.
				if (m_isClone)
					throw new InvalidOperationException("Cannot set DH parameters cache on a cloned instance.");

				m_diffieHellmanParametersCache = value;
			}
		}

		/// <inheritdoc />
		internal override object GetOption(string name)
		{
			// The keys are the property names produced by nameof, so renaming a property changes
			// the accepted key. Names not listed fall through to the base class, and values come
			// back boxed, for example SftpChannelBufferSize as a boxed int.
			switch (name)
			{
				case nameof(SftpChannelBufferSize):
					return SftpChannelBufferSize;
				case nameof(SftpReadPermissions):
					return SftpReadPermissions;
				case nameof(SftpWritePermissions):
					return SftpWritePermissions;
				case nameof(SftpDirectoryPermissions):
					return SftpDirectoryPermissions;
				case nameof(AllowAuthenticationWithAnyKey):
					return AllowAuthenticationWithAnyKey;
				case nameof(FileSystemErrorLogLevel):
					return FileSystemErrorLogLevel;
				case nameof(FtpSoftwareName):
					return FtpSoftwareName;
				case nameof(FtpSoftwareVersion):
					return FtpSoftwareVersion;
				default:
					return base.GetOption(name);
			}
		}

		/// <inheritdoc />
		internal override void SetOption(string name, object value)
		{
			switch (name)
			{
				case nameof(SftpChannelBufferSize):
					// ConvertToInt requires a boxed int, and then the property setter applies its
					// range check. A boxed 64 passes the type test but fails the 131072 minimum
					// with ArgumentOutOfRangeException.
					SftpChannelBufferSize = ConvertToInt(value);
					break;

				case nameof(SftpReadPermissions):
					// The three permission masks follow the same path: a boxed int is required,
					// then the setter checks the 0 to 0x1ff range.
					SftpReadPermissions = ConvertToInt(value);
					break;

				case nameof(SftpWritePermissions):
					SftpWritePermissions = ConvertToInt(value);
					break;

				case nameof(SftpDirectoryPermissions):
					SftpDirectoryPermissions = ConvertToInt(value);
					break;

				case nameof(AllowAuthenticationWithAnyKey):
					// Anything other than a boxed bool, including null or the string "true",
					// becomes false instead of throwing.
					AllowAuthenticationWithAnyKey = value is bool && (bool)value;
					break;

				case nameof(FileSystemErrorLogLevel):
					// A value of any other type falls back to Verbose, the constructor's default,
					// instead of throwing.
					FileSystemErrorLogLevel = value is LogLevel ? (LogLevel)value : LogLevel.Verbose;
					break;

				case nameof(FtpSoftwareName):
					// The as-cast turns a non-string value into null, so the name is cleared
					// instead of an exception being thrown.
					FtpSoftwareName = value as string;
					break;

				case nameof(FtpSoftwareVersion):
					FtpSoftwareVersion = value as string;
					break;

				default:
					// Unlisted names are passed unchanged to the base class implementation.
					base.SetOption(name, value);
					break;
			}
		}

		private static int ConvertToInt(object value)
		{
			// Only an exact boxed int passes. A boxed long or short, or a numeric string, throws
			// ArgumentException, because unboxing requires the exact type.
			if (!(value is int))
				throw new ArgumentException("Invalid argument.");

			return (int)value;
		}
	}
}
