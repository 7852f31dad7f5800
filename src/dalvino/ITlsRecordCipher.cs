/*
 * Disposable contract that joins ITlsRecordWriter and ITlsRecordReader and adds SetWriterState, which accepts a RecordWriterState.
 */
namespace dalvino {
    using System;
    using Rebex.IO;
    using Rebex.Net.Tls13;
    
    
    internal interface ITlsRecordCipher : ITlsRecordWriter, ITlsRecordReader, IDisposable {
        void SetWriterState(RecordWriterState p0);
    }
}
