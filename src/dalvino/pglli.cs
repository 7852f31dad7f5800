/*
 * A key algorithm: nohow is its key length in bytes.
 */
namespace dalvino
{
    internal class pglli
    {
        public int nohow { get; set; }
    }
}
