using System;

namespace Misadex.eReg.Example
{
    /// <summary>
    /// Finds an employee by UID, user code, Windows user (DOMAIN\user) or mobile number, prints
    /// the active department and the numbered actions, and executes the action given by number.
    /// </summary>
    class Program
    {
        static int Main( string[] args )
        {
            if ( args.Length == 0 )
            {
                Console.WriteLine( "usage: Example <uid|user code|DOMAIN\\user|mobile> [action number]" );
                return 2;
            }
            Employee employee = new Employee();
            if ( !find( employee, args[0] ) )
            {
                Console.WriteLine( "No employee found for {0}", args[0] );
                return 1;
            }
            print( employee );
            if ( args.Length > 1 )
            {
                RegAction action = employee.Actions[int.Parse( args[1] ) - 1];
                Console.WriteLine( "Executing: {0}", action );
                action.Execute();
                employee.Find( employee.UID.ToString() );
                print( employee );
            }
            return 0;
        }

        // A number that is no UID is tried as a mobile number; Find(int) throws when none matches.
        static bool find( Employee employee, string key )
        {
            int number;
            if ( employee.Find( key ) ) return true;
            if ( !int.TryParse( key, out number ) ) return false;
            try { return employee.Find( number ); }
            catch ( Exception ) { return false; }
        }

        static void print( Employee employee )
        {
            Console.WriteLine( "{0} ({1}): {2}, {3}", employee.FullName, employee.UserID, employee.Activity == 0 ? "checked out" : "checked in", employee.ActiveDepartment );
            for ( int i = 0; i < employee.Actions.Count; i++ )
                Console.WriteLine( "  {0}. {1}", i + 1, employee.Actions[i] );
        }
    }
}
