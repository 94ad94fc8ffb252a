/*
 * Checks that DateTools.DateDiff ignores argument order: an 80-second gap gives 1 either way
 * round, and a 29-second gap gives 0.
 */
using System;
using Xunit;

namespace Misadex.eReg.Tests
{
    public class DateToolsTests
    {
        [Fact]
        public void DateDiffIsRoundedAndIgnoresOrder()
        {
            DateTime ten = new DateTime( 2026, 1, 5, 10, 0, 0 );
            Assert.Equal( 1, DateTools.DateDiff( ten, ten.AddSeconds( -80 ) ) );
            Assert.Equal( 1, DateTools.DateDiff( ten.AddSeconds( -80 ), ten ) );
            Assert.Equal( 0, DateTools.DateDiff( ten, ten.AddSeconds( 29 ) ) );
        }
    }
}
