/*
 * Runs each public job of RennoRexDll through a Rig, whose string lists grating columns and peak
 * rows as column:row pairs. Each test configures channels, starts a check or run, and blocks on a
 * Rig helper until the matching callback delivers. It then compares the result with the axis value
 * at the expected row, or with an internal field read by reflection. The using block makes Rig
 * stop the worker and release the library, so every test begins disconnected.
 */
using System.Collections.Generic;
using Xunit;

namespace RennoRex.Tests
{
    /// <summary>
    /// One test a job, through RennoRexDll with the capture-card stand-in under it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The same three gratings as column:row pairs; the two arrays below list their columns and
        /// rows in that order.
        /// </summary>
        const string m_strThree = "20:100,50:125,80:150";
        static readonly int[] m_nThreeCols = { 20, 50, 80 };
        static readonly int[] m_nThreeRows = { 100, 125, 150 };

        [Fact]
        public void InitAndReleaseSetTheConnection()
        {
            // Holds only if the previous test released the library.
            Assert.False(RennoRexDll.RCData_GetConnect());
            RennoRexDll.RCData_InitSystem();
            Assert.True(RennoRexDll.RCData_GetConnect());
            RennoRexDll.RCData_ReleaseSystem();
            Assert.False(RennoRexDll.RCData_GetConnect());
        }

        [Fact]
        public void TheLastRegisteredCallbacksAreCalled()
        {
            using (Rig rig = new Rig(m_strThree))
            {
                int nOldCalls = 0;
                // This first set counts check frames; the next call replaces it, so nOldCalls
                // stays 0.
                RennoRexDll.RCData_SetGetWaveLengthFun((ch, data, wl) => { }, (ch, n, pos) => { }, (ch, data) => nOldCalls++);
                RennoRexDll.RCData_SetGetWaveLengthFun(rig.OnWaveLength, rig.OnFBCount, rig.OnCheckData);
                RennoRexDll.RCData_SetFBInfo(0, 0, new int[0], true);
                RennoRexDll.RCData_StartCheck(0);
                rig.NextCheckData();
                Assert.Equal(0, nOldCalls);
            }
        }

        [Fact]
        public void SweepRangeGivesSizeAndAxis()
        {
            using (Rig rig = new Rig(null))
            {
                int nWidth = 0, nHeight = 0;
                double[] dblSpecX = null;
                RennoRexDll.RCData_SetParamInfo(1548, 1552, 2500);
                RennoRexDll.RCData_GetDataSize(ref nWidth, ref nHeight);
                RennoRexDll.RCData_GetSpecDataX(ref dblSpecX);
                // Width is 2500 / 0.4 = 6250; by the rule below, floor(c / 1548) = 193664 and
                // ceil(c / 1552) = 193166 give 498 steps, so floor(498 / 2) + 1 = 250 rows.
                Assert.Equal(6250, nWidth);
                Assert.Equal(250, nHeight);
                Assert.Equal(250, dblSpecX.Length);
                Assert.Equal(1548.0030, dblSpecX[0], 3);
                // Rows go down in frequency by 2 each, so row 100 lies at c / 193464, about
                // 1549.603 nm.
                Assert.Equal(1549.6033, dblSpecX[100], 3);
                Assert.Equal(1551.9939, dblSpecX[249], 3);

                // 195942 - 195815 = 127 steps: floor(127 / 2) + 1 rows; 41 / 0.4 truncates to 102.
                RennoRexDll.RCData_SetParamInfo(1530, 1531, 41);
                RennoRexDll.RCData_GetDataSize(ref nWidth, ref nHeight);
                RennoRexDll.RCData_GetSpecDataX(ref dblSpecX);
                Assert.Equal(new[] { 102, 64, 64 }, new[] { nWidth, nHeight, dblSpecX.Length });
                Assert.Equal(1530.0061, dblSpecX[0], 3);
                Assert.Equal(1530.9906, dblSpecX[63], 3);
            }
        }

        [Fact]
        public void SettingsReachTheCard()
        {
            using (Rig rig = new Rig(null))
            {
                RennoRexDll.RCData_SetEDFA(120);
                RennoRexDll.RCData_SetRunMode(1);
                RennoRexDll.RCData_SetDelay(7);
                RennoRexDll.RCData_Setplusewidth(12);
                Assert.Equal(0, RennoRexDll.RCData_SendParamtoHard());
                byte[] byFrame = (byte[])Rig.Internal("SendOpticalDataInfo", "m_byteArray");
                // SetEDFA(120) lands in bytes 4 and 5, high byte first.
                Assert.Equal(new byte[] { 0x00, 120 }, new[] { byFrame[4], byFrame[5] });
                // Bytes 28 to 31 follow the run mode; RuleTests shows the mode 0 form.
                Assert.Equal(new byte[] { 0xF1, 0x96, 0x00, 0x01 }, new[] { byFrame[28], byFrame[29], byFrame[30], byFrame[31] });

                RennoRexDll.RCData_SetFBInfo(2, 0, new int[0], true);
                RennoRexDll.RCData_StartCheck(2);
                rig.NextCheckData();
                // The stand-in's frame header echoes channel, delay and pulse width.
                byte[] byRecv = (byte[])Rig.Internal("ParamManager", "dataRecv");
                // dataRecv holds channel, delay and pulse width as 32-bit integers at offsets 0, 4
                // and 8.
                Assert.Equal(new[] { 2, 7, 12 }, new[] { System.BitConverter.ToInt32(byRecv, 0), System.BitConverter.ToInt32(byRecv, 4), System.BitConverter.ToInt32(byRecv, 8) });
            }
        }

