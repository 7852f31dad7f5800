/*
 * Packs a certificate chain into handshake certificate entries, rebuilds a chain from received
 * entries, and signs or verifies a proof made of a fixed context block followed by the transcript
 * hash. Signing and verifying both ask zducu first which bptod values the certificate's key
 * allows. They then take the format, hash and padding for the chosen value from three switch maps.
 * Every guarded public method starts with iwwhi, so after Dispose they all fail. Several interface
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
    internal class axdci : vmtdp, uqrck, IDisposable
    {
        #region Consts

        /// <summary>
        /// The values bfpiq accepts. It includes wkucg, which no zducu result contains and which
        /// all three mapping methods reject with an unsupported-handshake exception.
        /// </summary>
        private static readonly bptod[] SupportedAlgorithms = {
            bptod.eesrq,
            bptod.mhilr,
            bptod.yhelb,
            bptod.uendj,
            bptod.ggbko,
            bptod.ylqae,
            bptod.jhlvw,
            bptod.tlmvo,
            bptod.zxfwq,
            bptod.inceq,
            bptod.qubka,
            bptod.jxrwr,
            bptod.tgxbq,
            bptod.wkucg,
            bptod.mzhng,
            bptod.cmbko,
            bptod.suqky
        };

        /// <summary>
        /// One array per key kind, returned as they are by zducu. Of the arrays zducu returns, only
        /// RsaAlgorithms has several entries, so its order alone decides which value nzbmb prefers.
        /// </summary>
        private static readonly bptod[] RsaAlgorithms = { bptod.jhlvw, bptod.tlmvo, bptod.zxfwq };
        private static readonly bptod[] RsaPssAlgorithms = { bptod.inceq, bptod.qubka, bptod.jxrwr };
        private static readonly bptod[] EcdsaP256Algorithms = { bptod.eesrq };
        private static readonly bptod[] EcdsaP384Algorithms = { bptod.mhilr };
        private static readonly bptod[] EcdsaP521Algorithms = { bptod.yhelb };
        private static readonly bptod[] EcdsaBrainpoolP256Algorithms = { bptod.uendj };
        private static readonly bptod[] EcdsaBrainpoolP384Algorithms = { bptod.ggbko };
        private static readonly bptod[] EcdsaBrainpoolP512Algorithms = { bptod.ylqae };
        private static readonly bptod[] Ed25519Algorithms = { bptod.tgxbq };
        private static readonly bptod[] MlDsa44Algorithms = { bptod.mzhng };
        private static readonly bptod[] MlDsa65Algorithms = { bptod.cmbko };
        private static readonly bptod[] MlDsa87Algorithms = { bptod.suqky };
        /// <summary>
        /// A one-element array holding default(bptod). zducu returns it for keys it cannot map, and
        /// nzbmb treats a default result as having no common algorithm.
        /// </summary>
        public static readonly bptod[] sgpxz = new bptod[1];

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
        public virtual syjiw wyjfl(
            CertificateChain chain,
            aqtzd chainMode,
            pjaqz role,
            lqewi<byte> certificateRequestContext
        )
        {
            // The disposed check comes first, so a disposed instance fails before any argument is
            // looked at.
            iwwhi();

            switch (role)
            {
                case pjaqz.gbnub:
                    break;
                // For qaxfo, the role that nzbmb signs with ServerVerifyContext, the request
                // context must have iawts set or an ArgumentException is thrown; gbnub accepts any
                // context.
                case pjaqz.qaxfo:
                    if (!certificateRequestContext.iawts)
                    {
                        throw new ArgumentException(nameof(certificateRequestContext));
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(role));
            }

            // Entries come from kijzq, so its chain-mode rules and exceptions apply here too; the
            // result is passed through bfqlp into the new syjiw.
            var entries = kijzq(chain, chainMode);
            return new syjiw(certificateRequestContext, entries.bfqlp());
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual lqewi<sapyk> kijzq(CertificateChain chain, aqtzd chainMode)
        {
            iwwhi();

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
                // iibzt drops one certificate when the chain has a root, but never goes below one.
                // A 3-certificate chain with a root gives 2 entries, and a 1-certificate chain
                // whose only member is the root still gives 1.
                case aqtzd.iibzt:
                    count = chain.RootCertificate == null ? chain.Count : Math.Max(1, chain.Count - 1);
                    break;
                case aqtzd.eemjl:
                    // eemjl sends only chain[0].
                    count = 1;
                    break;
                case aqtzd.nzpzt:
                    count = chain.Count;
                    break;
                // ayywo sends the whole chain like nzpzt, but requires that a root is present.
                case aqtzd.ayywo:
                    if (chain.RootCertificate == null)
                    {
                        throw new Tls13SemanticException("Chain doesn't contain Root certificate.");
                    }
                    count = chain.Count;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(chainMode));
            }

            // The array is sized before it is filled. Entries go in through the object auqbm.yyhha
            // makes from it, and the array itself is what is returned.
            var entries = new sapyk[count];

            var tlscompat = auqbm.yyhha((lqewi<sapyk>)entries);

            // Indexes run from 0, so when iibzt shortens the count, the certificate left out is
            // the last one in the chain.
            for (var i = 0; i < count; i++)
            {
                var entry = CreateCertificateEntry(chain[i]);
                tlscompat.omfjm(entry);
            }

            return entries;
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual lqewi<sapyk> siuaz(CertificateChain chain)
        {
            // Same as kijzq with nzpzt: every certificate in the chain is sent, and no root is
            // required.
            return kijzq(chain, aqtzd.nzpzt);
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual yvwlq nzbmb(
            Certificate cert,
            IEnumerable<bptod> algorithms,
            lqewi<byte> transcriptHash,
            pjaqz role
        )
        {
            iwwhi();

            // The checks run in a fixed order: disposed, null certificate, transcript hash with
            // iawts set, missing private key. The first one that fails decides the exception.
            if (cert == null)
            {
                throw new ArgumentNullException(nameof(cert));
            }

            if (transcriptHash.iawts)
            {
                throw new Tls13SemanticException(NoTranscriptHashMessage);
            }

            if (!cert.HasPrivateKey())
            {
                throw new Tls13SemanticException(NoPrivateKeyMessage);
            }

            // Intersect keeps the order of zducu's array, not the order of algorithms. For a
            // certificate whose result is RsaAlgorithms, a peer offering {zxfwq, jhlvw} gets jhlvw
            // because RsaAlgorithms lists it first. With throwOnUnknown true, an unmappable key
            // type throws here.
            var algo = zducu(cert, true).Intersect(algorithms)
                .FirstOrDefault();

            // An unmapped EC curve yields sgpxz, whose only value is default(bptod), and an empty
            // intersection also gives default; both cases end in this exception.
            if (algo == default(bptod))
            {
                throw new Tls13SemanticException(NoCommonAlgorithmMessage);
            }


            byte[] ctx;
            // The signer uses the context of its own role: gbnub signs with ClientVerifyContext
            // and qaxfo with ServerVerifyContext. oyhpq reverses this to check the peer's proof.
            switch (role)
            {
                case pjaqz.gbnub:
                    ctx = ClientVerifyContext;
                    break;
                case pjaqz.qaxfo:
                    ctx = ServerVerifyContext;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(role));
            }

            // The signed input is the 98-byte context block followed by the hash slice, so a
            // 32-byte hash gives a 130-byte buffer.
            var inbuf = new byte[ctx.Length + transcriptHash.sqbbo];

            Buffer.BlockCopy(ctx, 0, inbuf, 0, ctx.Length);

            // Only sqbbo bytes starting at offset mpewp are copied from poxmu, so a slice of a
            // larger buffer is signed without the bytes around it.
            Buffer.BlockCopy(transcriptHash.poxmu, transcriptHash.mpewp, inbuf, ctx.Length, transcriptHash.sqbbo);

            // All three parameters come from the same algo. If any mapper throws, as for wkucg,
            // nothing is signed.
            var par = new SignatureParameters
            {
                Format = GetSignatureFormat(algo),
                HashAlgorithm = GetHashAlgorithm(algo),
                PaddingScheme = GetPaddingScheme(algo)
            };
            // The chosen algorithm is returned together with the signature bytes.
            return new yvwlq(cert.SignMessage(inbuf, par), algo);
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual Optional<CertificateChain> zjvsl(lqewi<sapyk> entries)
        {
            iwwhi();

            // No entries gives None rather than an empty CertificateChain.
            if (entries.iawts)
            {
                return Optional<CertificateChain>.None;
            }

            var chain = new CertificateChain();

            // Entries are read in order and appended, so the rebuilt chain keeps the sender's
            // ordering.
            using (var enumerator = entries.pexnk())
            {
                while (enumerator.MoveNext())
                {
                    var entry = enumerator.Current;
                    switch (entry.gfkgc)
                    {
                        case uoiiu.dgqxu:
                            try
                            {
                                // A CertificateException on any entry abandons the whole chain and
                                // returns None. Any other failure is wrapped in
                                // Tls13SyntaxException, with the original as the inner exception.
                                var data = entry.kzbsk;
                                var cert = new Certificate(data.bxhqw());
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
                        // ibuaw.gstxp; they are never skipped.
                        case uoiiu.nrwnr:
                            throw CreateHandshakeException("Raw public key format is not supported.", ibuaw.gstxp);
                        default:
                            throw new ArgumentOutOfRangeException("CertificateEntry.Type");
                    }
                }
            }

            return chain;
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual bool oyhpq(
            Certificate cert,
            lqewi<byte> signature,
            bptod algorithm,
            lqewi<byte> transcriptHash,
            pjaqz role
        )
        {
            iwwhi();

            if (cert == null)
            {
                throw new ArgumentNullException(nameof(cert));
            }

            // An empty signature or hash is an exception, while an algorithm the key cannot use
            // only gives a false result.
            if (signature.iawts)
            {
                throw new Tls13SemanticException(NoSignatureMessage);
            }

            if (transcriptHash.iawts)
            {
                throw new Tls13SemanticException(NoTranscriptHashMessage);
            }

            // throwOnUnknown is false here, so keys that zducu cannot map give sgpxz instead of an
            // exception.
            if (!zducu(cert, false).Any(p => p == algorithm))
            {
                return false;
            }

            byte[] ctx;
            // The roles are swapped compared with nzbmb: a gbnub instance checks a proof made with
            // ServerVerifyContext.
            switch (role)
            {
                case pjaqz.gbnub:
                    ctx = ServerVerifyContext;
                    break;
                case pjaqz.qaxfo:
                    ctx = ClientVerifyContext;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(role));
            }

            // This rebuilds the same context-plus-hash buffer that nzbmb signs, so both sides must
            // use the same role mapping and the same hash slice for the check to pass.
            var inbuf = new byte[ctx.Length + transcriptHash.sqbbo];

            Buffer.BlockCopy(ctx, 0, inbuf, 0, ctx.Length);

            Buffer.BlockCopy(transcriptHash.poxmu, transcriptHash.mpewp, inbuf, ctx.Length, transcriptHash.sqbbo);

            var par = new SignatureParameters
            {
                Format = GetSignatureFormat(algorithm),
                HashAlgorithm = GetHashAlgorithm(algorithm),
                PaddingScheme = GetPaddingScheme(algorithm)
            };

            return cert.VerifyMessage(inbuf, signature.bxhqw(), par);
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual Optional<CertificateChain> pqrub(lqewi<DistinguishedName> authorities)
        {
            // Always throws after the disposed check; a subclass must override it before it can be
            // used.
            iwwhi();

            throw new InvalidOperationException(ImplementationRequiredMessage);
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual Optional<CertificateChain> gvrnh(
            lqewi<CertificateChain> chains,
            lqewi<bptod> signatureAlgorithms,
            lqewi<bptod> certificateAlgorithms
        )
        {
            // Like pqrub, this only throws until it is overridden.
            iwwhi();

            throw new InvalidOperationException(ImplementationRequiredMessage);
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual TlsCertificateAcceptance eihjx(CertificateChain chain, lpjer context)
        {
            iwwhi();

            throw new InvalidOperationException(ImplementationRequiredMessage);
        }

        /// <inheritdoc />
        /// <exception cref="ObjectDisposedException">The current instance is disposed.</exception>
        public virtual lqewi<DistinguishedName> yvtyt(lpjer context)
        {
            iwwhi();

            throw new InvalidOperationException(ImplementationRequiredMessage);
        }

        /// <inheritdoc />
        public virtual bool bfpiq(bptod algorithm)
        {
            // Only checks membership in SupportedAlgorithms; no certificate is involved.
            return SupportedAlgorithms.Any(p => p == algorithm);
        }

        /// <inheritdoc />
        public virtual bool mxtcg(CertificateChain chain, bptod algorithm)
        {
            // Looks only at the leaf certificate and passes throwOnUnknown true, so an unmappable
            // leaf key throws instead of returning false.
            return zducu(chain.LeafCertificate, true).Any(p => p == algorithm);
        }

        public void Dispose()
        {
            // Repeated calls are ignored, so tfgvf completes at most once.
            if (disposed)
            {
                return;
            }

            // tfgvf runs before the flag is set. If it throws, disposed stays false and a later
            // Dispose call tries again.
            tfgvf(true);
            disposed = true;
        }

        /// <summary>
        /// A hook for subclasses that does nothing in this class; Dispose is its only caller here
        /// and always passes true.
        /// </summary>
        protected virtual void tfgvf(
            bool disposing
        ) { }

        /// <summary>
        /// Every guarded method calls this first. After Dispose it hands the runtime type to
        /// anvqx.zqmxv, which the doc comments tie to ObjectDisposedException.
        /// </summary>
        protected void iwwhi()
        {
            if (disposed)
            {
                anvqx.zqmxv(GetType());
            }
        }

        private bool disposed;

        /// <summary>
        /// Maps an SignatureAlgorithm to SignatureFormat.
        /// </summary>
        /// <param name="algorithm">A signature algorithm.</param>
        /// <returns>A signature format.</returns>
        private static SignatureFormat GetSignatureFormat(bptod algorithm)
        {
            // Raw is used only for tgxbq and the values of the MlDsa arrays; every other mapped
            // value is Pkcs. Values outside the switch, including eogru, raise
            // ArgumentOutOfRangeException.
            switch (algorithm)
            {
                case bptod.tmxsu:
                case bptod.jemtv:
                case bptod.vamhg:
                case bptod.eesrq:
                case bptod.lzqku:
                case bptod.mhilr:
                case bptod.mxmpw:
                case bptod.yhelb:
                case bptod.jhlvw:
                case bptod.tlmvo:
                case bptod.zxfwq:
                case bptod.inceq:
                case bptod.qubka:
                case bptod.jxrwr:
                case bptod.uendj:
                case bptod.ggbko:
                case bptod.ylqae:
                    return SignatureFormat.Pkcs;

                case bptod.tgxbq:
                case bptod.mzhng:
                case bptod.cmbko:
                case bptod.suqky:
                    return SignatureFormat.Raw;
                case bptod.wkucg:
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
        private static SignaturePaddingScheme GetPaddingScheme(bptod algorithm)
        {
            // The first four values and the six in RsaAlgorithms and RsaPssAlgorithms all get Pss.
            // jemtv, the values of the Ecdsa arrays, tgxbq and the MlDsa values get Default.
            switch (algorithm)
            {
                case bptod.tmxsu:
                case bptod.vamhg:
                case bptod.lzqku:
                case bptod.mxmpw:
                    return SignaturePaddingScheme.Pss;

                case bptod.jemtv:
                case bptod.eesrq:
                case bptod.mhilr:
                case bptod.yhelb:
                case bptod.tgxbq:
                case bptod.uendj:
                case bptod.ggbko:
                case bptod.ylqae:
                case bptod.mzhng:
                case bptod.cmbko:
                case bptod.suqky:
                    return SignaturePaddingScheme.Default;

                case bptod.wkucg:
                    throw CreateUnsupportedException("ED448 algorithm is not supported.");
                case bptod.jhlvw:
                case bptod.tlmvo:
                case bptod.zxfwq:
                case bptod.inceq:
                case bptod.qubka:
                case bptod.jxrwr:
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
        private static HashingAlgorithmId GetHashAlgorithm(bptod algorithm)
        {
            // The hash is chosen by group across key kinds: for example vamhg, eesrq, jhlvw, inceq
            // and uendj all map to SHA256. tgxbq gets SHA512, and the MlDsa values get
            // default(HashingAlgorithmId).
            switch (algorithm)
            {
                case bptod.tmxsu:
                case bptod.jemtv:
                    return HashingAlgorithmId.SHA1;

                case bptod.vamhg:
                case bptod.eesrq:
                case bptod.jhlvw:
                case bptod.inceq:
                case bptod.uendj:
                    return HashingAlgorithmId.SHA256;

                case bptod.lzqku:
                case bptod.mhilr:
                case bptod.tlmvo:
                case bptod.qubka:
                case bptod.ggbko:
                    return HashingAlgorithmId.SHA384;

                case bptod.mxmpw:
                case bptod.yhelb:
                case bptod.zxfwq:
                case bptod.jxrwr:
                case bptod.ylqae:
                    return HashingAlgorithmId.SHA512;

                case bptod.tgxbq:
                    return HashingAlgorithmId.SHA512;

                case bptod.mzhng:
                case bptod.cmbko:
                case bptod.suqky:
                    return default(HashingAlgorithmId);

                case bptod.wkucg:
                    throw CreateUnsupportedException("ED448 algorithm is not supported.");

                default:
                    throw new ArgumentOutOfRangeException(nameof(algorithm));
            }
        }

        /// <summary>
        /// Uses uoiiu.dgqxu, the only entry type zjvsl turns back into a Certificate, with the raw
        /// certificate bytes from GetRawCertData, tsqdy as the first byte field and yuzhn.kctfl.
        /// </summary>
        private static sapyk CreateCertificateEntry(Certificate cert)
        {
            return new sapyk(uoiiu.dgqxu, lqewi<byte>.tsqdy, (lqewi<byte>)cert.GetRawCertData(), yuzhn.kctfl);
        }

        /// <summary>
        /// Every unsupported-feature failure carries ibuaw.zwokd.
        /// </summary>
        private static Tls13HandshakeException CreateUnsupportedException(string message)
        {
            return CreateHandshakeException(message, ibuaw.zwokd);
        }

        private static Tls13HandshakeException CreateHandshakeException(string message, ibuaw description)
        {
            // Every handshake exception built here uses lqxex.gcyag together with the given ibuaw
            // value.
            return new Tls13HandshakeException(message, new gqrkr(lqxex.gcyag, description));
        }

        /// <summary>
        /// Maps the OID of the certificate's key algorithm to the array of bptod values that key
        /// may sign with. Callers get the shared static array itself, so they must not write into
        /// it.
        /// </summary>
        protected static bptod[] zducu(Certificate cert, bool throwOnUnknown)
        {
            string type1;
            switch (type1 = GetKeyAlgorithmOid(cert))
            {
                case "1.2.840.113549.1.1.1":
                    return RsaAlgorithms;

                // For this key OID, true throws with the "not supported yet" message, while false
                // gives sgpxz.
                case "1.2.840.113549.1.1.10":
                    if (throwOnUnknown)
                    {
                        throw CreateUnsupportedException("Certificate has RSASSA-PSS key, which is not supported yet.");
                    }
                    return sgpxz;

                // Keys with this OID are split further by curve OID. An unrecognised curve gives
                // sgpxz even when throwOnUnknown is true.
                case "1.2.840.10045.2.1":

                    string type2;
                    switch (type2 = GetKeyCurveOid(cert))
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
                            return sgpxz;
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
                    return sgpxz;
            }
        }

        /// <summary>
        /// Works out which bptod value was used to sign chain[index]. It reads that certificate's
        /// signature OID and, where needed, the issuer's key.
        /// </summary>
        public static bptod ggkts(CertificateChain chain, int index)
        {
            var cert = chain[index];
            // The issuer is the certificate itself when IsSelfIssued is set, otherwise the next
            // certificate in the chain. For index 2 of a 3-certificate chain, index + 1 = 3 is not
            // below Count, so the issuer is null.
            var issuerCert = cert.IsSelfIssued ? cert : (index + 1 < chain.Count ? chain[index + 1] : null);

            string type1;
            switch (type1 = GetSignatureAlgorithmOid(cert))
            {
                case "1.3.101.112":
                    return bptod.tgxbq;

                case "1.2.840.10045.4.1":
                    return bptod.jemtv;

                // These three signature OIDs share one curve lookup, so the result depends on the
                // curve, not on the hash named in the OID.
                case "1.2.840.10045.4.3.2":
                case "1.2.840.10045.4.3.3":
                case "1.2.840.10045.4.3.4":
                    var type2 = GetSignatureCurveOid(cert);

                    switch (type2)
                    {
                        case "1.2.840.10045.3.1.7":
                            return bptod.eesrq;
                        case "1.3.132.0.34":
                            return bptod.mhilr;
                        case "1.3.132.0.35":
                            return bptod.yhelb;
                        case "1.3.36.3.3.2.8.1.1.7":
                            return bptod.uendj;
                        case "1.3.36.3.3.2.8.1.1.11":
                            return bptod.ggbko;
                        case "1.3.36.3.3.2.8.1.1.13":
                            return bptod.ylqae;
                        // When the signature gives no curve, the issuer's key curve is used
                        // instead. With no issuer, or an unknown curve, the result is eogru.
                        case null:
                            {
                                if (issuerCert != null)
                                {
                                    var type3 = GetKeyCurveOid(issuerCert);

                                    switch (type3)
                                    {
                                        case "1.2.840.10045.3.1.7":
                                            return bptod.eesrq;
                                        case "1.3.132.0.34":
                                            return bptod.mhilr;
                                        case "1.3.132.0.35":
                                            return bptod.yhelb;
                                        case "1.3.36.3.3.2.8.1.1.7":
                                            return bptod.uendj;
                                        case "1.3.36.3.3.2.8.1.1.11":
                                            return bptod.ggbko;
                                        case "1.3.36.3.3.2.8.1.1.13":
                                            return bptod.ylqae;
                                    }
                                }

                                return bptod.eogru;
                            }
                        default:
                            return bptod.eogru;
                    }

                case "1.2.840.113549.1.1.5":
                    return bptod.tmxsu;

                case "1.2.840.113549.1.1.11":
                    return bptod.vamhg;

                case "1.2.840.113549.1.1.12":
                    return bptod.lzqku;

                case "1.2.840.113549.1.1.13":
                    return bptod.mxmpw;

                // For this signature OID, the issuer's key type decides the group. An issuer key
                // with the same OID gives the RsaPssAlgorithms values; any other issuer, or none,
                // gives the RsaAlgorithms values. Within each group the signature hash picks the
                // value, and any other hash gives eogru.
                case "1.2.840.113549.1.1.10":
                    if (issuerCert != null && GetKeyAlgorithmOid(issuerCert) == "1.2.840.113549.1.1.10")
                    {
                        switch (cert.GetSignatureHashAlgorithm())
                        {
                            case SignatureHashAlgorithm.SHA256:
                                return bptod.inceq;
                            case SignatureHashAlgorithm.SHA384:
                                return bptod.qubka;
                            case SignatureHashAlgorithm.SHA512:
                                return bptod.jxrwr;
                            default:
                                return bptod.eogru;
                        }
                    }

                    switch (cert.GetSignatureHashAlgorithm())
                    {
                        case SignatureHashAlgorithm.SHA256:
                            return bptod.jhlvw;
                        case SignatureHashAlgorithm.SHA384:
                            return bptod.tlmvo;
                        case SignatureHashAlgorithm.SHA512:
                            return bptod.zxfwq;
                        default:
                            return bptod.eogru;
                    }

                case "2.16.840.1.101.3.4.3.17":
                    return bptod.mzhng;

                case "2.16.840.1.101.3.4.3.18":
                    return bptod.cmbko;

                case "2.16.840.1.101.3.4.3.19":
                    return bptod.suqky;

                // eogru marks an unrecognised signature algorithm; this method never throws for
                // one.
                default:
                    return bptod.eogru;
            }
        }

        /// <summary>
        /// True exactly for tmxsu and jemtv, the two values that GetHashAlgorithm maps to SHA1.
        /// </summary>
        protected static bool qyszt(bptod algorithm) => algorithm == bptod.tmxsu || algorithm == bptod.jemtv;

        /// <summary>
        /// The key-side helpers read through GetPublicKey and the signature-side helpers through GetSignatureAlgorithm.
        /// The curve helpers go through epmou.zcimt and may yield null, a case ggkts handles.
        /// </summary>
        private static string GetKeyAlgorithmOid(Certificate cert) => cert.GetPublicKey().Oid.Value;

        private static string GetKeyCurveOid(Certificate cert) => epmou.zcimt(cert.GetPublicKey());

        private static string GetSignatureAlgorithmOid(Certificate cert) => cert.GetSignatureAlgorithm().Oid.Value;

        private static string GetSignatureCurveOid(Certificate cert) => epmou.zcimt(cert.GetSignatureAlgorithm());
    }
}
