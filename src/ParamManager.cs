/*
 * Holds the process-wide state that the API methods and the receive callback share, all as static
 * fields of one class. The receive handshake is m_nWorkMode, m_ntotal, m_nRecvBytes and
 * m_bReceiveOK: a sender sets the first three, and the callback fills dataRecv and raises the
 * flag. Only the version strings and the send sequence have locks; the other fields are read and
 * written without one. RCData_SetParamInfo replaces several arrays with resized ones, so
 * references taken before that call point at the old arrays.
 */
using System.Windows.Forms;

namespace RennoRex
{
    class ParamManager
    {
        /// <summary>
        /// Channel count; the per-channel arrays have this many slots, so channel numbers passed to
        /// the API must be 0 to 7.
        /// </summary>
        public const int m_nTotalChNum = 8;        
        public static bool m_bDataOK = false;

        public static int m_nStartBytes = 256;
        public static float m_fRasterGraduation = 0.4f;
        public static float m_fLightSpeed = 2.99792458E8f;
        public static int m_nStartWL = 1548;
        public static int m_nStopWL = 1552;
        public static int m_nRasterLength = 2500;
        public static int m_nImageHeight = 250;
        public static int m_nImageWidth = 5000;        
        public static int[] m_nPeakCount = new int[m_nTotalChNum];
        /// <summary>
        /// Up to 20000 peak positions per channel, written by RCData_SetFBInfo; a peak count above
        /// 20000 makes that method throw.
        /// </summary>
        public static int[,] m_nPeakPos = new int[m_nTotalChNum, 20000];        
        public static bool m_bCh1Select = true;
        public static bool m_bCh2Select = false;
        public static bool m_bCh3Select = false;
        public static bool m_bCh4Select = false;
        public static int m_nEDFACurrent = 95;
        public static int m_nGaussCount = 21;
        public static int m_nCurChNum = 0;

        public static GetWaveLengthInfo m_GetWaveLengthInfo = null;
        public static GetFBCount m_GetFBCount = null;
        public static GetCheckData m_GetCheckData = null;
        public static bool m_bShowData = false;

        //运行模式0扫描模式 1非扫描模式
        public static int m_nProRunMode = 0;

        public static readonly object SendLock = new object();
        public static bool[] m_bChEnabled = new bool[m_nTotalChNum];
        /// <summary>
        /// Elements stay null until RCData_InitSystem creates them.
        /// </summary>
        public static MutilChParam[] m_MutilChParam = new MutilChParam[m_nTotalChNum];//记录开启了多通道的波长点

        public static int m_nWorkMode = 0; //发送任务用的状态变量
        public static int m_ntotal = 0;    //收到的字节数
        public static int m_nRecvBytes = 0;// 要接收的字节数
        public static bool m_bReceiveOK = false;//数据接收完成变量

        public static float[,] ADdata = new float[2503, 1024];

        /// <summary>
        /// A fixed 2^30-byte (1 GiB) receive buffer, allocated when the class is first used; the
        /// callback writes replies into it starting at offset 0.
        /// </summary>
        public static byte[] dataRecv = new byte[1073741824];
        public static float m_fCheckYuZhi = 0.10f;
        public static bool m_bSaveCheckCSV = false;

        //寻峰数据
        public static double[,] SweepWaveArray = new double[10, 1024];
        public static int[,] SweepWaveMaxPos = new int[10, 1024];

        public static float[,] m_nCalSpecData = new float[50, 2503];
        public static double[] Wavelengths = new double[20000];
        public static float[,] m_nCalGaussDataY = new float[50, 20000];
        public static float[,] m_nCalGaussDataX = new float[50, 20000];
        public  static double[] SpectrumX;

        public static int m_nEnabled = 0;
        public static bool m_bConnect = false;

        public static int m_nWaitTime = 15000;
        public static int m_nFbgDataWLStartPos = 0;

        /// <summary>
        /// Starts true. The start methods clear it before launching a worker, and the stop methods
        /// set it again; the mode-4 wait in the callback also reads it.
        /// </summary>
        public static bool m_bStopTest = true;

        public static bool m_bStartReceive = false;
        public static readonly object VersionLock = new object();

        public static string m_strHardVersion = "";
        public static string m_strDllVersion = "";

        public static int m_nDelay = 1;
        public static int m_nplusewidth= 8;

        public static bool m_bStopRun = true;
    }

    /// <summary>
    /// Per-channel lists of centre wavelengths and centre points; RCData_SetMutilWaveInfo clears
    /// both lists and copies new values in.
    /// </summary>
    class MutilChParam
    {
        public System.Collections.Generic.List<float> m_lfChCenterWaveLength = new System.Collections.Generic.List<float>();
        public System.Collections.Generic.List<int> m_lfChCenterPoint = new System.Collections.Generic.List<int>();//通道寻峰的点
        public MutilChParam()
        {

        }
}


}
