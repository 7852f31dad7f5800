/*
 * Holds the limits shared by every server protocol: authentication methods and limits, session
 * duration and byte caps, keep-alive and idle timeouts, the pending-connection queue and socket
 * buffer sizes. The public setters validate their input and throw on values outside the allowed
 * set; most numeric limits accept 0 and -1 in addition to their minimum. Three options with no
 * public property are read and written by string name through the IInternalOptions interface, which forwards
 * to the virtual GetOption and SetOption. Defaults come from the internal constructor.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using Rebex.IO;
using dalvino;

namespace Rebex.Net.Servers.Core
{
    /// <summary>
    /// Various settings that are common to all server protocols.
    /// </summary>
    public class ServerSettings : IInternalOptions
    {
        /// <summary>
        /// Option names matched by GetOption and SetOption. Callers must pass them exactly, since matching
        /// is a case-sensitive string switch.
        /// </summary>
        private const string NonZeroInitialWindowSizeOption = "NonZeroInitialWindowSize";

        private const string MaxPacketLengthOption = "MaxPacketLength";

        private const string DisposeGuardsOption = "EnableDisposeGuardsInManyProducersSingleConsumerCollection";

        private bool nonZeroInitialWindowSize;

        private int maxPacketLength;

        private AuthenticationMethods allowedAuthenticationMethods;

        private int maxAuthenticationAttempts;

        private int maxAuthenticationDuration;

        private string banner;

        private bool keepSessionsAlive;

        private long maxSessionTransferredBytes;

        private int maxSessionDuration;

        private int keepAlivePeriod;

        /// <summary>
        /// Not set in the constructor, so it starts at 0.
        /// </summary>
        private int maxIdleDuration;

        private bool ignoreKeepAlive;

        private int maxPendingConnectionsQueueLength;

        /// <summary>
        /// Default for maxPendingConnectionsQueueLength, inside the 1 to 65535 range that its
        /// setter allows.
        /// </summary>
        private const int DefaultMaxPendingConnectionsQueueLength = 16;

        private bool useLargeBuffers;

        private Nullable<int> receiveBufferSize;

        private Nullable<int> sendBufferSize;

        internal ServerSettings()
        {
            // The default packet length of 131072 lies inside the 35000 to 16777215 range that
            // SetOption enforces. The constructor writes through the private setter, so that check is
            // not applied here.
            MaxPacketLength = 131072;
            AllowedAuthenticationMethods = AuthenticationMethods.Password;
            MaxAuthenticationAttempts = 8;
            Banner = null;
            KeepSessionsAlive = false;
            // These two limits are assigned to the fields, not through the validating setters.
            // Both defaults, 1073741824 bytes and 3600 seconds, would pass those setters anyway.
            maxSessionTransferredBytes = 1073741824L;
            maxSessionDuration = 3600;
            maxPendingConnectionsQueueLength = DefaultMaxPendingConnectionsQueueLength;
            // keepAlivePeriod and maxAuthenticationDuration both start at 300 seconds, while
            // maxIdleDuration and ignoreKeepAlive keep their zero defaults.
            keepAlivePeriod = 300;
            maxAuthenticationDuration = 300;
        }

        object IInternalOptions.GetOption(string optionName)
        {
            return GetOption(optionName);
        }

        internal virtual object GetOption(string optionName)
        {
            // Any unlisted name returns UnsupportedOption.Value instead of throwing. Only SetOption rejects
            // unknown names.
            switch (optionName)
            {
                case NonZeroInitialWindowSizeOption:

                    return NonZeroInitialWindowSize;

                case MaxPacketLengthOption:

                    return MaxPacketLength;

                case DisposeGuardsOption:

                    // Reads ChannelQueueSettings.EnableDisposeGuards rather than a field of this class, and SetOption writes the
                    // same member.
                    return ChannelQueueSettings.EnableDisposeGuards;

                default:

                    return UnsupportedOption.Value;
            }
        }

        void IInternalOptions.SetOption(string optionName, object value)
        {
            SetOption(optionName, value);
        }

        internal virtual void SetOption(string optionName, object value)
        {
            // A value of the wrong type breaks out of its case and reaches the
            // InvalidOperationException at the end, just like an unknown name. For example, an int
            // for NonZeroInitialWindowSize or a long for MaxPacketLength is rejected.
            switch (optionName)
            {
                case NonZeroInitialWindowSizeOption:

                    if (!(value is bool))
                    {
                        break;
                    }
                    NonZeroInitialWindowSize = (bool)value;
                    return;

                case MaxPacketLengthOption:

                    if (value is int)
                    {
                        var num = (int)value;
                        // Both bounds are inclusive: 35000 and 16777215 are accepted, while 32768
                        // or 16777216 throw and leave the current value unchanged.
                        if ((35000 > num) || (num > 16777215))
                        {
                            throw CoreHelpers.CreateInvalidParameterException("value", value, "Argument is out of range of valid values.");
                        }
                        MaxPacketLength = num;
                        return;
                    }
                    break;

                case DisposeGuardsOption:

                    if (!(value is bool))
                    {
                        break;
                    }
                    ChannelQueueSettings.EnableDisposeGuards = (bool)value;
                    return;
            }
            throw new InvalidOperationException("Unsupported option.");
        }

        /// <summary>
        /// Besides the constructor's zero default, this changes only through the
        /// NonZeroInitialWindowSize option in SetOption.
        /// </summary>
        internal bool NonZeroInitialWindowSize
        {
            get
            {
                return nonZeroInitialWindowSize;
            }
            private set
            {
                nonZeroInitialWindowSize = value;
            }
        }

        /// <summary>
        /// Written only by the constructor and by SetOption, which checks the range first.
        /// </summary>
        internal int MaxPacketLength
        {
            get
            {
                return maxPacketLength;
            }
            private set
            {
                maxPacketLength = value;
            }
        }

        /// <summary>
        /// Specifies authentication methods that are usable by clients.
        /// The default value is <see cref="AuthenticationMethods.Password"/>.
        /// </summary>
        public AuthenticationMethods AllowedAuthenticationMethods
        {
            get
            {
                return allowedAuthenticationMethods;
            }
            set
            {
                allowedAuthenticationMethods = value;
            }
        }

        /// <summary>
        /// Maximum number of authentication attempts per session.
        /// Default value is 8.
        /// </summary>
        public int MaxAuthenticationAttempts
        {
            get
            {
                return maxAuthenticationAttempts;
            }
            // No range check here, so any int, including 0 or a negative number, is stored.
            set
            {
                maxAuthenticationAttempts = value;
            }
        }

        /// <summary>
        /// Maximum time given to the client to complete the authentication process.
        /// This value is in seconds.
        /// The default value is 300 seconds.
        /// To make the connection unlimited, set this option to -1.
        /// </summary>
        public int MaxAuthenticationDuration
        {
            get
            {
                return maxAuthenticationDuration;
            }
            set
            {
                // Apart from 0 and -1, values below 60 are refused: 59 throws, while 60 is stored.
                if (value >= 60 || value == 0 || value == -1)
                {
                    maxAuthenticationDuration = value;
                    return;
                }
                throw CoreHelpers.CreateInvalidParameterException("value", value, "Invalid value.");
            }
        }

        /// <summary>
        /// Gets or sets text to be sent in a banner SSH message after the SSH connection has been established and found successful.
        /// </summary>
        public string Banner
        {
            get
            {
                return banner;
            }
            set
            {
                banner = value;
            }
        }

        /// <summary>
        /// Gets or sets whether sessions are kept alive.
        /// The default is <c>false</c>.
        /// </summary>
        public bool KeepSessionsAlive
        {
            get
            {
                return keepSessionsAlive;
            }
            set
            {
                keepSessionsAlive = value;
            }
        }

        /// <summary>
        /// Maximum number of bytes transferred within a session.
        /// The default value is 1073741824.
        /// Accepted values are 16777216 and more, 0 or -1.
        /// </summary>
        public long MaxSessionTransferredBytes
        {
            get
            {
                return maxSessionTransferredBytes;
            }
            set
            {
                // The minimum is 16777216 bytes, and 0 and -1 are the only smaller values
                // accepted, so 1000000 throws.
                if (value >= 16777216L || value == 0L || value == -1L)
                {
                    maxSessionTransferredBytes = value;
                    return;
                }
                throw CoreHelpers.CreateInvalidParameterException("value", value, "Invalid value.");
            }
        }

        /// <summary>
        /// Maximum duration of a session (in seconds).
        /// The default value is 3600 (one hour).
        /// Accepted values are 300 and more, 0 or -1.
        /// </summary>
        public int MaxSessionDuration
        {
            get
            {
                return maxSessionDuration;
            }
            set
            {
                // 300 seconds is the smallest positive duration accepted: 299 throws, while 0 and
                // -1 are stored as given.
                if (value >= 300 || value == 0 || value == -1)
                {
                    maxSessionDuration = value;
                    return;
                }
                throw CoreHelpers.CreateInvalidParameterException("value", value, "Invalid value.");
            }
        }

        /// <summary>
        /// Maximum time to wait between keep-alive messages (in seconds).
        /// The default value is 300.
        /// </summary>
        public int KeepAlivePeriod
        {
            get
            {
                return keepAlivePeriod;
            }
            set
            {
                // 30 seconds is the smallest positive period accepted. For example, 10 throws.
                if (value >= 30 || value == 0 || value == -1)
                {
                    keepAlivePeriod = value;
                    return;
                }
                throw CoreHelpers.CreateInvalidParameterException("value", value, "Invalid value.");
            }
        }

        /// <summary>
        /// Maximum time to wait for any packet before the connection is considered idle and closed (in seconds).
        /// </summary>
        public int MaxIdleDuration
        {
            get
            {
                return maxIdleDuration;
            }
            set
            {
                // Same rule as KeepAlivePeriod: 30 or more, 0 or -1.
                if (value >= 30 || value == 0 || value == -1)
                {
                    maxIdleDuration = value;
                    return;
                }
                throw CoreHelpers.CreateInvalidParameterException("value", value, "Invalid value.");
            }
        }

        /// <summary>
        /// Gets or sets whether to ignore Keep-Alive requests during idle time.
        /// If <c>false</c>, Keep-Alive requests keep the session alive.
        /// The default is <c>false</c>.
        /// </summary>
        public bool IgnoreKeepAlive
        {
            get
            {
                return ignoreKeepAlive;
            }
            set
            {
                ignoreKeepAlive = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum number of the pending connections queue.
        /// The default value is 16.
        /// </summary>
        public int MaxPendingConnectionsQueueLength
        {
            get
            {
                return maxPendingConnectionsQueueLength;
            }
            set
            {
                // Both ends are inclusive: 1 and 65535 are stored, while 0 or 65536 throw.
                if (value < 1 || value > 65535)
                {
                    throw CoreHelpers.CreateInvalidParameterException("value", value, "Argument is out of range of valid values.");
                }
                maxPendingConnectionsQueueLength = value;
            }
        }

        /// <summary>
        /// Obsolete. Use <see cref="ReceiveBufferSize"/> and <see cref="SendBufferSize"/> instead.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This property has been deprecated. Use ReceiveBufferSize or SendBufferSize instead.", false)]
        public bool UseLargeBuffers
        {
            get
            {
                return useLargeBuffers;
            }
            set
            {
                useLargeBuffers = value;
            }
        }

        /// <summary>
        /// Gets or sets the size of the receive buffer.
        /// Use this to control memory usage.
        /// Set it to <c>null</c> to use the default value.
        /// </summary>
        public Nullable<int> ReceiveBufferSize
        {
            get
            {
                // An explicit size always wins. Only when none was set does the obsolete
                // UseLargeBuffers flag supply 1048576, and with neither set the result is null.
                if (!receiveBufferSize.HasValue && UseLargeBuffers)
                {
                    return new Nullable<int>(1048576);
                }
                return receiveBufferSize;
            }
            set
            {
                receiveBufferSize = value;
            }
        }
        /// <summary>
        /// Gets or sets the size of the send buffer.
        /// Use this to control memory usage.
        /// Set it to <c>null</c> to use the default value.
        /// </summary>
        public Nullable<int> SendBufferSize
        {
            get
            {
                // Same fallback as ReceiveBufferSize, using its own sendBufferSize field.
                if (!sendBufferSize.HasValue && UseLargeBuffers)
                {
                    return new Nullable<int>(1048576);
                }
                return sendBufferSize;
            }
            set
            {
                sendBufferSize = value;
            }
        }
    }
}
