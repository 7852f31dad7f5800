/*
 * Encrypts and authenticates SSH packets in one direction, in place, for the three ciphers the
 * constructor accepts. Callers construct with the negotiated name, call Init once with the derived
 * key and IV, then use DecryptLength on the first four received bytes, Open to verify and decrypt,
 * and Seal to protect outgoing packets. GCM keeps a counter nonce that advances after each
 * successful Seal or Open, so packets must pass through in order. ChaCha20-Poly1305 keeps no
 * per-packet state and derives its keystreams from the sequence number passed in.
 */
extern alias BCPkg;

using System;
using System.Security.Cryptography;
using Rebex.Net;
using ChaChaEngine = BCPkg::Org.BouncyCastle.Crypto.Engines.ChaChaEngine;
using KeyParameter = BCPkg::Org.BouncyCastle.Crypto.Parameters.KeyParameter;
using ParametersWithIV = BCPkg::Org.BouncyCastle.Crypto.Parameters.ParametersWithIV;
using Poly1305 = BCPkg::Org.BouncyCastle.Crypto.Macs.Poly1305;

namespace dalvino
{
	/// <summary>
	/// Packet protection of one direction for a negotiated cipher: aes128-gcm@openssh.com and
	/// aes256-gcm@openssh.com (RFC 5647, length in clear as associated data) or
	/// chacha20-poly1305@openssh.com (length under its own key, 64-bit sequence-number nonce).
	/// </summary>
	internal sealed class SshPacketCipher : IDisposable
	{
		/// <summary>
		/// Seal writes and Open reads the tag in these 16 bytes right after the packet, so the
		/// array needs that much room past count.
		/// </summary>
		public const int TagLength = 16;

		private readonly string name;
		private AesGcm gcm;
		private byte[] nonce;
		private byte[] mainKey;
		private byte[] headerKey;

		public SshPacketCipher(string algorithmName)
		{
			switch (algorithmName)
			{
				case SshAlgorithmNames.Aes128Gcm:
					KeyLength = 16;
					IvLength = 12;
					BlockLength = 16;
					break;
				case SshAlgorithmNames.Aes256Gcm:
					KeyLength = 32;
					IvLength = 12;
					BlockLength = 16;
					break;
				case SshAlgorithmNames.ChaCha20Poly1305:
					// The 64-byte key is split into two 256-bit ChaCha keys by Init.
					KeyLength = 64;
					IvLength = 0;
					BlockLength = 8;
					break;
				default:
					throw new SshException(false, SshDisconnectReason.KeyExchangeFailed, "Unsupported cipher '" + algorithmName + "'.");
			}
			name = algorithmName;
		}

		public int KeyLength { get; }

		public int IvLength { get; }

		/// <summary>Padding multiple.</summary>
		public int BlockLength { get; }

		public void Init(byte[] key, byte[] iv)
		{
			if (name == SshAlgorithmNames.ChaCha20Poly1305)
			{
				mainKey = new byte[32];
				headerKey = new byte[32];
				// First half encrypts the body and yields the Poly1305 key; second half encrypts
				// only the length field.
				Buffer.BlockCopy(key, 0, mainKey, 0, 32);
				Buffer.BlockCopy(key, 32, headerKey, 0, 32);
			}
			else
			{
				gcm = new AesGcm(key, TagLength);
				// The caller's IV array is kept and incremented in place by NextNonce.
				nonce = iv;
			}
		}

		private static ChaChaEngine ChaCha(byte[] key, uint sequence)
		{
			// The sequence number fills the last four IV bytes big-endian with the first four left
			// zero, so sequence 5 gives 00 00 00 00 00 00 00 05.
			byte[] iv = new byte[8];
			iv[4] = (byte)(sequence >> 24);
			iv[5] = (byte)(sequence >> 16);
			iv[6] = (byte)(sequence >> 8);
			iv[7] = (byte)sequence;
			var engine = new ChaChaEngine();
			engine.Init(true, new ParametersWithIV(new KeyParameter(key), iv));
			return engine;
		}

