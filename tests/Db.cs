/*
 * Test helper that runs raw SQL against the main and warehouse databases, opening and disposing a
 * LINQ to SQL DataContext on each call. Reset truncates the tables of both databases and reseeds
 * them, so every test starts from the same rows. All tests share these databases, so the assembly
 * attribute turns off parallel test runs; otherwise one test's Reset could wipe rows that another
 * test is reading.
 */
using System;
using System.Data.Linq;
using System.Linq;
using Misadex.DataConn;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Misadex.eReg.Tests
{
    /// <summary>
    /// Arranges and reads rows through the stand-in. Reset empties both databases and adds the
    /// departments and user 7 (Anna Berg, user code AB), checked out in department 10.
    /// </summary>
    static class Db
    {
        /// <summary>
        /// Placeholders {0}, {1} in the SQL are filled from values as command parameters, and the
        /// result is the affected row count.
        /// </summary>
        public static int Main( string sql, params object[] values )
        {
            using ( DataContext dc = new DataContext( Connection.DBConnectString ) ) return dc.ExecuteCommand( sql, values );
        }

        public static int Warehouse( string sql, params object[] values )
        {
            using ( DataContext dc = new DataContext( BIConn.DBConnectString ) ) return dc.ExecuteCommand( sql, values );
        }

        /// <summary>
        /// Columns map to T by property name, or to T itself for a single column as with string.
        /// ToArray reads every row before the context is disposed.
        /// </summary>
        public static T[] Rows<T>( string connectString, string sql, params object[] values )
        {
            using ( DataContext dc = new DataContext( connectString ) ) return dc.ExecuteQuery<T>( sql, values ).ToArray();
        }

        public static T[] Rows<T>( string sql, params object[] values )
        {
            return Rows<T>( Connection.DBConnectString, sql, values );
        }

        public static void Reset()
        {
            Main( @"TRUNCATE TABLE Misadex_Users; TRUNCATE TABLE Misadex_eReg_Departments; TRUNCATE TABLE Misadex_eReg_UserState;
TRUNCATE TABLE Misadex_eReg_UserDept; TRUNCATE TABLE Misadex_eReg_UserStateLog; TRUNCATE TABLE Misadex_eReg_Absence;
TRUNCATE TABLE EW$Sælger; TRUNCATE TABLE EW$Visitlog; TRUNCATE TABLE ErrorLog" );
            Warehouse( "TRUNCATE TABLE DimWorkArea; TRUNCATE TABLE DimEmployee; TRUNCATE TABLE FactRegTime; TRUNCATE TABLE Gennemsnit" );
            // 850 is the only pause department, 10 the only one that sums time, and 20 the only
            // one locked to the local net.
            Main( @"INSERT INTO Misadex_eReg_Departments (DeptID, Department, IsPause, SumTime, LockToLocalNet) VALUES
(10, 'Sales', '0', '1', '0'), (20, 'Support', '0', '0', '1'), (30, 'Stock', '0', '0', '0'), (850, 'Pause', '1', '0', '0'), (920, 'External', '0', '0', '0')" );
            AddUser( 7, "AB", "Anna", "Berg", 10, 10, 20, 850 );
            // The padded, mixed-case group list is what the network test matches with " vpn ".
            Main( "INSERT INTO EW$Sælger (Kode, Mobiltlf, MedlemAfGrp, Status) VALUES ('AB', '5551234', ' sales;Vpn ;', 1)" );
        }

        public static void AddUser( int uid, string userId, string firstName, string lastName, int deptId, params int[] allowed )
        {
            // For code AB this stores nick name NickAB and Windows user CORP\ab.
            Main( "INSERT INTO Misadex_Users (UID, UserID, FirstName, LastName, NickName, WindowsUser) VALUES ({0}, {1}, {2}, {3}, {4}, {5})",
                uid, userId, firstName, lastName, "Nick" + userId, "CORP\\" + userId.ToLower() );
            Main( "INSERT INTO Misadex_eReg_UserState (UID, DeptID, Activity) VALUES ({0}, {1}, 0)", uid, deptId );
            foreach ( int dept in allowed ) Main( "INSERT INTO Misadex_eReg_UserDept (UID, DeptID) VALUES ({0}, {1})", uid, dept );
        }

        public static Employee Find( string key )
        {
            Employee employee = new Employee();
            Assert.True( employee.Find( key ) );
            return employee;
        }
    }
}
