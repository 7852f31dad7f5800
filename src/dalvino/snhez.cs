/*
 * Disposable contract whose members all return gmheu; every member except mbant also takes an
 * existing gmheu, so one call's result can be passed to the next.
 */
namespace dalvino {
    using System;
    using Rebex.Net.Tls13;
    
    
    internal interface snhez : IDisposable {
        gmheu mbant(pjaqz p0, obgcj p1, gxned p2, nllmk p3 = null);
        
        gmheu ajcxb(gmheu p0, gxned p1);
        
        gmheu vworj(gmheu p0, gxned p1);
        
        /// <summary>
        /// fcvha and yafpo share one signature, which includes a nullable xgjrw and the cipher
        /// suite.
        /// </summary>
        gmheu fcvha(gmheu p0, gxned p1, ctiwg<fwqzp> p2, System.Nullable<xgjrw> p3, StandardCipherSuite p4);
        
        gmheu yafpo(gmheu p0, gxned p1, ctiwg<fwqzp> p2, System.Nullable<xgjrw> p3, StandardCipherSuite p4);
        
        gmheu ckwdw(gmheu p0, gmheu p1);
        
        gmheu ucmyg(gmheu p0);
        
        gmheu bdbtw(gmheu p0);
        
        gmheu exotn(gmheu p0);
        
        gmheu acurg(gmheu p0);
        
        gmheu wzdwq(gmheu p0);
    }
}
