/*
 * Stages one time registration as a row of the FactRegTime table in the BI database. Setting
 * TimeBegin, TimeEnd, Date, DeptId or UID runs a lookup against a dimension table and stores the
 * matching key. DeptId and UID also insert a missing dimension row and then set themselves again
 * to pick up the new key. StageFact computes minutes from the begin and end times and writes the
 * keys, so the setters must have run first; keys that were never matched stay 0. Lookup errors are
 * logged and leave the previous values in place.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using Misadex.DataConn;

namespace Misadex.eReg
{
    public class TimeReg
    {
        /// <summary>
        /// Dimension keys filled by the property setters below; 0 means no lookup has matched yet,
        /// and a time key of 0 makes StageFact write an unmatched row.
        /// </summary>
        private int _employeeId;
        private int _timeBeginId;
        private int _timeEndId;
        private int _dateId;
        private int _workAreaId;
        /// <summary>
        /// Set only by StageFact, to -1 until a duration is computed.
        /// </summary>
        private int _minutes;

        private DateTime _timeBegin;
        private DateTime _timeEnd;
        private DateTime _date;

        private int _deptId;
        private int _uid;

        /// <summary>
        /// Set by the caller before StageFact, which reads them when choosing its branch.
        /// </summary>
        public bool IsFirstReg { get; set; }
        public bool IsLastReg { get; set; }

        public int EmployeeID { get { return _employeeId; } }
        public int TimeBeginID { get { return _timeBeginId; } }
        public int TimeEndID { get { return _timeEndId; } }
        public int DateID { get { return _dateId; } }
        public int WorkAreaID { get { return _workAreaId; } }
        public int Minutes { get { return _minutes; } }

        public DateTime TimeBegin
        {
            get
            {
                return _timeBegin;
            }
            // Looks up the DimTime row with the same hour, minute and second, ignoring the date
            // part, and stores its key and its TimDateTime instead of the given value. With no
            // match, or after a logged SQL error, both fields keep their previous values.
            set
            {
                using (var conn = new SqlConnection(BIConn.DBConnectString))
                using (var command = new SqlCommand("SELECT TimeID, TimDateTime FROM DimTime WHERE TimHour=@hour AND TimMinute=@minute AND TimSecond=@second", conn))
                {
                    command.Parameters.AddWithValue("@hour", value.Hour);
                    command.Parameters.AddWithValue("@minute", value.Minute);
                    command.Parameters.AddWithValue("@second", value.Second);
                    try
                    {
                        conn.Open();
                        SqlDataReader rdr = command.ExecuteReader();
                        if (rdr.Read())
                        {
                            _timeBeginId = (int)rdr["TimeID"];
                            _timeBegin = (DateTime)rdr["TimDateTime"];
                        }
                    }
                    catch (SqlException ex)
                    {
                        ErrorLog.Insert(ex);
                    }
                }
            }            
        }

        public DateTime TimeEnd
        {
            get
            {
                return _timeEnd;
            }
            // Same lookup as TimeBegin, filling the end key and end time.
            set
            {
                using (var conn = new SqlConnection(BIConn.DBConnectString))
                using (var command = new SqlCommand("SELECT TimeID, TimDateTime FROM DimTime WHERE TimHour=@hour AND TimMinute=@minute AND TimSecond=@second", conn))
                {
                    command.Parameters.AddWithValue("@hour", value.Hour);
                    command.Parameters.AddWithValue("@minute", value.Minute);
                    command.Parameters.AddWithValue("@second", value.Second);
                    try
                    {
                        conn.Open();
                        SqlDataReader rdr = command.ExecuteReader();
                        if (rdr.Read())
                        {
                            _timeEndId = (int)rdr["TimeID"];
                            _timeEnd = (DateTime)rdr["TimDateTime"];
                        }
                    }
                    catch (SqlException ex)
                    {
                        ErrorLog.Insert(ex);
                    }
                }
            }
        }

        public DateTime Date
        {
            get
            {
                return _date;
            }
            // Matches DimDate on year, month and day and stores DateID and the table's
            // CalDateTime, so the time of day of the given value is dropped.
            set
            {
                using (var conn = new SqlConnection(BIConn.DBConnectString))
                using (var command = new SqlCommand(
                    "SELECT DateID, CalDateTime FROM DimDate WHERE CalYear=@year AND CalMonth=@month AND CalMonthDay=@day", conn))
                {
                    command.Parameters.AddWithValue("@year", value.Year);
                    command.Parameters.AddWithValue("@month", value.Month);
                    command.Parameters.AddWithValue("@day", value.Day);
                    try
                    {
                        conn.Open();
                        SqlDataReader rdr = command.ExecuteReader();
                        if (rdr.Read())
                        {
                            _dateId = (int)rdr["DateID"];
                            _date = (DateTime)rdr["CalDateTime"];
                        }
                    }
                    catch (SqlException ex)
                    {
                        ErrorLog.Insert(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Department ids checked first in StageFact; 0 is among them, and 0 is also the DeptId of
        /// an instance whose setter never matched.
        /// </summary>
        static readonly List<int> PauseDepartments = new List<int>{0,810,812,850};

        public int DeptId
        {
            get
            {
                return _deptId;
            }
            // Finds the work-area key for the department. When no row exists, insertWorkArea adds
            // one and sets DeptId again, so this setter runs twice for a new department; _deptId
            // changes only once a row is found.
            set
            {
                using (var conn = new SqlConnection(BIConn.DBConnectString))
                using (var command = new SqlCommand("SELECT WorkAreaID FROM DimWorkArea WHERE DeptID=@deptId", conn))
                {
                    command.Parameters.AddWithValue("@deptId", value);
                    try
                    {
                        conn.Open();
                        SqlDataReader rdr = command.ExecuteReader();
                        if (rdr.Read())
                        {
                            _workAreaId = (int)rdr["WorkAreaID"];
                            _deptId = value;
                        }
                        else
                        {
                            insertWorkArea(value);
                        }
                    }
                    catch (SqlException ex)
                    {
                        ErrorLog.Insert(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the department name from the main database and, if one is found, inserts it into
        /// DimWorkArea and reassigns DeptId to pick up the new key.
        /// </summary>
        private void insertWorkArea(int newDeptId)
        {
            string workArea="";
            using(var conn = new SqlConnection(Connection.DBConnectString))
            using(var command = new SqlCommand("SELECT Department FROM Misadex_eReg_Departments WHERE DeptID=@deptId",conn))
            {
                command.Parameters.AddWithValue("@deptId", newDeptId);
                try
                {
                    conn.Open();
                    SqlDataReader rdr = command.ExecuteReader();
                    if(rdr.Read())
                    {
                        workArea = (string)rdr["Department"];
                    }
                }
                catch (SqlException ex)
                {
                    ErrorLog.Insert(ex);
                }
            }

            // An unknown department or a failed read leaves the name empty, so nothing is inserted
            // and DeptId keeps its old value.
            if (workArea.Length == 0) return;
            using (var conn = new SqlConnection(DataConn.BIConn.DBConnectString))
            using (var command = new SqlCommand(
                "INSERT INTO DimWorkArea (WorkArea, DeptID) VALUES (@workArea,@deptId)", conn))
            {
                command.Parameters.AddWithValue("@workArea", workArea);
                command.Parameters.AddWithValue("@deptId", newDeptId);
                try
                {
                    conn.Open();
                    command.ExecuteNonQuery();
                    // Runs only after a successful insert, repeating the setter's lookup to load
                    // the new WorkAreaID.
                    DeptId = newDeptId;
                }
                catch (SqlException ex)
                {
                    ErrorLog.Insert(ex);
                }
            }
        }

        public int UID
        {
            get
            {
                return _uid;
            }
            // Same find-or-insert pattern as DeptId, against DimEmployee: a matching row sets
            // _employeeId and _uid; otherwise insertEmployee adds the employee and sets UID again.
            set
            {
                using (var conn = new SqlConnection(DataConn.BIConn.DBConnectString))
                using (var command = new SqlCommand("SELECT EmployeeID FROM DimEmployee WHERE UID=@uid", conn))
                {
                    command.Parameters.AddWithValue("@uid", value);
                    try
                    {
                        conn.Open();
                        SqlDataReader rdr = command.ExecuteReader();
                        if (rdr.Read())
                        {
                            _employeeId = (int)rdr["EmployeeID"];
                            _uid = value;
                        }
                        else
                        {
                            insertEmployee(value);
                        }
                    }
                    catch (SqlException ex)
                    {
                        ErrorLog.Insert(ex);
                    }
                }
            }
        }

        private void insertEmployee(int newEmployee)
        {
            var emp = new Employee();
            // The id is formatted with the invariant culture so its text does not depend on the
            // thread's culture; if Employee.Find reports no match, nothing is inserted and UID is
            // left unchanged.
            if (!emp.Find(newEmployee.ToString(CultureInfo.InvariantCulture))) return;
            using (var conn = new SqlConnection(DataConn.BIConn.DBConnectString))
            using (var command = new SqlCommand(
                @"INSERT INTO DimEmployee (UID, Initials, FirstName, LastName, FullName, NickName) 
                           VALUES (@uid, @initials, @firstName, @lastName, @fullName, @nickName)", conn))
            {
                command.Parameters.AddWithValue("@uid", emp.UID);
                // Null name fields are passed as DBNull.Value so the column receives SQL NULL.
                command.Parameters.AddWithValue("@initials", (object)emp.UserID ?? DBNull.Value);
                command.Parameters.AddWithValue("@firstName", (object)emp.FirstName ?? DBNull.Value);
                command.Parameters.AddWithValue("@lastName", (object)emp.LastName ?? DBNull.Value);
                command.Parameters.AddWithValue("@fullName", (object)emp.FullName ?? DBNull.Value);
                command.Parameters.AddWithValue("@nickName", (object)emp.NickName ?? DBNull.Value);
                try
                {
                    conn.Open();
                    command.ExecuteNonQuery();
                    // Reassigns UID through the setter to load the EmployeeID of the row just
                    // inserted.
                    UID = emp.UID;
                }
                catch (SqlException ex)
                {
                    ErrorLog.Insert(ex);
                }
            }
        }

        /// <summary>
        /// Writes one FactRegTime row from the keys the setters filled, so TimeBegin, TimeEnd,
        /// Date, DeptId and UID must be set first. The getters read here only return fields and
        /// make no database calls.
        /// </summary>
        public void StageFact()
        {
            _minutes = -1;
            int tBeginId = -1;
            int tEndId = -1;

            // Minutes are computed only when both time keys matched; otherwise the row is written
            // with -1 for the minutes and for both time keys.
            if (TimeBeginID != 0 && TimeEndID != 0)
            {
                if (PauseDepartments.Contains(DeptId) || (!IsFirstReg && !IsLastReg))
                {
                    _minutes = DateTools.DateDiff(TimeEnd, TimeBegin);
                    tBeginId = TimeBeginID;
                    tEndId = TimeEndID;
                }
                else if (IsFirstReg && !IsLastReg)
                {
                    _minutes = DateTools.DateDiff(TimeEnd, TimeBegin);
                    tBeginId = TimeBeginID;
                    tEndId = TimeEndID;
                }
                else if (IsLastReg && !IsFirstReg)
                {
                    _minutes = DateTools.DateDiff(TimeEnd, TimeBegin);
                    tBeginId = TimeBeginID;
                    tEndId = TimeEndID;
                }
                else if (IsLastReg && IsFirstReg)
                {
                    _minutes = DateTools.DateDiff(TimeEnd, TimeBegin);
                    tBeginId = TimeBeginID;
                    tEndId = TimeEndID;
                }
            }

            // Correction is always written as 0, and RegMinutes and Minutes receive the same
            // value.
            string sql = @"
INSERT INTO FactRegTime 
(RegEmployeeID, RegWorkAreaID, RegTimeBeginID, RegTimeEndID, RegDateID,
RegMinutes, Correction, Minutes, RegOK)
VALUES (@employeeId, @workAreaId, @timeBeginId, @timeEndId, @dateId, @regMinutes, 0, @minutes, @regOk)";
            using (var conn = new SqlConnection(DataConn.BIConn.DBConnectString))
            using (var command = new SqlCommand(sql, conn))
            {
                command.Parameters.AddWithValue("@employeeId", EmployeeID);
                command.Parameters.AddWithValue("@workAreaId", WorkAreaID);
                command.Parameters.AddWithValue("@timeBeginId", tBeginId);
                command.Parameters.AddWithValue("@timeEndId", tEndId);
                command.Parameters.AddWithValue("@dateId", DateID);
                command.Parameters.AddWithValue("@regMinutes", _minutes);
                command.Parameters.AddWithValue("@minutes", _minutes);
                // RegOK is 1 when the minutes are zero or more and 0 for the -1 marker, so an
                // unmatched time yields a row with RegOK 0.
                command.Parameters.AddWithValue("@regOk", (_minutes >= 0) ? 1 : 0);
                try
                {
                    conn.Open();
                    command.ExecuteNonQuery();
                }
                catch (SqlException ex)
                {
                    ErrorLog.Insert(ex);
                    // Unlike the lookups, which only log, a failed insert is logged and then
                    // rethrown to the caller.
                    throw;
                }
            }
        }
    }
}
