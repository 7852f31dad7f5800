/*
 * zluhh maps one byte array to another, and ehcwq returns two arrays through out parameters.
 */
namespace dalvino {
    internal interface slejt {
        byte[] zluhh(byte[] p0);

        void ehcwq(out byte[] p0, out byte[] p1);
    }
}
