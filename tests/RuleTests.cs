/*
 * Fixes the rules the jobs depend on, each through a Rig and an exact expected result. Frame bytes
 * are read from an internal field by reflection and compared whole. Band and peak results come
 * from check callbacks, and the fit results come from run callbacks checked against axis rows. One
 * test writes an internal field before starting a run to force which channel the library must
 * choose.
 */
using System.Collections.Generic;
using Xunit;

namespace RennoRex.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: the uninitialised state, the parameter frame, the
    /// band split, the peak search and the Gaussian fit.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void CallsBeforeInitAreIgnored()
        {
            // Disposing the Rig leaves the library released for the calls below.
            using (Rig rig = new Rig(null))
            {
                RennoRexDll.RCData_SetEDFA(95);
            }
            int nWidth = -1, nHeight = -1;
            RennoRexDll.RCData_SetParamInfo(1530, 1531, 41);
            RennoRexDll.RCData_SetEDFA(300);
            RennoRexDll.RCData_GetDataSize(ref nWidth, ref nHeight);
            // Uninitialised, GetDataSize leaves both refs untouched and SendParamtoHard returns 1.
            Assert.Equal(new[] { -1, -1 }, new[] { nWidth, nHeight });
            Assert.Equal(1, RennoRexDll.RCData_SendParamtoHard());
            RennoRexDll.RCData_InitSystem();
            try
            {
                RennoRexDll.RCData_GetDataSize(ref nWidth, ref nHeight);
                // Neither ignored call took effect: the size is not 102 x 64, and byte 5 below
                // holds 95 rather than a byte of 300.
                Assert.Equal(new[] { 100, 250 }, new[] { nWidth, nHeight });
                Assert.Equal(0, RennoRexDll.RCData_SendParamtoHard());
                byte[] byFrame = (byte[])Rig.Internal("SendOpticalDataInfo", "m_byteArray");
                Assert.Equal(95, byFrame[5]);
            }
            finally
            {
                // Released even on a failed assert, so the next test starts disconnected.
                RennoRexDll.RCData_ReleaseSystem();
            }
        }

        [Theory]
        [InlineData(95, 0, new byte[] { 0x00, 0x5F, 0x4D }, new byte[] { 0xA1, 0x96, 0x00, 0x04 })]
        [InlineData(300, 1, new byte[] { 0x01, 0x2C, 0x1B }, new byte[] { 0xF1, 0x96, 0x00, 0x01 })]
        public void ParameterFrameForCurrentRangeAndMode(int nEDFA, int nRunMode, byte[] byEDFA, byte[] by0196)
        {
            using (Rig rig = new Rig(null))
            {
                RennoRexDll.RCData_SetEDFA(nEDFA);
                RennoRexDll.RCData_SetRunMode(nRunMode);
                Assert.Equal(0, RennoRexDll.RCData_SendParamtoHard());
                byte[] byFrame = (byte[])Rig.Internal("SendOpticalDataInfo", "m_byteArray");
                // Every byte not written below must be zero.
                byte[] byExpected = new byte[248];
                new byte[] { 0xEF, 0xEF, 0x04, 0x0C }.CopyTo(byExpected, 0);
                byEDFA.CopyTo(byExpected, 4);
                new byte[] { 0xEF, 0xEF, 0x02, 0x07, 0xE7 }.CopyTo(byExpected, 7);
                // 196251 - floor(c / 1548) = 0x0A1B and 196251 - ceil(c / 1552) = 0x0C0D, each
                // with its check digit in front.
                new byte[] { 0xB1, 0x93, 0x0A, 0x1B, 0xE1, 0x94, 0x00, 0x02, 0xC1, 0x95, 0x0C, 0x0D, 0xD1, 0xA4, 0x00, 0x02 }.CopyTo(byExpected, 12);
                by0196.CopyTo(byExpected, 28);
                // ASCII text from byte 32 to the end of what is set.
                System.Text.Encoding.ASCII.GetBytes("H0250EQG12340000EW").CopyTo(byExpected, 32);
                Assert.Equal(byExpected, byFrame);
            }
        }

        [Fact]
        public void BandsSplitAtTheMidpointsBetweenCentres()
        {
            // Centres 100, 150 and 200 give bands of rows 0-124, 125-174 and 175-249.
            using (Rig rig = new Rig("20:124,40:125,60:174,80:175"))
            {
                RennoRexDll.RCData_SetFBInfo(0, 0, new int[0], true);
                // Three centres at rows 100, 150 and 200.
                RennoRexDll.RCData_SetMutilWaveInfo(0, new List<float> { 1549.6f, 1550.4f, 1551.2f }, new List<int> { 100, 150, 200 });
                RennoRexDll.RCData_StartCheck(0);
                double[,] dblBands = rig.NextCheckData();
                int[] nCols = { 20, 40, 60, 80 };
                int[] nBands = { 0, 1, 1, 2 };
                for (int i = 0; i < nCols.Length; i++)
                {
                    // The peak band must reach the peak voltage; every other band must stay at
                    // least 0.005 below it.
                    Assert.InRange(dblBands[nBands[i], nCols[i]], Rig.m_fPeakVolt - 0.005, Rig.m_fPeakVolt + 0.01);
                    for (int j = 0; j < 3; j++)
                    {
                        if (j != nBands[i])
                        {
                            Assert.True(dblBands[j, nCols[i]] < Rig.m_fPeakVolt - 0.005, "column " + nCols[i] + " band " + j);
                        }
                    }
                }
            }
        }

        [Fact]
        public void PeakSearchKeepsStrictMaximaAboveThresholdOnceAndSorted()
        {
            // Column 0 is an edge, column 60 lies on the band boundary and shows in both bands,
            // column 30 is in band 1 and column 90 in band 0.
            using (Rig rig = new Rig("0:100,30:150,60:125,90:100"))
            {
                RennoRexDll.RCData_SetFBInfo(0, 0, new int[0], true);
                RennoRexDll.RCData_SetMutilWaveInfo(0, new List<float> { 1549.6f, 1550.4f }, new List<int> { 100, 150 });
                RennoRexDll.RCData_StartCheck(0);
                // 3.5 lies above the peak voltage 3.2227, so nothing passes.
                Assert.Empty(rig.CalCheckData(3.5f));
                // Column 0 is left out, column 60 appears once although both bands show it, and
                // the result is sorted.
                Assert.Equal(new[] { 30, 60, 90 }, rig.CalCheckData(1.0f));
            }
        }

        [Fact]
        public void FitNearTheFirstAndLastRows()
        {
            // Rows within half a 21-row window of either edge take the first or last 21 rows.
            using (Rig rig = new Rig("20:6,50:125,80:243"))
            {
                RennoRexDll.RCData_SetFBInfo(0, 3, new[] { 20, 50, 80 }, true);
                RennoRexDll.RCData_StartRun(0);
                // Rows 6 and 243 still fit to their axis values.
                rig.AssertWaveLength(new[] { 6, 125, 243 }, rig.NextWaveLength(0));
            }
        }

        [Fact]
        public void RunOnEnabledChannelsChecksTheChannelItPicks()
        {
            using (Rig rig = new Rig("20:100"))
            {
                // Channel 0 is disabled, so StartRun() must move on to the enabled channel 1 by
                // itself.
                Rig.Field("ParamManager", "m_nCurChNum").SetValue(null, 0);
                RennoRexDll.RCData_SetFBInfo(1, 1, new[] { 20 }, true);
                RennoRexDll.RCData_StartRun();
                rig.AssertWaveLength(new[] { 100 }, rig.NextWaveLength(1));
            }
        }

        [Fact]
        public void RunRightAfterStopCheckWaitsForTheCheckToEnd()
        {
            using (Rig rig = new Rig("20:100,50:125,80:150"))
            {
                RennoRexDll.RCData_SetFBInfo(0, 3, new[] { 20, 50, 80 }, true);
                RennoRexDll.RCData_StartCheck(0);
                rig.NextCheckData();
                RennoRexDll.RCData_StopCheck();
                // Started with no wait after StopCheck.
                RennoRexDll.RCData_StartRun(0);
                rig.AssertWaveLength(new[] { 100, 125, 150 }, rig.NextWaveLength(0));
                // The check worker has ended: no check data comes while the run goes on.
                int nChecks = rig.m_nCheckCount;
                for (int i = 0; i < 3; i++)
                {
                    rig.AssertWaveLength(new[] { 100, 125, 150 }, rig.NextWaveLength(0));
                }
                // The check count did not change across three more run results.
                Assert.Equal(nChecks, rig.m_nCheckCount);
            }
        }
    }
}
