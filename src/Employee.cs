/*
 * Represents one user loaded from the users table and works out what that user may do in the
 * registration system. Find resolves the user by UID, user code, Windows account or phone number.
 * It then calls loadData, which reads the current activity and active department, the permitted
 * departments, and builds the Actions list offered to the user, so those properties are null until
 * a Find succeeds. Group membership comes from a semicolon-separated field and is cached on the
 * instance for five minutes. The remaining methods query or change department permissions,
 * external-work visit history and the status text, each opening its own connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data.Linq;
using System.Linq.Expressions;
using Misadex.DataConn;
using Navision;

namespace Misadex.eReg
{
    [Serializable()]
    public class Employee
	{
        /// <summary>
        /// Compared with RegValue in the state log to pick out external-work registrations in
        /// AllowedExternal.
        /// </summary>
        private const int ExternalWorkDeptID = 920;

        private int _UID;
        private string _FirstName;
        private string _LastName;
        private string _NickName;
        private string _UserID;
        private string _WindowsUser;
        private Department _ActiveDepartment;
        private List<Department> _Departments;
        private List<RegAction> _Actions;
        private int _Activity;

        public int UID { get { return _UID; } }
        public string FirstName { get { return _FirstName; } }
        public string LastName { get { return _LastName; } }
        public string NickName { get { return _NickName; } }
        public string FullName { get { return String.Format( "{0} {1}", FirstName, LastName ).Trim(); } }
        public string UserID { get { return _UserID; } }
        public string WindowsUser { get { return _WindowsUser; } set { _WindowsUser = value; } }
        public Department ActiveDepartment { get { return _ActiveDepartment; } }
        public List<Department> Departments { get { return _Departments; } }
        public List<RegAction> Actions { get { return _Actions; } }
        public int Activity { get { return _Activity; } }

        private List<string> _groups;
        /// <summary>
        /// Starting this at construction time does not delay the first load, because a null _groups
        /// forces it.
        /// </summary>
        private DateTime _groupsLastLoaded = DateTime.Now;
        
        public Employee()
        {
            // UID stays -1 until Find reads a user row.
            _UID = -1;
       }
        public void ForcedLogout( DateTime SpecTime )
        {
            // Logs action ID 3 with value 0 at the given time rather than now, with no follow-up
            // action.
            RegAction act = new RegAction( UID, 3, 0, "Tvunget logud", null);
            act.Execute( SpecTime );
        }
        public bool Find( int PhoneNumber )
        {
            // Matches the number, sent as text, against the mobile column of EW$Sælger and maps
            // the seller code to a UID through the users table.
            string sqlcmdString = "SELECT u.UID FROM EW$Sælger s INNER JOIN Misadex_Users u ON s.Kode = u.UserID WHERE (s.Mobiltlf = @PhoneNumber)";
            using (SqlConnection conn = new SqlConnection( Connection.DBConnectString ))
            {
                using (SqlCommand cmd = new SqlCommand( sqlcmdString, conn ))
                {
                    cmd.Parameters.AddWithValue( "@PhoneNumber", PhoneNumber.ToString() );
                    try
                    {
                        conn.Open();
                        // If no row matches, ExecuteScalar returns null and the unboxing cast
                        // throws. Like any other error here, it is logged and rethrown.
                        int phoneUserId = (int)cmd.ExecuteScalar();
                        // Passing the UID as text makes the string overload parse it and search by
                        // UID.
                        return Find( phoneUserId.ToString() );
                    }
                    catch ( Exception ex ) { ErrorLog.Insert( ex, "Misadex.eReg.Employee.Find(int)" ); throw; }
                }
            }
        }
        public bool Find( string UserID )
        {
            string field = "UserID";
            int num = 0;
            // Numeric input searches UID. Otherwise, a backslash after the first character, as in
            // CORP\abc, searches WindowsUser. Anything else, including input with a leading
            // backslash, searches UserID.
            if ( Int32.TryParse( UserID, out num ) ) field = "UID";
            else if ( UserID.IndexOf( "\\" ) > 0 ) field = "WindowsUser";
            
            bool isUser = false;
            
            string sqlcmdString = 
            String.Format( 
                "SELECT TOP 1 UserID, UID, FirstName, LastName, NickName, WindowsUser FROM Misadex_Users WHERE {0}=@UserID", 
                  field );
            using ( SqlConnection conn = new SqlConnection( Connection.DBConnectString ) )
            {
                using ( SqlCommand cmd = new SqlCommand( sqlcmdString, conn ) )
                {
                    cmd.Parameters.AddWithValue( "@UserID", UserID );
                    try
                    {
                        conn.Open();
                        SqlDataReader rdr = cmd.ExecuteReader( System.Data.CommandBehavior.SingleRow );
                        if ( rdr.Read() )
                        {
                            _UserID = (string)rdr["UserID"];
                            _UID = (int)rdr["UID"];
                            _FirstName = (string)rdr["FirstName"];
                            _LastName = (string)rdr["LastName"];
                            _NickName = (string)rdr["NickName"];
                            _WindowsUser = (string)rdr["WindowsUser"];
                            isUser = true;
                        }
                    }
                    catch ( SqlException ex ) { ErrorLog.Insert( ex ); throw; }
                }
            }
            // Returns true only when the user exists and also has a state row. A user without a
            // state row still gets its fields, departments and actions loaded, but Find returns
            // false.
            return isUser ? loadData() : false;
        }
        private bool loadData()
        {
            bool isActiveDept = false;
            // The inner join drops a state row whose department is missing from the departments
            // table, which then reads as no active department.
            string sqlCmdString = 
            @"SELECT TOP 1 Activity, u.DeptID FROM Misadex_eReg_UserState u INNER JOIN
                      Misadex_eReg_Departments d ON u.DeptID = d.DeptID WHERE UID = @UID";
            using ( SqlConnection conn = new SqlConnection( Connection.DBConnectString ) )
            {
                using ( SqlCommand cmd = new SqlCommand( sqlCmdString, conn ) )
                {
                    cmd.Parameters.AddWithValue( "@UID", UID );
                    try
                    {
                        conn.Open();
                        SqlDataReader rdr = cmd.ExecuteReader( System.Data.CommandBehavior.SingleRow );
                        if ( rdr.Read() )
                        {
                            int DeptID = (int)rdr["DeptID"];
                            _Activity = (int)rdr["Activity"];
                            // Department runs its own query on a separate connection, so this open
                            // reader is unaffected.
                            _ActiveDepartment = new Department( DeptID );
                            isActiveDept = true;
                        }
                    }
                    catch ( SqlException ex ) { ErrorLog.Insert( ex ); throw; }
                }
            }
            // Rebuilt on every load, so a repeated Find does not append to the old list.
            _Departments = new List<Department>();
            sqlCmdString =
            @"
SELECT	d.DeptID
FROM	Misadex_eReg_Departments d INNER JOIN Misadex_eReg_UserDept u
ON      d.DeptID = u.DeptID
WHERE	UID=@UID ORDER BY u.DeptID";
            using ( SqlConnection conn = new SqlConnection( Connection.DBConnectString ) )
            {
                using ( SqlCommand cmd = new SqlCommand( sqlCmdString, conn ) )
                {
                    cmd.Parameters.AddWithValue( "@UID", UID );
                    try
                    {
                        conn.Open();
                        SqlDataReader rdr = cmd.ExecuteReader();
                        while ( rdr.Read() )
                        {
                            int DeptID = (int)rdr["DeptID"];
                            _Departments.Add( new Department(DeptID) );
                        }
                    }
                    catch ( SqlException ex ) { ErrorLog.Insert( ex ); throw; }
                }
            }
            _Actions = new List<RegAction>();

            // Activity 0 offers one chained action per department: action 1 with value 1, followed
            // by action 101 carrying the department ID, so executing it logs both rows. Any other
            // activity offers action 2 first, then action 101 for each department other than the
            // active one.
            if ( Activity == 0 )
            {
                foreach ( Department dept in Departments )
                {
                    RegAction innerAction = new RegAction( UID, 101, dept.ID, dept.Description, null );
                    _Actions.Add( new RegAction( UID, 1, 1, "Check in " + dept.Description, innerAction ) );
                }
            }
            else
            {
                _Actions.Add( new RegAction( UID, 2, 0, "Check out", null ) );
                foreach ( Department dept in Departments )
                {
                    // Uses Department.Equals, which compares by ID; a failed state query has
                    // already thrown.
                    if ( dept.Equals( ActiveDepartment ) ) continue;
                    _Actions.Add( new RegAction( UID, 101, dept.ID, "Switch to " + dept.Description, null ) );
                }
            }
            return isActiveDept;
        }
        public bool IsAllowedInDepartment( int DeptID )
        {
            string sqlString = "SELECT COUNT(*) FROM Misadex_eReg_UserDept WHERE UID=@UID AND DeptID=@DeptID";
            
            using ( SqlConnection conn = new SqlConnection( Connection.DBConnectString ) )
            {
                using ( SqlCommand cmd = new SqlCommand( sqlString, conn ) )
                {
                    try
                    {
                        cmd.Parameters.AddWithValue( "UID", UID );
                        cmd.Parameters.AddWithValue( "DeptID", DeptID );
                        conn.Open();
                        // COUNT(*) comes back as an int, so the cast holds. Zero means there is no
                        // link between this UID and the department.
                        if ( (int)cmd.ExecuteScalar() <= 0 )
                            return false;
                        else
                            return true;
                    }
                    catch ( Exception ex ) { ErrorLog.Insert( ex, "Misadex.eReg.Employee.IsAllowedInDepartment(int)" ); throw; }
                }
            }
        }

        public bool IsMemberOfGroup( string group )
        {
            try
            {
                // Reloads when nothing is cached yet or the cache is more than five minutes old.
                // Otherwise the database is not queried.
                if (_groups == null || (DateTime.Now - _groupsLastLoaded).TotalMinutes > 5)
                {
                    string sql = "select upper([MedlemAfGrp]) [Groups] from [EW$Sælger] where [Kode]=@UserId";
                    using ( SqlConnection conn = new SqlConnection( Connection.DBConnectString ) )
                    using ( SqlCommand cmd = new SqlCommand( sql, conn ) )
                    {
                        cmd.Parameters.AddWithValue("UserId", UserID);
                        conn.Open();
                        // A missing row or a NULL field becomes an empty string, and so an empty
                        // group list.
                        string memberString = cmd.ExecuteScalar() as string ?? string.Empty;
                        // For SALES; IT;; this yields SALES and IT: empty entries are dropped,
                        // names are trimmed and duplicates are removed. Case is already upper from
                        // the query.
                        _groups =  memberString.Split( new[] { ';' }, StringSplitOptions.RemoveEmptyEntries ).Select( p => p.Trim() ).Distinct().ToList();
                        _groupsLastLoaded = DateTime.Now;
                    }
                }
                // The argument is trimmed and upper-cased to match, so " it " finds IT. Any
                // exception, including one from a null argument, is logged and answered with
                // false.
                return _groups.Contains( group.Trim().ToUpperInvariant() );
            }
            catch( Exception ex )
            {
                ErrorLog.Insert( ex );
                return false;
            }
        }

        public bool AllowedExternal()
        {
            using ( EWDataContext dc = new EWDataContext() )
            {
                // Any error is logged and returns false, and the finally block closes the
                // connection either way.
                try
                {

                    dc.Connection.Open();
                    // Selects external-work registrations from the last seven days, grouped by
                    // calendar date with the newest day first. The query runs when it is
                    // enumerated below.
                    var Reg = from x in dc.eRegUserStateLogs where x.UID == UID && x.RegValue == ExternalWorkDeptID && x.RegTime > DateTime.Now.AddDays( -7 ) group x by x.RegTime.Date into y orderby y.Key descending select y;
                    int limitCounter = 5; // Used to limit the loop. 5 = 5 last external working days
                    int unvisitedCounter = 0;
                    // Counts days with no visit log entry for this user code on that date,
                    // checking at most five days. For example, three days with visits only on the
                    // newest gives two unvisited days, and the method returns false. One unvisited
                    // day still returns true.
                    foreach ( var item in Reg )
                    {
                        var visits = from x in dc.Visitlogs where x.Dato == item.Key && x.Afs == UserID select x;
                        if ( visits.Count() == 0 ) ++unvisitedCounter;
                        if ( --limitCounter == 0 ) break;
                    }
                    if ( unvisitedCounter > 1 ) return false;
                    return true;
                }
                catch ( Exception ex ) { ErrorLog.Insert( ex ); return false; }
                finally { if ( dc.Connection.State != System.Data.ConnectionState.Closed ) dc.Connection.Close(); }
            }
        }

        public bool AllowInDepartment( int DeptID )
        {
            string sqlString = "INSERT INTO Misadex_eReg_UserDept (UID, DeptID) VALUES (@UID, @DeptID)";

            using ( SqlConnection conn = new SqlConnection( Connection.DBConnectString ) )
            {
                using ( SqlCommand cmd = new SqlCommand( sqlString, conn ) )
                {
                    try
                    {
                        cmd.Parameters.AddWithValue( "UID", UID );
                        cmd.Parameters.AddWithValue( "DeptID", DeptID );
                        conn.Open();
                        // Returns true when the row was inserted. Any exception is logged with the
                        // method name and rethrown.
                        return cmd.ExecuteNonQuery() > 0;
                    }
                    catch ( Exception ex ) { ErrorLog.Insert( ex, "Misadex.eReg.Employee.AllowInDepartment(int)" ); throw; }
                }
            }
        }

        public void UpdateStatusText( string statusText )
        {
            using ( DataContext dc = new DataContext( Connection.DBConnectString ) )
            {
                // LINQ to SQL turns {0} and {1} into command parameters. If there is no state row
                // for the UID, nothing changes, and errors are not caught here.
                dc.ExecuteCommand( "UPDATE Misadex_eReg_UserState SET StatusText={0} WHERE [UID]={1}", statusText, this.UID );
            }
        }
       }
}
