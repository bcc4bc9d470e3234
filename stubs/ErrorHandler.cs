// Stand-in for the host program's error handler (the host itself is not rebuilt): it keeps and
// prints each error that a plug-in reports.
using System;
using System.Collections.Generic;

namespace EDCSender
{
    public class ErrorHandler
    {
        public readonly List<object> Reports = new List<object>();

        public void ReportError(object sender, Exception ex)
        {
            Report(ex, ex.GetType().Name + ": " + ex.Message);
        }

        public void ReportError(object sender, int error)
        {
            Report(error, error.ToString());
        }

        private void Report(object error, string text)
        {
            Console.WriteLine("ReportError " + text);
            lock (Reports)
                Reports.Add(error);
        }
    }
}
