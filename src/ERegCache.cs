/*
 * Keeps five in-memory caches, each read through a static property that, under its own lock,
 * reloads from SQL Server when the cache is empty or older than its lifetime, then returns the
 * shared collection. Vacation days, sick days, department time sums and the department list come
 * from the main connection. The user-state list is loaded from the main database and then filled
 * in place with 17-week work-time averages read from a separate warehouse connection. Load errors
 * are logged and the refresh time is still set, so a partial or empty collection is served until
 * its lifetime passes again.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Misadex.DataConn;
using Navision;
using System.Configuration;
using System.Data.Linq;
using System.Linq;

namespace Misadex.eReg
{
    /// <summary>
    /// Static caches that reload from the database on first access or after their lifetime has
    /// passed. Each member holds its own lock while it checks, reloads and returns its cache, so
    /// concurrent readers trigger one reload and wait for it to finish.
    /// </summary>
    public static class ERegCache
    {
        /// <summary>
        /// One staff member's current state, mapped by column name from the UserStateCache query.
        /// AverageWorkTime17Weeks is not one of those columns; it is filled afterwards only for
        /// users with a warehouse row and otherwise stays null.
        /// </summary>
        public class UserState
        {
            public string NickName { get; set; }
            public string UserID { get; set; }
            /// <summary>
            /// A null in the database arrives here as 1753-01-01, set by the query, not as
            /// DateTime.MinValue.
            /// </summary>
            public DateTime LoggedIn { get; set; }
            public DateTime LoggedOut { get; set; }
            public string PhoneState { get; set; }
            public int DeptID { get; set; }
            public int UID { get; set; }
            public string StatusText { get; set; }
            public string FirstName { get; set; }
            public AverageWorkTimeRow AverageWorkTime17Weeks { get; set; }
        }

        /// <summary>
        /// Rows of Misadex_eReg_Departments mapped by column name through SELECT *; the nullable
        /// bools let database nulls load without failing.
        /// </summary>
        public class DepartmentRow { public int DeptID { get; set; } public string Department { get; set; } public bool? IsPause { get; set; } public bool? IsInternal { get; set; } public bool? CanDisturbe { get; set; } public bool? AtPhone { get; set; } public bool? SumTime { get; set; } public string EasyfreightLocation { get; set; } }

        /// <summary>
        /// Readable form of one warehouse average row, turning its minute counts into TimeSpans;
        /// for example, 450.5 average paid minutes becomes an AverageWorkTime of 07:30:30.
        /// </summary>
        public class AverageWorkTimeRow
        {
            public TimeSpan TotalWorkTime { get; set; }
            public TimeSpan TotalUnpaidTime { get; set; }
            public TimeSpan AverageWorkTime { get; set; }
            public TimeSpan AverageUnpaidTime { get; set; }
            public int NumWorkdaysInPeriod { get; set; }
            public DateTime CalculationDateReference { get; set; }

            internal AverageWorkTimeRow(AverageWorkTimeDbRow dbRow)
            {
                this.TotalWorkTime = TimeSpan.FromMinutes(dbRow.MinutesTotalPaid);
                this.TotalUnpaidTime = TimeSpan.FromMinutes(dbRow.MinutesTotalUnpaid);
                this.AverageWorkTime = TimeSpan.FromMinutes(dbRow.MinutesAveragePaid);
                this.AverageUnpaidTime = TimeSpan.FromMinutes(dbRow.MinutesAverageUnpaid);
                this.NumWorkdaysInPeriod = dbRow.NumWorkdays;
                this.CalculationDateReference = dbRow.CalculationDateReference;
            }

            /// <summary>
            /// Lists only the paid total and average, the day count and the reference date; the
            /// unpaid values are left out.
            /// </summary>
            public override string ToString()
            {
                return $"{nameof(this.TotalWorkTime)}: {this.TotalWorkTime}, {nameof(this.AverageWorkTime)}: {this.AverageWorkTime}, {nameof(this.NumWorkdaysInPeriod)}: {this.NumWorkdaysInPeriod}, {nameof(this.CalculationDateReference)}: {this.CalculationDateReference}";
            }
        }

        /// <summary>
        /// Raw warehouse row read by column position, so the ordinals below must stay in step with
        /// the column order of the SELECT in UserStateCache.
        /// </summary>
        internal class AverageWorkTimeDbRow
        {
            public int UID { get; set; }
            public double MinutesAveragePaid { get; set; }
            public double MinutesAverageUnpaid { get; set; }
            public DateTime CalculationDateReference { get; set; }
            public int MinutesTotalPaid { get; set; }
            public int MinutesTotalUnpaid { get; set; }
            public int NumWorkdays { get; set; }

            /// <summary>
            /// Columns 1 and 2 must be decimal in the database, because GetDecimal does not convert
            /// other types; a null in any column makes its Get call throw.
            /// </summary>
            public AverageWorkTimeDbRow(SqlDataReader rdr)
            {
                this.UID = rdr.GetInt32(0);
                this.MinutesAveragePaid = (double)rdr.GetDecimal(1);
                this.MinutesAverageUnpaid = (double)rdr.GetDecimal(2);
                this.CalculationDateReference = rdr.GetDateTime(3);
                this.MinutesTotalPaid = rdr.GetInt32(4);
                this.MinutesTotalUnpaid = rdr.GetInt32(5);
                this.NumWorkdays = rdr.GetInt32(6);
            }
        }


        /// <summary>
        /// Vacation days are reused for one hour before the next access reloads them.
        /// </summary>
        static readonly TimeSpan VacationDaysLifeTime = new TimeSpan(0,1,0,0);
        static DateTime _vacationDaysLastUpdated;
        /// <summary>
        /// Maps a user id to that user's vacation dates, kept in the order the procedure returns
        /// them.
        /// </summary>
        static Dictionary<int, List<DateTime>> _vacationDaysCache;
        static readonly object _vacationDaysLock = new object();
        public static Dictionary<int, List<DateTime>> VacationDays
        {
            get
            {
                lock (_vacationDaysLock)
                {
                    // A cache that was never loaded is null. Otherwise, with the one-hour
                    // lifetime, a cache stamped 09:00 is stale for any read after 10:00, because
                    // 09:00 is then earlier than now minus one hour.
                    if (_vacationDaysCache == null || _vacationDaysLastUpdated < DateTime.Now - VacationDaysLifeTime)
                    {
                        // The new dictionary replaces the old one before loading, so a failed load
                        // leaves an empty or partial map in the cache, not the previous data.
                        _vacationDaysCache = new Dictionary<int, List<DateTime>>();
                        using (var conn = new SqlConnection(Connection.DBConnectString))
                        using (var command = new SqlCommand("EXEC [Misadex_eReg_GetVacationDays]", conn))
                        {
                            try
                            {
                                // Groups consecutive rows by uid, so the procedure must return all
                                // rows of a user together. For rows (5,d1),(5,d2),(7,d3), the
                                // first row starts [d1] for 5, the second appends d2, and the
                                // third stores 5→[d1,d2] and starts [d3] for 7. A uid that
                                // reappears later makes Add throw an ArgumentException, which the
                                // SqlException handler does not catch.
                                int prevUid = 0;
                                List<DateTime> days = null;
                                conn.Open();
                                var rdr = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
                                while (rdr.Read())
                                {
                                    if (days == null)
                                    {
                                        prevUid = (int)rdr["uid"];
                                        days = new List<DateTime>() { (DateTime)rdr["date"] };
                                        continue;
                                    }
                                    if(prevUid == (int)rdr["uid"])
                                    {
                                        days.Add((DateTime)rdr["date"]);
                                        continue;
                                    }
                                    _vacationDaysCache.Add(prevUid, days);
                                    prevUid = (int)rdr["uid"];
                                    days = new List<DateTime>() { (DateTime)rdr["date"]};
                                }
                                // Stores the last group, which the loop itself never adds; with no
                                // rows, days stays null and the map stays empty.
                                if (days != null)
                                    _vacationDaysCache.Add(prevUid, days);
                            }
                            catch (SqlException ex)
                            {
                                ErrorLog.Insert(ex);
                            }
                        }
                        // Stamped even after a logged failure, so another load is tried only once
                        // the full lifetime has passed.
                        _vacationDaysLastUpdated = DateTime.Now;
                    }
                    return _vacationDaysCache;
                }
            }
        }


        static DateTime _sickDaysLastUpdated;
        /// <summary>
        /// Sick-day counts are reused for ten minutes.
        /// </summary>
        static readonly TimeSpan SickDaysCacheLifeTime = new TimeSpan(0, 0, 10, 0);
        /// <summary>
        /// Maps a user id to a day count. Each uid must appear once: a repeat makes Add throw an
        /// exception the SqlException handler does not catch, so the refresh stamp is not set and
        /// the next read loads again.
        /// </summary>
        static Dictionary<int, int> _sickDaysCache;
        static readonly object _sickDaysLock = new object();
        public static Dictionary<int, int> SickDays
        {
            get
            {
                lock (_sickDaysLock)
                {
                    if(_sickDaysCache == null || _sickDaysLastUpdated < DateTime.Now - SickDaysCacheLifeTime)
                    {
                        _sickDaysCache = new Dictionary<int, int>();
                        using (var conn = new SqlConnection(Connection.DBConnectString))
                        using (var command = new SqlCommand("EXEC Misadex_eReg_GetSickDays", conn))
                        {
                            try
                            {
                                conn.Open();
                                var rdr = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
                                while(rdr.Read())
                                {
                                    _sickDaysCache.Add((int)rdr["uid"], (int)rdr["days"]);
                                }
                            }
                            catch(SqlException ex)
                            {
                                ErrorLog.Insert(ex);
                            }
                        }
                        _sickDaysLastUpdated = DateTime.Now;
                    }
                    return _sickDaysCache;
                }
            }
        }


        /// <summary>
        /// Department sums expire after one minute; only the user-state list is shorter.
        /// </summary>
        static readonly TimeSpan DeptTimeSumCacheLifeTime = new TimeSpan(0, 0, 1, 0);
        static DateTime _deptTimeSumCacheLastUpdated;
        /// <summary>
        /// Maps the first result column to the second, both cast to int.
        /// </summary>
        static Dictionary<int, int> _deptTimeSumCache;
        static readonly object _deptTimeSumCacheLock = new object();
        public static Dictionary<int,int> DeptTimeSumCache
        {
            get
            {
                lock (_deptTimeSumCacheLock)
                {
                    if (_deptTimeSumCache == null || _deptTimeSumCacheLastUpdated < DateTime.Now - DeptTimeSumCacheLifeTime)
                    {
                        _deptTimeSumCache = new Dictionary<int, int>();
                        using (var conn = new SqlConnection(Connection.DBConnectString))
                        using (var command = new SqlCommand("Misadex_eReg_GetDepartmentSum", conn))
                        {
                            // Runs the procedure by name as a stored procedure, unlike the EXEC
                            // text used by the other loaders.
                            command.CommandType = System.Data.CommandType.StoredProcedure;
                            try
                            {
                                conn.Open();
                                var rdr = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
                                while (rdr.Read())
                                {
                                    if (rdr[0] != DBNull.Value) //Does the row return a null value if regtime hasn't been updated. Yes, this happens
                                        _deptTimeSumCache.Add((int)rdr[0],(int)rdr[1]);
                                }
                            }
                            catch (SqlException ex)
                            {
                                ErrorLog.Insert(ex);
                            }
                        }
                        _deptTimeSumCacheLastUpdated = DateTime.Now;
                    }
                    return _deptTimeSumCache;
                }
            }
        }

        /// <summary>
        /// The department list is reused for ten minutes.
        /// </summary>
        static readonly TimeSpan DepartmentCacheLifeTime = new TimeSpan(0, 0, 10, 0);
        static DateTime _departmentCacheLastUpdated;
        static List<DepartmentRow> _departmentCache;
        static readonly object _departmentCacheLock = new object();
        public static List<DepartmentRow> DepartmentCache
        {
            get
            {
                lock (_departmentCacheLock)
                {
                    if (_departmentCache == null || _departmentCacheLastUpdated < DateTime.Now - DepartmentCacheLifeTime)
                    {
                        _departmentCache = new List<DepartmentRow>();
                        using (var data = new EWDataContext())
                        {
                            try
                            {
                                // Any failure here is caught and logged, not only SqlException,
                                // and the empty list created above then stays as the cache.
                                _departmentCache = data.ExecuteQuery<DepartmentRow>("SELECT * FROM Misadex_eReg_Departments").ToList();
                            }
                            catch (Exception ex)
                            {
                                ErrorLog.Insert(ex);
                            }
                        }
                        _departmentCacheLastUpdated = DateTime.Now;
                    }
                    return _departmentCache;
                }
            }
        }



        /// <summary>
        /// User state lives only twenty seconds: a list loaded at 10:00:00 and read at 10:00:25 is
        /// reloaded, because 10:00:00 is earlier than 10:00:05.
        /// </summary>
        static readonly TimeSpan UserStateCacheLifeTime = new TimeSpan(0, 0, 0, 20);
        static DateTime _userStateCacheLastUpdated;
        static List<UserState> _userStateCache;
        static readonly object _userStateCacheLock = new object();
        public static List<UserState> UserStateCache
        {
            get
            {
                lock (_userStateCacheLock)
                {
                    if (_userStateCache == null || _userStateCacheLastUpdated < DateTime.Now - UserStateCacheLifeTime)
                    {
                        _userStateCache =  new  List<UserState>();
                        using (var data = new EWDataContext())
                        {
                            try
                            {
                                // Lists only users that have a userstate row, a matching
                                // salesperson code with status 1 and a non-empty last name. The
                                // isnull defaults give LoggedIn and LoggedOut a value even when
                                // missing, and give PhoneState an empty string.
                                _userStateCache = data.ExecuteQuery<UserState>(
                                @"
declare @defdate datetime
set @defdate = cast('1753-01-01' as datetime)
SELECT NickName, UserID, isnull(LoggedIn,@defdate) LoggedIn, isnull(LoggedOut,@defdate) LoggedOut, ISNULL(PhoneState,'') PhoneState, DeptID, s.[UID], s.StatusText, u.FirstName
FROM Misadex_Users u 
INNER JOIN Misadex_eReg_userstate s ON u.UID = s.UID 
INNER JOIN EW$Sælger ss ON ss.Kode = u.UserID
WHERE LEN(LastName)>0
AND ss.Status = 1
").ToList();
                            }
                            catch (Exception ex)
                            {
                                // On failure the list stays empty, and the averages step below
                                // then has no users to update.
                                ErrorLog.Insert(ex);
                            }
                        }

                        // A warehouse failure in this second load is logged; the staff rows keep a
                        // null AverageWorkTime17Weeks, and the refresh timestamp is set as after the
                        // first load.
                        using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["Lanmenex_bi"].ConnectionString))
                        {
                            try
                            {
                                conn.Open();
                                var cmd = conn.CreateCommand();
                                cmd.CommandText = "SELECT [UID],[MinutesAveragePaid],[MinutesAverageUnpaid],[CalculationDateReference],[MinutesTotalPaid],[MinutesTotalUnpaid],[NumWorkdays] FROM [dbo].[Gennemsnit]";
                                cmd.CommandType = System.Data.CommandType.Text;

                                // Keyed by UID. A UID listed twice makes Add throw an exception
                                // the SqlException handler does not catch, so the getter fails
                                // before the refresh is stamped.
                                var avg = new Dictionary<int, AverageWorkTimeDbRow>();  
                                using (SqlDataReader rdr = cmd.ExecuteReader())
                                {
                                    while(rdr.Read())
                                    {
                                        avg.Add(rdr.GetInt32(0), new AverageWorkTimeDbRow(rdr));
                                    }
                                }

                                // Users are matched by UID and updated in place inside the list
                                // about to be returned; users without a warehouse row keep a null
                                // average.
                                _userStateCache.ForEach(user=> {
                                    if (avg.ContainsKey(user.UID))
                                        user.AverageWorkTime17Weeks = new AverageWorkTimeRow(avg[user.UID]);
                                });
                            }
                            catch (SqlException ex)
                            {
                                ErrorLog.Insert(ex);
                            }
                        }

                        _userStateCacheLastUpdated = DateTime.Now;
                    }
                    return _userStateCache;
                }
            }
        }
    }
}
