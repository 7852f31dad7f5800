/*
 * Disposable contract that joins hdzoy and epocj and adds rjyxq, which accepts a yowbl.
 */
namespace dalvino {
    using System;
    using Rebex.IO;
    using Rebex.Net.Tls13;
    
    
    internal interface sheth : hdzoy, epocj, IDisposable {
        void rjyxq(yowbl p0);
    }
}
