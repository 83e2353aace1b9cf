/*
 * Reads and writes end-of-line session records and their results through PetaPoco, keyed by
 * SessionID and SerialNumber. Every session read or write first tries the current EOLSession
 * shape. If that throws, it retries with LegacyEOLSession.EOLSession and converts between the two
 * shapes through their constructors, so callers only see EOLSession. The save methods choose
 * between insert and update by reading the row first, so SaveEOLSession depends on GetEOLSession
 * and SaveEOLSessionResult depends on GetEOLSessionResult.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Gardanix.Galileo.Library.Logging;
using LegacyEOLSession = Gardanix.Galileo.Library.Logging.LegacyEOLSession;

namespace Gardanix.Galileo.Repository {
    public class SessionRepository : RepositoryBase, ISessionRepository {
        public SessionRepository(string connectionString, DbProviderFactory provider) : base(connectionString, provider) { }

        public void SaveEOLSession(EOLSession session) {
            // The lookup runs before the try, so the legacy retry below reuses the same
            // insert-or-update choice. A lookup that fails in both shapes escapes this method.
            var temp = this.GetEOLSession(session.SessionID);
            try {
                if(temp == null) {
                    // The false argument tells PetaPoco the key is not generated by the database,
                    // so the session's own SessionID is written as given.
                    Db.Insert("EOLSession", "SessionID", false, session);
                } else {
                    Db.Update("EOLSession", "SessionID", session);
                }
            } catch {
                // Any exception from the insert or update lands here, and the data is rewritten in
                // the legacy shape. An exception from this retry goes to the caller.
                var legacySession = new LegacyEOLSession.EOLSession(session);
                if(temp == null) {
                    Db.Insert("EOLSession", "SessionID", false, legacySession);
                } else {
                    Db.Update("EOLSession", "SessionID", legacySession);
                }
            }
        }

        public EOLSession GetEOLSession(Guid id) {
            try {
                return Db.SingleOrDefault<EOLSession>(PetaPoco.Sql.Builder.Where("SessionID = @0", id));
            } catch {
                // Reached when querying or mapping the current shape throws. A matching legacy row
                // is converted, and no match still yields null.
                var session = Db.SingleOrDefault<LegacyEOLSession.EOLSession>(PetaPoco.Sql.Builder.Where("SessionID = @0", id));
                if(session != null){
                    return new EOLSession(session);
                } else {
                    return null;
                }
            }
        }
        public List<EOLSession> GetEOLSessionsByBarcode(string barcodeSerialNumber) {
            try {
                return Db.Fetch<EOLSession>(PetaPoco.Sql.Builder.Where("BarcodeSerialNumber = @0", barcodeSerialNumber));
            } catch {
                var newData = new List<EOLSession>();
                var sessions = Db.Fetch<LegacyEOLSession.EOLSession>(PetaPoco.Sql.Builder.Where("BarcodeSerialNumber = @0", barcodeSerialNumber));
                if(sessions != null) {
                    foreach(var session in sessions) {
                        newData.Add(new EOLSession(session));
                    }
                    return newData;
                } else {
                    return null;
                }
            }
        }

        /// <summary>
        /// A failed lookup is treated as no existing row; failures of the write are passed on to
        /// the caller.
        /// </summary>
        public void SaveEOLSessionResult(EOLSessionResult sessionResult) {
            try {
                if(GetEOLSessionResult(sessionResult.SerialNumber) == null) {
                    Db.Insert("EOLSessionResult", "SerialNumber", false, sessionResult);
                } else {
                    Db.Update("EOLSessionResult", "SerialNumber", sessionResult);
                }
            } catch {
                throw;
            }
        }

        public EOLSessionResult GetEOLSessionResult(string serialNumber) {
            try {
                return Db.SingleOrDefault<EOLSessionResult>(PetaPoco.Sql.Builder.Where("SerialNumber = @0", serialNumber));
            } catch {
                // Every exception is swallowed, so an unreachable database or more than one row
                // for the serial number looks the same as a missing row.
                return null;
            }
        }

    }
}
