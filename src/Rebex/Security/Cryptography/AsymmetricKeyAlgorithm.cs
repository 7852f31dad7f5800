/*
 * Wraps one asymmetric key for import, signing, verifying and key agreement. The static factories
 * build an instance with the fields of one key family set. SignMessage and VerifyMessage dispatch
 * on the first non-null field, in the order Rsa, Dsa, Ec, EdPublic, then Ml with or without a
 * composite's Trad half. A composite is an ML-DSA key plus a nested instance in Trad: both halves
 * sign the same prefixed SHA-512 digest, and their outputs are concatenated with ML-DSA first. Key
 * agreement is a separate path: GenerateKey or ImportKey must run before DeriveSharedSecret,
 * because they set the private state it reads.
 */
extern alias BCPkg;

using System;
using System.Formats.Asn1;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using BCPkg::Org.BouncyCastle.Crypto.Parameters;
using Ed25519Signer = BCPkg::Org.BouncyCastle.Crypto.Signers.Ed25519Signer;
using SecureRandom = BCPkg::Org.BouncyCastle.Security.SecureRandom;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// One asymmetric key. A signature key is RSA, DSA, ECDSA (.NET), Ed25519 (BouncyCastle),
	/// ML-DSA (MLDsa) or a composite of ML-DSA with Ed25519 or ECDSA P-384 (Ml plus Trad). A key
	/// agreement key is finite-field DH (BigInteger), ECDH (.NET) or X25519 (BouncyCastle). Oid names
	/// the key: the curve for EC keys, the algorithm for the others.
	/// </summary>
	internal class AsymmetricKeyAlgorithm : IDisposable
	{
		/// <summary>
		/// Algorithm OIDs matched against PKCS#8 and public-key identifiers. EcOid is only matched
		/// during PKCS#8 import, because an EC instance's Oid field holds its curve OID instead.
		/// </summary>
		internal const string RsaOid = "1.2.840.113549.1.1.1";
		internal const string DsaOid = "1.2.840.10040.4.1";
		internal const string EcOid = "1.2.840.10045.2.1";
		internal const string Ed25519Oid = "1.3.101.112";
		internal const string X25519Oid = "1.3.101.110";
		/// <summary>
		/// The two composite OIDs. The 44 OID pairs ML-DSA-44 with Ed25519, and the 87 OID pairs
		/// ML-DSA-87 with ECDSA, as FromPkcs8 and FromPublicKey build them.
		/// </summary>
		internal const string Composite44Oid = "1.3.6.1.5.5.7.6.39";
		internal const string Composite87Oid = "1.3.6.1.5.5.7.6.49";

		/// <summary>
		/// Signature key state, with one family's field set by a factory. EdPublic is set for both
		/// public and private Ed25519 keys; EdPrivate is set only when signing is possible.
		/// </summary>
		internal RSA Rsa;
		internal DSA Dsa;
		internal ECDsa Ec;
		internal Ed25519PrivateKeyParameters EdPrivate;
		internal Ed25519PublicKeyParameters EdPublic;
		internal MLDsa Ml;
		// The classical half of a composite key.
		internal AsymmetricKeyAlgorithm Trad;
		/// <summary>
		/// The algorithm OID, or the curve OID for EC keys. CompositeLabel and the composite length
		/// splits both read it.
		/// </summary>
		internal string Oid;

		/// <summary>
		/// Key agreement state, set by GenerateKey (ecdh or x25519) or by ImportKey (p and x).
		/// ownPublic is the value handed to the peer.
		/// </summary>
		private ECDiffieHellman ecdh;
		private X25519PrivateKeyParameters x25519;
		private BigInteger p, x;
		private byte[] ownPublic;

		/// <summary>
		/// The composite label, null for any other key.
		/// </summary>
		internal string CompositeLabel => Oid == Composite44Oid ? "MLDSA44-Ed25519-SHA512" : Oid == Composite87Oid ? "MLDSA87-ECDSA-P384-SHA512" : null;

		public static bool IsSupported(AsymmetricKeyAlgorithmId id, string oid, int keySize)
		{
			switch (id)
			{
				// This guarded label is tried before the plain ECDH label, so X25519 is accepted
				// without the curve probe below.
				case AsymmetricKeyAlgorithmId.ECDH when oid == X25519Oid:
					return true;
				case AsymmetricKeyAlgorithmId.ECDH:
				case AsymmetricKeyAlgorithmId.ECDsa:
					// A curve counts as supported when .NET can build an ECDSA key on it, and that
					// probe key is disposed at once. Any exception, such as one for an unknown
					// OID, yields false.
					try
					{
						using (ECDsa.Create(ECCurve.CreateFromValue(oid)))
						{
							return true;
						}
					}
					catch (Exception)
					{
						return false;
					}
				case AsymmetricKeyAlgorithmId.EdDsa:
					return oid == Ed25519Oid;
				case AsymmetricKeyAlgorithmId.MLDsa:
					return GetMLDsaAlgorithm(oid) != null;
				default:
					return false;
			}
		}

		/// <summary>
		/// Maps an ML-DSA OID to its parameter set. Null marks any other OID, and callers use that
		/// as a "not ML-DSA" test.
		/// </summary>
		internal static MLDsaAlgorithm GetMLDsaAlgorithm(string oid)
		{
			switch (oid)
			{
				case "2.16.840.1.101.3.4.3.17": return MLDsaAlgorithm.MLDsa44;
				case "2.16.840.1.101.3.4.3.18": return MLDsaAlgorithm.MLDsa65;
				case "2.16.840.1.101.3.4.3.19": return MLDsaAlgorithm.MLDsa87;
				default: return null;
			}
		}

		#region Key agreement

		/// <summary>
		/// Makes a new ECDH key on the curve named by its OID (1.3.101.110 is X25519).
		/// </summary>
		public void GenerateKey(AsymmetricKeyAlgorithmId id, string curveOid)
		{
			if (id != AsymmetricKeyAlgorithmId.ECDH)
			{
				throw new NotSupportedException("Only ECDH keys are generated.");
			}
			Oid = curveOid;
			// X25519 goes through BouncyCastle with a fresh random private key; its public value
			// is the 32-byte encoding.
			if (curveOid == X25519Oid)
			{
				x25519 = new X25519PrivateKeyParameters(new SecureRandom());
				ownPublic = x25519.GeneratePublicKey().GetEncoded();
			}
			else
			{
				// Other curves go through .NET. The point is exported uncompressed as 04||X||Y,
				// the same form GetEcParameters parses back from the peer.
				ecdh = ECDiffieHellman.Create(ECCurve.CreateFromValue(curveOid));
				ECPoint q = ecdh.ExportParameters(false).Q;
				ownPublic = Concat(new byte[] { 4 }, q.X, q.Y);
			}
		}

		/// <summary>
		/// Takes a DH group and makes a new private exponent in it.
		/// </summary>
		public void ImportKey(DiffieHellmanParameters parameters)
		{
			p = ToInteger(parameters.P);
			// x is drawn from at most 64 random bytes, and from one byte fewer than P when P is
			// shorter, so x is shorter than P; values below 2 are redrawn. Example: a 256-byte P
			// gives a 64-byte x, and a 32-byte P gives a 31-byte x.
			int length = Math.Min(64, parameters.P.Length - 1);
			do
			{
				x = ToInteger(RandomNumberGenerator.GetBytes(length));
			}
			while (x < 2);
			// f = G^x mod P, as unsigned big-endian bytes with leading zeros dropped.
			ownPublic = BigInteger.ModPow(ToInteger(parameters.G), x, p).ToByteArray(true, true);
		}

		/// <summary>
		/// Own public value: DH f (unsigned), EC point 04||X||Y, or the 32 X25519 bytes.
		/// </summary>
		public byte[] GetPublicValue() => ownPublic;

		/// <summary>
		/// The raw shared secret with the peer's public value.
		/// </summary>
		public byte[] DeriveSharedSecret(byte[] peer)
		{
			// The branch follows whichever private state was set: X25519 first, then ECDH,
			// otherwise finite-field DH.
			if (x25519 != null)
			{
				var secret = new byte[32];
				x25519.GenerateSecret(new X25519PublicKeyParameters(peer), secret, 0);
				return secret;
			}
			if (ecdh != null)
			{
				// The peer's point is parsed on this key's own curve (Oid), so a malformed or
				// wrong-length point throws CryptographicException. The result is the raw shared X
				// coordinate, without hashing.
				using (ECDiffieHellman peerKey = ECDiffieHellman.Create(GetEcParameters(Oid, peer, null)))
				{
					return ecdh.DeriveRawSecretAgreement(peerKey.PublicKey);
				}
			}
			BigInteger e = ToInteger(peer);
			// Rejects 0, 1, P-1 and anything at or above P before exponentiating.
			if (e <= 1 || e >= p - 1)
			{
				throw new CryptographicException("Invalid Diffie-Hellman public value.");
			}
			// e^x mod P with leading zeros dropped, so the secret can be shorter than P.
			return BigInteger.ModPow(e, x, p).ToByteArray(true, true);
		}

		#endregion

		#region Key import

		internal static AsymmetricKeyAlgorithm FromPkcs8(byte[] der)
		{
			// Reads PrivateKeyInfo: the version (ignored), the algorithm identifier's OID, and the
			// privateKey octet string that the cases below interpret.
			AsnReader info = new AsnReader(der, AsnEncodingRules.BER).ReadSequence();
			info.ReadInteger();
			string oid = info.ReadSequence().ReadObjectIdentifier();
			byte[] key = info.ReadOctetString();
			switch (oid)
			{
				// RSA, DSA and EC hand the whole PKCS#8 blob back to .NET. An EC key's Oid becomes
				// its curve OID rather than EcOid.
				case RsaOid:
					var rsa = RSA.Create();
					rsa.ImportPkcs8PrivateKey(der, out _);
					return new AsymmetricKeyAlgorithm { Rsa = rsa, Oid = oid };
				case DsaOid:
					var dsa = DSA.Create();
					dsa.ImportPkcs8PrivateKey(der, out _);
					return new AsymmetricKeyAlgorithm { Dsa = dsa, Oid = oid };
				case EcOid:
					var ec = ECDsa.Create();
					ec.ImportPkcs8PrivateKey(der, out _);
					return new AsymmetricKeyAlgorithm { Ec = ec, Oid = CurveOid(ec) };
				case Ed25519Oid:
					// The Ed25519 privateKey holds a further OCTET STRING that wraps the seed.
					return FromEd25519Seed(new AsnReader(key, AsnEncodingRules.BER).ReadOctetString());
				case Composite44Oid:
				case Composite87Oid:
					// The ML-DSA seed, then the classical private key (raw Ed25519 or an ECPrivateKey).
					bool ed = oid == Composite44Oid;
					// Only the first 32 bytes feed ML-DSA, so the classical part starts at byte 32
					// whatever its length.
					return new AsymmetricKeyAlgorithm
					{
						Oid = oid,
						Ml = MLDsa.ImportPrivateSeed(ed ? MLDsaAlgorithm.MLDsa44 : MLDsaAlgorithm.MLDsa87, key[..32]),
						Trad = ed ? FromEd25519Seed(key[32..]) : FromEcPrivateKey(key[32..]),
					};
			}
			// Any OID not handled above must be ML-DSA; otherwise NotSupportedException is thrown.
			MLDsaAlgorithm algorithm = GetMLDsaAlgorithm(oid) ?? throw new NotSupportedException("Unsupported private key algorithm " + oid + ".");
			// ML-DSA-PrivateKey: [0] seed, the expanded key, or both in a sequence.
			var reader = new AsnReader(key, AsnEncodingRules.BER);
			MLDsa ml;
			// The first byte picks the form. 0x80 is the [0] IMPLICIT seed, and 0x04 is a bare
			// OCTET STRING with the expanded key. Anything else is the sequence, from which only
			// its first element, the seed, is read.
			if (key[0] == 0x80)
			{
				ml = MLDsa.ImportPrivateSeed(algorithm, reader.ReadOctetString(new Asn1Tag(TagClass.ContextSpecific, 0)));
			}
			else if (key[0] == 0x04)
			{
				ml = MLDsa.ImportPrivateKey(algorithm, reader.ReadOctetString());
			}
			else
			{
				ml = MLDsa.ImportPrivateSeed(algorithm, reader.ReadSequence().ReadOctetString());
			}
			return new AsymmetricKeyAlgorithm { Ml = ml, Oid = oid };
		}

		/// <summary>
		/// A DSA key from p, q, g, y and, for a private key, x, as unsigned big-endian values.
		/// </summary>
		internal static AsymmetricKeyAlgorithm FromDsa(byte[] p, byte[] q, byte[] g, byte[] y, byte[] x)
		{
			// n and m are the byte lengths of p and q without leading zeros. .NET wants G and Y at
			// P's length and X at Q's length, so each value is padded to match. Example: a
			// 129-byte p with a leading zero byte gives n = 128.
			int n = p.AsSpan().TrimStart((byte)0).Length, m = q.AsSpan().TrimStart((byte)0).Length;
			var parameters = new DSAParameters { P = Pad(p, n), Q = Pad(q, m), G = Pad(g, n), Y = Pad(y, n), X = x == null ? null : Pad(x, m) };
			return new AsymmetricKeyAlgorithm { Dsa = DSA.Create(parameters), Oid = DsaOid };
		}

		/// <summary>
		/// Reads a bare ECPrivateKey structure and sets Oid to the curve found in it.
		/// </summary>
		internal static AsymmetricKeyAlgorithm FromEcPrivateKey(byte[] der)
		{
			var ec = ECDsa.Create();
			ec.ImportECPrivateKey(der, out _);
			return new AsymmetricKeyAlgorithm { Ec = ec, Oid = CurveOid(ec) };
		}

		internal static AsymmetricKeyAlgorithm FromEd25519Seed(byte[] seed)
		{
			// The seed is read from offset 0 and the public key is derived from it, so the
			// instance can both sign and verify.
			var key = new Ed25519PrivateKeyParameters(seed, 0);
			return new AsymmetricKeyAlgorithm { EdPrivate = key, EdPublic = key.GeneratePublicKey(), Oid = Ed25519Oid };
		}

		/// <summary>
		/// An EC key from its curve OID, the point 04||X||Y and the private value d when known.
		/// </summary>
		internal static AsymmetricKeyAlgorithm FromEcPoint(string curveOid, byte[] point, byte[] d)
		{
			// Without d the key is public only: it can verify but not sign.
			return new AsymmetricKeyAlgorithm { Ec = ECDsa.Create(GetEcParameters(curveOid, point, d)), Oid = curveOid };
		}

		private static ECParameters GetEcParameters(string curveOid, byte[] point, byte[] d)
		{
			// n is the coordinate width. A 65-byte point gives n = 32, X = bytes 1..32 and Y =
			// bytes 33..64. An even length, a length below 3 or a first byte other than 4 throws.
			int n = (point.Length - 1) / 2;
			if (point.Length < 3 || point[0] != 4 || point.Length != 2 * n + 1)
			{
				throw new CryptographicException("Invalid EC point.");
			}
			return new ECParameters
			{
				Curve = ECCurve.CreateFromValue(curveOid),
				Q = new ECPoint { X = point[1..(n + 1)], Y = point[(n + 1)..] },
				D = d == null ? null : Pad(d, n),
			};
		}

		/// <summary>
		/// A public key from its raw form: Ed25519 bytes, an EC point, an ML-DSA key or a composite.
		/// </summary>
		internal static AsymmetricKeyAlgorithm FromPublicKey(string oid, byte[] key)
		{
			switch (oid)
			{
				case Ed25519Oid:
					return new AsymmetricKeyAlgorithm { EdPublic = new Ed25519PublicKeyParameters(key, 0), Oid = oid };
				case Composite44Oid:
				case Composite87Oid:
					bool ed = oid == Composite44Oid;
					// n is the ML-DSA public key length for the parameter set. The classical key
					// follows it: an Ed25519 key for the 44 OID, or an EC point on a fixed curve
					// for the 87 OID.
					int n = ed ? 1312 : 2592;
					return new AsymmetricKeyAlgorithm
					{
						Oid = oid,
						Ml = MLDsa.ImportPublicKey(ed ? MLDsaAlgorithm.MLDsa44 : MLDsaAlgorithm.MLDsa87, key[..n]),
						Trad = FromPublicKey(ed ? Ed25519Oid : "1.3.132.0.34", key[n..]),
					};
			}
			MLDsaAlgorithm algorithm = GetMLDsaAlgorithm(oid);
			if (algorithm != null)
			{
				return new AsymmetricKeyAlgorithm { Ml = MLDsa.ImportPublicKey(algorithm, key), Oid = oid };
			}
			// Any other OID is taken as an EC curve OID, with the key taken as an uncompressed
			// point.
			return FromEcPoint(oid, key, null);
		}

		/// <summary>
		/// Public key bytes of an EC, Ed25519, ML-DSA or composite key.
		/// </summary>
		internal byte[] GetPublicKey()
		{
			// EC keys give 04||X||Y, Ed25519 its raw bytes, and ML-DSA its encoded key. A
			// composite gives ML-DSA || classical, the layout FromPublicKey splits.
			if (Ec != null)
			{
				ECPoint q = Ec.ExportParameters(false).Q;
				return Concat(new byte[] { 4 }, q.X, q.Y);
			}
			if (EdPublic != null)
			{
				return EdPublic.GetEncoded();
			}
			return Trad == null ? Ml.ExportPublicKey() : Concat(Ml.ExportPublicKey(), Trad.GetPublicKey());
		}

		#endregion

		#region Signatures

		internal byte[] SignMessage(byte[] data, SignatureParameters parameters)
		{
			// RSA, DSA and ECDSA hash data themselves using parameters.HashAlgorithm. Ed25519 and
			// ML-DSA sign data as given and ignore parameters.
			if (Rsa != null)
			{
				return Rsa.SignData(data, HashingAlgorithm.GetName(parameters.HashAlgorithm), GetPadding(parameters));
			}
			if (Dsa != null)
			{
				return Dsa.SignData(data, HashingAlgorithm.GetName(parameters.HashAlgorithm), GetFormat(parameters));
			}
			if (Ec != null)
			{
				return Ec.SignData(data, HashingAlgorithm.GetName(parameters.HashAlgorithm), GetFormat(parameters));
			}
			if (EdPublic != null)
			{
				// EdPublic is also set on public-only Ed25519 keys, so the private half has to be
				// checked here.
				if (EdPrivate == null)
				{
					throw new InvalidOperationException("Private key not available.");
				}
				var signer = new Ed25519Signer();
				signer.Init(true, EdPrivate);
				signer.BlockUpdate(data, 0, data.Length);
				return signer.GenerateSignature();
			}
			if (Trad == null)
			{
				return Ml.SignMessage(data);
			}
			// Composite: ML-DSA signs the digest message with the label passed along, and Trad
			// signs the same message with CompositeParameters. For an Ed25519 Trad those
			// parameters go unused.
			byte[] label = Encoding.ASCII.GetBytes(CompositeLabel);
			byte[] message = GetCompositeMessage(data, label);
			return Concat(Ml.SignMessage(message, label), Trad.SignMessage(message, CompositeParameters));
		}

		internal bool VerifyMessage(byte[] data, byte[] signature, SignatureParameters parameters)
		{
			// Uses the same dispatch order as SignMessage, so a key verifies with the family it
			// would sign with.
			if (Rsa != null)
			{
				return Rsa.VerifyData(data, signature, HashingAlgorithm.GetName(parameters.HashAlgorithm), GetPadding(parameters));
			}
			if (Dsa != null)
			{
				return Dsa.VerifyData(data, signature, HashingAlgorithm.GetName(parameters.HashAlgorithm), GetFormat(parameters));
			}
			if (Ec != null)
			{
				return Ec.VerifyData(data, signature, HashingAlgorithm.GetName(parameters.HashAlgorithm), GetFormat(parameters));
			}
			if (EdPublic != null)
			{
				var verifier = new Ed25519Signer();
				verifier.Init(false, EdPublic);
				verifier.BlockUpdate(data, 0, data.Length);
				return verifier.VerifySignature(signature);
			}
			if (Trad == null)
			{
				return Ml.VerifyMessage(data, signature);
			}
			// The ML-DSA signature has a fixed length; the classical one follows it.
			int n = Oid == Composite44Oid ? 2420 : 4627;
			// A signature no longer than the ML-DSA part has no classical half, so it fails before
			// any slicing.
			if (signature.Length <= n)
			{
				return false;
			}
			byte[] label = Encoding.ASCII.GetBytes(CompositeLabel);
			byte[] message = GetCompositeMessage(data, label);
			// Both halves are always checked, because & does not short-circuit, and both must
			// pass.
			return Ml.VerifyMessage(message, signature[..n], label) & Trad.VerifyMessage(message, signature[n..], CompositeParameters);
		}

		/// <summary>
		/// The classical half of a composite uses SHA-384 and, for ECDSA, a DER-encoded signature.
		/// </summary>
		private static readonly SignatureParameters CompositeParameters = new SignatureParameters { HashAlgorithm = HashingAlgorithmId.SHA384, Format = SignatureFormat.Pkcs };

		private static readonly byte[] CompositePrefix = Encoding.ASCII.GetBytes("CompositeAlgorithmSignatures2025");

		// Both halves of a composite signature sign prefix || label || empty context || SHA-512(data).
		private static byte[] GetCompositeMessage(byte[] data, byte[] label) => Concat(CompositePrefix, label, new byte[1], SHA512.HashData(data));

		/// <summary>
		/// Pss selects RSA-PSS; anything else selects PKCS#1 v1.5.
		/// </summary>
		private static RSASignaturePadding GetPadding(SignatureParameters parameters) => parameters.PaddingScheme == SignaturePaddingScheme.Pss ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1;

		/// <summary>
		/// Pkcs yields a DER SEQUENCE of r and s; Raw yields the fixed-width r||s.
		/// </summary>
		private static DSASignatureFormat GetFormat(SignatureParameters parameters) => parameters.Format == SignatureFormat.Pkcs ? DSASignatureFormat.Rfc3279DerSequence : DSASignatureFormat.IeeeP1363FixedFieldConcatenation;

		#endregion

		internal static string CurveOid(ECDsa ec)
		{
			// When the exported curve has no dotted Value, the OID is looked up from its friendly
			// name.
			Oid oid = ec.ExportParameters(false).Curve.Oid;
			return oid.Value ?? System.Security.Cryptography.Oid.FromFriendlyName(oid.FriendlyName, OidGroup.All).Value;
		}

		/// <summary>
		/// An unsigned big-endian value at exactly length bytes.
		/// </summary>
		internal static byte[] Pad(byte[] value, int length)
		{
			// Leading zeros are skipped only while the rest is still longer than length; the
			// remainder is then right-aligned in a zero-filled array. Examples: [0,0,5,6] at 3
			// gives [0,5,6], and [7,8] at 4 gives [0,0,7,8].
			int i = 0;
			while (value.Length - i > length && value[i] == 0)
			{
				i++;
			}
			var result = new byte[length];
			Buffer.BlockCopy(value, i, result, Math.Max(0, length - (value.Length - i)), Math.Min(length, value.Length - i));
			return result;
		}

		/// <summary>
		/// Reads the bytes as an unsigned big-endian integer, so a high first byte stays positive.
		/// </summary>
		private static BigInteger ToInteger(byte[] value) => new BigInteger(value, true, true);

		private static byte[] Concat(params byte[][] parts)
		{
			// Allocates the total length, then copies each part in order.
			var result = new byte[parts.Sum(part => part.Length)];
			int offset = 0;
			foreach (byte[] part in parts)
			{
				Buffer.BlockCopy(part, 0, result, offset, part.Length);
				offset += part.Length;
			}
			return result;
		}

		public void Dispose()
		{
			// Disposes the .NET key objects and, recursively, the composite's classical half.
			Rsa?.Dispose();
			Dsa?.Dispose();
			Ec?.Dispose();
			Ml?.Dispose();
			Trad?.Dispose();
			ecdh?.Dispose();
		}
	}
}
