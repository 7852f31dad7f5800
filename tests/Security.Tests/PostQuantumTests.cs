/*
 * Tests the post-quantum primitives directly: ML-KEM-768 key agreement, ML-DSA-65 signing with a
 * context, and the factories that take a name or a dotted identifier. Each factory returns a
 * dispatcher keyed by method name. It hands back delegates that the tests cast to the exact Func
 * shapes they call.
 */
using System.Text;
using Rebex.Security.Cryptography;
using Xunit;

namespace Security.Tests
{
	// ML-KEM and ML-DSA as the hybrid key exchange and the ML-DSA host keys call them.
	public class PostQuantumTests
	{
		[Fact]
		public void MLKem768_SecretsAgree_AndChangedCiphertextGivesAnother()
		{
			using var server = MLKem.GenerateKey(MLKemAlgorithm.MLKem768);
			byte[] publicKey = server.ExportPublicKey();
			// 1184 bytes is the encapsulation key size that ML-KEM-768 fixes, so the export is the
			// bare key.
			Assert.Equal(1184, publicKey.Length);

			using var client = MLKem.ImportEncapsulationKey(MLKemAlgorithm.MLKem768, publicKey);
			client.Encapsulate(out byte[] ciphertext, out byte[] clientSecret);

			Assert.Equal(clientSecret, server.Decapsulate(ciphertext));

			// Flipping one bit does not make decapsulation throw. Under ML-KEM's implicit
			// rejection it yields a different secret, which the next line checks.
			ciphertext[10] ^= 1;
			Assert.NotEqual(clientSecret, server.Decapsulate(ciphertext));

			// The client holds only the imported encapsulation key, so it cannot decapsulate.
			Assert.Throws<InvalidOperationException>(() => client.Decapsulate(ciphertext));
		}

		[Fact]
		public void MLDsa65_SignsWithContext_AndRefusesChanges()
		{
			byte[] message = Encoding.ASCII.GetBytes("exchange hash");
			byte[] context = Encoding.ASCII.GetBytes("ctx");

			using var key = MLDsa.GenerateKey(MLDsaAlgorithm.MLDsa65);
			byte[] signature = key.SignMessage(message, context);

			using var publicOnly = MLDsa.ImportPublicKey(MLDsaAlgorithm.MLDsa65, key.ExportPublicKey());
			Assert.True(publicOnly.VerifyMessage(message, signature, context));
			Assert.False(publicOnly.VerifyMessage(Encoding.ASCII.GetBytes("exchange hasH"), signature, context));
			// Only the context differs here ("ctx" against "cty"), so a signature is bound to its
			// context as well as to its message.
			Assert.False(publicOnly.VerifyMessage(message, signature, Encoding.ASCII.GetBytes("cty")));

			// A key imported from the public part alone refuses to sign.
			Assert.Throws<InvalidOperationException>(() => publicOnly.SignMessage(message));
		}

		[Theory]
		[InlineData("ML-KEM-768")]
		[InlineData("2.16.840.1.101.3.4.4.2")]
		public void MLKem_CreateByNameOrOid(string algorithm)
		{
			// Encapsulate's tuple carries the ciphertext in Item1 and the shared secret in Item2,
			// as the Decapsulate call below relies on.
			var methods = (Func<string, object>)MLKem.Create(algorithm);
			var key = ((Func<object>)methods("GenerateKey"))();
			byte[] publicKey = ((Func<object, byte[]>)methods("ExportPublicKey"))(key);
			var peer = ((Func<byte[], object>)methods("ImportEncapsulationKey"))(publicKey);
			var sent = ((Func<object, Tuple<byte[], byte[]>>)methods("Encapsulate"))(peer);

			Assert.Equal(sent.Item2, ((Func<object, byte[], byte[]>)methods("Decapsulate"))(key, sent.Item1));
			// An unknown name gives null, not an exception.
			Assert.Null(MLKem.Create("ML-KEM-999"));
		}

		[Theory]
		[InlineData("ML-DSA-65")]
		[InlineData("2.16.840.1.101.3.4.3.18")]
		public void MLDsa_CreateByNameOrOid(string algorithm)
		{
			var methods = (Func<string, object>)MLDsa.Create(algorithm);
			var key = ((Func<object>)methods("GenerateKey"))();
			byte[] seed = ((Func<object, byte[]>)methods("ExportPrivateSeed"))(key);
			var again = ((Func<byte[], object>)methods("ImportPrivateSeed"))(seed);
			byte[] message = { 1, 2, 3 };
			// The message is signed with the key rebuilt from the exported seed, using a null
			// context, and verified with the original key. This shows the seed reproduces the same
			// key pair.
			byte[] signature = ((Func<object, byte[], byte[], byte[]>)methods("SignMessage"))(again, message, null);

			Assert.True(((Func<object, byte[], byte[], byte[], bool>)methods("VerifyMessage"))(key, message, signature, null));
			// A null method name returns the implementing type instead of a delegate.
			Assert.Equal(typeof(MLDsa), methods(null));
			Assert.Null(MLDsa.Create("ML-DSA-1"));
		}
	}
}
