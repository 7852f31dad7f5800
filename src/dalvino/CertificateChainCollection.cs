/*
 * Keeps server certificate chains as SshPrivateKey objects in a dictionary keyed by the leaf
 * certificate's thumbprint, so one entry exists per leaf certificate. Enumeration and CopyTo
 * rebuild chains from the stored keys instead of returning the added objects. Add only accepts
 * chains whose leaf certificate has a private key. While IsReadOnly is set, every mutating call
 * throws InvalidOperationException. Internal members expose the raw keys and test them with
 * HostKeyCertificateHelper.IsSupported.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rebex.Net;
using Rebex.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Net.Servers;

namespace dalvino
{
   internal class CertificateChainCollection : ICollection<CertificateChain>
   {
      /// <summary>
      /// Initializes a new instance of the <see cref="CertificateChainCollection"/> class.
      /// </summary>
      internal CertificateChainCollection()
      {
         // Ordinal comparison means thumbprints differing only in letter case count as different
         // keys.
         keys = new Dictionary<string, SshPrivateKey>(StringComparer.Ordinal);
      }

      #region ICollection implementation

      /// <summary>
      /// Adds a certificate and an associated private key to the collection.
      /// </summary>
      /// <param name="item">Item</param>
      public void Add(CertificateChain item)
      {
         if (item == null)
         {
            throw new ArgumentNullException("item");
         }

         Certificate certificate = item.LeafCertificate;

         if (certificate == null)
         {
            throw new ArgumentException("CertificateChain lacks the leaf certificate.", "item");
         }

         // In Add the argument checks run before the read-only check, so a null item throws
         // ArgumentNullException even while the collection is read-only.
         if (readOnly)
         {
            throw new InvalidOperationException("Collection is read-only while the server is running.");
         }

         string thumbPrint = certificate.Thumbprint;

         // Rejecting a duplicate thumbprint here keeps Dictionary.Add on the last line from
         // throwing its own ArgumentException.
         if (keys.ContainsKey(thumbPrint))
         {
            throw new InvalidOperationException("Collection already contains this certificate.");
         }

         if (!certificate.HasPrivateKey())
         {
            throw new InvalidOperationException("Unable to acquire the private key associated with the certificate.");
         }

         // The chain is converted to an SshPrivateKey only after every check has passed, so a
         // rejected item leaves the dictionary unchanged.
         keys.Add(thumbPrint, new SshPrivateKey(item));
      }

      /// <summary>
      /// Removes a certificate and an associated private key from the collection.
      /// </summary>
      /// <param name="item">Item</param>
      public bool Remove(CertificateChain item)
      {
         if (item == null)
         {
            throw new ArgumentNullException("item");
         }

         // Unlike Add, Remove checks read-only before looking at the leaf certificate, so a chain
         // without a leaf still throws while read-only.
         if (readOnly)
         {
            throw new InvalidOperationException("Collection is read-only while the server is running.");
         }

         Certificate certificate = item.LeafCertificate;

         if (certificate == null)
         {
            return false;
         }

         // Matching is by thumbprint only, so a different chain object with the same leaf
         // certificate removes the stored entry.
         return keys.Remove(certificate.Thumbprint);
      }

      /// <summary>
      /// Removes all certificates and associated private keys from the collection.
      /// </summary>
      public void Clear()
      {
         if (readOnly)
         {
            throw new InvalidOperationException("Collection is read-only while the server is running.");
         }

         keys.Clear();
      }

      /// <summary>
      /// Determines whether the collection contains the specific certificate and its private key.
      /// </summary>
      /// <param name="item"></param>
      public bool Contains(CertificateChain item)
      {
         if (item == null)
         {
            throw new ArgumentNullException("certificateChain");
         }

         Certificate certificate = item.LeafCertificate;

         if (certificate == null)
         {
            return false;
         }

         // As in Remove, only the leaf thumbprint is compared; the rest of the chain is ignored.
         return ContainsThumbprint(certificate.Thumbprint);
      }

      internal bool ContainsThumbprint(string thumbprint) => keys.ContainsKey(thumbprint);

      void ICollection<CertificateChain>.CopyTo(CertificateChain[] array, int arrayIndex)
      {
         if (array == null)
         {
            throw new ArgumentNullException(nameof(array));
         }

         if (arrayIndex < 0)
         {
            throw CoreHelpers.CreateInvalidParameterException(nameof(arrayIndex), arrayIndex, "Index is less than zero.");
         }

         // Example: with Count 3 and arrayIndex 2, an array of length 4 is rejected because 2 + 3
         // exceeds 4.
         if (arrayIndex + Count > array.Length)
         {
            throw new ArgumentException("Number of collection elements is greater than the space from index to the end of destination.");
         }

         foreach (SshPrivateKey k in keys.Values)
         {
            array[arrayIndex++] = k.GetCertificateChain();
         }
      }

      public int Count => keys.Count;

      /// <summary>
      /// The setter is internal, so only code inside the assembly can lock or unlock the
      /// collection.
      /// </summary>
      public bool IsReadOnly { get => readOnly; internal set => readOnly = value; }

      #endregion

      #region Extra stuff

      public IEnumerator<CertificateChain> GetEnumerator()
      {
         foreach (SshPrivateKey k in keys.Values)
         {
            yield return k.GetCertificateChain();
         }
      }

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

      internal IEnumerable<SshPrivateKey> Keys => keys.Values;

      /// <summary>
      /// Returns true as soon as one stored key's certificate passes HostKeyCertificateHelper.IsSupported; an empty
      /// collection returns false.
      /// </summary>
      internal bool ContainsSshKeys()
      {
         foreach (var w in keys.Values)
         {
            if (HostKeyCertificateHelper.IsSupported(w.Certificate))
            {
               return true;
            }
         }

         return false;
      }
      #endregion

      private bool readOnly;

      private readonly Dictionary<string, SshPrivateKey> keys;
   }
}
