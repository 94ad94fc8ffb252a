/*
 * Integration tests for Employee, Department and RegAction against the seeded databases. xUnit
 * builds a new instance for each test, so the constructor's Db.Reset gives every test the same
 * starting rows: user 7 with code AB, checked out in Sales, and allowed in 10, 20 and 850. The
 * tests cover lookup, the action list for each activity, the log rows an action writes, department
 * permissions, network rules, the external-work check and the status text.
 */
using System;
using System.Linq;
using Xunit;

namespace Misadex.eReg.Tests
{
    public class EmployeeTests
    {
        /// <summary>
        /// Property names match the selected log columns so that Db.Rows can map them.
        /// </summary>
        public class LogRow { public int RegAction { get; set; } public int RegValue { get; set; } public DateTime RegTime { get; set; } public string StatusText { get; set; } }

        public EmployeeTests()
        {
            Db.Reset();
        }

        [Fact]
        public void FindsByUidUserCodeWindowsUserAndMobile()
        {
            Employee byPhone = new Employee();
            Assert.True( byPhone.Find( 5551234 ) );
            // The string key resolves as UID "7", as a user code or as a Windows user, and the int
            // overload resolves by mobile number; all four must load the same employee.
            foreach ( Employee e in new[] { Db.Find( "7" ), Db.Find( "AB" ), Db.Find( "CORP\\ab" ), byPhone } )
            {
                Assert.Equal( 7, e.UID );
                Assert.Equal( "AB", e.UserID );
                Assert.Equal( "Anna Berg", e.FullName );
                Assert.Equal( "NickAB", e.NickName );
                Assert.Equal( "Sales", e.ActiveDepartment.Description );
                Assert.Equal( new[] { 10, 20, 850 }, e.Departments.Select( d => d.ID ) );
                Assert.Equal( 0, e.Activity );
            }
        }

        [Fact]
        public void FindFailsForUnknownUsersAndUsersWithoutState()
        {
            Db.Main( "INSERT INTO Misadex_Users (UID, UserID, FirstName, LastName, NickName, WindowsUser) VALUES (8, 'CD', 'Carl', 'Dahl', '', '')" );
            Assert.False( new Employee().Find( "CD" ) );
            Assert.False( new Employee().Find( "ZZ" ) );
            // A string key with no match returns false, while the int overload throws for an
            // unknown number.
            Assert.ThrowsAny<Exception>( () => new Employee().Find( 999 ) );
        }

        [Fact]
        public void ActionsFollowTheActivity()
        {
            Employee e = Db.Find( "AB" );
            // When checked out, there is one check-in per allowed department, each with ID 1 and a
            // chained action 101 that carries the department id.
            Assert.Equal( new[] { "Check in Sales; Sales", "Check in Support; Support", "Check in Pause; Pause" }, e.Actions.Select( a => a.ToString() ) );
            Assert.All( e.Actions, a => Assert.Equal( 1, a.ID ) );
            Assert.Equal( new[] { 10, 20, 850 }, e.Actions.Select( a => a.NextAction.ID == 101 ? a.NextAction.Value : -1 ) );
            Assert.False( e.Actions[0].Equals( null ) || e.Actions[0].Equals( e.ActiveDepartment ) || e.ActiveDepartment.Equals( null ) );

            // When checked in at 20, the list becomes check out (ID 2, value 0) plus a switch
            // (101) to each other allowed department, so 20 itself is left out.
            Db.Main( "UPDATE Misadex_eReg_UserState SET Activity = 1, DeptID = 20 WHERE UID = 7" );
            e = Db.Find( "AB" );
            Assert.Equal( new[] { "Check out", "Switch to Sales", "Switch to Pause" }, e.Actions.Select( a => a.ToString() ) );
            Assert.Equal( new[] { 2, 101, 101 }, e.Actions.Select( a => a.ID ) );
            Assert.Equal( new[] { 0, 10, 850 }, e.Actions.Select( a => a.Value ) );
        }

