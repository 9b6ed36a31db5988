/*
 * JallaLor.exe's auto switch of outlet and outgoing server: the settings combo index gives the period, and the
 * next index goes round the list, skipping what may not be chosen.
 */
using System;
using JallaLor.Logic;
using Xunit;

namespace JallaLor.Tests
{
    public class SessionTests
    {
        [Fact]
        public void SwitchPeriod_ComboIndexToMinutes_OffWithoutChoice()
        {
            Assert.Equal(TimeSpan.FromMinutes(10), OutletHandler.SwitchPeriod(0));
            Assert.Equal(TimeSpan.FromHours(3), OutletHandler.SwitchPeriod(5));
            Assert.Null(OutletHandler.SwitchPeriod(-1));
            Assert.Null(OutletHandler.SwitchPeriod(6));
        }

        [Fact]
        public void NextIndex_GoesRoundAndSkipsUnusable()
        {
            Assert.Equal(0, OutletHandler.NextIndex(2, 3, i => true));
            Assert.Equal(1, OutletHandler.NextIndex(2, 4, i => i == 1));
            Assert.Equal(-1, OutletHandler.NextIndex(1, 3, i => i == 1));
        }
    }
}
