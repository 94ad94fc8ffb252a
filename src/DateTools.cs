/*
 * Returns the absolute gap between two times in minutes, rounded half-to-even, so 2.5 minutes
 * gives 2.
 */
using System;

namespace Misadex.eReg
{
    public static class DateTools
    {
        public static int DateDiff( DateTime d1, DateTime d2 )
        {
            int dMinutes = (int)Math.Round( ( d1 - d2 ).TotalMinutes, 0 );
            return dMinutes >= 0 ? dMinutes : dMinutes * -1;
        }
    }
}
