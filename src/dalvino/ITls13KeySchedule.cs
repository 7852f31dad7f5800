/*
 * Disposable contract whose members all return Tls13Secret; every member except CreateInitialSecret also takes an
 * existing Tls13Secret, so one call's result can be passed to the next.
 */
namespace dalvino {
    using System;
    using Rebex.Net.Tls13;
    
    
    internal interface ITls13KeySchedule : IDisposable {
        Tls13Secret CreateInitialSecret(TlsRole p0, PreSharedKey p1, TranscriptHash p2, DheSharedSecret p3 = null);
        
        Tls13Secret ajcxb(Tls13Secret p0, TranscriptHash p1);
        
        Tls13Secret vworj(Tls13Secret p0, TranscriptHash p1);
        
        /// <summary>
        /// fcvha and yafpo share one signature, which includes a nullable KeyScheduleStage and the cipher
        /// suite.
        /// </summary>
        Tls13Secret fcvha(Tls13Secret p0, TranscriptHash p1, Optional<TrafficSecretLabel> p2, System.Nullable<KeyScheduleStage> p3, StandardCipherSuite p4);
        
        Tls13Secret yafpo(Tls13Secret p0, TranscriptHash p1, Optional<TrafficSecretLabel> p2, System.Nullable<KeyScheduleStage> p3, StandardCipherSuite p4);
        
        Tls13Secret ckwdw(Tls13Secret p0, Tls13Secret p1);
        
        Tls13Secret ucmyg(Tls13Secret p0);
        
        Tls13Secret bdbtw(Tls13Secret p0);
        
        Tls13Secret exotn(Tls13Secret p0);
        
        Tls13Secret acurg(Tls13Secret p0);
        
        Tls13Secret wzdwq(Tls13Secret p0);
    }
}
