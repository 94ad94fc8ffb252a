/*
 * Reads one day's user state log from the database and turns each user's check-ins, department
 * actions and check-outs into staged time registrations. Execute sets RegDate, which every query
 * passes as @Date. It then gets the day's distinct users from _GetActiveUsers and loads each
 * user's untransferred entries in time order through _LogForUser. It replays those entries as a
 * small state machine that stages TimeReg objects. Finally it calls _Transferred so that later
 * runs skip those rows. Each query opens and closes its own connection.
 */
using System.Globalization;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Misadex.DataConn;

namespace Misadex.eReg
{
    /// <summary>
    /// Used for taking the user state log of a day and staging it as time registrations
    /// </summary>
    public class TimeRegFiller
    {
        /// <summary>
        /// Backing field for RegDate; Execute sets it before any query runs, so all three queries
        /// and every staged registration refer to the same day.
        /// </summary>
        private DateTime _RegDate;
        public DateTime RegDate
        {
            get
            {
                return this._RegDate;
            }
            set
            {
                this._RegDate = value;
            }
        }
        private void insertReg(int UID, int Minutes, int Error)
        {
        }
        private Queue<int> _GetActiveUsers()
        {
            // Returns each uid at most once, in ascending order, for rows on RegDate. This query
            // has no Transferred or current-day filter, so a user whose rows were all transferred
            // earlier is still returned and simply gets an empty log.
            string SelectQuery =
                @"
                select distinct uid from Misadex_eReg_userstatelog
                where dbo.Misadex_DateOfDateTime(regtime)=dbo.Misadex_DateOfDateTime(@Date)
                order by uid
                ";
            Queue<int> logonq = new Queue<int>();
            using (SqlConnection conn = new SqlConnection(Misadex.DataConn.Connection.DBConnectString))
            using (SqlCommand comm = new SqlCommand(SelectQuery, conn))
            {
                comm.Parameters.AddWithValue("@Date", RegDate);
                try
                {
                    conn.Open();

                    SqlDataReader myReader = comm.ExecuteReader();
                    while (myReader.Read())
                    {
                        logonq.Enqueue((int)myReader["UID"]);
                    }
                }
                catch (SqlException exc)
                {
                    // The error is logged and not rethrown, so the queue holds only the users read
                    // before the failure, possibly none, and Execute carries on with them.
                    ErrorLog.Insert(exc);
                }
            }

            return logonq;
        }

        private Queue<StateLogEntry> _LogForUser(int UID)
        {
            // Rows come back ordered by RegTime, which Execute relies on because each registration
            // ends at the time of the next entry. Only rows with Transferred=0 that fall before
            // the current server date are read, both compared through dbo.Misadex_DateOfDateTime.
            string SelectQuery =
                @"
                Select RegAction, RegValue, RegTime
                From Misadex_eReg_userstatelog
                Where UID = @UID
                And dbo.Misadex_DateOfDateTime(regtime)=dbo.Misadex_DateOfDateTime(@Date)
                And dbo.Misadex_DateOfDateTime(regtime)<dbo.Misadex_DateOfDateTime(GETDATE())
                And ((RegAction >= 1) or (RegAction <= 3))
                And Transferred=0
                Order By RegTime
                ";
            Queue<StateLogEntry> loggq = new Queue<StateLogEntry>();
            using (SqlConnection conn = new SqlConnection(Misadex.DataConn.Connection.DBConnectString))
            using (SqlCommand comm = new SqlCommand(SelectQuery, conn))
            {
                comm.Parameters.AddWithValue("@Date", RegDate);
                comm.Parameters.AddWithValue("@UID", UID);
                try
                {
                    conn.Open();

                    SqlDataReader myReader = comm.ExecuteReader();
                    while (myReader.Read())
                    {
                        // RegValue is the value that Execute copies into DeptId when it opens a
                        // registration for an action entry.
                        StateLogEntry toAdd = new StateLogEntry(
                            UID,
                            (int)myReader["RegAction"],
                            (int)myReader["RegValue"],
                            (DateTime)myReader["RegTime"]);
                        loggq.Enqueue(toAdd);
                    }
                }
                catch (SqlException exc)
                {
                    // On a SQL error the log may be partial, so the run stops before anything of
                    // this user is staged or marked as transferred.
                    ErrorLog.Insert(exc);
                    throw;
                }
            }
            return loggq;
        }

