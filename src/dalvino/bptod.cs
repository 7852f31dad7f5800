/*
 * TLS signature schemes (RFC 8446 section 4.2.3 code points; eogru is unknown).
 */
namespace dalvino
{
    internal enum bptod : ushort
    {
        eogru = 0,
        tmxsu = 0x0201,
        vamhg = 0x0401,
        lzqku = 0x0501,
        mxmpw = 0x0601,
        jemtv = 0x0203,
        eesrq = 0x0403,
        mhilr = 0x0503,
        yhelb = 0x0603,
        uendj = 0x081A,
        ggbko = 0x081B,
        ylqae = 0x081C,
        jhlvw = 0x0804,
        tlmvo = 0x0805,
        zxfwq = 0x0806,
        inceq = 0x0809,
        qubka = 0x080A,
        jxrwr = 0x080B,
        tgxbq = 0x0807,
        wkucg = 0x0808,
        mzhng = 0x0904,
        cmbko = 0x0905,
        suqky = 0x0906,
    }
}
