/*
 * Exposes the public API: setup and teardown of the native library, setters that write
 * ParamManager fields and sometimes forward them to the library, and start and stop calls for the
 * measurement threads. RCData_InitSystem must run first; while m_bInit is false, most other
 * methods return at once, or return 1 or false. Start methods check the channel setup, wait up to
 * about five seconds for m_bStopRun, clear m_bStopTest and run a Calibration method on a
 * background thread; the stop methods set m_bStopTest again. A background thread started by the
 * init polls the connection once a second until release.
 */
using System;
using System.Windows.Forms;

namespace RennoRex
{
    public class RennoRexDll
    {
        /// <summary>
        /// Set by RCData_InitSystem and cleared by RCData_ReleaseSystem; it also keeps the
        /// connection poll loop running.
        /// </summary>
        static bool m_bInit = false;
        /// <summary>
        /// Milliseconds written by the receive callback in work mode 2; starts at 10.
        /// </summary>
        public static int m_nNetTime = 10;
        static System.Threading.Thread m_oConnectThread = null;
        private RennoRexDll()
        {

        }

        /// <summary>
        /// Runs on the background thread. Each second it asks RCData_GetConnect and, when the
        /// device reports connected, calls Adgraber_ListenConnect. It leaves the loop within one
        /// sleep period after m_bInit turns false.
        /// </summary>
        private static void updateConnect()
        {
            while (m_bInit)
            {
                bool bConnect = RCData_GetConnect();
                if (bConnect)
                {
                    LoadDll.Adgraber_ListenConnect();
                }
                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// A second call returns at once. The callback is registered right after library init.
        /// After a 100 ms pause, m_bInit is set before the poll thread starts, because the thread's
        /// loop and RCData_GetConnect both stop when m_bInit is false. The per-channel MutilChParam
        /// objects are created last, so RCData_SetMutilWaveInfo works only after this returns.
        /// </summary>
        public static void RCData_InitSystem()
        {
            if (m_bInit)
            {
                return;
            }

            ParamManager.m_strDllVersion = "DLL_20210723";
            
            LoadDll.Adgraber_Init();

            LoadDll.Adgraber_SetDelegateFun(Aquirefun.del);

            System.Threading.Thread.Sleep(100);

            m_bInit = true;

            System.Threading.Thread oThread = new System.Threading.Thread(updateConnect);
            oThread.IsBackground = true;
            oThread.Start();
            m_oConnectThread = oThread;

            for (int i = 0; i < ParamManager.m_nTotalChNum; i++)
            {
                ParamManager.m_MutilChParam[i] = new MutilChParam();
            }
        }

        /// <summary>
        /// Reads both strings under VersionLock, which the callback also takes when it stores the
        /// hardware version. That string stays empty until a parameter send gets its mode-3 reply.
        /// </summary>
        public static void RCData_GetVersion(ref string strdllVersion, ref string strHardVersion)
        {
            lock (ParamManager.VersionLock)
            {
                strdllVersion = ParamManager.m_strDllVersion;
                strHardVersion = ParamManager.m_strHardVersion;
            }
        }

        /// <summary>
        /// Stops capture, then clears m_bInit and waits for the connection poll thread to end
        /// (within about a second) before releasing the library.
        /// </summary>
        public static void RCData_ReleaseSystem()
        {
            if (!m_bInit)
            {
                return;
            }
            LoadDll.Adgraber_Stop();
            System.Threading.Thread.Sleep(100);
            m_bInit = false;
            m_oConnectThread.Join();
            LoadDll.Adgraber_Release();
            System.Threading.Thread.Sleep(200);
        }

        /// <summary>
        /// Returns false before init without calling the library, and true only when
        /// Adgraber_Connect returns 1.
        /// </summary>
        public static bool RCData_GetConnect()
        {
            if (!m_bInit)
            {
                return false;
            }
            if (LoadDll.Adgraber_Connect() == 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Stores the three callbacks in ParamManager; before init the call is ignored and the old
        /// values stay.
        /// </summary>
        public static void RCData_SetGetWaveLengthFun(GetWaveLengthInfo WaveInfo, GetFBCount fbcount, GetCheckData datainfo)
        {
            if (!m_bInit)
            {
                return;
            }
            ParamManager.m_GetWaveLengthInfo = WaveInfo;
            ParamManager.m_GetFBCount = fbcount;
            ParamManager.m_GetCheckData = datainfo;
        }

        /// <summary>
        /// Only stores the value. Unlike RCData_Setplusewidth it does not forward it to the
        /// library, and neither setter checks m_bInit.
        /// </summary>
        public static void RCData_SetDelay(int nDelayNs)
        {
            ParamManager.m_nDelay = nDelayNs;
        }
        public static void RCData_Setplusewidth(int nplusewidth)
        {
            ParamManager.m_nplusewidth = nplusewidth;
            LoadDll.Adgraber_Setplusewidth(ParamManager.m_nplusewidth);
        }
        /// <summary>
        /// Recomputes the image size and axis and reallocates the data arrays, discarding their old
        /// contents. Width is FBLength divided by the graduation, truncated by the cast: 2500 / 0.4
        /// gives 6250. Height counts steps of 2 between the floored quotient of m_fLightSpeed over
        /// StartWL and the ceiled quotient over StopWL. With 1548 and 1552 these are 193664 and
        /// 193166, so (498 / 2) + 1 = 250 rows. A StopWL below StartWL gives a negative height, and
        /// the array allocation throws.
        /// </summary>
        public static void RCData_SetParamInfo(int StartWL, int StopWL, int FBLength)
        {
            if (!m_bInit)
            {
                return;
            }

            ParamManager.m_nStartWL = StartWL;
            ParamManager.m_nStopWL = StopWL;
            ParamManager.m_nRasterLength = FBLength;
            ParamManager.m_nImageWidth = (int)(ParamManager.m_nRasterLength / ParamManager.m_fRasterGraduation);
            double dblmax = Math.Floor((ParamManager.m_fLightSpeed / ParamManager.m_nStartWL));
            double dblmin = Math.Ceiling((ParamManager.m_fLightSpeed / ParamManager.m_nStopWL));
            ParamManager.m_nImageHeight = (int)Math.Floor((dblmax - dblmin) / 2) + 1;
            ParamManager.SpectrumX = new double[ParamManager.m_nImageHeight];
            for (int i = 0; i < ParamManager.m_nImageHeight; i++)
            {
                // Row i maps back to the constant divided by (dblmax - 2i), so row 0 is about
                // StartWL and the last row is about StopWL; in the example, row 249 divides by
                // 193166.
                ParamManager.SpectrumX[i] = ParamManager.m_fLightSpeed / ((int)(dblmax - 2 * i));
            }
            //初始化一些数据
            ParamManager.ADdata = new float[ParamManager.m_nImageHeight, ParamManager.m_nImageWidth];
            ParamManager.SweepWaveArray = new double[10, ParamManager.m_nImageWidth];
            ParamManager.m_nCalSpecData = new float[ParamManager.m_nImageHeight, 20000];
            ParamManager.SweepWaveMaxPos = new int[10, ParamManager.m_nImageWidth];
        }

        /// <summary>
        /// No init check; 0 makes SetLD send the 01960004 command, and any other value sends
        /// 01960001.
        /// </summary>
        public static void RCData_SetRunMode(int nRunMode)
        {
            ParamManager.m_nProRunMode = nRunMode;
        }

        /// <summary>
        /// Requires 0 &lt;= nchnum &lt; 8 and pos holding at least nCount values. Writes the count
        /// and each position into both ParamManager and the library, in index order; the library
        /// calls carry no channel number. A nonzero count is what the run methods test to decide
        /// that the channel has been calibrated.
        /// </summary>
        public static void RCData_SetFBInfo(int nchnum, int nCount, int[] pos, bool bEnabled)
        {
            if (!m_bInit)
            {
                return;
            }
            ParamManager.m_nPeakCount[nchnum] = nCount;
            LoadDll.Adgraber_SetfbgNum(ParamManager.m_nPeakCount[nchnum]);
            for (int i = 0; i < nCount; i++)
            {
                ParamManager.m_nPeakPos[nchnum, i] = pos[i];
                LoadDll.Adgraber_SetfbgAddre(ParamManager.m_nPeakPos[nchnum, i], i);
            }
            ParamManager.m_bChEnabled[nchnum] = bEnabled;
        }

        /// <summary>
        /// Clears the channel's lists and copies the given values in, so later changes to the
        /// caller's lists do not reach the stored ones. The channel's object exists only after
        /// RCData_InitSystem.
        /// </summary>
        public static void RCData_SetMutilWaveInfo(int nchnum, System.Collections.Generic.List<float> lfChCenterWaveLength, System.Collections.Generic.List<int> lfChCenterPoint)
        {
            if (!m_bInit)
            {
                return;
            }
            ParamManager.m_MutilChParam[nchnum].m_lfChCenterWaveLength.Clear();
            ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint.Clear();
            for(int i=0;i< lfChCenterWaveLength.Count;i++)
            {
                ParamManager.m_MutilChParam[nchnum].m_lfChCenterWaveLength.Add(lfChCenterWaveLength[i]);
            }

            for (int i = 0; i < lfChCenterPoint.Count; i++)
            {
                ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint.Add(lfChCenterPoint[i]);
            }
        }

        /// <summary>
        /// Before init, the ref arguments keep whatever the caller put in them.
        /// </summary>
        public static void RCData_GetDataSize(ref int nwidth, ref int nheight)
        {
            if (!m_bInit)
            {
                return;
            }
            nwidth = ParamManager.m_nImageWidth;
            nheight = ParamManager.m_nImageHeight;
        }

        /// <summary>
        /// Returns a fresh copy of SpectrumX. That array is null until RCData_SetParamInfo runs, so
        /// an earlier call throws NullReferenceException.
        /// </summary>
        public static void RCData_GetSpecDataX(ref double[] specX)
        {
            int count = ParamManager.SpectrumX.Length;
            specX = new double[count];
            for (int i = 0; i < count; i++)
            {
                specX[i] = ParamManager.SpectrumX[i];
            }
        }

        /// <summary>
        /// Stored only; the value reaches the device as bytes 4 and 5 of the next
        /// RCData_SendParamtoHard frame.
        /// </summary>
        public static void RCData_SetEDFA(int nEDFACurrent)
        {
            if (!m_bInit)
            {
                return;
            }
            ParamManager.m_nEDFACurrent = nEDFACurrent;
        }

        /// <summary>
        /// Returns 0 when the device's reply arrived, and 1 when not initialized or after the
        /// 3-second wait in SendOpticalData runs out.
        /// </summary>
        public static int RCData_SendParamtoHard()
        {
            if (!m_bInit)
            {
                return 1;
            }

            return SendOpticalDataInfo.SendOpticalData();
        }

        /// <summary>
        /// Needs at least one enabled channel, but nchnum itself is not checked against the enabled
        /// flags. After selecting the channel in the library, it waits for m_bStopRun, then clears
        /// m_bStopTest and starts Calibration.ThreadReadCheckData on a background thread, returning
        /// without waiting for it.
        /// </summary>
        public static void RCData_StartCheck(int nchnum)
        {
            if (!m_bInit)
            {
                return;
            }
            if (!ParamManager.m_bChEnabled[0] && !ParamManager.m_bChEnabled[1] && !ParamManager.m_bChEnabled[2]
                && !ParamManager.m_bChEnabled[3] && !ParamManager.m_bChEnabled[4] && !ParamManager.m_bChEnabled[5]
                && !ParamManager.m_bChEnabled[6] && !ParamManager.m_bChEnabled[7])
            {
                MessageBox.Show("通道没有启用，无法进行校准");
                return;
            }

            ParamManager.m_nCurChNum = nchnum;
            LoadDll.Adgraber_SetCHNum(ParamManager.m_nCurChNum);

            DateTime tStart = DateTime.Now;
            // Polls every 300 ms until m_bStopRun is true or 5 s have passed; either way the start
            // continues, so the worst delay is a little over 5 s.
            while (!ParamManager.m_bStopRun)
            {
                System.Threading.Thread.Sleep(300);
                if ((DateTime.Now - tStart).TotalMilliseconds > 5000)
                {
                    break;
                }
            }

            ParamManager.m_bStopTest = false;

            System.Threading.Thread oThrdData = new System.Threading.Thread(new System.Threading.ThreadStart(Aquirefun.Calibration.ThreadReadCheckData));
            oThrdData.IsBackground = true;
            oThrdData.Start();
        }

        /// <summary>
        /// Stores the threshold in m_fCheckYuZhi and sets m_bSaveCheckCSV; nothing else happens
        /// here.
        /// </summary>
        public static void RCData_CalCheckData(float nyuzhi)
        {
            if (!m_bInit)
            {
                return;
            }
            ParamManager.m_fCheckYuZhi = nyuzhi;
            ParamManager.m_bSaveCheckCSV = true;
        }
        /// <summary>
        /// Setting m_bStopTest also releases the callback if it is waiting in work mode 4.
        /// </summary>
        public static void RCData_StopCheck()
        {
            if (!m_bInit)
            {
                return;
            }
            ParamManager.m_bStopTest = true;
        }
        /// <summary>
        /// Checks the calibration count before the enabled flag, so an uncalibrated channel reports
        /// the calibration message even if it is also disabled. Clears m_bDataOK, selects the
        /// channel in the library, and starts Calibration.ThreadSoftCalTestData after the same
        /// m_bStopRun wait as the other start methods.
        /// </summary>
        public static void RCData_StartRun(int nChnum)
        {
            if (!m_bInit)
            {
                return;
            }

            if (ParamManager.m_nPeakCount[nChnum] == 0)
            {
                MessageBox.Show("没有进行校准，无法运行!");
                return;
            }

            if (!ParamManager.m_bChEnabled[nChnum])
            {
                MessageBox.Show("通道没有开启，无法进行校准");
                return;
            }

            ParamManager.m_nCurChNum = nChnum;
            LoadDll.Adgraber_SetCHNum(ParamManager.m_nCurChNum);
            ParamManager.m_bDataOK = false;
            DateTime tStart = DateTime.Now;
            while (!ParamManager.m_bStopRun)
            {
                System.Threading.Thread.Sleep(300);
                if ((DateTime.Now - tStart).TotalMilliseconds > 5000)
                {
                    break;
                }
            }

            ParamManager.m_bStopTest = false;

            System.Threading.Thread oThrdData = new System.Threading.Thread(new System.Threading.ThreadStart(Aquirefun.Calibration.ThreadSoftCalTestData));
            oThrdData.IsBackground = true;
            oThrdData.Start();
        }
        /// <summary>
        /// Chooses the run path from the enabled channels; neither path selects a channel in the
        /// library.
        /// </summary>
        public static void RCData_StartRun()
        {
            if (!m_bInit)
            {
                return;
            }
            if (!ParamManager.m_bChEnabled[0] && !ParamManager.m_bChEnabled[1] && !ParamManager.m_bChEnabled[2] &&
                !ParamManager.m_bChEnabled[3] && !ParamManager.m_bChEnabled[5] && !ParamManager.m_bChEnabled[6]
                && !ParamManager.m_bChEnabled[7] && !ParamManager.m_bChEnabled[4])
            {
                MessageBox.Show("通道没有启用，无法进行校准");
                return;
            }

            int nCount = 0;
            int nChNum = 0;
            // Counts enabled channels and keeps the highest enabled index, so only that channel's
            // peak count is checked. Example: with channels 1 and 3 enabled, nChNum is 3 and
            // nCount is 2, so the multi-channel thread runs and m_nCurChNum keeps its previous
            // value. With only channel 3 enabled, m_nCurChNum becomes 3.
            for (int i = 0; i < ParamManager.m_nTotalChNum; i++)
            {
                if (ParamManager.m_bChEnabled[i])
                {
                    nChNum = i;
                    nCount++;
                }
            }

            if (ParamManager.m_nPeakCount[nChNum] == 0)
            {
                MessageBox.Show("没有进行校准，无法运行!");
                return;
            }

            if (nCount == 1)
            {
                //fbg单通道计算方法
                ParamManager.m_nCurChNum = nChNum;

                ParamManager.m_bDataOK = false;
                DateTime tStart = DateTime.Now;
                while (!ParamManager.m_bStopRun)
                {
                    System.Threading.Thread.Sleep(300);
                    if ((DateTime.Now - tStart).TotalMilliseconds > 5000)
                    {
                        break;
                    }
                }

                ParamManager.m_bStopTest = false;

                System.Threading.Thread oThrdData = new System.Threading.Thread(new System.Threading.ThreadStart(Aquirefun.Calibration.ThreadSoftCalTestData));
                oThrdData.IsBackground = true;
                oThrdData.Start();
            }
            else if(nCount>1)
            {
                //fbg多通道运行方法
                ParamManager.m_bDataOK = false;
                DateTime tStart = DateTime.Now;
                while (!ParamManager.m_bStopRun)
                {
                    System.Threading.Thread.Sleep(300);
                    if ((DateTime.Now - tStart).TotalMilliseconds > 5000)
                    {
                        break;
                    }
                }

                ParamManager.m_bStopTest = false;

                System.Threading.Thread oThrdData = new System.Threading.Thread(new System.Threading.ThreadStart(Aquirefun.Calibration.ThreadSoftCalTestMutilData));
                oThrdData.IsBackground = true;
                oThrdData.Start();
            }
        }
        /// <summary>
        /// Only raises m_bStopTest; it does not wait for the worker thread to end.
        /// </summary>
        public static void RCData_StopRun()
        {
            if (!m_bInit)
            {
                return;
            }
            ParamManager.m_bStopTest = true;
        }

    }
}