        /// <summary>
        /// Sets Transferred=1 on the day's rows for one user, using the same date filters as
        /// _LogForUser, so a later run over that date reads nothing for this user.
        /// </summary>
        private void _Transferred(int UID)
        {
            string Query =
                @"
                Update Misadex_eReg_userstatelog
                Set Transferred=1
                Where UID = @UID
                And dbo.Misadex_DateOfDateTime(regtime)=dbo.Misadex_DateOfDateTime(@Date)
                And dbo.Misadex_DateOfDateTime(regtime)<dbo.Misadex_DateOfDateTime(GETDATE())
                And ((RegAction >= 1) or (RegAction <= 3))
                ";

            using (SqlConnection conn = new SqlConnection(Misadex.DataConn.Connection.DBConnectString))
            using (SqlCommand comm = new SqlCommand(Query, conn))
            {
                comm.Parameters.AddWithValue("@Date", RegDate);
                comm.Parameters.AddWithValue("@UID", UID);
                try
                {
                    conn.Open();

                    comm.ExecuteNonQuery();
                }
                catch (SqlException exc)
                {
                    // A failed update is only logged; the user's registrations are already staged
                    // and the rows stay untransferred.
                    ErrorLog.Insert(exc);
                }
            }
        }
        /// <summary>
        /// Executes the run
        /// </summary>
        public void Execute(DateTime Day)
        {
            bool isCheckedIn;
            DateTime timereg;

            RegDate = Day;
            // Find people registered online
            Queue<int> logonq = _GetActiveUsers();
            while (logonq.Count > 0)
            {
                int UID = logonq.Dequeue();
                int Error = 0;
                TimeReg nyTimeReg = null;
                // Per-user state is reset for each user: isCheckedIn tracks check-in, nyTimeReg is
                // the open registration, timereg holds the last check-in time and isFirstReg says
                // whether the next staged registration is the first since a check-in.
                isCheckedIn = false;
                timereg = RegDate;
                Queue<StateLogEntry> loggq = _LogForUser(UID);
                bool isFirstReg=false;

                while (loggq.Count > 0)
                {
                    StateLogEntry loggentry = loggq.Dequeue();
                    // Error collects bit flags for the user: 32 for a check-in while already
                    // checked in, 2 for a check-out while not checked in, 8 for an action while
                    // not checked in, and 4 for still being checked in at the end of the log.
                    switch (loggentry.RegAction)
                    {
                        case 1: //Check in
                            if (isCheckedIn)// Du er altså allerede Checked in
                            {
                                Error |= 32;
                            }
                            // A repeated check-in leaves any open registration running, but that
                            // registration is marked as first when it is later staged.
                            timereg = loggentry.RegTime;
                            isFirstReg = true;
                            isCheckedIn = true;
                            break;
                        case 2: //Check ud
                            if (!isCheckedIn)// Du er ikke Checked ind
                            {
                                Error |= 2;
                            }
                            else
                                if (nyTimeReg != null)// Registrering !=0
                                {
                                    // Check-out ends the open registration at the check-out time
                                    // and stages it, and its IsFirstReg keeps the value set when
                                    // it was opened. A check-out with no open registration stages
                                    // nothing.
                                    nyTimeReg.IsLastReg = true;
                                    nyTimeReg.TimeEnd = loggentry.RegTime;
                                    nyTimeReg.StageFact();

                                    nyTimeReg = null;
                                }

                            {
                                isCheckedIn = false;
                            }
                            break;
                        // Any other action closes the open registration at this entry's time and
                        // opens a new one for the department in RegValue. Example: check in 08:00,
                        // department 5 at 08:05, department 7 at 10:00, check out 16:00 stages
                        // 08:05–10:00 for department 5 marked first, then 10:00–16:00 for
                        // department 7 marked last.
                        default:
                            if (!isCheckedIn)// Du er ikke Checked ind
                            {
                                Error |= 8;
                            }
                            else
                            {
                                if (nyTimeReg != null)// Registrering for dette objekt
                                {
                                    nyTimeReg.IsFirstReg = isFirstReg;
                                    nyTimeReg.IsLastReg = false;
                                    nyTimeReg.TimeEnd = loggentry.RegTime;
                                    nyTimeReg.StageFact();

                                    nyTimeReg = null;
                                    isFirstReg = false;
                                }

                                // Ny registreing
                                nyTimeReg = new TimeReg();
                                nyTimeReg.IsFirstReg = isFirstReg;
                                nyTimeReg.IsLastReg = false;
                                nyTimeReg.TimeBegin = loggentry.RegTime;
                                nyTimeReg.UID = UID;
                                nyTimeReg.DeptId = loggentry.RegValue;
                                nyTimeReg.Date = RegDate;
                            }

                            break;

                    }
                }
                if (isCheckedIn)// Du er stadig Checked ind
                {
                    Error |= 4;
                    // If the open registration's department is 850, the employee is looked up by
                    // UID and forcibly logged out at one second after the last check-in time held
                    // in timereg.
                    if (nyTimeReg != null && nyTimeReg.DeptId == 850)
                    {
                        Employee employee = new Employee();
                        employee.Find(UID.ToString(CultureInfo.InvariantCulture));
                        employee.ForcedLogout(timereg.AddSeconds(1));
                    }
                }
                // A registration still open at the end of the log is staged without a TimeEnd and
                // with IsLastReg false.
                if(nyTimeReg!=null) // Mangler sidste reg.
                {
                    nyTimeReg.IsFirstReg = isFirstReg;
                    nyTimeReg.IsLastReg = false;
                    nyTimeReg.StageFact();

                    nyTimeReg = null;
                }

// Runs for every user in the active list, even when the log was empty or nothing was staged.
_Transferred(UID);
            }
        }
    }
}
