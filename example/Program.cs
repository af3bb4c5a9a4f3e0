/*
 * Drives one session of the library from start to finish. It starts the library and registers
 * three result callbacks, sets the sweep range, reads the image size and wavelength axis, and
 * sends the acquisition settings. It then runs a check on channel 0 to find grating columns,
 * followed by two runs whose wavelengths it prints. The callbacks write static fields under
 * m_lock, and Main polls those fields through WaitFor. Each job is therefore stopped only after
 * its result arrived or 20 s passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RennoRex;

namespace RennoRexExample
{
    /// <summary>
    /// Calls RennoRexDll as a host program would and prints what comes back.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Guards the three fields below, which the callbacks write and WaitFor's conditions read.
        /// </summary>
        static readonly object m_lock = new object();
        static bool m_bCheckData = false;
        /// <summary>
        /// Grating columns from the latest grating count; null until OnFBCount runs, and while null
        /// OnWaveLength keeps nothing.
        /// </summary>
        static int[] m_nFBPos = null;
        /// <summary>
        /// Wavelengths per channel number; only the first report of each channel is kept until Main
        /// clears the dictionary.
        /// </summary>
        static Dictionary<int, double[]> m_dicWaveLength = new Dictionary<int, double[]>();

        /// <summary>
        /// Only records that a check frame arrived; the band data itself is not kept.
        /// </summary>
        static void OnCheckData(int nchnum, double[,] ndata)
        {
            lock (m_lock)
            {
                m_bCheckData = true;
            }
        }

        static void OnFBCount(int nchnum, int nFBnum, int[] FBposdata)
        {
            Console.WriteLine("GetFBCount: channel {0}, {1} gratings at columns {2}", nchnum, nFBnum, string.Join(", ", FBposdata));
            lock (m_lock)
            {
                m_nFBPos = FBposdata;
            }
        }

        static void OnWaveLength(int nchnum, float[,] caldata, double[] wldata)
        {
            lock (m_lock)
            {
                // Needs m_nFBPos because its length decides how many wavelengths to keep; later
                // reports for a channel already stored are dropped.
                if (!m_dicWaveLength.ContainsKey(nchnum) && m_nFBPos != null)
                {
                    // Keeps the first entry for each grating column found by the check; any
                    // further entries in wldata are cut off.
                    m_dicWaveLength[nchnum] = wldata.Take(m_nFBPos.Length).ToArray();
                    Console.WriteLine("GetWaveLengthInfo: channel {0}, {1} nm", nchnum, string.Join(", ", m_dicWaveLength[nchnum].Select(x => x.ToString("F2"))));
                }
            }
        }

        /// <summary>
        /// Waits at most 20 s for the condition and says so when it did not come.
        /// </summary>
        static void WaitFor(Func<bool> fnDone, string strWhat)
        {
            DateTime tStart = DateTime.Now;
            while (true)
            {
                lock (m_lock)
                {
                    // The condition runs inside the lock, so it reads the fields the callbacks
                    // write under that same lock.
                    if (fnDone())
                    {
                        return;
                    }
                }
                // On timeout it prints and returns instead of throwing, so Main goes on to stop
                // the job and continue.
                if ((DateTime.Now - tStart).TotalSeconds > 20)
                {
                    Console.WriteLine("no {0} came in 20 s", strWhat);
                    return;
                }
                System.Threading.Thread.Sleep(50);
            }
        }

        static void Main(string[] args)
        {
            // Must come first: calls made before InitSystem are ignored, as the tests show.
            RennoRexDll.RCData_InitSystem();
            Console.WriteLine("connected: {0}", RennoRexDll.RCData_GetConnect());

            // Registered before any check or run starts; a later registration replaces these
            // three.
            RennoRexDll.RCData_SetGetWaveLengthFun(OnWaveLength, OnFBCount, OnCheckData);

            int nWidth = 0, nHeight = 0;
            double[] dblSpecX = null;
            // With 1548 to 1552 nm and 2500 the tests get 6250 x 250, with an axis from 1548.003
            // to 1551.994 nm.
            RennoRexDll.RCData_SetParamInfo(1548, 1552, 2500);
            RennoRexDll.RCData_GetDataSize(ref nWidth, ref nHeight);
            RennoRexDll.RCData_GetSpecDataX(ref dblSpecX);
            Console.WriteLine("image {0} x {1}, wavelengths {2:F3} to {3:F3} nm", nWidth, nHeight, dblSpecX[0], dblSpecX[dblSpecX.Length - 1]);

            RennoRexDll.RCData_SetEDFA(95);
            RennoRexDll.RCData_SetRunMode(0);
            RennoRexDll.RCData_SetDelay(1);
            RennoRexDll.RCData_Setplusewidth(8);

            string strDllVersion = "", strHardVersion = "";
            // Sends the four settings above together; 0 means sent, 1 comes back when the library
            // is not initialised.
            Console.WriteLine("send parameters: {0}", RennoRexDll.RCData_SendParamtoHard());
            RennoRexDll.RCData_GetVersion(ref strDllVersion, ref strHardVersion);
            Console.WriteLine("versions: DLL {0}, hardware {1}", strDllVersion, strHardVersion);

            // Enables channel 0 with no grating positions, so the check can run on it.
            RennoRexDll.RCData_SetFBInfo(0, 0, new int[0], true);
            // Pairs each centre wavelength with its row on this axis: row 100 is 1549.60 nm, 125
            // is 1550.00 and 150 is 1550.40.
            RennoRexDll.RCData_SetMutilWaveInfo(0, new List<float> { 1549.6f, 1550.0f, 1550.4f }, new List<int> { 100, 125, 150 });

            RennoRexDll.RCData_StartCheck(0);
            WaitFor(() => m_bCheckData, "check data");
            // Threshold 1.0 for the peak search; the columns it finds come back through OnFBCount.
            RennoRexDll.RCData_CalCheckData(1.0f);
            WaitFor(() => m_nFBPos != null, "grating count");
            RennoRexDll.RCData_StopCheck();

            RennoRexDll.RCData_StartRun(0);
            WaitFor(() => m_dicWaveLength.ContainsKey(0), "wavelengths");
            RennoRexDll.RCData_StopRun();

            if (m_nFBPos != null)
            {
                // Gives channel 1 the columns the check found; channel 0 stays enabled as well.
                RennoRexDll.RCData_SetFBInfo(1, m_nFBPos.Length, m_nFBPos, true);
                lock (m_lock)
                {
                    // Cleared so the next wait sees only reports from this run and not the one
                    // before.
                    m_dicWaveLength.Clear();
                }
                // Without a channel argument the run covers every enabled channel, here 0 and 1.
                RennoRexDll.RCData_StartRun();
                WaitFor(() => m_dicWaveLength.ContainsKey(0) && m_dicWaveLength.ContainsKey(1), "wavelengths of both channels");
                RennoRexDll.RCData_StopRun();
            }

            RennoRexDll.RCData_ReleaseSystem();
            // Expected to print false once the system is released.
            Console.WriteLine("connected: {0}", RennoRexDll.RCData_GetConnect());
        }
    }
}
