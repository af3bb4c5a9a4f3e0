/*
 * Builds a 248-byte parameter frame, hands it to the native library one byte at a time, sends it,
 * and waits for the 256-byte reply that the receive callback handles in work mode 3.
 * SendOpticalData zeroes the frame, then SetEDFA, SetLD and SetOpticalSwitch fill fixed regions of
 * the shared static buffer: bytes 0 to 11, bytes 12 to 31 as 4-byte commands, and bytes 32 onward
 * as ASCII text. ChechsumString turns each hex command into its 4-byte form. SendLock makes
 * concurrent sends run one after another, since they share the buffer and the receive state.
 */
using System;
using System.Text;

namespace RennoRex
{
    class SendOpticalDataInfo
    {
        public const int ndatalength = 140 + 108;
        private static byte[] m_byteArray = new byte[ndatalength];

        public static int SendOpticalData()
        {
            lock (ParamManager.SendLock)
            {
                //初始化参数
                ParamManager.m_ntotal = 0;
                ParamManager.m_bReceiveOK = false;
                ParamManager.m_nRecvBytes = 256;

                ParamManager.m_nWorkMode = 3;
                for (int j = 0; j < ndatalength; j++)
                {
                    m_byteArray[j] = 0;
                }

                SetEDFA();
                SetLD();
                SetOpticalSwitch();
                for (int j = 0; j < ndatalength; j++)
                {
                    LoadDll.Adgraber_SetOpticalData(m_byteArray[j], j);
                }
                LoadDll.Adgraber_SetRecvByte(ParamManager.m_nRecvBytes);
                LoadDll.Adgraber_SendOpticalData();
                DateTime tStart = DateTime.Now;
                // Polls every 100 ms; after 3 s it rewinds m_ntotal and returns 1, leaving the
                // work mode at 3.
                while (!ParamManager.m_bReceiveOK)
                {
                    if ((DateTime.Now - tStart).TotalMilliseconds > 3000)
                    {
                        ParamManager.m_ntotal = 0;
                        return 1;
                    }
                    System.Threading.Thread.Sleep(100);
                }
                return 0;
            }
        }

        /// <summary>
        /// Bytes 4 and 5 carry the current, high byte first: 95 gives 0x00 and 0x5F. Byte 6 is the
        /// sum of bytes 0 to 5 cut to 8 bits by the cast; with 95 it is 589 mod 256 = 0x4D. Values
        /// above 65535 lose their upper bits.
        /// </summary>
        static void SetEDFA()
        {
            ////EDFA电流设置
            m_byteArray[0] = 0xEF;
            m_byteArray[1] = 0xEF;
            m_byteArray[2] = 0x04;
            m_byteArray[3] = 0x0C;
            m_byteArray[4] = (byte)(ParamManager.m_nEDFACurrent / 256);
            m_byteArray[5] = (byte)(ParamManager.m_nEDFACurrent % 256);
            m_byteArray[6] = (byte)(m_byteArray[0] + m_byteArray[1] + m_byteArray[2] + m_byteArray[3] + m_byteArray[4] + m_byteArray[5]);
            m_byteArray[7] = 0xEF;
            m_byteArray[8] = 0xEF;
            m_byteArray[9] = 0x02;
            m_byteArray[10] = 0x07;
            m_byteArray[11] = 0xE7;
        }