        [Fact]
        public void ExecuteLogsTheChainAndTheStateFollows()
        {
            // Four hours before today's midnight, that is 20:00 yesterday.
            DateTime at = DateTime.Today.AddHours( -4 );
            Db.Find( "AB" ).Actions[1].Execute( at, "at work" );
            LogRow[] log = Db.Rows<LogRow>( "SELECT RegAction, RegValue, RegTime, StatusText FROM Misadex_eReg_UserStateLog ORDER BY LogID" );
            // Actions[1], check in to Support, writes the check-in row with the given time and
            // then its chained switch to 20 stamped with the current time; both rows carry the
            // status text.
            Assert.Equal( new[] { "1 1 at work", "101 20 at work" }, log.Select( r => r.RegAction + " " + r.RegValue + " " + r.StatusText ) );
            Assert.Equal( at, log[0].RegTime );
            Assert.True( DateTime.Now - log[1].RegTime < TimeSpan.FromMinutes( 1 ) );

            Employee e = Db.Find( "AB" );
            Assert.Equal( 1, e.Activity );
            Assert.Equal( 20, e.ActiveDepartment.ID );
            // When checked in, Actions[0] is check out; it resets the activity to 0 and empties
            // the status text.
            e.Actions[0].Execute();
            e = Db.Find( "AB" );
            Assert.Equal( 0, e.Activity );
            Assert.Equal( "Check in Sales; Sales", e.Actions[0].ToString() );
            Assert.Equal( "", Db.Rows<string>( "SELECT StatusText FROM Misadex_eReg_UserState WHERE UID = 7" )[0] );

            // A forced logout is logged as action 3 at the given time.
            e.ForcedLogout( at.AddMinutes( 5 ) );
            log = Db.Rows<LogRow>( "SELECT RegAction, RegValue, RegTime, StatusText FROM Misadex_eReg_UserStateLog WHERE RegAction = 3" );
            Assert.Equal( at.AddMinutes( 5 ), log.Single().RegTime );
        }

        [Fact]
        public void AllowInDepartmentGrantsPermission()
        {
            Employee e = Db.Find( "AB" );
            Assert.False( e.IsAllowedInDepartment( 30 ) );
            Assert.True( e.AllowInDepartment( 30 ) );
            Assert.True( e.IsAllowedInDepartment( 30 ) );
        }

        [Fact]
        public void DepartmentAndNetworkRules()
        {
            Employee e = Db.Find( "AB" );
            Department open = new Department( 10 ), locked = new Department( 20 );
            Assert.Equal( "Sales", open.Description );
            Assert.True( locked.LockToLocalNet );
            // An unknown department id loads as ID 0.
            Assert.Equal( 0, new Department( 99 ).ID );
            Assert.True( open.IsAllowedForNetwork( e, "203.0.113.9", "192.0.2.0/24", "Admins" ) );
            // Department 20 is locked, so a foreign address passes here through the employee's
            // group list, which matches despite its padding and case.
            Assert.True( locked.IsAllowedForNetwork( e, "203.0.113.9", "192.0.2.0/24", " vpn " ) );
            Assert.True( locked.IsAllowedForNetwork( e, "192.0.2.77", "192.0.2.0/24", "Admins" ) );
            Assert.False( locked.IsAllowedForNetwork( e, "192.0.3.77", "192.0.2.0/24", "Admins" ) );
            // A /32 IPv6 prefix covers 2001:db8:1::5 but not 2001:db9::5.
            Assert.True( locked.IsAllowedForNetwork( e, "2001:db8:1::5", "2001:db8::/32", "Admins" ) );
            Assert.False( locked.IsAllowedForNetwork( e, "2001:db9::5", "2001:db8::/32", "Admins" ) );
            // An IPv4 address against an IPv6 range is refused, as are an unparsable address and a
            // range without a prefix length.
            Assert.False( locked.IsAllowedForNetwork( e, "192.0.2.77", "2001:db8::/32", "Admins" ) );
            Assert.False( locked.IsAllowedForNetwork( e, "no address", "192.0.2.0/24", "Admins" ) );
            Assert.False( locked.IsAllowedForNetwork( e, "192.0.2.77", "192.0.2.0", "Admins" ) );
        }

        [Fact]
        public void AllowedExternalToleratesOneUnvisitedDayOfTheLastWeek()
        {
            Employee e = Db.Find( "AB" );
            // Three external check-ins at 09:00, nine, two and one days ago, of which only the
            // last two fall in the past week. With a visit logged two days ago, one day is
            // unvisited and the check passes; after the visits are deleted, two days are unvisited
            // and it fails.
            foreach ( int daysAgo in new[] { 9, 2, 1 } )
                new RegAction( 7, 101, 920, "External", null ).Execute( DateTime.Today.AddDays( -daysAgo ).AddHours( 9 ) );
            Db.Main( "INSERT INTO EW$Visitlog (Dato, Afs) VALUES ({0}, 'AB')", DateTime.Today.AddDays( -2 ) );
            Assert.True( e.AllowedExternal() );
            Db.Main( "DELETE FROM EW$Visitlog" );
            Assert.False( e.AllowedExternal() );
        }

        [Fact]
        public void UpdateStatusTextChangesTheStateRow()
        {
            // The new text is written to the user's state row.
            Db.Find( "AB" ).UpdateStatusText( "On the phone" );
            Assert.Equal( "On the phone", Db.Rows<string>( "SELECT StatusText FROM Misadex_eReg_UserState WHERE UID = 7" )[0] );
        }
    }
}
