/*
 * Disposable contract, also an eyaek, whose four members each take a StandardCipherSuite and an
 * ohqvr; pvovk and rwqqg also take an idsfr.
 */
namespace dalvino {
    using System;
    using Rebex.IO;
    using Rebex.Net.Tls13;
    
    
    internal interface sfhdj : eyaek, IDisposable {
        jpdog pvovk(StandardCipherSuite p0, ohqvr p1, idsfr p2);
        
        jpdog gjiql(StandardCipherSuite p0, ohqvr p1);
        
        xutyl rwqqg(StandardCipherSuite p0, ohqvr p1, idsfr p2);
        
        xutyl igszp(StandardCipherSuite p0, ohqvr p1);
    }
}
