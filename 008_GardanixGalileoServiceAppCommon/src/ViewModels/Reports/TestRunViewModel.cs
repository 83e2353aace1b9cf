/*
 * Copies the fields of a test run into a plain display object, adding the source application from
 * the session when there is one.
 */
using System;
using Gardanix.Galileo.Library.Logging;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Reports
{
    public class TestRunViewModel
    {
        public TestRunViewModel(TestRun testRun, EOLSession session)
        {
            HexProductID = testRun.HexProductID;
            ModelName = testRun.ModelName;
            TestRunID = testRun.TestRunID;
            StartTime = testRun.StartTime;
            // A run with no session shows "NA" instead of failing on the null.
            SourceApplication = (session == null ? "NA" : session.SourceApplication);
        }

        public string HexProductID { get; set; }
        public string ModelName { get; set; }
        public int TestRunID { get; set; }
        public DateTime StartTime { get; set; }
        public string SourceApplication { get; set; }
    }
}
