using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MathNet.Numerics.LinearAlgebra.Double;

namespace RennoRex
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void MyDel(ulong add, int nlength);

	public delegate void GetCheckData(int nchnum, double[,] ndata);

	public delegate void GetFBCount(int nchnum, int nFBnum, int[] FBposdata);

	public delegate void GetWaveLengthInfo(int nchnum, float[,] caldata, double[] wldata);

	/// <summary>
	/// Acquisition and processing loops that share state through ParamManager; each loop is meant
	/// to run on its own thread until m_bStopTest is set.
	/// </summary>
	internal class Calibration
	{
		private byte[] data_receive;

		public Calibration()
		{
		}

		/// <summary>
		/// Live view of one channel: each frame is reduced to per-band column maxima and handed to
		/// m_GetCheckData, and peak positions are found when requested.
		/// </summary>
		public void ThreadReadCheckData()
		{
			int nchnum = ParamManager.m_nCurChNum;
			int nStartBytes = ParamManager.m_nStartBytes;
			ParamManager.m_ntotal = 0;
			ParamManager.m_bReceiveOK = false;
			LoadDll.Adgraber_SetImageSize(ParamManager.m_nImageWidth, ParamManager.m_nImageHeight);
			LoadDll.Adgraber_SetDelay(ParamManager.m_nDelay);
			LoadDll.Adgraber_SetSpen_EN(ParamManager.m_nEnabled);
			LoadDll.Adgraber_SetCHNum(nchnum);
			ParamManager.m_nWorkMode = 2;
			// Two bytes per pixel plus the header bytes.
			ParamManager.m_nRecvBytes = ParamManager.m_nImageWidth * ParamManager.m_nImageHeight * 2 + nStartBytes;
			this.data_receive = new byte[ParamManager.m_nRecvBytes];
			Aquirefun.tStartDate = DateTime.Now;
			LoadDll.Adgraber_SetRecvByte(ParamManager.m_nRecvBytes);
			LoadDll.Adgraber_CheckAD();
			ParamManager.m_bStopRun = false;
			for (;;)
			{
				// Polls once a millisecond. After m_nWaitTime without a frame the wait is
				// restarted and the acquisition re-armed, and a stop request is only checked here
				// on timeout.
				while (!ParamManager.m_bReceiveOK)
				{
					Thread.Sleep(1);
					if ((DateTime.Now - Aquirefun.tStartDate).TotalMilliseconds > ParamManager.m_nWaitTime)
					{
						ParamManager.m_bReceiveOK = false;
						ParamManager.m_ntotal = 0;
						Aquirefun.tStartDate = DateTime.Now;
						if (ParamManager.m_bStopTest)
						{
							LoadDll.Adgraber_Stop();
							ParamManager.m_bStopRun = true;
							return;
						}
						LoadDll.Adgraber_CheckAD();
					}
				}
				// The flag is cleared and the frame copied out before the card is re-armed, so the
				// next frame cannot overwrite this one while it is processed.
				ParamManager.m_bReceiveOK = false;
				Array.Copy(ParamManager.dataRecv, this.data_receive, ParamManager.m_nRecvBytes);
				Aquirefun.tStartDate = DateTime.Now;
				if (ParamManager.m_bStopTest)
				{
					LoadDll.Adgraber_Stop();
					ParamManager.m_bStopRun = true;
					return;
				}
				LoadDll.Adgraber_CheckAD();
				Parallel.For(0, ParamManager.m_nImageHeight, delegate (int i)
				{
					Parallel.For(0, ParamManager.m_nImageWidth, delegate (int j)
					{
						// Each pixel is two bytes after the header: the low 6 bits of the first
						// byte are the high part and the second byte the low part, giving 0..16383
						// before scaling. Example: bytes 0x41, 0x02 give (1 << 8) + 2 = 258.
						ParamManager.ADdata[i, j] = (((this.data_receive[nStartBytes + (i * ParamManager.m_nImageWidth << 1) + (j << 1)] & 63) << 8) + this.data_receive[nStartBytes + (i * ParamManager.m_nImageWidth << 1) + (j << 1) + 1]) * Aquirefun.m_fXYinzi;
						// Every stored sample is offset by -3.3; FindGaussData adds 3.3 back
						// before fitting, so the two constants must change together.
						ParamManager.ADdata[i, j] -= 3.3f;
					});
				});
				// Each column is split into bands at the midpoints between neighbouring centre
				// points, and the maximum inside each band is recorded with its row. A single
				// centre point uses the whole column.
				Parallel.For(0, ParamManager.m_nImageWidth, delegate (int i)
				{
					for (int j = 0; j < ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint.Count; j++)
					{
						int num4 = 0;
						if (ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint.Count == 1)
						{
							ParamManager.SweepWaveArray[j, i] = this.FindColMax(ParamManager.ADdata, i, 0, ParamManager.m_nImageHeight, ref num4);
						}
						else if (j == 0)
						{
							// The first band runs from row 0 to the midpoint with the next centre.
							// Example: centres 100 and 200 give rows 0..149.
							ParamManager.SweepWaveArray[j, i] = this.FindColMax(ParamManager.ADdata, i, 0, (int)((ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint[j] + ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint[j + 1]) / 2f), ref num4);
						}
						else if (j < ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint.Count - 1)
						{
							ParamManager.SweepWaveArray[j, i] = this.FindColMax(ParamManager.ADdata, i, (int)((ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint[j - 1] + ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint[j]) / 2f), (int)((ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint[j] + ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint[j + 1]) / 2f), ref num4);
						}
						else
						{
							// The last band runs from the midpoint with the previous centre to the
							// bottom of the image.
							ParamManager.SweepWaveArray[j, i] = this.FindColMax(ParamManager.ADdata, i, (int)((ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint[j - 1] + ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint[j]) / 2f), ParamManager.m_nImageHeight, ref num4);
						}
						ParamManager.SweepWaveMaxPos[j, i] = num4;
					}
				});
				if (ParamManager.m_GetCheckData != null)
				{
					ParamManager.m_GetCheckData(nchnum, ParamManager.SweepWaveArray);
				}
				// The peak search runs once per request; it clears m_bSaveCheckCSV after storing
				// positions and sending them to the card.
				if (ParamManager.m_bSaveCheckCSV)
				{
					// Values at or below the threshold are raised to it, so flat noise cannot form
					// a strict local maximum.
					float num = ParamManager.m_fCheckYuZhi;
					// With no centre points only band 0 of SweepWaveArray is searched for peaks.
					if (ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint.Count == 0)
					{
						Dictionary<int, float> dictionary = new Dictionary<int, float>();
						for (int i = 0; i < ParamManager.m_nImageWidth; i++)
						{
							if (ParamManager.SweepWaveArray[0, i] > num)
							{
								dictionary.Add(i, (float)ParamManager.SweepWaveArray[0, i]);
							}
							else
							{
								dictionary.Add(i, num);
							}
						}
						int[] array = new int[dictionary.Count];
						float[] array2 = new float[dictionary.Count];
						int num2 = 0;
						List<int> list = new List<int>();
						foreach (KeyValuePair<int, float> keyValuePair in dictionary)
						{
							array[num2] = keyValuePair.Key;
							array2[num2] = keyValuePair.Value;
							num2++;
						}
						num2 = 1;
						// A peak is a column strictly higher than both neighbours, so the first
						// and last columns are never peaks and a two-column plateau yields none.
						while (num2 < dictionary.Count - 1)
						{
							if (array2[num2] > array2[num2 - 1] && array2[num2] > array2[num2 + 1])
							{
								list.Add(array[num2]);
							}
							num2++;
						}
						ParamManager.m_nPeakCount[nchnum] = list.Count;
						int[] array3 = new int[ParamManager.m_nPeakCount[nchnum]];
						LoadDll.Adgraber_SetfbgNum(ParamManager.m_nPeakCount[nchnum]);
						for (int num3 = 0; num3 < list.Count; num3++)
						{
							ParamManager.m_nPeakPos[nchnum, num3] = list[num3];
							array3[num3] = list[num3];
							LoadDll.Adgraber_SetfbgAddre(ParamManager.m_nPeakPos[nchnum, num3], num3);
						}
						ParamManager.m_bSaveCheckCSV = false;
						if (ParamManager.m_GetFBCount != null)
						{
							ParamManager.m_GetFBCount(nchnum, ParamManager.m_nPeakCount[nchnum], array3);
						}
					}
					else
					{
						List<Dictionary<int, float>> list2 = new List<Dictionary<int, float>>();
						for (int i = 0; i < ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint.Count; i++)
						{
							Dictionary<int, float> item = new Dictionary<int, float>();
							list2.Add(item);
						}
						for (int j = 0; j < ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint.Count; j++)
						{
							for (int k = 0; k < ParamManager.m_nImageWidth; k++)
							{
								if (ParamManager.SweepWaveArray[j, k] > num)
								{
									list2[j].Add(k, (float)ParamManager.SweepWaveArray[j, k]);
								}
								else
								{
									list2[j].Add(k, num);
								}
							}
						}
						List<int> list3 = new List<int>();
						List<int> list4 = new List<int>();
						for (int j = 0; j < ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint.Count; j++)
						{
							int[] array = new int[list2[j].Count];
							float[] array2 = new float[list2[j].Count];
							int num2 = 0;
							foreach (KeyValuePair<int, float> keyValuePair2 in list2[j])
							{
								array[num2] = keyValuePair2.Key;
								array2[num2] = keyValuePair2.Value;
								num2++;
							}
							num2 = 1;
							while (num2 < list2[j].Count - 1)
							{
								if (array2[num2] > array2[num2 - 1] && array2[num2] > array2[num2 + 1])
								{
									// Across bands, a column already found in another band is kept
									// only once.
									bool flag = false;
									for (int i = 0; i < list3.Count; i++)
									{
										if (list3[i] == array[num2])
										{
											flag = true;
											break;
										}
									}
									if (!flag)
									{
										// Insertion keeps list3 sorted by column, and list4
										// records the band of each entry at the same index.
										int num5 = 0;
										if (list3.Count == 0)
										{
											list3.Insert(num5, array[num2]);
											list4.Insert(num5, j);
										}
										else
										{
											bool flag2 = false;
											for (int i = 0; i < list3.Count; i++)
											{
												if (list3[i] > array[num2])
												{
													flag2 = true;
													num5 = i;
													break;
												}
											}
											if (flag2)
											{
												list3.Insert(num5, array[num2]);
												list4.Insert(num5, j);
											}
											else
											{
												list3.Add(array[num2]);
												list4.Add(j);
											}
										}
									}
								}
								num2++;
							}
						}
						ParamManager.m_nPeakCount[nchnum] = list3.Count;
						{
							int[] array3 = new int[list3.Count];
							LoadDll.Adgraber_SetfbgNum(list3.Count);
							for (int j = 0; j < list3.Count; j++)
							{
								ParamManager.m_nPeakPos[nchnum, j] = list3[j];
								array3[j] = list3[j];
								LoadDll.Adgraber_SetfbgAddre(ParamManager.m_nPeakPos[nchnum, j], j);
							}
							ParamManager.m_bSaveCheckCSV = false;
							if (ParamManager.m_GetFBCount != null)
							{
								ParamManager.m_GetFBCount(nchnum, ParamManager.m_nPeakCount[nchnum], array3);
							}
						}
					}
				}
			}
		}

		public void SoftCalWaveStart()
		{
			int nStartBytes = ParamManager.m_nStartBytes;
			ParamManager.m_ntotal = 0;
			ParamManager.m_bReceiveOK = false;
			LoadDll.Adgraber_SetImageSize(ParamManager.m_nImageWidth, ParamManager.m_nImageHeight);
			LoadDll.Adgraber_SetDelay(ParamManager.m_nDelay);
			LoadDll.Adgraber_SetSpen_EN(ParamManager.m_nEnabled);
			// Peak count and positions go to the card before acquisition is armed, matching the
			// positions FindCalData reads back later.
			LoadDll.Adgraber_SetfbgNum(ParamManager.m_nPeakCount[ParamManager.m_nCurChNum]);
			for (int i = 0; i < ParamManager.m_nPeakCount[ParamManager.m_nCurChNum]; i++)
			{
				LoadDll.Adgraber_SetfbgAddre(ParamManager.m_nPeakPos[ParamManager.m_nCurChNum, i], i);
			}
			LoadDll.Adgraber_SetCHNum(ParamManager.m_nCurChNum);
			ParamManager.m_nWorkMode = 2;
			ParamManager.m_nRecvBytes = ParamManager.m_nImageWidth * ParamManager.m_nImageHeight * 2 + nStartBytes;
			this.data_receive = new byte[ParamManager.m_nRecvBytes];
			Aquirefun.tStartDate = DateTime.Now;
			LoadDll.Adgraber_SetRecvByte(ParamManager.m_nRecvBytes);
			LoadDll.Adgraber_CheckAD();
		}

		public void SoftCalWaveStart(int nchnum)
		{
			int nStartBytes = ParamManager.m_nStartBytes;
			ParamManager.m_ntotal = 0;
			ParamManager.m_bReceiveOK = false;
			LoadDll.Adgraber_SetImageSize(ParamManager.m_nImageWidth, ParamManager.m_nImageHeight);
			LoadDll.Adgraber_SetDelay(ParamManager.m_nDelay);
			LoadDll.Adgraber_SetSpen_EN(ParamManager.m_nEnabled);
			LoadDll.Adgraber_SetfbgNum(ParamManager.m_nPeakCount[nchnum]);
			for (int i = 0; i < ParamManager.m_nPeakCount[nchnum]; i++)
			{
				LoadDll.Adgraber_SetfbgAddre(ParamManager.m_nPeakPos[nchnum, i], i);
			}
			LoadDll.Adgraber_SetCHNum(nchnum);
			ParamManager.m_nWorkMode = 2;
			ParamManager.m_nRecvBytes = ParamManager.m_nImageWidth * ParamManager.m_nImageHeight * 2 + nStartBytes;
			this.data_receive = new byte[ParamManager.m_nRecvBytes];
			Aquirefun.tStartDate = DateTime.Now;
			LoadDll.Adgraber_SetRecvByte(ParamManager.m_nRecvBytes);
			LoadDll.Adgraber_CheckAD();
		}

		/// <summary>
		/// Calibration on the current channel: for each stored peak column the Gaussian window
		/// around its maximum is fitted to give a wavelength per peak.
		/// </summary>
		public void ThreadSoftCalTestData()
		{
			ParamManager.m_bStopRun = false;
			this.SoftCalWaveStart();
			for (;;)
			{
				while (!ParamManager.m_bReceiveOK)
				{
					Thread.Sleep(1);
					if ((DateTime.Now - Aquirefun.tStartDate).TotalMilliseconds > ParamManager.m_nWaitTime)
					{
						ParamManager.m_bReceiveOK = false;
						ParamManager.m_ntotal = 0;
						Aquirefun.tStartDate = DateTime.Now;
						LoadDll.Adgraber_CheckAD();
					}
					else if (ParamManager.m_bStopTest)
					{
						LoadDll.Adgraber_Stop();
						break;
					}
				}
				ParamManager.m_bReceiveOK = false;
				Array.Copy(ParamManager.dataRecv, this.data_receive, ParamManager.m_nRecvBytes);
				Aquirefun.tStartDate = DateTime.Now;
				if (ParamManager.m_bStopTest)
				{
					break;
				}
				LoadDll.Adgraber_CheckAD();
				int nStartBytes = ParamManager.m_nStartBytes;
				Parallel.For(0, ParamManager.m_nImageHeight, delegate (int i)
				{
					Parallel.For(0, ParamManager.m_nImageWidth, delegate (int j)
					{
						ParamManager.ADdata[i, j] = (((this.data_receive[nStartBytes + (i * ParamManager.m_nImageWidth << 1) + (j << 1)] & 63) << 8) + this.data_receive[nStartBytes + (i * ParamManager.m_nImageWidth << 1) + (j << 1) + 1]) * Aquirefun.m_fXYinzi;
						ParamManager.ADdata[i, j] -= 3.3f;
					});
				});
				Parallel.For(0, ParamManager.m_nPeakCount[ParamManager.m_nCurChNum], delegate (int i)
				{
					this.FindCalData(ref ParamManager.m_nCalSpecData, ParamManager.ADdata, i, ParamManager.m_nCurChNum);
				});
				Parallel.For(0, ParamManager.m_nPeakCount[ParamManager.m_nCurChNum], delegate (int i)
				{
					int threshold = 1500;
					this.FindGaussData(ref ParamManager.m_nCalGaussDataX, ref ParamManager.m_nCalGaussDataY, ParamManager.m_nCalSpecData, i);
					double[] array = new double[ParamManager.m_nGaussCount];
					double[] array2 = new double[ParamManager.m_nGaussCount];
					for (int k = 0; k < ParamManager.m_nGaussCount; k++)
					{
						int num = (int)ParamManager.m_nCalGaussDataX[k, i];
						// X values are shifted down by 1500 before fitting and the result is
						// shifted back, so the squares and fourth powers in the normal equations
						// stay small. Example: 1550.2 becomes 50.2, and a fitted 50.4 returns
						// 1550.4.
						array[k] = ParamManager.SpectrumX[num] - threshold;
						array2[k] = ParamManager.m_nCalGaussDataY[k, i];
					}
					ParamManager.Wavelengths[i] = this.GaussFit_lsm(array, array2, ParamManager.m_nGaussCount) + threshold;
				});
				if (ParamManager.m_GetWaveLengthInfo != null)
				{
					ParamManager.m_GetWaveLengthInfo(ParamManager.m_nCurChNum, ParamManager.m_nCalSpecData, ParamManager.Wavelengths);
				}
			}
			LoadDll.Adgraber_Stop();
			ParamManager.m_bStopRun = true;
		}

		public void ThreadSoftCalTestMutilData()
		{
			ParamManager.m_bStopRun = false;
			do
			{
				int nchnum = 0;
				// Channels 0..7 are visited in turn and disabled ones are skipped. Each channel is
				// set up again and re-armed before its frame is awaited.
				while (nchnum < ParamManager.m_nTotalChNum)
				{
					if (ParamManager.m_bChEnabled[nchnum])
					{
						this.SoftCalWaveStart(nchnum);
						bool bTimeout = false;
						while (!ParamManager.m_bReceiveOK)
						{
							Thread.Sleep(1);
							if ((DateTime.Now - Aquirefun.tStartDate).TotalMilliseconds > ParamManager.m_nWaitTime)
							{
								ParamManager.m_bReceiveOK = false;
								ParamManager.m_ntotal = 0;
								Aquirefun.tStartDate = DateTime.Now;
								LoadDll.Adgraber_CheckAD();
								bTimeout = true;
								break;
							}
							if (ParamManager.m_bStopTest)
							{
								LoadDll.Adgraber_Stop();
								ParamManager.m_bStopRun = true;
								return;
							}
						}
						// On timeout the channel is skipped and the loop moves on to the next one.
						if (bTimeout)
						{
							nchnum++;
							continue;
						}
						if (ParamManager.m_bStopTest)
						{
							LoadDll.Adgraber_Stop();
							ParamManager.m_bStopRun = true;
							return;
						}
						ParamManager.m_bReceiveOK = false;
						Array.Copy(ParamManager.dataRecv, this.data_receive, ParamManager.m_nRecvBytes);
						int nStartBytes = ParamManager.m_nStartBytes;
						Parallel.For(0, ParamManager.m_nImageHeight, delegate (int i)
						{
							Parallel.For(0, ParamManager.m_nImageWidth, delegate (int j)
							{
								ParamManager.ADdata[i, j] = (((this.data_receive[nStartBytes + (i * ParamManager.m_nImageWidth << 1) + (j << 1)] & 63) << 8) + this.data_receive[nStartBytes + (i * ParamManager.m_nImageWidth << 1) + (j << 1) + 1]) * Aquirefun.m_fXYinzi;
								ParamManager.ADdata[i, j] -= 3.3f;
							});
						});
						// All peak columns are extracted before any fitting begins, because
						// fitting reads m_nCalSpecData.
						Parallel.For(0, ParamManager.m_nPeakCount[nchnum], delegate (int j)
						{
							this.FindCalData(ref ParamManager.m_nCalSpecData, ParamManager.ADdata, j, nchnum);
						});
						Parallel.For(0, ParamManager.m_nPeakCount[nchnum], delegate (int j)
						{
							int threshold = 1500;
							this.FindGaussData(ref ParamManager.m_nCalGaussDataX, ref ParamManager.m_nCalGaussDataY, ParamManager.m_nCalSpecData, j);
							double[] array = new double[ParamManager.m_nGaussCount];
							double[] array2 = new double[ParamManager.m_nGaussCount];
							for (int k = 0; k < ParamManager.m_nGaussCount; k++)
							{
								int num = (int)ParamManager.m_nCalGaussDataX[k, j];
								array[k] = ParamManager.SpectrumX[num] - threshold;
								array2[k] = ParamManager.m_nCalGaussDataY[k, j];
							}
							ParamManager.Wavelengths[j] = this.GaussFit_lsm(array, array2, ParamManager.m_nGaussCount) + threshold;
						});
						if (ParamManager.m_GetWaveLengthInfo != null)
						{
							ParamManager.m_GetWaveLengthInfo(nchnum, ParamManager.m_nCalSpecData, ParamManager.Wavelengths);
						}
					}
					nchnum++;
				}
			}
			while (!ParamManager.m_bStopTest);
			LoadDll.Adgraber_Stop();
			ParamManager.m_bStopRun = true;
		}

		public static Encoding GetType(FileStream fs)
		{
			Encoding @default = Encoding.Default;
			BinaryReader binaryReader = new BinaryReader(fs, Encoding.Default);
			int num;
			// The file length is turned into an int; if it does not fit, TryParse leaves 0 and no
			// bytes are read.
			int.TryParse(fs.Length.ToString(), out num);
			byte[] data = binaryReader.ReadBytes(num);
			// UTF-8 is chosen when the whole content decodes as UTF-8 or starts with the UTF-8
			// byte order mark. Otherwise the result falls back to the system default encoding.
			if (Calibration.IsUTF8Bytes(data) || (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF))
			{
				@default = Encoding.UTF8;
			}
			else if (data.Length >= 3 && data[0] == 0xFE && data[1] == 0xFF && data[2] == 0x00)
			{
				@default = Encoding.BigEndianUnicode;
			}
			else if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xFE && data[2] == 0x41)
			{
				@default = Encoding.Unicode;
			}
			binaryReader.Close();
			return @default;
		}

		private static bool IsUTF8Bytes(byte[] data)
		{
			// num counts the continuation bytes still expected, plus one. A lead byte's count of
			// leading 1 bits sets how many follow, and more than six is rejected.
			int num = 1;
			for (int i = 0; i < data.Length; i++)
			{
				byte b = data[i];
				if (num == 1)
				{
					if (b >= 128)
					{
						while ((((b = (byte)(b << 1)) & 128) != 0))
						{
							num++;
						}
						if (num == 1 || num > 6)
						{
							return false;
						}
					}
				}
				else
				{
					if ((b & 192) != 128)
					{
						return false;
					}
					num--;
				}
			}
			// Input that ends partway through a multi-byte sequence throws instead of returning
			// false.
			if (num > 1)
			{
				throw new Exception("非预期的byte格式");
			}
			return true;
		}

		private double GaussFit_lsm(double[] dataX, double[] dataY, int len)
		{
			double[] array = new double[len];
			double[] array2 = new double[len];
			double[] array3 = new double[len];
			double[] array4 = new double[len];
			double[] array5 = new double[len];
			double[] array6 = new double[len];
			for (int i = 0; i < len; i++)
			{
				array[i] = dataX[i] * dataX[i];
				array2[i] = array[i] * dataX[i];
				array3[i] = array2[i] * dataX[i];
				// Log of zero or a negative sample yields -infinity or NaN, which spreads through
				// the solve; the window values therefore need to stay above zero after the 3.3
				// offset is restored.
				array4[i] = Math.Log(dataY[i], Math.E);
				array5[i] = dataX[i] * array4[i];
				array6[i] = array[i] * array4[i];
			}
			double num = dataX.Sum();
			double num2 = array.Sum();
			double num3 = array2.Sum();
			double num4 = array3.Sum();
			double num5 = array4.Sum();
			double num6 = array5.Sum();
			double num7 = array6.Sum();
			// These are the normal equations for a least-squares quadratic in x, using the sums of
			// x^0..x^4 and of ln(y) times x^0..x^2.
			DenseMatrix denseMatrix = DenseMatrix.OfArray(new double[,]
			{
				{
					num4,
					num3,
					num2
				},
				{
					num3,
					num2,
					num
				},
				{
					num2,
					num,
					len
				}
			});
			DenseVector denseVector = new DenseVector(new double[]
			{
				num7,
				num6,
				num5
			});
			double[] array7 = denseMatrix.LU().Solve(denseVector).ToArray();
			// The fit models ln(y) = a*x^2 + b*x + c, so the peak centre is the vertex -b / (2a).
			// Example: a = -0.5, b = 3 gives x = 3.
			return -array7[1] / (2.0 * array7[0]);
		}

		/// <summary>
		/// Copies m_nGaussCount consecutive rows around the column maximum into the outputs, with
		/// the offset removed and the row index stored as X.
		/// </summary>
		public void FindGaussData(ref float[,] data_outX, ref float[,] data_outY, float[,] data_in, int ncol)
		{
			int num = 0;
			float num2 = data_in[0, ncol];
			for (int i = 1; i < ParamManager.m_nImageHeight; i++)
			{
				if (data_in[i, ncol] > num2)
				{
					num2 = data_in[i, ncol];
					num = i;
				}
			}
			// When the maximum lies within half a window of either edge, the window is clamped to
			// the first or last m_nGaussCount rows rather than centred, so its length stays fixed.
			if (num < ParamManager.m_nGaussCount / 2)
			{
				for (int i = 0; i < ParamManager.m_nGaussCount; i++)
				{
					data_outY[i, ncol] = data_in[i, ncol] + 3.3f;
					data_outX[i, ncol] = i;
				}
				return;
			}
			// Example: with height 512 and m_nGaussCount 9, a maximum at row 510 takes rows
			// 503..511.
			if (num >= ParamManager.m_nImageHeight - ParamManager.m_nGaussCount / 2)
			{
				for (int i = 0; i < ParamManager.m_nGaussCount; i++)
				{
					data_outY[i, ncol] = data_in[i + ParamManager.m_nImageHeight - ParamManager.m_nGaussCount, ncol] + 3.3f;
					data_outX[i, ncol] = i + ParamManager.m_nImageHeight - ParamManager.m_nGaussCount;
				}
				return;
			}
			for (int i = 0; i < ParamManager.m_nGaussCount; i++)
			{
				data_outY[i, ncol] = data_in[i + num - ParamManager.m_nGaussCount / 2, ncol] + 3.3f;
				data_outX[i, ncol] = i + num - ParamManager.m_nGaussCount / 2;
			}
		}

		public void FindCalData(ref float[,] data_out, float[,] data_in, int ncol, int nchnum)
		{
			int num = ParamManager.m_nPeakPos[nchnum, ncol];
			// Positions at or beyond the image width are ignored, which leaves that output column
			// unchanged.
			if (num < ParamManager.m_nImageWidth)
			{
				for (int i = 0; i < ParamManager.m_nImageHeight; i++)
				{
					data_out[i, ncol] = data_in[i, num];
				}
			}
		}

		public void FindCalData(ref float[,] data_out, float[,] data_in, int ncol, int nstart, int nend, int nchnum)
		{
			int num = ParamManager.m_nPeakPos[nchnum, ncol];
			if (num < ParamManager.m_nImageWidth)
			{
				for (int i = nstart; i < nend; i++)
				{
					data_out[i, ncol] = data_in[i, num];
				}
			}
		}

		public float FindColMax(float[,] data_in, int ncol, int nrownum)
		{
			// -10 is the starting value, so a range with no rows returns -10 and leaves npos
			// untouched.
			float num = -10f;
			for (int i = 0; i < nrownum; i++)
			{
				if (num < data_in[i, ncol])
				{
					num = data_in[i, ncol];
				}
			}
			return num;
		}

		public float FindColMax(float[,] data_in, int ncol, int nrownum1, int nrownum2)
		{
			float num = -10f;
			for (int i = nrownum1; i < nrownum2; i++)
			{
				// Rows past the image height are skipped, so an end bound beyond the image is
				// tolerated.
				if (i < ParamManager.m_nImageHeight && num < data_in[i, ncol])
				{
					num = data_in[i, ncol];
				}
			}
			return num;
		}

		public float FindColMax(float[,] data_in, int ncol, int nrownum1, int nrownum2, ref int npos)
		{
			float num = -10f;
			for (int i = nrownum1; i < nrownum2; i++)
			{
				if (i < ParamManager.m_nImageHeight && num < data_in[i, ncol])
				{
					num = data_in[i, ncol];
					npos = i;
				}
			}
			return num;
		}
	}
}
