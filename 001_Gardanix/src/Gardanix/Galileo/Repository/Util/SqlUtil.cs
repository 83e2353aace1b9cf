/*
 * Renders a string as a SQL literal: null gives NULL, and O'Neil gives 'O''Neil'.
 */
using System;

namespace Gardanix.Galileo.Repository.Util {
    public static class SqlUtil {
        public static string SqlSafeString(string s) {
            if(s == null) {
                return "NULL";
            } else {
                return "'" + s.Replace("'", "''") + "'";
            }
        }
    }
}
