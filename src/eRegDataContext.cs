using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Reflection;
using Misadex.DataConn;

namespace Misadex.eReg
{
    /// <summary>
    /// LINQ to SQL context on the warehouse.
    /// </summary>
    public class eRegDataContext : DataContext
    {
        public eRegDataContext() : base( BIConn.DBConnectString ) { }

        /// <summary>
        /// One row per employee and day in the range; Lønnet and Pause are minutes.
        /// </summary>
        [Function( Name = "dbo.TimeAll", IsComposable = true )]
        public IQueryable<TimeAllResult> TimeAll( [Parameter( DbType = "DateTime" )] DateTime FromDate, [Parameter( DbType = "DateTime" )] DateTime ToDate )
        {
            return CreateMethodCallQuery<TimeAllResult>( this, (MethodInfo)MethodBase.GetCurrentMethod(), FromDate, ToDate );
        }
    }

    public class TimeAllResult
    {
        [Column] public string FullName;
        [Column] public DateTime? Komme;
        [Column] public DateTime? Gaa;
        [Column] public int? Lønnet;
        [Column] public int? Pause;
        [Column] public DateTime? CalDateTime;
    }
}
