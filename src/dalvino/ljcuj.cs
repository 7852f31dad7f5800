/*
 * An initialisation-vector algorithm: reofz is its length in bytes.
 */
namespace dalvino
{
    internal class ljcuj
    {
        public int reofz { get; set; }
    }
}
