/*
 * Receives data pushed from the native capture library and signals other code when a full reply
 * has arrived. The native side calls DataAquireFun through the static delegate registered in
 * RCData_InitSystem, handing it an address and a length. Each chunk is appended to
 * ParamManager.dataRecv and counted in ParamManager.m_ntotal until m_nRecvBytes is reached. What
 * happens then depends on ParamManager.m_nWorkMode, which senders such as SendOpticalData set
 * beforehand, and completion is announced through ParamManager.m_bReceiveOK. LoadDll declares the
 * Cdecl entry points of the native library that the rest of the code calls.
 */
using System;

namespace RennoRex
{
    class Aquirefun
    {//一定要在C#里面开辟内存
        /// <summary>
        /// Held in a static field so the delegate stays reachable for as long as the native side
        /// may call it; passing a delegate to unmanaged code does not by itself keep it from being
        /// garbage collected.
        /// </summary>
        public static MyDel del = new MyDel(DataAquireFun);
        static IntPtr IDataAddress = IntPtr.Zero;
        public static float m_fXYinzi = 0.00040283203f;
        public static Calibration Calibration = new Calibration();
        public static int m_nRecByte = 0;

        /// <summary>
        /// Reset only in the mode 4 branch below; mode 2 measures elapsed time from whatever value
        /// it last held.
        /// </summary>
        public static DateTime tStartDate = DateTime.Now;

        /// <summary>
        /// Appends nlength bytes from the native address to dataRecv at the current fill offset
        /// m_ntotal. Marshal.Copy throws if the offset plus nlength runs past the end of dataRecv,
        /// so a reply must fit the 1 GiB buffer. Once the running total reaches or passes
        /// m_nRecvBytes, the work mode picks the completion step. In any mode other than 2, 3 or 4
        /// nothing is signalled and the total keeps growing.
        /// </summary>
        public static void DataAquireFun(ulong add,int nlength)
        {
            IDataAddress = (IntPtr)(long)add;
            System.Runtime.InteropServices.Marshal.Copy(IDataAddress, ParamManager.dataRecv, ParamManager.m_ntotal, nlength);
            ParamManager.m_ntotal += nlength;

            if (ParamManager.m_ntotal >= ParamManager.m_nRecvBytes)
            {
                if (ParamManager.m_nWorkMode == 2)
                {
                    // Reports the milliseconds since tStartDate through RennoRexDll.m_nNetTime,
                    // then flags the reply and rewinds the offset so the next chunk lands at index
                    // 0.
                    RennoRexDll.m_nNetTime = (int)(DateTime.Now - tStartDate).TotalMilliseconds;
                    ParamManager.m_bReceiveOK = true;
                    ParamManager.m_ntotal = 0;
                }
                else if (ParamManager.m_nWorkMode == 4)
                {
                    // Mode 4 flags the frame, then holds this callback until a consumer sets
                    // m_bStartReceive, polling every millisecond. Setting m_bStopTest ends the
                    // wait early and leaves m_ntotal as it is. After the handshake the flag is
                    // cleared so each frame needs a fresh go-ahead, the offset and timer are
                    // reset, and the next grab is requested.
                    ParamManager.m_bReceiveOK = true;
                    while (!ParamManager.m_bStartReceive)
                    {
                        System.Threading.Thread.Sleep(1);
                        if (ParamManager.m_bStopTest)
                        {
                            return;
                        }
                    }
                    ParamManager.m_bStartReceive = false;
                    ParamManager.m_ntotal = 0;
                    tStartDate = DateTime.Now;
                    LoadDll.Adgraber_GrabImage();
                }
                else if (ParamManager.m_nWorkMode == 3)
                {
                    // Mode 3 is set by SendOpticalData, which waits on m_bReceiveOK for this
                    // 256-byte reply.
                    ParamManager.m_bReceiveOK = true;
                    ParamManager.m_ntotal = 0;
                    // Bytes 30 to 44 of the reply are taken one character each, widening every
                    // byte value to a char, and joined into the hardware version string. The write
                    // happens under VersionLock, the same lock RCData_GetVersion reads under.
                    Char[] szVersion = new Char[15];
                    for (int i = 0; i < 15; i++)
                    {
                        szVersion[i] = (Char)ParamManager.dataRecv[i + 30];
                    }
                    lock (ParamManager.VersionLock)
                    {
                        ParamManager.m_strHardVersion = String.Join<char>("", szVersion);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Cdecl P/Invoke declarations for the native capture library; each method calls straight into
    /// the library function of the same name.
    /// </summary>
    class LoadDll
    {
        const string _dllName = "ADGraber.dll";

        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void Adgraber_Init();

        /// <summary>
        /// Registers the receive callback; the delegate passed here must stay referenced, which is
        /// why callers pass Aquirefun.del.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void Adgraber_SetDelegateFun(MyDel fun);

        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void Adgraber_Release();

        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void Adgraber_SetImageSize(int nwidth, int nheight);

        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void Adgraber_SetDelay(int ndelay);

        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void Adgraber_SetfbgNum(int nfbgnum);

        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void Adgraber_SetSpen_EN(int enabled);

        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int Adgraber_CheckAD();

        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void Adgraber_RunAD();

        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void Adgraber_Stop();

        /// <summary>
        /// Takes a peak position with its index; RCData_SetFBInfo calls it once per peak after
        /// Adgraber_SetfbgNum, and neither call takes a channel number.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
        public static extern void Adgraber_SetfbgAddre(int nPeakPos, int nIndex);

        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
        public static extern void Adgraber_SendFbgAdd();

        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void Adgraber_GrabImage();

        /// <summary>
        /// Takes one byte value and its index; SendOpticalData calls it for each index 0 to 247,
        /// then calls Adgraber_SendOpticalData.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void Adgraber_SetOpticalData(int value, int npos);

        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void Adgraber_SendOpticalData();

        /// <summary>
        /// RCData_GetConnect treats a return of 1 as connected and every other value as not
        /// connected.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int Adgraber_Connect();

        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void Adgraber_ListenConnect();

        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void Adgraber_SetCHNum(int nChnum);

        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void Adgraber_Setplusewidth(int nplusewidth);

        [System.Runtime.InteropServices.DllImport(_dllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void Adgraber_SetRecvByte(int nRecvByte);
    }
}
