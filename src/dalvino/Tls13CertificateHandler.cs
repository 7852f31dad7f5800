/*
 * Packs a certificate chain into handshake certificate entries, rebuilds a chain from received
 * entries, and signs or verifies a proof made of a fixed context block followed by the transcript
 * hash. Signing and verifying both ask GetAllowedAlgorithms first which SignatureAlgorithm values the certificate's key
 * allows. They then take the format, hash and padding for the chosen value from three switch maps.
 * Every guarded public method starts with ThrowIfDisposed, so after Dispose they all fail. Several interface
 * members only throw InvalidOperationException with ImplementationRequiredMessage unless a
 * subclass overrides them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex;
using Rebex.Net;
using Rebex.Net.Tls13;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

namespace dalvino
{
    /// <summary>
    /// Holds no state besides the disposed flag; every lookup table is static, so instances differ
    /// only in what subclasses override.
    /// </summary>
    internal class Tls13CertificateHandler : ICertificateMessageBuilder, ICertificateVerifyHandler, IDisposable
    {
        #region Consts

        /// <summary>
        /// The values IsAlgorithmSupported accepts. It includes Ed448, which no GetAllowedAlgorithms result contains and which
        /// all three mapping methods reject with an unsupported-handshake exception.
        /// </summary>
        private static readonly SignatureAlgorithm[] SupportedAlgorithms = {
            SignatureAlgorithm.EcdsaSecp256r1Sha256,
            SignatureAlgorithm.EcdsaSecp384r1Sha384,
            SignatureAlgorithm.EcdsaSecp521r1Sha512,
            SignatureAlgorithm.EcdsaBrainpoolP256r1Tls13Sha256,
            SignatureAlgorithm.EcdsaBrainpoolP384r1Tls13Sha384,
            SignatureAlgorithm.EcdsaBrainpoolP512r1Tls13Sha512,
            SignatureAlgorithm.RsaPssRsaeSha256,
            SignatureAlgorithm.RsaPssRsaeSha384,
            SignatureAlgorithm.RsaPssRsaeSha512,
            SignatureAlgorithm.RsaPssPssSha256,
            SignatureAlgorithm.RsaPssPssSha384,
            SignatureAlgorithm.RsaPssPssSha512,
            SignatureAlgorithm.Ed25519,
            SignatureAlgorithm.Ed448,
            SignatureAlgorithm.MLDsa44,
            SignatureAlgorithm.MLDsa65,
            SignatureAlgorithm.MLDsa87
        };

        /// <summary>
        /// One array per key kind, returned as they are by GetAllowedAlgorithms. Of the arrays GetAllowedAlgorithms returns, only
        /// RsaAlgorithms has several entries, so its order alone decides which value SignCertificateVerify prefers.
        /// </summary>
        private static readonly SignatureAlgorithm[] RsaAlgorithms = { SignatureAlgorithm.RsaPssRsaeSha256, SignatureAlgorithm.RsaPssRsaeSha384, SignatureAlgorithm.RsaPssRsaeSha512 };
        private static readonly SignatureAlgorithm[] RsaPssAlgorithms = { SignatureAlgorithm.RsaPssPssSha256, SignatureAlgorithm.RsaPssPssSha384, SignatureAlgorithm.RsaPssPssSha512 };
        private static readonly SignatureAlgorithm[] EcdsaP256Algorithms = { SignatureAlgorithm.EcdsaSecp256r1Sha256 };
        private static readonly SignatureAlgorithm[] EcdsaP384Algorithms = { SignatureAlgorithm.EcdsaSecp384r1Sha384 };
        private static readonly SignatureAlgorithm[] EcdsaP521Algorithms = { SignatureAlgorithm.EcdsaSecp521r1Sha512 };
        private static readonly SignatureAlgorithm[] EcdsaBrainpoolP256Algorithms = { SignatureAlgorithm.EcdsaBrainpoolP256r1Tls13Sha256 };
        private static readonly SignatureAlgorithm[] EcdsaBrainpoolP384Algorithms = { SignatureAlgorithm.EcdsaBrainpoolP384r1Tls13Sha384 };
        private static readonly SignatureAlgorithm[] EcdsaBrainpoolP512Algorithms = { SignatureAlgorithm.EcdsaBrainpoolP512r1Tls13Sha512 };
        private static readonly SignatureAlgorithm[] Ed25519Algorithms = { SignatureAlgorithm.Ed25519 };
        private static readonly SignatureAlgorithm[] MlDsa44Algorithms = { SignatureAlgorithm.MLDsa44 };
        private static readonly SignatureAlgorithm[] MlDsa65Algorithms = { SignatureAlgorithm.MLDsa65 };
        private static readonly SignatureAlgorithm[] MlDsa87Algorithms = { SignatureAlgorithm.MLDsa87 };
        /// <summary>
        /// A one-element array holding default(SignatureAlgorithm). GetAllowedAlgorithms returns it for keys it cannot map, and
        /// SignCertificateVerify treats a default result as having no common algorithm.
        /// </summary>
        public static readonly SignatureAlgorithm[] UnknownAlgorithms = new SignatureAlgorithm[1];

        private const string NoSignatureMessage = "No signature specified.";
        private const string NoTranscriptHashMessage = "No transcript hash specified.";
        private const string NoPrivateKeyMessage = "The certificate has no associated private key.";
        private const string UnknownKeyAlgorithmMessage = "The certificate has unknown key algorithm.";
        private const string CannotParseChainMessage = "Cannot parse specified certificate chain.";
        private const string ImplementationRequiredMessage = "Specific implementation required.";
        private const string NoCommonAlgorithmMessage = "Server and client have no common signature algorithm for CertificateVerify.";

        /// <summary>
        /// 64 spaces followed by "TLS 1.3, server CertificateVerify" and a zero byte.
        /// </summary>
        private static readonly byte[] ServerVerifyContext = {
            0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
            0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
            0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
            0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
            0x54, 0x4c, 0x53, 0x20, 0x31, 0x2e, 0x33, 0x2c, 0x20, 0x73, 0x65, 0x72, 0x76, 0x65,
            0x72, 0x20, 0x43, 0x65, 0x72, 0x74, 0x69, 0x66, 0x69, 0x63, 0x61, 0x74, 0x65, 0x56,
            0x65, 0x72, 0x69, 0x66, 0x79, 0x00
        };

        /// <summary>
        /// 64 spaces followed by "TLS 1.3, client CertificateVerify" and a zero byte.
        /// </summary>
        private static readonly byte[] ClientVerifyContext = {
            0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
            0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
            0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
            0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
            0x54, 0x4c, 0x53, 0x20, 0x31, 0x2e, 0x33, 0x2c, 0x20, 0x63, 0x6c, 0x69, 0x65, 0x6e,
            0x74, 0x20, 0x43, 0x65, 0x72, 0x74, 0x69, 0x66, 0x69, 0x63, 0x61, 0x74, 0x65, 0x56,
            0x65, 0x72, 0x69, 0x66, 0x79, 0x00
        };

        #endregion

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual CertificateMessage CreateCertificateMessage(
            CertificateChain chain,
            CertificateChainMode chainMode,
            TlsRole role,
            ArraySequence<byte> certificateRequestContext
        )
        {
            // The disposed check comes first, so a disposed instance fails before any argument is
            // looked at.
            ThrowIfDisposed();

            switch (role)
            {
                case TlsRole.Client:
                    break;
                // For Server, the role that SignCertificateVerify signs with ServerVerifyContext, the request
                // context must have IsEmpty set or an ArgumentException is thrown; Client accepts any
                // context.
                case TlsRole.Server:
                    if (!certificateRequestContext.IsEmpty)
                    {
                        throw new ArgumentException(nameof(certificateRequestContext));
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(role));
            }

            // Entries come from CreateCertificateEntries, so its chain-mode rules and exceptions apply here too; the
            // result is passed through ToContiguous into the new CertificateMessage.
            var entries = CreateCertificateEntries(chain, chainMode);
            return new CertificateMessage(certificateRequestContext, entries.ToContiguous());
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual ArraySequence<CertificateEntry> CreateCertificateEntries(CertificateChain chain, CertificateChainMode chainMode)
        {
            ThrowIfDisposed();

            if (chain == null)
            {
                throw new ArgumentNullException(nameof(chain));
            }

            if (chain.LeafCertificate == null)
            {
                throw new Tls13SemanticException("Chain doesn't contain Leaf certificate.");
            }

            int count;
            switch (chainMode)
            {
                // ExcludeRoot drops one certificate when the chain has a root, but never goes below one.
                // A 3-certificate chain with a root gives 2 entries, and a 1-certificate chain
                // whose only member is the root still gives 1.
                case CertificateChainMode.ExcludeRoot:
                    count = chain.RootCertificate == null ? chain.Count : Math.Max(1, chain.Count - 1);
                    break;
                case CertificateChainMode.LeafOnly:
                    // LeafOnly sends only chain[0].
                    count = 1;
                    break;
                case CertificateChainMode.All:
                    count = chain.Count;
                    break;
                // AllWithRoot sends the whole chain like All, but requires that a root is present.
                case CertificateChainMode.AllWithRoot:
                    if (chain.RootCertificate == null)
                    {
                        throw new Tls13SemanticException("Chain doesn't contain Root certificate.");
                    }
                    count = chain.Count;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(chainMode));
            }

            // The array is sized before it is filled. Entries go in through the object ArrayBuilder.CreateSliceWriter
            // makes from it, and the array itself is what is returned.
            var entries = new CertificateEntry[count];

            var tlscompat = ArrayBuilder.CreateSliceWriter((ArraySequence<CertificateEntry>)entries);

            // Indexes run from 0, so when ExcludeRoot shortens the count, the certificate left out is
            // the last one in the chain.
            for (var i = 0; i < count; i++)
            {
                var entry = CreateCertificateEntry(chain[i]);
                tlscompat.Add(entry);
            }

            return entries;
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual ArraySequence<CertificateEntry> CreateCertificateEntries(CertificateChain chain)
        {
            // Same as CreateCertificateEntries with All: every certificate in the chain is sent, and no root is
            // required.
            return CreateCertificateEntries(chain, CertificateChainMode.All);
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual CertificateVerifyMessage SignCertificateVerify(
            Certificate cert,
            IEnumerable<SignatureAlgorithm> algorithms,
            ArraySequence<byte> transcriptHash,
            TlsRole role
        )
        {
            ThrowIfDisposed();

            // The checks run in a fixed order: disposed, null certificate, transcript hash with
            // IsEmpty set, missing private key. The first one that fails decides the exception.
            if (cert == null)
            {
                throw new ArgumentNullException(nameof(cert));
            }

            if (transcriptHash.IsEmpty)
            {
                throw new Tls13SemanticException(NoTranscriptHashMessage);
            }

            if (!cert.HasPrivateKey())
            {
                throw new Tls13SemanticException(NoPrivateKeyMessage);
            }

            // Intersect keeps the order of GetAllowedAlgorithms's array, not the order of algorithms. For a
            // certificate whose result is RsaAlgorithms, a peer offering {RsaPssRsaeSha512, RsaPssRsaeSha256} gets RsaPssRsaeSha256
            // because RsaAlgorithms lists it first. With throwOnUnknown true, an unmappable key
            // type throws here.
            var algo = GetAllowedAlgorithms(cert, true).Intersect(algorithms)
                .FirstOrDefault();

            // An unmapped EC curve yields UnknownAlgorithms, whose only value is default(SignatureAlgorithm), and an empty
            // intersection also gives default; both cases end in this exception.
            if (algo == default(SignatureAlgorithm))
            {
                throw new Tls13SemanticException(NoCommonAlgorithmMessage);
            }


            byte[] ctx;
            // The signer uses the context of its own role: Client signs with ClientVerifyContext
            // and Server with ServerVerifyContext. VerifyCertificateVerify reverses this to check the peer's proof.
            switch (role)
            {
                case TlsRole.Client:
                    ctx = ClientVerifyContext;
                    break;
                case TlsRole.Server:
                    ctx = ServerVerifyContext;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(role));
            }

            // The signed input is the 98-byte context block followed by the hash slice, so a
            // 32-byte hash gives a 130-byte buffer.
            var inbuf = new byte[ctx.Length + transcriptHash.Count];

            Buffer.BlockCopy(ctx, 0, inbuf, 0, ctx.Length);

            // Only Count bytes starting at offset SegmentOffset are copied from SegmentArray, so a slice of a
            // larger buffer is signed without the bytes around it.
            Buffer.BlockCopy(transcriptHash.SegmentArray, transcriptHash.SegmentOffset, inbuf, ctx.Length, transcriptHash.Count);

            // All three parameters come from the same algo. If any mapper throws, as for Ed448,
            // nothing is signed.
            var par = new SignatureParameters
            {
                Format = GetSignatureFormat(algo),
                HashAlgorithm = GetHashAlgorithm(algo),
                PaddingScheme = GetPaddingScheme(algo)
            };
            // The chosen algorithm is returned together with the signature bytes.
            return new CertificateVerifyMessage(cert.SignMessage(inbuf, par), algo);
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual Optional<CertificateChain> ParseCertificateChain(ArraySequence<CertificateEntry> entries)
        {
            ThrowIfDisposed();

            // No entries gives None rather than an empty CertificateChain.
            if (entries.IsEmpty)
            {
                return Optional<CertificateChain>.None;
            }

            var chain = new CertificateChain();

            // Entries are read in order and appended, so the rebuilt chain keeps the sender's
            // ordering.
            using (var enumerator = entries.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    var entry = enumerator.Current;
                    switch (entry.Type)
                    {
                        case CertificateType.X509:
                            try
                            {
                                // A CertificateException on any entry abandons the whole chain and
                                // returns None. Any other failure is wrapped in
                                // Tls13SyntaxException, with the original as the inner exception.
                                var data = entry.Data;
                                var cert = new Certificate(data.CopyToNewArray());
                                chain.Add(cert);
                            }
                            catch (CertificateException)
                            {
                                return Optional<CertificateChain>.None;
                            }
                            catch (Exception ex)
                            {
                                throw new Tls13SyntaxException(CannotParseChainMessage, ex);
                            }
                            break;
                        // Raw public key entries are refused with a handshake exception carrying
                        // AlertDescription.UnsupportedCertificate; they are never skipped.
                        case CertificateType.RawPublicKey:
                            throw CreateHandshakeException("Raw public key format is not supported.", AlertDescription.UnsupportedCertificate);
                        default:
                            throw new ArgumentOutOfRangeException("CertificateEntry.Type");
                    }
                }
            }

            return chain;
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual bool VerifyCertificateVerify(
            Certificate cert,
            ArraySequence<byte> signature,
            SignatureAlgorithm algorithm,
            ArraySequence<byte> transcriptHash,
            TlsRole role
        )
        {
            ThrowIfDisposed();

            if (cert == null)
            {
                throw new ArgumentNullException(nameof(cert));
            }

            // An empty signature or hash is an exception, while an algorithm the key cannot use
            // only gives a false result.
            if (signature.IsEmpty)
            {
                throw new Tls13SemanticException(NoSignatureMessage);
            }

            if (transcriptHash.IsEmpty)
            {
                throw new Tls13SemanticException(NoTranscriptHashMessage);
            }

            // throwOnUnknown is false here, so keys that GetAllowedAlgorithms cannot map give UnknownAlgorithms instead of an
            // exception.
            if (!GetAllowedAlgorithms(cert, false).Any(p => p == algorithm))
            {
                return false;
            }

            byte[] ctx;
            // The roles are swapped compared with SignCertificateVerify: a Client instance checks a proof made with
            // ServerVerifyContext.
            switch (role)
            {
                case TlsRole.Client:
                    ctx = ServerVerifyContext;
                    break;
                case TlsRole.Server:
                    ctx = ClientVerifyContext;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(role));
            }

            // This rebuilds the same context-plus-hash buffer that SignCertificateVerify signs, so both sides must
            // use the same role mapping and the same hash slice for the check to pass.
            var inbuf = new byte[ctx.Length + transcriptHash.Count];

            Buffer.BlockCopy(ctx, 0, inbuf, 0, ctx.Length);

            Buffer.BlockCopy(transcriptHash.SegmentArray, transcriptHash.SegmentOffset, inbuf, ctx.Length, transcriptHash.Count);

            var par = new SignatureParameters
            {
                Format = GetSignatureFormat(algorithm),
                HashAlgorithm = GetHashAlgorithm(algorithm),
                PaddingScheme = GetPaddingScheme(algorithm)
            };

            return cert.VerifyMessage(inbuf, signature.CopyToNewArray(), par);
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual Optional<CertificateChain> RequestCertificateChain(ArraySequence<DistinguishedName> authorities)
        {
            // Always throws after the disposed check; a subclass must override it before it can be
            // used.
            ThrowIfDisposed();

            throw new InvalidOperationException(ImplementationRequiredMessage);
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual Optional<CertificateChain> SelectCertificateChain(
            ArraySequence<CertificateChain> chains,
            ArraySequence<SignatureAlgorithm> signatureAlgorithms,
            ArraySequence<SignatureAlgorithm> certificateAlgorithms
        )
        {
            // Like RequestCertificateChain, this only throws until it is overridden.
            ThrowIfDisposed();

            throw new InvalidOperationException(ImplementationRequiredMessage);
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual TlsCertificateAcceptance VerifyCertificateChain(CertificateChain chain, CertificateCheckContext context)
        {
            ThrowIfDisposed();

            throw new InvalidOperationException(ImplementationRequiredMessage);
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual ArraySequence<DistinguishedName> GetCertificateAuthorities(CertificateCheckContext context)
        {
            ThrowIfDisposed();

            throw new InvalidOperationException(ImplementationRequiredMessage);
        }

        /// <inheritdoc />
        public virtual bool IsAlgorithmSupported(SignatureAlgorithm algorithm)
        {
            // Only checks membership in SupportedAlgorithms; no certificate is involved.
            return SupportedAlgorithms.Any(p => p == algorithm);
        }

        /// <inheritdoc />
        public virtual bool IsAlgorithmSupportedByChain(CertificateChain chain, SignatureAlgorithm algorithm)
        {
            // Looks only at the leaf certificate and passes throwOnUnknown true, so an unmappable
            // leaf key throws instead of returning false.
            return GetAllowedAlgorithms(chain.LeafCertificate, true).Any(p => p == algorithm);
        }

        public void Dispose()
        {
            // Repeated calls are ignored, so Dispose completes at most once.
            if (disposed)
            {
                return;
            }

            // Dispose runs before the flag is set. If it throws, disposed stays false and a later
            // Dispose call tries again.
            Dispose(true);
            disposed = true;
        }

        /// <summary>
        /// A hook for subclasses that does nothing in this class; Dispose is its only caller here
        /// and always passes true.
        /// </summary>
        protected virtual void Dispose(
            bool disposing
        ) { }

        /// <summary>
        /// Every guarded method calls this first. After Dispose it hands the runtime type to
        /// ThrowHelper.ThrowObjectDisposed, which the doc comments tie to ObjectDisposedException.
        /// </summary>
        protected void ThrowIfDisposed()
        {
            if (disposed)
            {
                ThrowHelper.ThrowObjectDisposed(GetType());
            }
        }

        private bool disposed;

        /// <summary>
        /// Maps an SignatureAlgorithm to SignatureFormat.
        /// </summary>
        /// <param name="algorithm">A signature algorithm.</param>
        /// <returns>A signature format.</returns>
        private static SignatureFormat GetSignatureFormat(SignatureAlgorithm algorithm)
        {
            // Raw is used only for Ed25519 and the values of the MlDsa arrays; every other mapped
            // value is Pkcs. Values outside the switch, including Unknown, raise
            // ArgumentOutOfRangeException.
            switch (algorithm)
            {
                case SignatureAlgorithm.RsaPkcs1Sha1:
                case SignatureAlgorithm.EcdsaSha1:
                case SignatureAlgorithm.RsaPkcs1Sha256:
                case SignatureAlgorithm.EcdsaSecp256r1Sha256:
                case SignatureAlgorithm.RsaPkcs1Sha384:
                case SignatureAlgorithm.EcdsaSecp384r1Sha384:
                case SignatureAlgorithm.RsaPkcs1Sha512:
                case SignatureAlgorithm.EcdsaSecp521r1Sha512:
                case SignatureAlgorithm.RsaPssRsaeSha256:
                case SignatureAlgorithm.RsaPssRsaeSha384:
                case SignatureAlgorithm.RsaPssRsaeSha512:
                case SignatureAlgorithm.RsaPssPssSha256:
                case SignatureAlgorithm.RsaPssPssSha384:
                case SignatureAlgorithm.RsaPssPssSha512:
                case SignatureAlgorithm.EcdsaBrainpoolP256r1Tls13Sha256:
                case SignatureAlgorithm.EcdsaBrainpoolP384r1Tls13Sha384:
                case SignatureAlgorithm.EcdsaBrainpoolP512r1Tls13Sha512:
                    return SignatureFormat.Pkcs;

                case SignatureAlgorithm.Ed25519:
                case SignatureAlgorithm.MLDsa44:
                case SignatureAlgorithm.MLDsa65:
                case SignatureAlgorithm.MLDsa87:
                    return SignatureFormat.Raw;
                case SignatureAlgorithm.Ed448:
                    throw CreateUnsupportedException("ED448 algorithm is not supported.");
                default:
                    throw new ArgumentOutOfRangeException(nameof(algorithm));
            }
        }

        /// <summary>
        /// Maps an SignatureAlgorithm to SignaturePaddingScheme.
        /// </summary>
        /// <param name="algorithm">A signature algorithm.</param>
        /// <returns>A signature padding scheme.</returns>
        private static SignaturePaddingScheme GetPaddingScheme(SignatureAlgorithm algorithm)
        {
            // The first four values and the six in RsaAlgorithms and RsaPssAlgorithms all get Pss.
            // EcdsaSha1, the values of the Ecdsa arrays, Ed25519 and the MlDsa values get Default.
            switch (algorithm)
            {
                case SignatureAlgorithm.RsaPkcs1Sha1:
                case SignatureAlgorithm.RsaPkcs1Sha256:
                case SignatureAlgorithm.RsaPkcs1Sha384:
                case SignatureAlgorithm.RsaPkcs1Sha512:
                    return SignaturePaddingScheme.Pss;

                case SignatureAlgorithm.EcdsaSha1:
                case SignatureAlgorithm.EcdsaSecp256r1Sha256:
                case SignatureAlgorithm.EcdsaSecp384r1Sha384:
                case SignatureAlgorithm.EcdsaSecp521r1Sha512:
                case SignatureAlgorithm.Ed25519:
                case SignatureAlgorithm.EcdsaBrainpoolP256r1Tls13Sha256:
                case SignatureAlgorithm.EcdsaBrainpoolP384r1Tls13Sha384:
                case SignatureAlgorithm.EcdsaBrainpoolP512r1Tls13Sha512:
                case SignatureAlgorithm.MLDsa44:
                case SignatureAlgorithm.MLDsa65:
                case SignatureAlgorithm.MLDsa87:
                    return SignaturePaddingScheme.Default;

                case SignatureAlgorithm.Ed448:
                    throw CreateUnsupportedException("ED448 algorithm is not supported.");
                case SignatureAlgorithm.RsaPssRsaeSha256:
                case SignatureAlgorithm.RsaPssRsaeSha384:
                case SignatureAlgorithm.RsaPssRsaeSha512:
                case SignatureAlgorithm.RsaPssPssSha256:
                case SignatureAlgorithm.RsaPssPssSha384:
                case SignatureAlgorithm.RsaPssPssSha512:
                    return SignaturePaddingScheme.Pss;
                default:
                    throw new ArgumentOutOfRangeException(nameof(algorithm));
            }
        }

        /// <summary>
        /// Maps an SignatureAlgorithm to HashingAlgorithmId.
        /// </summary>
        /// <param name="algorithm">A signature algorithm.</param>
        /// <returns>A hash identifier.</returns>
        private static HashingAlgorithmId GetHashAlgorithm(SignatureAlgorithm algorithm)
        {
            // The hash is chosen by group across key kinds: for example RsaPkcs1Sha256, EcdsaSecp256r1Sha256, RsaPssRsaeSha256, RsaPssPssSha256
            // and EcdsaBrainpoolP256r1Tls13Sha256 all map to SHA256. Ed25519 gets SHA512, and the MlDsa values get
            // default(HashingAlgorithmId).
            switch (algorithm)
            {
                case SignatureAlgorithm.RsaPkcs1Sha1:
                case SignatureAlgorithm.EcdsaSha1:
                    return HashingAlgorithmId.SHA1;

                case SignatureAlgorithm.RsaPkcs1Sha256:
                case SignatureAlgorithm.EcdsaSecp256r1Sha256:
                case SignatureAlgorithm.RsaPssRsaeSha256:
                case SignatureAlgorithm.RsaPssPssSha256:
                case SignatureAlgorithm.EcdsaBrainpoolP256r1Tls13Sha256:
                    return HashingAlgorithmId.SHA256;

                case SignatureAlgorithm.RsaPkcs1Sha384:
                case SignatureAlgorithm.EcdsaSecp384r1Sha384:
                case SignatureAlgorithm.RsaPssRsaeSha384:
                case SignatureAlgorithm.RsaPssPssSha384:
                case SignatureAlgorithm.EcdsaBrainpoolP384r1Tls13Sha384:
                    return HashingAlgorithmId.SHA384;

                case SignatureAlgorithm.RsaPkcs1Sha512:
                case SignatureAlgorithm.EcdsaSecp521r1Sha512:
                case SignatureAlgorithm.RsaPssRsaeSha512:
                case SignatureAlgorithm.RsaPssPssSha512:
                case SignatureAlgorithm.EcdsaBrainpoolP512r1Tls13Sha512:
                    return HashingAlgorithmId.SHA512;

                case SignatureAlgorithm.Ed25519:
                    return HashingAlgorithmId.SHA512;

                case SignatureAlgorithm.MLDsa44:
                case SignatureAlgorithm.MLDsa65:
                case SignatureAlgorithm.MLDsa87:
                    return default(HashingAlgorithmId);

                case SignatureAlgorithm.Ed448:
                    throw CreateUnsupportedException("ED448 algorithm is not supported.");

                default:
                    throw new ArgumentOutOfRangeException(nameof(algorithm));
            }
        }

        /// <summary>
        /// Uses CertificateType.X509, the only entry type ParseCertificateChain turns back into a Certificate, with the raw
        /// certificate bytes from GetRawCertData, Empty as the first byte field and CertificateEntryExtensions.None.
        /// </summary>
        private static CertificateEntry CreateCertificateEntry(Certificate cert)
        {
            return new CertificateEntry(CertificateType.X509, ArraySequence<byte>.Empty, (ArraySequence<byte>)cert.GetRawCertData(), CertificateEntryExtensions.None);
        }

        /// <summary>
        /// Every unsupported-feature failure carries AlertDescription.HandshakeFailure.
        /// </summary>
        private static Tls13HandshakeException CreateUnsupportedException(string message)
        {
            return CreateHandshakeException(message, AlertDescription.HandshakeFailure);
        }

        private static Tls13HandshakeException CreateHandshakeException(string message, AlertDescription description)
        {
            // Every handshake exception built here uses AlertLevel.Fatal together with the given AlertDescription
            // value.
            return new Tls13HandshakeException(message, new TlsAlert(AlertLevel.Fatal, description));
        }

        /// <summary>
        /// Maps the OID of the certificate's key algorithm to the array of SignatureAlgorithm values that key
        /// may sign with. Callers get the shared static array itself, so they must not write into
        /// it.
        /// </summary>
        protected static SignatureAlgorithm[] GetAllowedAlgorithms(Certificate cert, bool throwOnUnknown)
        {
            switch (GetKeyAlgorithmOid(cert))
            {
                case "1.2.840.113549.1.1.1":
                    return RsaAlgorithms;

                // For this key OID, true throws with the "not supported yet" message, while false
                // gives UnknownAlgorithms.
                case "1.2.840.113549.1.1.10":
                    if (throwOnUnknown)
                    {
                        throw CreateUnsupportedException("Certificate has RSASSA-PSS key, which is not supported yet.");
                    }
                    return UnknownAlgorithms;

                // Keys with this OID are split further by curve OID. An unrecognised curve gives
                // UnknownAlgorithms even when throwOnUnknown is true.
                case "1.2.840.10045.2.1":

                    switch (GetKeyCurveOid(cert))
                    {
                        case "1.2.840.10045.3.1.7":
                            return EcdsaP256Algorithms;

                        case "1.3.132.0.34":
                            return EcdsaP384Algorithms;

                        case "1.3.132.0.35":
                            return EcdsaP521Algorithms;

                        case "1.3.36.3.3.2.8.1.1.7":
                            return EcdsaBrainpoolP256Algorithms;

                        case "1.3.36.3.3.2.8.1.1.11":
                            return EcdsaBrainpoolP384Algorithms;

                        case "1.3.36.3.3.2.8.1.1.13":
                            return EcdsaBrainpoolP512Algorithms;

                        default:
                            return UnknownAlgorithms;
                    }

                case "1.3.101.112":
                    return Ed25519Algorithms;

                case "2.16.840.1.101.3.4.3.17":
                    return MlDsa44Algorithms;

                case "2.16.840.1.101.3.4.3.18":
                    return MlDsa65Algorithms;

                case "2.16.840.1.101.3.4.3.19":
                    return MlDsa87Algorithms;

                default:
                    if (throwOnUnknown)
                    {
                        throw CreateUnsupportedException(UnknownKeyAlgorithmMessage);
                    }
                    return UnknownAlgorithms;
            }
        }

        /// <summary>
        /// Works out which SignatureAlgorithm value was used to sign chain[index]. It reads that certificate's
        /// signature OID and, where needed, the issuer's key.
        /// </summary>
        public static SignatureAlgorithm GetCertificateSignatureAlgorithm(CertificateChain chain, int index)
        {
            var cert = chain[index];
            // The issuer is the certificate itself when IsSelfIssued is set, otherwise the next
            // certificate in the chain. For index 2 of a 3-certificate chain, index + 1 = 3 is not
            // below Count, so the issuer is null.
            var issuerCert = cert.IsSelfIssued ? cert : (index + 1 < chain.Count ? chain[index + 1] : null);

            switch (GetSignatureAlgorithmOid(cert))
            {
                case "1.3.101.112":
                    return SignatureAlgorithm.Ed25519;

                case "1.2.840.10045.4.1":
                    return SignatureAlgorithm.EcdsaSha1;

                // These three signature OIDs share one curve lookup, so the result depends on the
                // curve, not on the hash named in the OID.
                case "1.2.840.10045.4.3.2":
                case "1.2.840.10045.4.3.3":
                case "1.2.840.10045.4.3.4":
                    switch (GetSignatureCurveOid(cert))
                    {
                        case "1.2.840.10045.3.1.7":
                            return SignatureAlgorithm.EcdsaSecp256r1Sha256;
                        case "1.3.132.0.34":
                            return SignatureAlgorithm.EcdsaSecp384r1Sha384;
                        case "1.3.132.0.35":
                            return SignatureAlgorithm.EcdsaSecp521r1Sha512;
                        case "1.3.36.3.3.2.8.1.1.7":
                            return SignatureAlgorithm.EcdsaBrainpoolP256r1Tls13Sha256;
                        case "1.3.36.3.3.2.8.1.1.11":
                            return SignatureAlgorithm.EcdsaBrainpoolP384r1Tls13Sha384;
                        case "1.3.36.3.3.2.8.1.1.13":
                            return SignatureAlgorithm.EcdsaBrainpoolP512r1Tls13Sha512;
                        // When the signature gives no curve, the issuer's key curve is used
                        // instead. With no issuer, or an unknown curve, the result is Unknown.
                        case null:
                            {
                                if (issuerCert != null)
                                {
                                    var type3 = GetKeyCurveOid(issuerCert);

                                    switch (type3)
                                    {
                                        case "1.2.840.10045.3.1.7":
                                            return SignatureAlgorithm.EcdsaSecp256r1Sha256;
                                        case "1.3.132.0.34":
                                            return SignatureAlgorithm.EcdsaSecp384r1Sha384;
                                        case "1.3.132.0.35":
                                            return SignatureAlgorithm.EcdsaSecp521r1Sha512;
                                        case "1.3.36.3.3.2.8.1.1.7":
                                            return SignatureAlgorithm.EcdsaBrainpoolP256r1Tls13Sha256;
                                        case "1.3.36.3.3.2.8.1.1.11":
                                            return SignatureAlgorithm.EcdsaBrainpoolP384r1Tls13Sha384;
                                        case "1.3.36.3.3.2.8.1.1.13":
                                            return SignatureAlgorithm.EcdsaBrainpoolP512r1Tls13Sha512;
                                    }
                                }

                                return SignatureAlgorithm.Unknown;
                            }
                        default:
                            return SignatureAlgorithm.Unknown;
                    }

                case "1.2.840.113549.1.1.5":
                    return SignatureAlgorithm.RsaPkcs1Sha1;

                case "1.2.840.113549.1.1.11":
                    return SignatureAlgorithm.RsaPkcs1Sha256;

                case "1.2.840.113549.1.1.12":
                    return SignatureAlgorithm.RsaPkcs1Sha384;

                case "1.2.840.113549.1.1.13":
                    return SignatureAlgorithm.RsaPkcs1Sha512;

                // For this signature OID, the issuer's key type decides the group. An issuer key
                // with the same OID gives the RsaPssAlgorithms values; any other issuer, or none,
                // gives the RsaAlgorithms values. Within each group the signature hash picks the
                // value, and any other hash gives Unknown.
                case "1.2.840.113549.1.1.10":
                    if (issuerCert != null && GetKeyAlgorithmOid(issuerCert) == "1.2.840.113549.1.1.10")
                    {
                        switch (cert.GetSignatureHashAlgorithm())
                        {
                            case SignatureHashAlgorithm.SHA256:
                                return SignatureAlgorithm.RsaPssPssSha256;
                            case SignatureHashAlgorithm.SHA384:
                                return SignatureAlgorithm.RsaPssPssSha384;
                            case SignatureHashAlgorithm.SHA512:
                                return SignatureAlgorithm.RsaPssPssSha512;
                            default:
                                return SignatureAlgorithm.Unknown;
                        }
                    }

                    switch (cert.GetSignatureHashAlgorithm())
                    {
                        case SignatureHashAlgorithm.SHA256:
                            return SignatureAlgorithm.RsaPssRsaeSha256;
                        case SignatureHashAlgorithm.SHA384:
                            return SignatureAlgorithm.RsaPssRsaeSha384;
                        case SignatureHashAlgorithm.SHA512:
                            return SignatureAlgorithm.RsaPssRsaeSha512;
                        default:
                            return SignatureAlgorithm.Unknown;
                    }

                case "2.16.840.1.101.3.4.3.17":
                    return SignatureAlgorithm.MLDsa44;

                case "2.16.840.1.101.3.4.3.18":
                    return SignatureAlgorithm.MLDsa65;

                case "2.16.840.1.101.3.4.3.19":
                    return SignatureAlgorithm.MLDsa87;

                // Unknown marks an unrecognised signature algorithm; this method never throws for
                // one.
                default:
                    return SignatureAlgorithm.Unknown;
            }
        }

        /// <summary>
        /// True exactly for RsaPkcs1Sha1 and EcdsaSha1, the two values that GetHashAlgorithm maps to SHA1.
        /// </summary>
        protected static bool IsSha1Algorithm(SignatureAlgorithm algorithm) => algorithm == SignatureAlgorithm.RsaPkcs1Sha1 || algorithm == SignatureAlgorithm.EcdsaSha1;

        /// <summary>
        /// The key-side helpers read through GetPublicKey and the signature-side helpers through GetSignatureAlgorithm.
        /// The curve helpers go through AlgorithmOids.GetParameterSetOid and may yield null, a case GetCertificateSignatureAlgorithm handles.
        /// </summary>
        private static string GetKeyAlgorithmOid(Certificate cert) => cert.GetPublicKey().Oid.Value;

        private static string GetKeyCurveOid(Certificate cert) => AlgorithmOids.GetParameterSetOid(cert.GetPublicKey());

        private static string GetSignatureAlgorithmOid(Certificate cert) => cert.GetSignatureAlgorithm().Oid.Value;

        private static string GetSignatureCurveOid(Certificate cert) => AlgorithmOids.GetParameterSetOid(cert.GetSignatureAlgorithm());
    }
}
