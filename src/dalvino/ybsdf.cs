/*
 * SFTP status codes; the order matters (codes above ljmvg are unknown before version 4).
 */
namespace dalvino
{
    internal enum ybsdf : uint
    {
        szhtq = 1,
        zpmuz = 2,
        vfqqt = 3,
        mhnve = 4,
        nekhu = 5,
        ljmvg = 8,
        xevfn = 9,
        ynzqt = 10,
        jdhod = 11,
        oduko = 14,
    }
}