        /// <summary>
        /// Writes five 4-byte commands at offsets 12, 16, 20, 24 and 28, each made from an 8-digit
        /// hex string by ChechsumString and parsed two digits per byte. The first and third carry a
        /// value derived from StartWL and StopWL as four hex digits. With StartWL 1548 the floored
        /// quotient is 193664, so pos is 2587 and the string is 01930A1B. The last command depends
        /// on m_nProRunMode.
        /// </summary>
        static void SetLD()
        {
            //pos 12 开始址
            //设置开始波长LD
            double dblStartPos = Math.Floor((2.99792458E8 / ParamManager.m_nStartWL));
            int pos = 196251 - Convert.ToInt32(dblStartPos);
            string str1 = "0193";
            string str3 = ChechsumString(str1 + pos.ToString("X4"));
            byte[] StartATTVal1 = new byte[str3.Length / 2];

            for (int j = 0; j < str3.Length / 2; j++)
            {
                StartATTVal1[j] = System.Byte.Parse(str3.Substring(2 * j, 2), System.Globalization.NumberStyles.HexNumber);
                m_byteArray[12 + j] = StartATTVal1[j];
            }

            str3 = ChechsumString("01940002");//设置电流为32mA
            StartATTVal1 = new byte[str3.Length / 2];

            for (int j = 0; j < str3.Length / 2; j++)
            {
                StartATTVal1[j] = System.Byte.Parse(str3.Substring(2 * j, 2), System.Globalization.NumberStyles.HexNumber);
                m_byteArray[16 + j] = StartATTVal1[j];
            }

            double dblEndPos = Math.Ceiling((2.99792458E8 / ParamManager.m_nStopWL));
            int pos1 = 196251 - Convert.ToInt32(dblEndPos);
            string str2 = "0195";
            str3 = ChechsumString(str2 + pos1.ToString("X4"));
            StartATTVal1 = new byte[str3.Length / 2];

            for (int j = 0; j < str3.Length / 2; j++)
            {
                StartATTVal1[j] = System.Byte.Parse(str3.Substring(2 * j, 2), System.Globalization.NumberStyles.HexNumber);
                m_byteArray[20 + j] = StartATTVal1[j];
            }

            str3 = ChechsumString("01A40002");
            StartATTVal1 = new byte[str3.Length / 2];

            for (int j = 0; j < str3.Length / 2; j++)
            {
                StartATTVal1[j] = System.Byte.Parse(str3.Substring(2 * j, 2), System.Globalization.NumberStyles.HexNumber);
                m_byteArray[24 + j] = StartATTVal1[j];
            }

            if (ParamManager.m_nProRunMode == 0)
            {
                str3 = ChechsumString("01960004");
            }
            else
            {
                str3 = ChechsumString("01960001");
            }

            StartATTVal1 = new byte[str3.Length / 2];

            for (int j = 0; j < str3.Length / 2; j++)
            {
                StartATTVal1[j] = System.Byte.Parse(str3.Substring(2 * j, 2), System.Globalization.NumberStyles.HexNumber);
                m_byteArray[28 + j] = StartATTVal1[j];
            }
        }

        /// <summary>
        /// With the default height of 250 the text is H0250EQG12340000EW, 18 characters written at
        /// bytes 32 to 49; a height above 9999 prints more digits.
        /// </summary>
        static void SetOpticalSwitch()
        {
            string str1 = string.Format("H{0:0000}E", ParamManager.m_nImageHeight);
            str1 += "Q";

            string str2 = "G";
            for (int j = 0; j < 4; j++)
            {
                str2 += (j+1).ToString();
            }


            for (int j = 0; j < 4; j++)
            {
                str2 += "0";
            }

            str2 += "E";

            str1 += str2;
            str1 += "W";

            sendOpticalSw(str1);
        }
         
       static void sendOpticalSw(string str)
        {
            byte[] tmpStr = string2byte(str);
            for (int j = 0; j < tmpStr.Length; j++)
            {
                m_byteArray[32 + j] = tmpStr[j];
            }
        }
        /// <summary>
        /// Every character produced here is ASCII, which common default encodings store as one byte
        /// each.
        /// </summary>
        static byte[] string2byte(String str)
        {
            return System.Text.Encoding.Default.GetBytes(str);
        }

        /// <summary>
        /// XORs the low nibble of the first byte with the next three bytes, folds the result's high
        /// nibble into its low nibble, and writes that single hex digit in place of the string's
        /// first character. For 01930A1B: 0x01 ^ 0x93 ^ 0x0A ^ 0x1B = 0x83, then 0x8 ^ 0x3 = 0xB,
        /// giving B1930A1B. Strings shorter than eight digits leave the missing bytes at zero, and
        /// non-hex characters make Byte.Parse throw.
        /// </summary>
        static string ChechsumString(string str0)
        {
            string str = str0.Substring(1);
            byte[] by = new byte[str0.Length / 2 + 1];
            for (int i = 0; i < str0.Length / 2; i++)
            {
                by[i] = System.Byte.Parse(str0.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }

            string str1 = "0f";
            string str2 = "f0";
            byte byCRC0 = Convert.ToByte(Convert.ToByte(by[0] & System.Byte.Parse(str1, System.Globalization.NumberStyles.HexNumber)) ^ by[1] ^ by[2] ^ by[3]);
            byte byCRC1 = Convert.ToByte((((byCRC0 & System.Byte.Parse(str2, System.Globalization.NumberStyles.HexNumber)) >> 4)) ^ (byCRC0 & System.Byte.Parse(str1, System.Globalization.NumberStyles.HexNumber)));

            string str3 = byCRC1.ToString("X1") + str;

            return str3;
        }
    }
}