		/// <summary>The packet length from the first four received bytes.</summary>
		public int DecryptLength(uint sequence, byte[] data, int offset)
		{
			byte[] length = new byte[4];
			if (gcm != null)
				Buffer.BlockCopy(data, offset, length, 0, 4);
			else
				ChaCha(headerKey, sequence).ProcessBytes(data, offset, 4, length, 0);
			// Example: decrypted bytes 00 00 01 00 give a length of 256.
			return length[0] << 24 | length[1] << 16 | length[2] << 8 | length[3];
		}

		/// <summary>
		/// Encrypts the packet (length field first) in place and writes the tag after it.
		/// </summary>
		public void Seal(uint sequence, byte[] data, int offset, int count)
		{
			if (gcm != null)
			{
				var body = new Span<byte>(data, offset + 4, count - 4);
				// The length field is sent unencrypted but bound to the tag as associated data.
				gcm.Encrypt(nonce, body, body, new Span<byte>(data, offset + count, TagLength), new ReadOnlySpan<byte>(data, offset, 4));
				NextNonce();
				return;
			}
			// The length is encrypted first so the MAC below covers its encrypted form.
			ChaCha(headerKey, sequence).ProcessBytes(data, offset, 4, data, offset);
			ChaChaEngine engine = ChaCha(mainKey, sequence);
			byte[] polyKey = new byte[64];
			// The first 64 keystream bytes become the Poly1305 key material, of which Poly uses
			// 32, so body encryption starts on the next keystream block.
			engine.ProcessBytes(new byte[64], 0, 64, polyKey, 0);
			engine.ProcessBytes(data, offset + 4, count - 4, data, offset + 4);
			// The MAC covers the encrypted length field and body together.
			Poly(polyKey, data, offset, count, data, offset + count);
		}

		/// <summary>
		/// Checks the tag after the packet and decrypts the packet after its length field in
		/// place.
		/// </summary>
		public void Open(uint sequence, byte[] data, int offset, int count)
		{
			if (gcm != null)
			{
				var body = new Span<byte>(data, offset + 4, count - 4);
				try
				{
					gcm.Decrypt(nonce, body, new ReadOnlySpan<byte>(data, offset + count, TagLength), body, new ReadOnlySpan<byte>(data, offset, 4));
				}
				catch (CryptographicException)
				{
					// The throw skips NextNonce, so a failed packet leaves the nonce unchanged.
					throw new SshException(false, SshDisconnectReason.MacError, "Message authentication failed.");
				}
				NextNonce();
				return;
			}
			ChaChaEngine engine = ChaCha(mainKey, sequence);
			byte[] polyKey = new byte[64];
			engine.ProcessBytes(new byte[64], 0, 64, polyKey, 0);
			byte[] tag = new byte[TagLength];
			// The tag is checked over the received ciphertext before anything is decrypted; the
			// length field is left as received.
			Poly(polyKey, data, offset, count, tag, 0);
			if (!CryptographicOperations.FixedTimeEquals(tag, new ReadOnlySpan<byte>(data, offset + count, TagLength)))
				throw new SshException(false, SshDisconnectReason.MacError, "Message authentication failed.");
			engine.ProcessBytes(data, offset + 4, count - 4, data, offset + 4);
		}

		private static void Poly(byte[] polyKey, byte[] data, int offset, int count, byte[] tag, int tagOffset)
		{
			var mac = new Poly1305();
			mac.Init(new KeyParameter(polyKey, 0, 32));
			mac.BlockUpdate(data, offset, count);
			mac.DoFinal(tag, tagOffset);
		}

		// RFC 5647: the last eight bytes of the nonce count packets.
		private void NextNonce()
		{
			// Adds one to bytes 4 to 11 as a big-endian counter, carrying leftward while a byte
			// wraps to zero, so ...00 FF becomes ...01 00; bytes 0 to 3 never change.
			for (int i = 11; i >= 4; i--)
			{
				if (++nonce[i] != 0)
					break;
			}
		}

		public void Dispose()
		{
			gcm?.Dispose();
		}
	}
}
