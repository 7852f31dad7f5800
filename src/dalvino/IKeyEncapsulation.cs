/*
 * Decapsulate maps one byte array to another, and Encapsulate returns two arrays through out parameters.
 */
namespace dalvino {
    internal interface IKeyEncapsulation {
        byte[] Decapsulate(byte[] p0);

        void Encapsulate(out byte[] p0, out byte[] p1);
    }
}
