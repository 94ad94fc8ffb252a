/*
 * Loads, in its constructor, one EmployeeSummary for each row that TimeAll returns for the whole
 * previous day, ordered by full name. Missing times become DateTime.MinValue and missing minute
 * counts become a zero TimeSpan, so every property has a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Navision;

namespace Misadex.eReg
{
    public class SummaryData
    {
        public class EmployeeSummary
        {
            public string FullName { get; set; }
            public DateTime CheckedIn { get; set; }
            public DateTime CheckedOut { get; set; }
            public TimeSpan Duration { get; set; }
            public TimeSpan Pause { get; set; }
            public DateTime CalDateTime { get; set; }
        }

        public List<EmployeeSummary> SummaryDataPerEmployee { get; set; }

        public SummaryData()
        {
            //init variables
            DateTime start = DateTime.Now.Date.AddDays(-1);
            // Covers yesterday from 00:00:00 to 23:59:59; at any hour today, both ends fall on the
            // same calendar day before today.
            DateTime date = start.AddHours(23).AddMinutes(59).AddSeconds(59);
            SummaryDataPerEmployee = new List<EmployeeSummary>();
            EmployeeSummary esTemp = null;

            using (var data = new eRegDataContext())
            {
                var ie = data.TimeAll(start, date).OrderBy(item => item.FullName);
                foreach (var item in ie)
                {
                    esTemp = new EmployeeSummary();
                    esTemp.FullName = item.FullName;
                    esTemp.CheckedIn = (item.Komme != null) ? item.Komme.Value : DateTime.MinValue;
                    esTemp.CheckedOut = (item.Gaa != null) ? item.Gaa.Value : DateTime.MinValue;
                    // Minute counts become TimeSpans through the minutes argument; for example,
                    // 465 paid minutes gives 07:45:00.
                    esTemp.Duration = (item.Lønnet != null) ? new TimeSpan(0, item.Lønnet.Value, 0) : new TimeSpan(0, 0, 0);
                    esTemp.Pause = (item.Pause != null) ? new TimeSpan(0, item.Pause.Value, 0) : new TimeSpan(0, 0, 0);
                    esTemp.CalDateTime = (item.CalDateTime != null) ? item.CalDateTime.Value : DateTime.MinValue;

                    SummaryDataPerEmployee.Add(esTemp);
                }
            }

        }
    }
}
