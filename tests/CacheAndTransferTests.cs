/*
 * Checks, against the main database and the warehouse, that DepartmentCtrl lists a department's
 * users and that the ERegCache properties read absences, department time sums, departments and
 * user states. It also checks that TimeRegFiller stages a finished day into FactRegTime, which
 * SummaryData then reports. Registrations go through RegAction.Execute with explicit times, so
 * each test controls its own timeline. logYesterday gives the transfer and summary tests one
 * shared schedule, and the expected minutes in their assertions are worked from it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Misadex.DataConn;
using Xunit;

namespace Misadex.eReg.Tests
{
    public class CacheAndTransferTests
    {
        /// <summary>
        /// Carries the columns of the facts query in the staging test, with the employee and work
        /// area mapped back to UID and DeptID.
        /// </summary>
        public class FactRow { public int UID { get; set; } public int DeptID { get; set; } public int RegTimeEndID { get; set; } public int Minutes { get; set; } public int RegOK { get; set; } }

        public CacheAndTransferTests()
        {
            Db.Reset();
            Db.AddUser( 8, "CD", "Carl", "Dahl", 10, 10 );
            Db.AddUser( 9, "EF", "Eva", "", 10, 10 );
        }

        [Fact]
        public void DepartmentCtrlListsTheUsersInItsDepartment()
        {
            // A department number that has no row gives a null Info rather than throwing.
            Assert.Null( new DepartmentCtrl( 99 ).Info );
            DepartmentCtrl sales = new DepartmentCtrl( 10 );
            Assert.Equal( "Sales", sales.Info.Description );
            // The names are sorted before comparing because the order of UsersInDept is not
            // asserted. Eva has an empty last name, so her full name is just "Eva".
            Assert.Equal( new[] { "Anna Berg", "Carl Dahl", "Eva" }, sales.UsersInDept( UserDescription.FullName ).Select( i => i.Text ).OrderBy( t => t ) );
            // With UserID the item value is the Windows login in lower case, while the text
            // (checked below) is the user code "AB".
            Assert.Equal( new[] { "CORP\\ab", "CORP\\cd", "CORP\\ef" }, sales.UsersInDept( UserDescription.UserID ).Select( i => i.Value ).OrderBy( t => t ) );
            foreach ( var pair in new[] { Tuple.Create( UserDescription.UserID, "AB" ), Tuple.Create( UserDescription.FirstName, "Anna" ), Tuple.Create( UserDescription.LastName, "Berg" ), Tuple.Create( UserDescription.NickName, "NickAB" ) } )
                Assert.Equal( pair.Item2, sales.UsersInDept( pair.Item1 ).Single( i => i.Value == "CORP\\ab" ).Text );
            // Department 30 appears in DepartmentCache below but has no users here, so the list is
            // empty.
            Assert.Empty( new DepartmentCtrl( 30 ).UsersInDept( UserDescription.FullName ) );
        }

        [Fact]
        public void CachesReadTheirRows()
        {
            DateTime day = DateTime.Today.AddDays( 10 );
            // User 7 gets two plain absence days (day, day+1) and two sick days (day-3, day-2).
            // User 8 gets one plain day, so there are two users with vacation and one with sick
            // days.
            foreach ( var absence in new[] { Tuple.Create( 8, 0, '0' ), Tuple.Create( 7, 0, '0' ), Tuple.Create( 7, 1, '0' ), Tuple.Create( 7, -3, '1' ), Tuple.Create( 7, -2, '1' ) } )
                Db.Main( "INSERT INTO Misadex_eReg_Absence (UID, AbsenceDate, IsSick) VALUES ({0}, {1}, {2})", absence.Item1, day.AddDays( absence.Item2 ), absence.Item3.ToString() );
            // Eight parallel first reads must each see both users, so the cache must not be
            // observed half-filled.
            Assert.All( Enumerable.Range( 0, 8 ).Select( i => Task.Run( () => ERegCache.VacationDays ) ).ToArray(), t => Assert.Equal( 2, t.Result.Count ) );
            Assert.Equal( new[] { day, day.AddDays( 1 ) }, ERegCache.VacationDays[7] );
            Assert.Equal( new[] { day }, ERegCache.VacationDays[8] );
            Assert.Equal( 2, ERegCache.VacationDays.Count );
            Assert.Equal( 2, ERegCache.SickDays[7] );
            Assert.Single( ERegCache.SickDays );

            // User 7 checked in 30 minutes ago gives department 10 a sum of 30 minutes, and it is
            // the only department with time.
            new RegAction( 7, 1, 1, "", null ).Execute( DateTime.Now.AddMinutes( -30 ) );
            Assert.Equal( 30, ERegCache.DeptTimeSumCache[10] );
            Assert.Single( ERegCache.DeptTimeSumCache );

            var departments = ERegCache.DepartmentCache;
            Assert.Equal( new[] { 10, 20, 30, 850, 920 }, departments.Select( d => d.DeptID ).OrderBy( d => d ) );
            Assert.True( departments.Single( d => d.DeptID == 850 ).IsPause );
            Assert.Equal( "Support", departments.Single( d => d.DeptID == 20 ).Department );
        }

        [Fact]
        public void UserStateCacheJoinsActiveSellersWithTheirAverages()
        {
            Db.Main( "INSERT INTO EW$Sælger (Kode, Status) VALUES ('CD', 0), ('EF', 1)" );
            Db.AddUser( 11, "GH", "Gus", "Holm", 30, 30 );
            Db.Main( "INSERT INTO EW$Sælger (Kode, Status) VALUES ('GH', 1)" );
            new RegAction( 7, 1, 1, "", null ).Execute( DateTime.Today.AddHours( 1 ), "busy" );
            // 450.5 minutes is 7 h 30 min 30 s, the expected average, and the last value, 20, is
            // the expected number of workdays.
            Db.Warehouse( "INSERT INTO Gennemsnit VALUES (7, 450.5, 30, {0}, 9010, 600, 20)", DateTime.Today );

            var users = ERegCache.UserStateCache.OrderBy( u => u.UID ).ToList();
            Assert.Equal( new[] { 7, 11 }, users.Select( u => u.UID ) );
            Assert.Equal( "AB", users[0].UserID );
            Assert.Equal( "busy", users[0].StatusText );
            Assert.Equal( DateTime.Today.AddHours( 1 ), users[0].LoggedIn );
            // User 7 has not checked out, and the expected value is 1 January 1753, the smallest
            // SQL Server datetime.
            Assert.Equal( new DateTime( 1753, 1, 1 ), users[0].LoggedOut );
            Assert.Equal( new TimeSpan( 7, 30, 30 ), users[0].AverageWorkTime17Weeks.AverageWorkTime );
            Assert.Equal( 20, users[0].AverageWorkTime17Weeks.NumWorkdaysInPeriod );
            Assert.Null( users[1].AverageWorkTime17Weeks );

            // An unreadable warehouse leaves the averages out, not the staff.
            typeof( ERegCache ).GetField( "_userStateCacheLastUpdated", BindingFlags.Static | BindingFlags.NonPublic ).SetValue( null, DateTime.MinValue );
            Db.Warehouse( "ALTER TABLE Gennemsnit RENAME TO Gennemsnit_Away" );
            try { Assert.Equal( new int?[] { null, null }, ERegCache.UserStateCache.OrderBy( u => u.UID ).Select( u => u.AverageWorkTime17Weeks?.NumWorkdaysInPeriod ) ); }
            finally { Db.Warehouse( "ALTER TABLE Gennemsnit_Away RENAME TO Gennemsnit" ); }
        }

        // Yesterday: Anna works 8-10 in Sales, pauses 10-10:15, works on to 16, then checks out
        // and changes department while checked out; Carl checks in to the pause at 9 and stays.
        static void logAndTransferYesterday()
        {
            logYesterday();
            new TimeRegFiller().Execute( DateTime.Today.AddDays( -1 ) );
        }

        static void logYesterday()
        {
            DateTime y = DateTime.Today.AddDays( -1 );
            foreach ( var reg in new[] { Tuple.Create( 7, 1, 1, "08:00" ), Tuple.Create( 7, 101, 10, "08:00:01" ), Tuple.Create( 7, 101, 850, "10:00" ), Tuple.Create( 7, 101, 10, "10:15" ),
                Tuple.Create( 7, 2, 0, "16:00" ), Tuple.Create( 7, 2, 0, "16:30" ), Tuple.Create( 7, 101, 30, "16:45" ), Tuple.Create( 8, 1, 1, "09:00" ), Tuple.Create( 8, 101, 850, "09:00:01" ) } )
                new RegAction( reg.Item1, reg.Item2, reg.Item3, "", null ).Execute( y + TimeSpan.Parse( reg.Item4 ) );
        }

        [Fact]
        public void TimeRegFillerStagesAFinishedDay()
        {
            new RegAction( 7, 1, 1, "", null ).Execute( DateTime.Now );
            logYesterday();
            // A log that cannot be read stops the run and leaves the day to be staged again.
            Db.Main( "REVOKE SELECT ON Misadex_eReg_UserStateLog FROM CURRENT_USER; GRANT SELECT (UID, RegAction, RegTime, Transferred) ON Misadex_eReg_UserStateLog TO CURRENT_USER" );
            try { Assert.ThrowsAny<Exception>( () => new TimeRegFiller().Execute( DateTime.Today.AddDays( -1 ) ) ); }
            finally { Db.Main( "GRANT SELECT ON Misadex_eReg_UserStateLog TO CURRENT_USER" ); }
            new TimeRegFiller().Execute( DateTime.Today.AddDays( -1 ) );
            string facts = "SELECT e.UID, w.DeptID, f.RegTimeEndID, f.Minutes, f.RegOK FROM FactRegTime f JOIN DimEmployee e ON e.EmployeeID = f.RegEmployeeID JOIN DimWorkArea w ON w.WorkAreaID = f.RegWorkAreaID ORDER BY e.UID, f.RegTimeBeginID";
            FactRow[] rows = Db.Rows<FactRow>( BIConn.DBConnectString, facts );
            // Anna's first block runs 08:00:01 to 10:00, which is 119 min 59 s stored as 120; the
            // pause 10:00 to 10:15 gives 15 and 10:15 to 16:00 gives 345. Carl's open pause gets
            // -1 minutes and RegOK 0.
            Assert.Equal( new[] { "7 10 120 1", "7 850 15 1", "7 10 345 1", "8 850 -1 0" }, rows.Select( r => r.UID + " " + r.DeptID + " " + r.Minutes + " " + r.RegOK ) );
            Assert.Equal( -1, rows[3].RegTimeEndID );
            Assert.Equal( new[] { "Anna Berg", "Carl Dahl" }, Db.Rows<string>( BIConn.DBConnectString, "SELECT FullName FROM DimEmployee ORDER BY UID" ) );
            Assert.Equal( new[] { 10, 850 }, Db.Rows<int>( BIConn.DBConnectString, "SELECT DeptID FROM DimWorkArea ORDER BY DeptID" ) );

            // The staging writes an action-3 row for Carl at the time of his last registration,
            // 09:00:01.
            Assert.Equal( DateTime.Today.AddDays( -1 ).AddHours( 9 ).AddSeconds( 1 ), Db.Rows<DateTime>( "SELECT RegTime FROM Misadex_eReg_UserStateLog WHERE RegAction = 3 AND UID = 8" ).Single() );
            // Only yesterday's rows are marked as transferred; today's check-in stays at 0.
            Assert.Equal( new[] { 0 }, Db.Rows<int>( "SELECT DISTINCT Transferred FROM Misadex_eReg_UserStateLog WHERE RegTime >= {0}", DateTime.Today ) );
            Assert.Equal( new[] { 1 }, Db.Rows<int>( "SELECT DISTINCT Transferred FROM Misadex_eReg_UserStateLog WHERE RegTime < {0}", DateTime.Today ) );

            // A second run for the same day adds no fact rows.
            new TimeRegFiller().Execute( DateTime.Today.AddDays( -1 ) );
            Assert.Equal( rows.Length, Db.Rows<FactRow>( BIConn.DBConnectString, facts ).Length );
        }

        [Fact]
        public void SummaryDataGivesYesterdayPerEmployee()
        {
            logAndTransferYesterday();
            DateTime y = DateTime.Today.AddDays( -1 );
            var summary = new SummaryData().SummaryDataPerEmployee;
            Assert.Equal( new[] { "Anna Berg", "Carl Dahl" }, summary.Select( s => s.FullName ) );
            // The check-in is Anna's first department registration at 08:00:01, not the 08:00
            // check-in action. The duration, 465 minutes, is 120 + 345 without the 15-minute
            // pause.
            Assert.Equal( y.AddHours( 8 ).AddSeconds( 1 ), summary[0].CheckedIn );
            Assert.Equal( y.AddHours( 16 ), summary[0].CheckedOut );
            Assert.Equal( TimeSpan.FromMinutes( 465 ), summary[0].Duration );
            Assert.Equal( TimeSpan.FromMinutes( 15 ), summary[0].Pause );
            Assert.Equal( y, summary[0].CalDateTime );
            // Carl never leaves the pause, so both of his times are MinValue.
            Assert.Equal( DateTime.MinValue, summary[1].CheckedIn );
            Assert.Equal( DateTime.MinValue, summary[1].CheckedOut );
        }
    }
}
