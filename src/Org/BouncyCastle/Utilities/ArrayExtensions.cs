/*
 * Returns a new zero-length array of the requested element type on every call.
 */
namespace Org.BouncyCastle.Utilities
{
    internal static class ArrayExtensions
    {
        public static T[] Empty<T>()
        {
            return new T[0];
        }
    }
}
