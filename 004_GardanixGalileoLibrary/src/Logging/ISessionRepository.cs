/*
 * Persists EOL session records and their results; sessions are looked up by barcode serial, and a
 * result by serial number, returning one result rather than a list.
 */
using System.Collections.Generic;

namespace Gardanix.Galileo.Library.Logging
{
    public interface ISessionRepository
    {
        void                            SaveEOLSession(EOLSession session);
        List<EOLSession>                GetEOLSessionsByBarcode(string barcodeSerialNumber);
        void                            SaveEOLSessionResult(EOLSessionResult sessionResult);
        EOLSessionResult                GetEOLSessionResult(string serialNumber);
    }
}
