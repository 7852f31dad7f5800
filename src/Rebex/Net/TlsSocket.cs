/*
 * One TLS connection over a stream. The framework's SslStream does the TLS work; this class picks
 * the protocol versions and renegotiation from TlsParameters, builds the server certificate context
 * from a CertificateChain (one per leaf thumbprint, reused so later connections can resume the
 * session), keeps the client's certificate chain, and tells the negotiated cipher. The session
 * tickets that TLS 1.3 sends after the handshake wait for the next write (TicketHoldingStream).
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Security.Certificates;

namespace Rebex.Net
{
	/// <summary>
	/// Represents a TLS-secured connection.
	/// </summary>
	public class TlsSocket
	{
		private static readonly ConcurrentDictionary<string, SslStreamCertificateContext> contexts = new ConcurrentDictionary<string, SslStreamCertificateContext>(StringComparer.Ordinal);

		private readonly SslStream stream;
		private readonly TicketHoldingStream transport;

		internal TlsSocket(Stream inner)
		{
			// The inner stream stays open, so CCC can go on over it after the TLS shutdown.
			transport = new TicketHoldingStream(inner);
			stream = new SslStream(transport, true, OnRemoteCertificate);
		}

		/// <summary>The decrypted stream.</summary>
		internal Stream Stream => stream;

		/// <summary>The certificate chain the client sent, or null.</summary>
		internal CertificateChain RemoteChain { get; private set; }

		/// <summary>The negotiated protocol and cipher suite.</summary>
		internal TlsCipher Cipher { get; private set; }

		/// <summary>
		/// Runs the server side of the handshake with the given chain; with requestCertificate the
		/// client is asked for a certificate (it may send none).
		/// </summary>
		internal async Task AuthenticateAsServerAsync(CertificateChain chain, TlsParameters parameters, bool requestCertificate, CancellationToken cancellationToken)
		{
			SslServerAuthenticationOptions options = new SslServerAuthenticationOptions
			{
				ServerCertificateContext = GetContext(chain),
				ClientCertificateRequired = requestCertificate,
				EnabledSslProtocols = GetProtocols(parameters.Version),
				AllowRenegotiation = (parameters.Options & TlsOptions.AllowClientRenegotiation) != 0,
				CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
			};
			await stream.AuthenticateAsServerAsync(options, cancellationToken).ConfigureAwait(false);
			transport.Holding = false;
			Cipher = new TlsCipher(GetVersion(stream.SslProtocol), stream.NegotiatedCipherSuite.ToString());
		}

		/// <summary>Sends close_notify; the inner stream stays open.</summary>
		internal Task ShutdownAsync()
		{
			return stream.ShutdownAsync();
		}

		internal void Close()
		{
			stream.Dispose();
		}

		/// <summary>
		/// Keeps the client's chain; the decision on it is left to the authentication events.
		/// </summary>
		private bool OnRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
		{
			if (certificate != null)
			{
				CertificateChain result = new CertificateChain();
				result.Add(new Certificate(certificate.GetRawCertData()));
				if (chain != null)
				{
					for (int i = 1; i < chain.ChainElements.Count; i++)
					{
						result.Add(new Certificate(chain.ChainElements[i].Certificate.RawData));
					}
				}
				RemoteChain = result;
			}
			return true;
		}

		private static SslStreamCertificateContext GetContext(CertificateChain chain)
		{
			return contexts.GetOrAdd(chain.LeafCertificate.Thumbprint, _ =>
			{
				X509Certificate2Collection intermediates = new X509Certificate2Collection();
				for (int i = 1; i < chain.Count; i++)
				{
					intermediates.Add(chain[i].X509Certificate);
				}
				return SslStreamCertificateContext.Create(chain.LeafCertificate.X509Certificate, intermediates, true);
			});
		}

#pragma warning disable SYSLIB0039 // TLS 1.0 and 1.1 stay selectable, as TlsVersion offers them
		private static SslProtocols GetProtocols(TlsVersion version)
		{
			// Any leaves the choice to the system.
			if ((version & TlsVersion.Any) == TlsVersion.Any)
				return SslProtocols.None;

			SslProtocols result = SslProtocols.None;
			if ((version & TlsVersion.TLS10) != 0) result |= SslProtocols.Tls;
			if ((version & TlsVersion.TLS11) != 0) result |= SslProtocols.Tls11;
			if ((version & TlsVersion.TLS12) != 0) result |= SslProtocols.Tls12;
			if ((version & TlsVersion.TLS13) != 0) result |= SslProtocols.Tls13;
			return result;
		}

		private static TlsVersion GetVersion(SslProtocols protocol)
		{
			switch (protocol)
			{
				case SslProtocols.Tls: return TlsVersion.TLS10;
				case SslProtocols.Tls11: return TlsVersion.TLS11;
				case SslProtocols.Tls12: return TlsVersion.TLS12;
				case SslProtocols.Tls13: return TlsVersion.TLS13;
				default: return TlsVersion.None;
			}
		}
#pragma warning restore SYSLIB0039

		/// <summary>
		/// The stream under the SslStream. Under TLS 1.3 the server's session tickets follow the
		/// handshake unasked; a client that only sends (an FTPS upload) leaves them unread, and its
		/// close then resets the connection, losing data still on its way. So what the handshake writes
		/// as encrypted records (the tickets) is held and goes out before the next write.
		/// </summary>
		private sealed class TicketHoldingStream : Stream
		{
			private const byte ApplicationDataRecord = 23;

			private readonly Stream inner;
			private byte[] held;

			/// <summary>True while the handshake runs.</summary>
			internal bool Holding = true;

			internal TicketHoldingStream(Stream inner)
			{
				this.inner = inner;
			}

			public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
			{
				if (Holding && buffer.Length > 0 && buffer.Span[0] == ApplicationDataRecord)
				{
					held = held == null ? buffer.ToArray() : [.. held, .. buffer.Span];
					return;
				}
				if (held != null)
				{
					byte[] tickets = held;
					held = null;
					await inner.WriteAsync(tickets, cancellationToken).ConfigureAwait(false);
				}
				await inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
			}

			public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
			{
				return inner.ReadAsync(buffer, cancellationToken);
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				return inner.Read(buffer, offset, count);
			}

			public override Task FlushAsync(CancellationToken cancellationToken)
			{
				return inner.FlushAsync(cancellationToken);
			}

			public override void Flush()
			{
				inner.Flush();
			}

			public override bool CanRead => true;
			public override bool CanWrite => true;
			public override bool CanSeek => false;
			public override long Length => throw new NotSupportedException();
			public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
			public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
			public override void SetLength(long value) => throw new NotSupportedException();
		}
	}
}