        [Fact]
        public void SendParamtoHardSendsTheFrame()
        {
            using (Rig rig = new Rig(null))
            {
                Assert.Equal(0, RennoRexDll.RCData_SendParamtoHard());
                byte[] byFrame = (byte[])Rig.Internal("SendOpticalDataInfo", "m_byteArray");
                // The frame is 248 bytes even with no setting changed since Rig started.
                Assert.Equal(248, byFrame.Length);
                Assert.Equal(new byte[] { 0xEF, 0xEF, 0x04, 0x0C }, new[] { byFrame[0], byFrame[1], byFrame[2], byFrame[3] });
                Assert.Equal(new byte[] { 0x93, 0x94, 0x95, 0xA4, 0x96 }, new[] { byFrame[13], byFrame[17], byFrame[21], byFrame[25], byFrame[29] });
                Assert.Equal((byte)'H', byFrame[32]);
            }
        }

        [Fact]
        public void VersionsAreReported()
        {
            using (Rig rig = new Rig(null))
            {
                string strDll = null, strHard = null;
                // The versions are read after a send, as Program also does.
                Assert.Equal(0, RennoRexDll.RCData_SendParamtoHard());
                RennoRexDll.RCData_GetVersion(ref strDll, ref strHard);
                Assert.Equal("DLL_20210723", strDll);
                Assert.Equal("ADGraber-stub01", strHard);
            }
        }

        [Fact]
        public void PositionsAreRunInTheGivenOrder()
        {
            using (Rig rig = new Rig(m_strThree))
            {
                // Columns are given out of order on purpose: 80 comes first, so its row 150 must
                // be the first result.
                RennoRexDll.RCData_SetFBInfo(3, 2, new[] { 80, 20 }, true);
                RennoRexDll.RCData_StartRun(3);
                rig.AssertWaveLength(new[] { 150, 100 }, rig.NextWaveLength(3));
            }
        }

        [Fact]
        public void CentrePointsSplitTheColumnsIntoBands()
        {
            using (Rig rig = new Rig("20:100,80:150"))
            {
                RennoRexDll.RCData_SetFBInfo(0, 0, new int[0], true);
                RennoRexDll.RCData_SetMutilWaveInfo(0, new List<float> { 1549.6f, 1550.4f }, new List<int> { 100, 150 });
                RennoRexDll.RCData_StartCheck(0);
                // Indexed [band, column]: the grating at column 20 (row 100) peaks in band 0 and
                // the one at column 80 (row 150) peaks in band 1.
                double[,] dblBands = rig.NextCheckData();
                Assert.InRange(dblBands[0, 20], Rig.m_fPeakVolt - 0.01, Rig.m_fPeakVolt + 0.01);
                Assert.InRange(dblBands[1, 80], Rig.m_fPeakVolt - 0.01, Rig.m_fPeakVolt + 0.01);
                // In the band that does not hold its grating, a column stays between 0 and 1.
                Assert.InRange(dblBands[0, 80], 0, 1);
                Assert.InRange(dblBands[1, 20], 0, 1);
            }
        }

        [Fact]
        public void CheckFindsTheGratings()
        {
            using (Rig rig = new Rig(m_strThree))
            {
                RennoRexDll.RCData_SetFBInfo(0, 0, new int[0], true);
                RennoRexDll.RCData_SetMutilWaveInfo(0, new List<float> { 1549.6f, 1550.0f, 1550.4f }, new List<int>(m_nThreeRows));
                RennoRexDll.RCData_StartCheck(0);
                double[,] dblBands = rig.NextCheckData();
                Assert.InRange(dblBands[1, 50], Rig.m_fPeakVolt - 0.01, Rig.m_fPeakVolt + 0.01);
                // The three grating columns come back in ascending order.
                Assert.Equal(m_nThreeCols, rig.CalCheckData(1.0f));
            }
        }

        [Fact]
        public void RunOnOneChannelFitsEachGrating()
        {
            using (Rig rig = new Rig(m_strThree))
            {
                RennoRexDll.RCData_SetFBInfo(0, 3, m_nThreeCols, true);
                RennoRexDll.RCData_StartRun(0);
                double[] dblWave = rig.NextWaveLength(0);
                rig.AssertWaveLength(m_nThreeRows, dblWave);
                // Rows 100, 125 and 150 are the axis values 1549.60, 1550.00 and 1550.40 nm.
                Assert.Equal(1549.60, dblWave[0], 2);
                Assert.Equal(1550.00, dblWave[1], 2);
                Assert.Equal(1550.40, dblWave[2], 2);
            }
        }

        [Fact]
        public void RunOnEnabledChannelsReportsEach()
        {
            using (Rig rig = new Rig(m_strThree))
            {
                RennoRexDll.RCData_SetFBInfo(0, 3, m_nThreeCols, true);
                RennoRexDll.RCData_SetFBInfo(5, 1, new[] { 50 }, true);
                // Rig disabled every channel, so only 0 and 5 run; each reports its own gratings.
                RennoRexDll.RCData_StartRun();
                rig.AssertWaveLength(m_nThreeRows, rig.NextWaveLength(0));
                rig.AssertWaveLength(new[] { 125 }, rig.NextWaveLength(5));
            }
        }
    }
}
