/*
 * Represents a login account for the file server and decides what file access and shell its
 * sessions get. A local root folder or a pluggable provider is validated once in SetFileSystem and
 * stored as a provider/root pair under a lock. GetSessionFileSystem later takes a snapshot of that
 * pair for each session. Impersonation, root-check skipping and multi-factor callbacks are set
 * afterwards through the IOptions interface. GetMfaCallbackFunc picks the first available
 * multi-factor callback. EffectiveShellType turns the requested shell into the one actually used,
 * based on whether any root was configured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Rebex.IO.FileSystem;
using dalvino;
namespace Rebex.Net.Servers
{
    public class FileServerUser : ServerUser, IOptions, ICallbackFactory
    {
        /// <summary>
        /// Null either when no file system was configured or when a plain local root was given; in
        /// both cases GetSessionFileSystem uses the server's default provider.
        /// </summary>
        private CoreFileSystemProvider coreProvider;

        /// <summary>
        /// Guards coreProvider and virtualRootPath together, so a session never pairs one
        /// configuration's provider with another configuration's root.
        /// </summary>
        private readonly object syncRoot = new object();

        /// <summary>
        /// Null means the user has no file access: GetSessionFileSystem returns null and
        /// EffectiveShellType reports Empty.
        /// </summary>
        private string virtualRootPath;

        /// <summary>
        /// Assigned only when a root path is given to the constructor; otherwise
        /// GetInitialVirtualPath falls back to "/".
        /// </summary>
        private string initialVirtualPath;

        private const string RunImpersonatedFuncOption = "RunImpersonatedFunc";

        private const string SkipVirtualRootPathCheckOption = "SkipVirtualRootPathCheck";

        private const string GetMfaProviderFuncOption = "GetMfaProviderFunc";

        private const string MfaOptionsOption = "MfaOptions";

        private const string MfaSettingsOption = "MfaSettings";

        private ShellType shellType;

        private Func<Func<object>, object> runImpersonatedFunc;

        private bool skipVirtualRootPathCheck;

        private Func<Func<string, bool?>> getMfaProviderFunc;

        private IDictionary<string, object> mfaOptions;

        private IDictionary<string, object> mfaSettings;

        public FileServerUser(string userName, string password) : this(userName, password, (string)null, null, ShellType.Default) { }

        public FileServerUser(string userName, string password, string virtualRootPath) : this(userName, password, virtualRootPath, null, ShellType.Default) { }

        public FileServerUser(string userName, string password, FileSystemProvider provider, string virtualRootPath) : this(userName, password, provider, virtualRootPath, null, ShellType.Default) { }

        public FileServerUser(string userName, string password, ShellType shellType) : this(userName, password, (string)null, null, shellType) { }

        public FileServerUser(string userName, string password, string virtualRootPath, ShellType shellType) : this(userName, password, virtualRootPath, null, shellType) { }

        public FileServerUser(string userName, string password, FileSystemProvider provider, string virtualRootPath, ShellType shellType) : this(userName, password, provider, virtualRootPath, null, shellType) { }

        public FileServerUser(string userName, string password, string virtualRootPath, string initialVirtualPath) : this(userName, password, null, virtualRootPath, initialVirtualPath, ShellType.Default) { }

        public FileServerUser(string userName, string password, FileSystemProvider provider, string virtualRootPath, string initialVirtualPath) : this(userName, password, provider, virtualRootPath, initialVirtualPath, ShellType.Default) { }

        internal FileServerUser(string userName, string password, string virtualRootPath, string initialVirtualPath, ShellType shellType) : this(userName, password, null, virtualRootPath, initialVirtualPath, shellType) { }

        /// <summary>
        /// Master constructor that every public overload routes through.
        /// </summary>
        internal FileServerUser(string userName, string password, FileSystemProvider provider, string virtualRootPath, string initialVirtualPath, ShellType shellType) : base(userName, password)
        {
            // Without a root the user gets no file system at all, so a provider without a root is
            // rejected rather than ignored.
            if (virtualRootPath != null)
            {
                // Runs while skipVirtualRootPathCheck is still false, since options can only be
                // set after construction, so a provider root is always checked for existence here.
                this.SetFileSystem(provider, virtualRootPath);
                // Normalizes to forward slashes and a leading slash. For example "home\docs"
                // becomes "home/docs" and then "/home/docs", and null or "" becomes "/".
                this.initialVirtualPath = ((!string.IsNullOrEmpty(initialVirtualPath)) ? initialVirtualPath.Replace("\\", "/") : "/");
                if (!this.initialVirtualPath.StartsWith("/", StringComparison.Ordinal))
                {
                    this.initialVirtualPath = "/" + this.initialVirtualPath;
                }
            }
            else if (provider != null)
            {
                throw new ArgumentException("Virtual root path must not be null if file system provider is specified.", "virtualRootPath");
            }
            // The shell type is validated only after the file system, so an unsupported value
            // throws even when the root is valid.
            switch (shellType)
            {
            case ShellType.Default:
            case ShellType.Empty:
            case ShellType.Scp:
                this.shellType = shellType;
                return;
            default:
                throw TF.CreateEnumOutOfRangeException("shellType", shellType, "Unsupported shell type.");
            }
        }

        /// <summary>
        /// Copies a plain ServerUser without any file system, so the copy's EffectiveShellType is
        /// Empty.
        /// </summary>
        private FileServerUser(ServerUser other) : base(other) { }

        /// <summary>
        /// Returns the same instance when it already is a FileServerUser; otherwise it wraps it in
        /// a new copy on every call.
        /// </summary>
        internal static FileServerUser From(ServerUser user)
        {
            FileServerUser result = user as FileServerUser;
            if (result == null)
            {
                result = new FileServerUser(user);
            }
            return result;
        }

        /// <summary>
        /// Checks a local root path and makes it absolute; null passes through unchanged.
        /// </summary>
        private static string NormalizeVirtualRootPath(string virtualPath)
        {
            if (virtualPath == null)
            {
                return null;
            }
            if (!Path.IsPathRooted(virtualPath))
            {
                throw new ArgumentException("Full path required.");
            }
            // A UNC path needs a share segment. "\\server" has no separator after index 2, and
            // "\\server\" ends with its only separator, so both throw; "\\server\share" passes.
            if (virtualPath.StartsWith("\\\\", StringComparison.Ordinal))
            {
                int separatorIndex = virtualPath.IndexOf("\\", 2, StringComparison.Ordinal);
                if (separatorIndex < 0 || separatorIndex == virtualPath.Length - 1)
                {
                    throw new ArgumentException("Invalid UNC path.", "virtualRootPath");
                }
            }
            virtualPath = Path.GetFullPath(virtualPath);
            // Existence is checked after GetFullPath, so relative segments such as ".." are
            // resolved first.
            if (!HelperMethods.PathExists(virtualPath))
            {
                throw new ArgumentException("Existing path required.", "virtualRootPath");
            }
            return virtualPath;
        }

        /// <summary>
        /// Replaces the user's file system: either a local folder (provider null, root required) or
        /// a provider with a root inside it.
        /// </summary>
        public void SetFileSystem(FileSystemProvider provider, string virtualRootPath = null)
        {
            CoreFileSystemProvider fileSystemProvider = null;
            if (provider == null)
            {
                if (virtualRootPath == null)
                {
                    throw new ArgumentException("Either the provider or the virtual root path must be non-null.", "provider");
                }
                virtualRootPath = FileServerUser.NormalizeVirtualRootPath(virtualRootPath);
            }
            else
            {
                // A provider root defaults to "/", meaning the provider's own top level.
                virtualRootPath = (virtualRootPath ?? "/");
                FileSystemProvider fileSystemProvider2 = provider;
                // The provider is usable only if it exposes both wrapped services; the file
                // manager supplies the core provider that sessions actually use.
                IPath wrapped = ((IWrappedServices)fileSystemProvider2).GetWrapped<IPath>();
                IFileManager wrapped2 = ((IWrappedServices)fileSystemProvider2).GetWrapped<IFileManager>();
                if (wrapped != null && wrapped2 != null)
                {
                    if (!this.skipVirtualRootPathCheck)
                    {
                        // The path checked is the provider's disk prefix, a colon and the root, so
                        // for root "/" it is the prefix followed by ":/".
                        PhysicalPath path = new PhysicalPath(wrapped.DiskPrefix + ":" + virtualRootPath);
                        if (!wrapped.DirectoryExists(path))
                        {
                            throw new ArgumentException("Existing path required.", "virtualRootPath");
                        }
                    }
                    fileSystemProvider = wrapped2.CoreProvider;
                }
                // Also reached when either wrapped service is missing, because fileSystemProvider
                // is still null in that case.
                if (fileSystemProvider == null)
                {
                    throw new InvalidOperationException("The specified file system provider does not support the required API.");
                }
            }
            // Both values are assigned only after every check has passed, so a failed call leaves
            // the previous configuration in place.
            lock (this.syncRoot)
            {
                this.coreProvider = fileSystemProvider;
                this.virtualRootPath = virtualRootPath;
            }
        }

        /// <summary>
        /// Builds one session's view of the file system from a locked snapshot of the provider and
        /// root.
        /// </summary>
        internal ISessionFileSystem GetSessionFileSystem(FileServer server, ServerSession session, IShellFileService shellFileService)
        {
            CoreFileSystemProvider fileSystemProvider;
            string text;
            lock (this.syncRoot)
            {
                fileSystemProvider = this.coreProvider;
                text = this.virtualRootPath;
            }
            if (text == null)
            {
                return null;
            }
            // A null core provider means a local root was configured, so the server's default
            // provider serves it; if the server has none, the session gets no file system.
            if (fileSystemProvider == null && (fileSystemProvider = server.GetDefaultFileSystemProvider()) == null)
            {
                return null;
            }
            Func<Func<object>, object> func = this.runImpersonatedFunc;
            // When set, the impersonation callback wraps the provider. It is read once here, so
            // later option changes affect only new sessions.
            if (func != null)
            {
                fileSystemProvider = new CallbackFileSystemProvider(fileSystemProvider, func);
            }
            return new SessionFileSystem(server, session, fileSystemProvider, text, this, shellFileService);
        }

        object IOptions.GetOption(string optionName)
        {
            switch (optionName)
            {
            case RunImpersonatedFuncOption:
                return this.runImpersonatedFunc;
            case SkipVirtualRootPathCheckOption:
                return this.skipVirtualRootPathCheck;
            case GetMfaProviderFuncOption:
                return this.getMfaProviderFunc;
            case MfaOptionsOption:
                return this.mfaOptions;
            case MfaSettingsOption:
                return this.mfaSettings;
            default:
                // Unknown names return the Unsupported sentinel instead of throwing, unlike
                // SetOption.
                return OptionsHelper.Unsupported;
            }
        }

        void IOptions.SetOption(string optionName, object value)
        {
            switch (optionName)
            {
            case RunImpersonatedFuncOption:
                {
                    // Null clears the callback; a non-null value of any other delegate type
                    // throws.
                    if (value == null)
                    {
                        this.runImpersonatedFunc = null;
                        return;
                    }
                    Func<Func<object>, object> func;
                    if ((func = (value as Func<Func<object>, object>)) == null)
                    {
                        throw new ArgumentException("Invalid argument.", "value");
                    }
                    this.runImpersonatedFunc = func;
                    return;
                }
            case SkipVirtualRootPathCheckOption:
                // Any value that is not a boxed true, including null, turns the check back on.
                this.skipVirtualRootPathCheck = (value is bool) && (bool)value;
                return;
            case GetMfaProviderFuncOption:
                {
                    if (value == null)
                    {
                        this.getMfaProviderFunc = null;
                        return;
                    }
                    Func<Func<string, bool?>> func;
                    if ((func = (value as Func<Func<string, bool?>>)) == null)
                    {
                        throw new ArgumentException("Invalid argument.", "value");
                    }
                    this.getMfaProviderFunc = func;
                    return;
                }
            case MfaOptionsOption:
                {
                    IDictionary<string, object> dictionary;
                    // A null value also fails this cast and throws, so these dictionaries cannot
                    // be cleared once set.
                    if ((dictionary = (value as IDictionary<string, object>)) == null)
                    {
                        throw new ArgumentException("Invalid argument.", "value");
                    }
                    this.mfaOptions = dictionary;
                    return;
                }
            case MfaSettingsOption:
                {
                    IDictionary<string, object> dictionary;
                    if ((dictionary = (value as IDictionary<string, object>)) == null)
                    {
                        throw new ArgumentException("Invalid argument.", "value");
                    }
                    this.mfaSettings = dictionary;
                    return;
                }
            default:
                throw new InvalidOperationException("Unsupported option.");
            }
        }

        /// <summary>
        /// Chooses the multi-factor callback. The user's provider function wins and is invoked on
        /// every call; otherwise the "getCallbackFunc" entry of the MFA settings is used; otherwise
        /// both results are null.
        /// </summary>
        Func<string, Task<bool?>> ICallbackFactory.GetMfaCallbackFunc(out IDictionary<string, object> opts)
        {
            Func<Func<string, bool?>> func = this.getMfaProviderFunc;
            if (func != null)
            {
                Func<string, bool?> func2 = func();
                if (func2 != null)
                {
                    Func<string, bool?> func3 = func2;
                    opts = this.mfaOptions;
                    // The synchronous callback is adapted to a Task by running it through
                    // AsyncExtensions.RunAsync, and the captured local keeps this delegate even if
                    // the option changes later.
                    return (string input) => AsyncExtensions.RunAsync<bool?>(() => func3(input));
                }
            }
            Func<Func<string, Task<bool?>>> func4 = this.GetOption<Func<Func<string, Task<bool?>>>>("getCallbackFunc");
            if (func4 != null)
            {
                Func<string, Task<bool?>> func5 = func4();
                if (func5 != null)
                {
                    // Each source returns its own dictionary: mfaOptions with the provider
                    // function, mfaSettings with the settings callback.
                    opts = this.mfaSettings;
                    return func5;
                }
            }
            opts = null;
            return null;
        }

        internal Func<string, Task<bool?>> GetCallbackFunction()
        {
            Func<Func<string, Task<bool?>>> func = this.GetOption<Func<Func<string, Task<bool?>>>>("getCallbackFunc");
            if (func != null)
            {
                return func();
            }
            return null;
        }

        /// <summary>
        /// Reads from the MFA settings dictionary, not from IOptions. A missing dictionary or key
        /// yields null.
        /// </summary>
        internal object GetOption(string optionName)
        {
            object result;
            if (this.mfaSettings == null || !this.mfaSettings.TryGetValue(optionName, out result))
            {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// A value of the wrong type also yields null because of the "as" cast.
        /// </summary>
        internal T GetOption<T>(string optionName) where T : class => GetOption(optionName) as T;

        internal string GetInitialVirtualPath() => this.initialVirtualPath ?? "/";

        /// <summary>
        /// A configured root turns Default into Scp, for example Default with root "/" gives Scp.
        /// Without a root the result is always Empty, whatever was requested.
        /// </summary>
        internal ShellType EffectiveShellType
        {
            get
            {
                ShellType result = this.shellType;
                if (this.virtualRootPath != null)
                {
                    if (result == ShellType.Default)
                    {
                        result = ShellType.Scp;
                    }
                }
                else
                {
                    result = ShellType.Empty;
                }
                return result;
            }
        }
    }
}
