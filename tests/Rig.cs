using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Xunit;

// All state in the library is static, so every test runs in one collection, one at a time.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly, DisableTestParallelization = true)]

namespace RennoRex.Tests
{
    /// <summary>
    /// Starts the library over the capture-card stand-in with the given light (ADGRABER_GRATINGS),
    /// a small image (100 x 250) and every channel disabled, and records what the result callbacks
    /// hand back.
    /// </summary>
    sealed class Rig : IDisposable
    {
        public const float m_fPeakVolt = 3.2227f;
        readonly object m_lock = new object();
        double[,] m_dblCheckData = null;
        int[] m_nFBPos = null;
        Dictionary<int, double[]> m_dicWaveLength = new Dictionary<int, double[]>();
        public double[] m_dblSpecX = null;
        public int m_nCheckCount = 0;

        public Rig(string strGratings)
        {
            Environment.SetEnvironmentVariable("ADGRABER_GRATINGS", strGratings);
            RennoRexDll.RCData_InitSystem();
            RennoRexDll.RCData_SetGetWaveLengthFun(OnWaveLength, OnFBCount, OnCheckData);
            RennoRexDll.RCData_SetParamInfo(1548, 1552, 40);
            RennoRexDll.RCData_GetSpecDataX(ref m_dblSpecX);
            for (int i = 0; i < 8; i++)
            {
                RennoRexDll.RCData_SetFBInfo(i, 0, new int[0], false);
            }
        }

        public void OnCheckData(int nchnum, double[,] ndata)
        {
            lock (m_lock)
            {
                m_dblCheckData = (double[,])ndata.Clone();
                m_nCheckCount++;
            }
        }

        public void OnFBCount(int nchnum, int nFBnum, int[] FBposdata)
        {
            lock (m_lock)
            {
                m_nFBPos = new int[nFBnum];
                Array.Copy(FBposdata, m_nFBPos, Math.Min(nFBnum, FBposdata.Length));
            }
        }

        public void OnWaveLength(int nchnum, float[,] caldata, double[] wldata)
        {
            lock (m_lock)
            {
                double[] dblWave = new double[8];
                Array.Copy(wldata, dblWave, dblWave.Length);
                m_dicWaveLength[nchnum] = dblWave;
            }
        }

        static T WaitFor<T>(Func<T> fnGet, string strWhat) where T : class
        {
            DateTime tStart = DateTime.Now;
            while ((DateTime.Now - tStart).TotalSeconds < 15)
            {
                T value = fnGet();
                if (value != null)
                {
                    return value;
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException("nothing came: " + strWhat);
        }

        /// <summary>
        /// Band maxima of the next frame of the running check.
        /// </summary>
        public double[,] NextCheckData()
        {
            lock (m_lock)
            {
                m_dblCheckData = null;
            }
            return WaitFor(() => { lock (m_lock) { return m_dblCheckData; } }, "check data");
        }

        /// <summary>
        /// Runs the peak search of the running check with the given threshold.
        /// </summary>
        public int[] CalCheckData(float fThreshold)
        {
            lock (m_lock)
            {
                m_nFBPos = null;
            }
            RennoRexDll.RCData_CalCheckData(fThreshold);
            return WaitFor(() => { lock (m_lock) { return m_nFBPos; } }, "peak positions");
        }

        /// <summary>
        /// Wavelengths that the running run reports next for a channel.
        /// </summary>
        public double[] NextWaveLength(int nchnum)
        {
            lock (m_lock)
            {
                m_dicWaveLength.Remove(nchnum);
            }
            return WaitFor(() => { lock (m_lock) { return m_dicWaveLength.ContainsKey(nchnum) ? m_dicWaveLength[nchnum] : null; } }, "wavelengths of channel " + nchnum);
        }

        /// <summary>
        /// Each reported wavelength is the axis value at its grating's row.
        /// </summary>
        public void AssertWaveLength(int[] nRows, double[] dblWave)
        {
            for (int i = 0; i < nRows.Length; i++)
            {
                Assert.InRange(dblWave[i], m_dblSpecX[nRows[i]] - 0.004, m_dblSpecX[nRows[i]] + 0.004);
            }
        }

        public static FieldInfo Field(string strClass, string strField)
        {
            Type type = typeof(RennoRexDll).Assembly.GetType("RennoRex." + strClass);
            return type.GetField(strField, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        }

        public static object Internal(string strClass, string strField)
        {
            return Field(strClass, strField).GetValue(null);
        }

        /// <summary>
        /// Stops the worker and waits until it has left, so that none of its callbacks or frames
        /// reach the next test.
        /// </summary>
        public void Dispose()
        {
            RennoRexDll.RCData_StopRun();
            WaitFor(() => (bool)Internal("ParamManager", "m_bStopRun") ? "" : null, "the worker to stop");
            RennoRexDll.RCData_ReleaseSystem();
        }
    }
}
