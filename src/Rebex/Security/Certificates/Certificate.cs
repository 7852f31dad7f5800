using System;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using dalvino;
using Rebex.Security.Cryptography;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// An X.509 certificate, with its private key when it was loaded with one.
	/// </summary>
	public class Certificate
	{
		private AsymmetricKeyAlgorithm key;

		/// <summary>
		/// The framework's certificate, as SslStream takes it.
		/// </summary>
		internal X509Certificate2 X509Certificate { get; }

		/// <summary>
		/// Reads a DER-encoded certificate.
		/// </summary>
		/// <exception cref="CertificateException">The data is not a certificate.</exception>
		public Certificate(byte[] data)
		{
			try
			{
				X509Certificate = X509CertificateLoader.LoadCertificate(data);
			}
			catch (CryptographicException e)
			{
				throw new CertificateException("Invalid certificate.", e);
			}
		}

		internal Certificate(X509Certificate2 certificate)
		{
			X509Certificate = certificate;
		}

		public string Thumbprint => X509Certificate.Thumbprint;

		public bool HasPrivateKey() => X509Certificate.HasPrivateKey;

		public byte[] GetRawCertData() => X509Certificate.GetRawCertData();

		public KeyAlgorithm KeyAlgorithm
		{
			get
			{
				string oid = GetPublicKey().Oid.Value;
				switch (oid)
				{
					case AsymmetricKeyAlgorithm.RsaOid: return KeyAlgorithm.RSA;
					case AsymmetricKeyAlgorithm.DsaOid: return KeyAlgorithm.DSA;
					case AsymmetricKeyAlgorithm.EcOid: return KeyAlgorithm.ECDsa;
					default: return AsymmetricKeyAlgorithm.GetMLDsaAlgorithm(oid) != null ? KeyAlgorithm.MLDsa : KeyAlgorithm.None;
				}
			}
		}

		/// <summary>
		/// Key size in bits of an RSA, DSA or EC key; 0 for other keys.
		/// </summary>
		public int GetKeySize() => Key.Rsa?.KeySize ?? Key.Dsa?.KeySize ?? Key.Ec?.KeySize ?? 0;

		/// <summary>
		/// The public key with its algorithm identifier.
		/// </summary>
		internal PublicKey GetPublicKey() => X509Certificate.PublicKey;

		/// <summary>
		/// The certificate's signature algorithm identifier, in the same form as GetPublicKey.
		/// </summary>
		internal PublicKey GetSignatureAlgorithm()
		{
			AsnReader certificate = new AsnReader(X509Certificate.RawData, AsnEncodingRules.DER).ReadSequence();
			certificate.ReadEncodedValue();
			AsnReader algorithm = certificate.ReadSequence();
			string oid = algorithm.ReadObjectIdentifier();
			AsnEncodedData parameters = algorithm.HasData ? new AsnEncodedData(algorithm.ReadEncodedValue().ToArray()) : null;
			return new PublicKey(new Oid(oid), parameters, new AsnEncodedData(Array.Empty<byte>()));
		}

		/// <summary>
		/// The key's curve OID, or the ML-DSA OID; null for other keys.
		/// </summary>
		internal string GetKeyCurveOid() => AlgorithmOids.GetParameterSetOid(GetPublicKey());

		/// <summary>
		/// Self-issued: the issuer is the subject.
		/// </summary>
		internal bool IsSelfIssued => X509Certificate.SubjectName.RawData.AsSpan().SequenceEqual(X509Certificate.IssuerName.RawData);

		internal SignatureHashAlgorithm GetSignatureHashAlgorithm()
		{
			PublicKey algorithm = GetSignatureAlgorithm();
			switch (algorithm.Oid.Value)
			{
				case "1.2.840.113549.1.1.5":
				case "1.2.840.10045.4.1":
				case "1.2.840.10040.4.3":
					return SignatureHashAlgorithm.SHA1;
				case "1.2.840.113549.1.1.11":
				case "1.2.840.10045.4.3.2":
					return SignatureHashAlgorithm.SHA256;
				case "1.2.840.113549.1.1.12":
				case "1.2.840.10045.4.3.3":
					return SignatureHashAlgorithm.SHA384;
				case "1.2.840.113549.1.1.13":
				case "1.2.840.10045.4.3.4":
					return SignatureHashAlgorithm.SHA512;
				case "1.2.840.113549.1.1.10":
					// RSASSA-PSS names its hash in [0] of the parameters; SHA-1 when absent.
					AsnReader parameters = new AsnReader(algorithm.EncodedParameters.RawData, AsnEncodingRules.DER).ReadSequence();
					var tag = new Asn1Tag(TagClass.ContextSpecific, 0, true);
					if (!parameters.HasData || parameters.PeekTag() != tag)
					{
						return SignatureHashAlgorithm.SHA1;
					}
					switch (parameters.ReadSequence(tag).ReadSequence().ReadObjectIdentifier())
					{
						case "2.16.840.1.101.3.4.2.1": return SignatureHashAlgorithm.SHA256;
						case "2.16.840.1.101.3.4.2.2": return SignatureHashAlgorithm.SHA384;
						case "2.16.840.1.101.3.4.2.3": return SignatureHashAlgorithm.SHA512;
						case "1.3.14.3.2.26": return SignatureHashAlgorithm.SHA1;
					}
					break;
			}
			return SignatureHashAlgorithm.Unknown;
		}

		internal byte[] SignMessage(byte[] data, SignatureParameters parameters) => Key.SignMessage(data, parameters);

		internal bool VerifyMessage(byte[] data, byte[] signature, SignatureParameters parameters) => Key.VerifyMessage(data, signature, parameters);

		/// <summary>
		/// The certificate's key: the private key when present, else the public key.
		/// </summary>
		internal AsymmetricKeyAlgorithm Key => key ?? (key = CreateKey());

		private AsymmetricKeyAlgorithm CreateKey()
		{
			X509Certificate2 c = X509Certificate;
			string oid = GetPublicKey().Oid.Value;
			switch (oid)
			{
				case AsymmetricKeyAlgorithm.RsaOid:
					return new AsymmetricKeyAlgorithm { Rsa = c.GetRSAPrivateKey() ?? c.GetRSAPublicKey(), Oid = oid };
				case AsymmetricKeyAlgorithm.DsaOid:
					return new AsymmetricKeyAlgorithm { Dsa = c.GetDSAPrivateKey() ?? c.GetDSAPublicKey(), Oid = oid };
				case AsymmetricKeyAlgorithm.EcOid:
					return new AsymmetricKeyAlgorithm { Ec = c.GetECDsaPrivateKey() ?? c.GetECDsaPublicKey(), Oid = GetKeyCurveOid() };
				default:
					return AsymmetricKeyAlgorithm.FromPublicKey(oid, GetPublicKey().EncodedKeyValue.RawData);
			}
		}
	}
}
