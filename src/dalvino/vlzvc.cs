/*
 * An SFTP reply: qqcfe is its packet type, cozyn writes what follows the type byte and request id.
 */
namespace dalvino
{
    internal abstract class vlzvc
    {
        public abstract rfmli qqcfe { get; }

        public abstract void cozyn(knhvf packet);
    }
}
