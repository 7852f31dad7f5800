/*
 * SFTP packet types (draft-ietf-secsh-filexfer-02 to -05): requests and replies.
 */
namespace dalvino
{
    internal enum rfmli : byte
    {
        itapt = 1,
        rvqly = 2,
        tvprz = 3,
        tvnuq = 4,
        jlccv = 5,
        afkqh = 6,
        dlxxw = 7,
        alrqr = 8,
        axftl = 9,
        pbiym = 10,
        nybfl = 11,
        qnpbd = 12,
        dxuxf = 13,
        pdqpt = 14,
        znfpe = 15,
        zgjvh = 16,
        ipdhk = 17,
        opcsm = 18,
        ekdzb = 19,
        qooae = 20,
        tkgxm = 101,
        mqcbe = 102,
        bjzrn = 103,
        rcwxa = 104,
        fhtlu = 105,
        wopqd = 200,
        ojvbz = 201,
    }
}
