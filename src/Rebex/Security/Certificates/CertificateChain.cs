using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// A certificate chain, leaf first.
	/// </summary>
	public class CertificateChain : IEnumerable<Certificate>
	{
		private readonly List<Certificate> certificates = new List<Certificate>();

		public void Add(Certificate certificate)
		{
			certificates.Add(certificate ?? throw new ArgumentNullException(nameof(certificate)));
		}

		public int Count => certificates.Count;

		public Certificate this[int index] => certificates[index];

		public Certificate LeafCertificate => Count > 0 ? certificates[0] : null;

		/// <summary>
		/// The last certificate when it is self-issued, else null.
		/// </summary>
		public Certificate RootCertificate => Count > 0 && certificates[Count - 1].IsSelfIssued ? certificates[Count - 1] : null;

		/// <summary>
		/// Loads a PFX (PKCS#12) file: the certificate with the private key, then its issuers found
		/// in the file.
		/// </summary>
		/// <exception cref="CertificateException">No certificate in the file has a private key.</exception>
		public static CertificateChain LoadPfx(string path, string password)
		{
			X509Certificate2[] all = X509CertificateLoader.LoadPkcs12CollectionFromFile(path, password).ToArray();
			X509Certificate2 current = all.FirstOrDefault(c => c.HasPrivateKey) ?? throw new CertificateException("No certificate with a private key found.");
			var chain = new CertificateChain();
			while (current != null && chain.Count < all.Length)
			{
				var certificate = new Certificate(current);
				chain.Add(certificate);
				X509Certificate2 issued = current;
				current = certificate.IsSelfIssued ? null : all.FirstOrDefault(c => c.SubjectName.RawData.AsSpan().SequenceEqual(issued.IssuerName.RawData));
			}
			return chain;
		}

		public IEnumerator<Certificate> GetEnumerator() => certificates.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
