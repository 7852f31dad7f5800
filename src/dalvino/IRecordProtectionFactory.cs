/*
 * Disposable contract, also an ITlsCipherSuiteProvider, whose four members each take a StandardCipherSuite and an
 * CipherKey; CreateWriter and CreateReader also take an RecordKeyRole.
 */
namespace dalvino {
    using System;
    using Rebex.IO;
    using Rebex.Net.Tls13;
    
    
    internal interface IRecordProtectionFactory : ITlsCipherSuiteProvider, IDisposable {
        IRecordProtectionWriter CreateWriter(StandardCipherSuite p0, CipherKey p1, RecordKeyRole p2);
        
        IRecordProtectionWriter CreateWriter(StandardCipherSuite p0, CipherKey p1);
        
        IRecordProtectionReader CreateReader(StandardCipherSuite p0, CipherKey p1, RecordKeyRole p2);
        
        IRecordProtectionReader CreateReader(StandardCipherSuite p0, CipherKey p1);
    }
}
