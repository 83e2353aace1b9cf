/*
 * Gathers test history for a report: sessions, test runs, results grouped per run under an integer
 * key, and retest reasons.
 */
using System.Collections.Generic;

namespace Gardanix.Galileo.Library.Reporting.MachineReports
{
    public class TestResultsReport
    {
        public List<Logging.EOLSession> Sessions { get; set; }

        public List<Logging.TestRun> TestRuns { get; set; }
        public Dictionary<int, List<Logging.TestResult>> TestResultsByRun { get; set; }

        public List<Logging.RetestReason> RetestReasons { get; set; }// retest page results
    }
}
