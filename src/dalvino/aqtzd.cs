/*
 * Which part of a certificate chain is sent: iibzt without the root, eemjl the leaf only, nzpzt all, ayywo all with a root required.
 */
namespace dalvino
{
    internal enum aqtzd
    {
        iibzt = 1,
        eemjl = 2,
        nzpzt = 3,
        ayywo = 4,
    }
}
