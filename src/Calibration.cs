/*
 * Acquires frames from a native grabber through LoadDll, unpacks each frame into a shared float
 * image, and either finds peak columns or fits a wavelength for each known peak.
 * ThreadReadCheckData reduces each column to one maximum per band between channel center rows and,
 * when ParamManager.m_bSaveCheckCSV is set, detects peaks and sends their columns back to the
 * grabber. The soft-calibration threads first configure the grabber through SoftCalWaveStart, then
 * take each stored peak column, cut a window around its brightest row and fit a Gaussian to get
 * its center. All state passes through static ParamManager and Aquirefun fields, and every loop
 * runs until ParamManager.m_bStopTest is set, which it signals by setting m_bStopRun.
 */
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
	/// <summary>
	/// Marshaled as a native function pointer with the cdecl calling convention.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void MyDel(ulong add, int nlength);

	/// <summary>
	/// Receives the channel number and SweepWaveArray, indexed [band, column].
	/// </summary>
	public delegate void GetCheckData(int nchnum, double[,] ndata);

	/// <summary>
	/// Receives the channel number, the peak count and the peak columns in ascending order.
	/// </summary>
	public delegate void GetFBCount(int nchnum, int nFBnum, int[] FBposdata);

	/// <summary>
	/// Receives the channel number, m_nCalSpecData (image rows by peak index) and one fitted
	/// wavelength per peak.
	/// </summary>
	public delegate void GetWaveLengthInfo(int nchnum, float[,] caldata, double[] wldata);

	/// <summary>
	/// Instance methods share data_receive, so one instance should run only one acquisition loop at
	/// a time.
	/// </summary>
	internal class Calibration
	{
		/// <summary>
		/// Private copy of the latest frame, including its header bytes; it is resized to
		/// m_nRecvBytes by each setup step.
		/// </summary>
		private byte[] data_receive;

		public Calibration()
		{
		}

		/// <summary>
		/// Runs until stopped, decoding each frame into per-band column maxima and running peak
		/// detection once each time m_bSaveCheckCSV is raised.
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
			// Two bytes per pixel plus a header, e.g. a 4×2 image with an 8-byte header needs
			// 4*2*2+8 = 24 bytes.
			ParamManager.m_nRecvBytes = ParamManager.m_nImageWidth * ParamManager.m_nImageHeight * 2 + nStartBytes;
			this.data_receive = new byte[ParamManager.m_nRecvBytes];
			Aquirefun.tStartDate = DateTime.Now;
			LoadDll.Adgraber_SetRecvByte(ParamManager.m_nRecvBytes);
			LoadDll.Adgraber_CheckAD();
			ParamManager.m_bStopRun = false;
			// Each pass waits for one frame, copies it, rearms the grabber, then processes the
			// copy.
			for (;;)
			{
				while (!ParamManager.m_bReceiveOK)
				{
					Thread.Sleep(1);
					// On timeout the receive state is reset and the grabber rearmed, so a lost
					// frame does not stall the loop; stop is only checked here or after a frame.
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
				ParamManager.m_bReceiveOK = false;
				// The frame is copied out of ParamManager.dataRecv before CheckAD rearms
				// acquisition, so decoding reads this buffer and not the shared one.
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
						// Pixel (i, j) starts at nStartBytes + 2*(i*width + j); the low six bits
						// of the first byte are the high part, e.g. bytes 0x41, 0x10 give
						// (1<<8)+16 = 272, which is then scaled by m_fXYinzi and lowered by 3.3.
						ParamManager.ADdata[i, j] = (((this.data_receive[nStartBytes + (i * ParamManager.m_nImageWidth << 1) + (j << 1)] & 63) << 8) + this.data_receive[nStartBytes + (i * ParamManager.m_nImageWidth << 1) + (j << 1) + 1]) * Aquirefun.m_fXYinzi;
						ParamManager.ADdata[i, j] -= 3.3f;
					});
				});
				// Rows of each column are split at the midpoints between adjacent center points,
				// e.g. centers 100, 300, 500 give bands [0,200), [200,400) and [400,height); with
				// one center the whole column is used, and with none this loop writes nothing.
				Parallel.For(0, ParamManager.m_nImageWidth, delegate (int i)
				{
					for (int j = 0; j < ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint.Count; j++)
					{
						int nMaxRow = 0;
						if (ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint.Count == 1)
						{
							ParamManager.SweepWaveArray[j, i] = this.FindColMax(ParamManager.ADdata, i, 0, ParamManager.m_nImageHeight, ref nMaxRow);
						}
						else if (j == 0)
						{
							ParamManager.SweepWaveArray[j, i] = this.FindColMax(ParamManager.ADdata, i, 0, (int)((ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint[j] + ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint[j + 1]) / 2f), ref nMaxRow);
						}
						else if (j < ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint.Count - 1)
						{
							ParamManager.SweepWaveArray[j, i] = this.FindColMax(ParamManager.ADdata, i, (int)((ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint[j - 1] + ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint[j]) / 2f), (int)((ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint[j] + ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint[j + 1]) / 2f), ref nMaxRow);
						}
						else
						{
							ParamManager.SweepWaveArray[j, i] = this.FindColMax(ParamManager.ADdata, i, (int)((ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint[j - 1] + ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint[j]) / 2f), ParamManager.m_nImageHeight, ref nMaxRow);
						}
						// The row of the maximum is stored too; it stays 0 if no value in the band
						// beats -10.
						ParamManager.SweepWaveMaxPos[j, i] = nMaxRow;
					}
				});
				// Invoked synchronously on this thread, so the array is stable only until the next
				// frame is decoded.
				if (ParamManager.m_GetCheckData != null)
				{
					ParamManager.m_GetCheckData(nchnum, ParamManager.SweepWaveArray);
				}
				if (ParamManager.m_bSaveCheckCSV)
				{
					// Values at or below this threshold are raised to it, so noise forms a flat
					// floor that cannot produce peaks.
					float fThreshold = ParamManager.m_fCheckYuZhi;
					if (ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint.Count == 0)
					{
						Dictionary<int, float> dictionary = new Dictionary<int, float>();
						for (int i = 0; i < ParamManager.m_nImageWidth; i++)
						{
							if (ParamManager.SweepWaveArray[0, i] > fThreshold)
							{
								dictionary.Add(i, (float)ParamManager.SweepWaveArray[0, i]);
							}
							else
							{
								dictionary.Add(i, fThreshold);
							}
						}
						int[] nCols = new int[dictionary.Count];
						float[] fValues = new float[dictionary.Count];
						int nIndex = 0;
						List<int> lPeakCols = new List<int>();
						foreach (KeyValuePair<int, float> keyValuePair in dictionary)
						{
							nCols[nIndex] = keyValuePair.Key;
							fValues[nIndex] = keyValuePair.Value;
							nIndex++;
						}
						nIndex = 1;
						// A peak is a strict local maximum, so the first and last columns never
						// count, and a flat top such as 5, 8, 8, 3 yields none.
						while (nIndex < dictionary.Count - 1)
						{
							if (fValues[nIndex] > fValues[nIndex - 1] && fValues[nIndex] > fValues[nIndex + 1])
							{
								lPeakCols.Add(nCols[nIndex]);
							}
							nIndex++;
						}
						ParamManager.m_nPeakCount[nchnum] = lPeakCols.Count;
						int[] nPeakPos = new int[ParamManager.m_nPeakCount[nchnum]];
						// The grabber is told the count first, then each column with its index.
						LoadDll.Adgraber_SetfbgNum(ParamManager.m_nPeakCount[nchnum]);
						for (int nPeak = 0; nPeak < lPeakCols.Count; nPeak++)
						{
							ParamManager.m_nPeakPos[nchnum, nPeak] = lPeakCols[nPeak];
							nPeakPos[nPeak] = lPeakCols[nPeak];
							LoadDll.Adgraber_SetfbgAddre(ParamManager.m_nPeakPos[nchnum, nPeak], nPeak);
						}
						// Clearing the flag makes detection run once per request while the
						// acquisition loop continues.
						ParamManager.m_bSaveCheckCSV = false;
						if (ParamManager.m_GetFBCount != null)
						{
							ParamManager.m_GetFBCount(nchnum, ParamManager.m_nPeakCount[nchnum], nPeakPos);
						}
					}
					else
					{
						List<Dictionary<int, float>> lBands = new List<Dictionary<int, float>>();
						for (int i = 0; i < ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint.Count; i++)
						{
							Dictionary<int, float> dicBand = new Dictionary<int, float>();
							lBands.Add(dicBand);
						}
						// Each band is clamped and scanned separately, and its peaks are merged
						// into one list.
						for (int j = 0; j < ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint.Count; j++)
						{
							for (int k = 0; k < ParamManager.m_nImageWidth; k++)
							{
								if (ParamManager.SweepWaveArray[j, k] > fThreshold)
								{
									lBands[j].Add(k, (float)ParamManager.SweepWaveArray[j, k]);
								}
								else
								{
									lBands[j].Add(k, fThreshold);
								}
							}
						}
						List<int> lPeakCols = new List<int>();
						List<int> lPeakBands = new List<int>();
						for (int j = 0; j < ParamManager.m_MutilChParam[nchnum].m_lfChCenterPoint.Count; j++)
						{
							int[] nCols = new int[lBands[j].Count];
							float[] fValues = new float[lBands[j].Count];
							int nIndex = 0;
							foreach (KeyValuePair<int, float> keyValuePair in lBands[j])
							{
								nCols[nIndex] = keyValuePair.Key;
								fValues[nIndex] = keyValuePair.Value;
								nIndex++;
							}
							nIndex = 1;
							while (nIndex < lBands[j].Count - 1)
							{
								if (fValues[nIndex] > fValues[nIndex - 1] && fValues[nIndex] > fValues[nIndex + 1])
								{
									// A column already reported by an earlier band is dropped, so
									// the lowest band index wins duplicates.
									bool bFound = false;
									for (int i = 0; i < lPeakCols.Count; i++)
									{
										if (lPeakCols[i] == nCols[nIndex])
										{
											bFound = true;
											break;
										}
									}
									if (!bFound)
									{
										// Insertion keeps lPeakCols sorted by column, and lPeakBands
										// records the band of each entry at the same index.
										int nInsertAt = 0;
										if (lPeakCols.Count == 0)
										{
											lPeakCols.Insert(nInsertAt, nCols[nIndex]);
											lPeakBands.Insert(nInsertAt, j);
										}
										else
										{
											bool bGreater = false;
											// The new column goes before the first larger one,
											// e.g. [40, 120] plus 80 gives [40, 80, 120]; with no
											// larger column, e.g. 200, it is appended.
											for (int i = 0; i < lPeakCols.Count; i++)
											{
												if (lPeakCols[i] > nCols[nIndex])
												{
													bGreater = true;
													nInsertAt = i;
													break;
												}
											}
											if (bGreater)
											{
												lPeakCols.Insert(nInsertAt, nCols[nIndex]);
												lPeakBands.Insert(nInsertAt, j);
											}
											else
											{
												lPeakCols.Add(nCols[nIndex]);
												lPeakBands.Add(j);
											}
										}
									}
								}
								nIndex++;
							}
						}
						ParamManager.m_nPeakCount[nchnum] = lPeakCols.Count;
						{
							int[] nPeakPos = new int[lPeakCols.Count];
							LoadDll.Adgraber_SetfbgNum(lPeakCols.Count);
							for (int j = 0; j < lPeakCols.Count; j++)
							{
								ParamManager.m_nPeakPos[nchnum, j] = lPeakCols[j];
								nPeakPos[j] = lPeakCols[j];
								LoadDll.Adgraber_SetfbgAddre(ParamManager.m_nPeakPos[nchnum, j], j);
							}
							ParamManager.m_bSaveCheckCSV = false;
							if (ParamManager.m_GetFBCount != null)
							{
								ParamManager.m_GetFBCount(nchnum, ParamManager.m_nPeakCount[nchnum], nPeakPos);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Loads the current channel's stored peak columns into the grabber, resets receive state,
		/// sizes data_receive and starts the first acquisition and its timeout clock; the wait
		/// loops rely on this having run.
		/// </summary>
		public void SoftCalWaveStart()
		{
			int nStartBytes = ParamManager.m_nStartBytes;
			ParamManager.m_ntotal = 0;
			ParamManager.m_bReceiveOK = false;
			LoadDll.Adgraber_SetImageSize(ParamManager.m_nImageWidth, ParamManager.m_nImageHeight);
			LoadDll.Adgraber_SetDelay(ParamManager.m_nDelay);
			LoadDll.Adgraber_SetSpen_EN(ParamManager.m_nEnabled);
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

		/// <summary>
		/// Same setup for an explicit channel, so the multi-channel loop can reconfigure the
		/// grabber per channel.
		/// </summary>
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
		/// Fits a wavelength for every stored peak of the current channel on each frame until
		/// stopped.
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
					// Timeout is tested before stop, so stop is seen only on a pass that has not
					// timed out.
					if ((DateTime.Now - Aquirefun.tStartDate).TotalMilliseconds > ParamManager.m_nWaitTime)
					{
						ParamManager.m_bReceiveOK = false;
						ParamManager.m_ntotal = 0;
						Aquirefun.tStartDate = DateTime.Now;
						LoadDll.Adgraber_CheckAD();
					}
					else if (ParamManager.m_bStopTest)
					{
						// Leaving the wait still runs the copy below; the stop check after it then
						// exits the outer loop, and Adgraber_Stop is called again at the end.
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
				// Parallel.For returns only when every peak column has been copied into
				// m_nCalSpecData, so the fits below see complete columns.
				Parallel.For(0, ParamManager.m_nPeakCount[ParamManager.m_nCurChNum], delegate (int i)
				{
					this.FindCalData(ref ParamManager.m_nCalSpecData, ParamManager.ADdata, i, ParamManager.m_nCurChNum);
				});
				Parallel.For(0, ParamManager.m_nPeakCount[ParamManager.m_nCurChNum], delegate (int i)
				{
					// X values are shifted by this constant before the fit and the result is
					// shifted back, which leaves the fitted center in SpectrumX units.
					int nOffset = 1500;
					this.FindGaussData(ref ParamManager.m_nCalGaussDataX, ref ParamManager.m_nCalGaussDataY, ParamManager.m_nCalSpecData, i);
					double[] dblX = new double[ParamManager.m_nGaussCount];
					double[] dblY = new double[ParamManager.m_nGaussCount];
					for (int k = 0; k < ParamManager.m_nGaussCount; k++)
					{
						// The window rows come back as floats and index SpectrumX, which maps
						// image rows to x values.
						int nRow = (int)ParamManager.m_nCalGaussDataX[k, i];
						dblX[k] = ParamManager.SpectrumX[nRow] - nOffset;
						dblY[k] = ParamManager.m_nCalGaussDataY[k, i];
					}
					ParamManager.Wavelengths[i] = this.GaussFit_lsm(dblX, dblY, ParamManager.m_nGaussCount) + nOffset;
				});
				if (ParamManager.m_GetWaveLengthInfo != null)
				{
					ParamManager.m_GetWaveLengthInfo(ParamManager.m_nCurChNum, ParamManager.m_nCalSpecData, ParamManager.Wavelengths);
				}
			}
			LoadDll.Adgraber_Stop();
			ParamManager.m_bStopRun = true;
		}

		/// <summary>
		/// Cycles through the enabled channels, taking one frame per channel per pass, until
		/// stopped.
		/// </summary>
		public void ThreadSoftCalTestMutilData()
		{
			ParamManager.m_bStopRun = false;
			do
			{
				int nchnum = 0;
				while (nchnum < ParamManager.m_nTotalChNum)
				{
					if (ParamManager.m_bChEnabled[nchnum])
					{
						// Each channel reconfigures the grabber with its own peak columns before
						// its frame is awaited.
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
						// Frame decoding, column copying and fitting follow the single-channel
						// loop but use this channel's peaks.
						int nStartBytes = ParamManager.m_nStartBytes;
						Parallel.For(0, ParamManager.m_nImageHeight, delegate (int i)
						{
							Parallel.For(0, ParamManager.m_nImageWidth, delegate (int j)
							{
								ParamManager.ADdata[i, j] = (((this.data_receive[nStartBytes + (i * ParamManager.m_nImageWidth << 1) + (j << 1)] & 63) << 8) + this.data_receive[nStartBytes + (i * ParamManager.m_nImageWidth << 1) + (j << 1) + 1]) * Aquirefun.m_fXYinzi;
								ParamManager.ADdata[i, j] -= 3.3f;
							});
						});
						Parallel.For(0, ParamManager.m_nPeakCount[nchnum], delegate (int j)
						{
							this.FindCalData(ref ParamManager.m_nCalSpecData, ParamManager.ADdata, j, nchnum);
						});
						Parallel.For(0, ParamManager.m_nPeakCount[nchnum], delegate (int j)
						{
							int nOffset = 1500;
							this.FindGaussData(ref ParamManager.m_nCalGaussDataX, ref ParamManager.m_nCalGaussDataY, ParamManager.m_nCalSpecData, j);
							double[] dblX = new double[ParamManager.m_nGaussCount];
							double[] dblY = new double[ParamManager.m_nGaussCount];
							for (int k = 0; k < ParamManager.m_nGaussCount; k++)
							{
								int nRow = (int)ParamManager.m_nCalGaussDataX[k, j];
								dblX[k] = ParamManager.SpectrumX[nRow] - nOffset;
								dblY[k] = ParamManager.m_nCalGaussDataY[k, j];
							}
							ParamManager.Wavelengths[j] = this.GaussFit_lsm(dblX, dblY, ParamManager.m_nGaussCount) + nOffset;
						});
						// m_nCalSpecData and Wavelengths are shared by all channels, so the
						// callback sees them only until the next enabled channel overwrites them.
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

		/// <summary>
		/// Reads the stream from its position to the end and picks UTF-8, big-endian UTF-16 or
		/// little-endian UTF-16 from the content, else Encoding.Default.
		/// </summary>
		public static Encoding GetType(FileStream fs)
		{
			Encoding oEncoding = Encoding.Default;
			BinaryReader binaryReader = new BinaryReader(fs, Encoding.Default);
			int nLength;
			// A length above int.MaxValue fails the parse and leaves nLength at 0, so no bytes are
			// read.
			int.TryParse(fs.Length.ToString(), out nLength);
			byte[] data = binaryReader.ReadBytes(nLength);
			// Plain ASCII passes IsUTF8Bytes, so ASCII files are reported as UTF-8; the UTF-16
			// branches are reached only when the UTF-8 test fails.
			if (Calibration.IsUTF8Bytes(data) || (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF))
			{
				oEncoding = Encoding.UTF8;
			}
			else if (data.Length >= 3 && data[0] == 0xFE && data[1] == 0xFF && data[2] == 0x00)
			{
				oEncoding = Encoding.BigEndianUnicode;
			}
			else if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xFE && data[2] == 0x41)
			{
				oEncoding = Encoding.Unicode;
			}
			// Closing the BinaryReader also closes the caller's FileStream.
			binaryReader.Close();
			return oEncoding;
		}

		/// <summary>
		/// Checks that every multi-byte UTF-8 sequence has a valid lead byte and the right number
		/// of continuation bytes.
		/// </summary>
		private static bool IsUTF8Bytes(byte[] data)
		{
			// nBytes counts the continuation bytes still expected, plus one. A lead byte's count of
			// leading 1 bits sets how many follow, and more than six is rejected.
			int nBytes = 1;
			for (int i = 0; i < data.Length; i++)
			{
				byte b = data[i];
				if (nBytes == 1)
				{
					if (b >= 128)
					{
						// E.g. 0xE2 (1110 0010): two further shifted high bits give nBytes 3, so
						// two continuation bytes must follow; a stray 10xxxxxx byte leaves nBytes
						// at 1 and fails.
						while ((((b = (byte)(b << 1)) & 128) != 0))
						{
							nBytes++;
						}
						if (nBytes == 1 || nBytes > 6)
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
					nBytes--;
				}
			}
			// A sequence cut off at the end of the data throws instead of returning false.
			if (nBytes > 1)
			{
				throw new Exception("非预期的byte格式");
			}
			return true;
		}

		/// <summary>
		/// Fits ln y = a x² + b x + c by least squares and returns the vertex -b/(2a), which is the
		/// center of a Gaussian y = A·exp(-(x-μ)²/2σ²).
		/// </summary>
		private double GaussFit_lsm(double[] dataX, double[] dataY, int len)
		{
			double[] dblX2 = new double[len];
			double[] dblX3 = new double[len];
			double[] dblX4 = new double[len];
			double[] dblLnY = new double[len];
			double[] dblXLnY = new double[len];
			double[] dblX2LnY = new double[len];
			for (int i = 0; i < len; i++)
			{
				dblX2[i] = dataX[i] * dataX[i];
				dblX3[i] = dblX2[i] * dataX[i];
				dblX4[i] = dblX3[i] * dataX[i];
				// Every y must be positive; 0 gives negative infinity and a negative value gives
				// NaN.
				dblLnY[i] = Math.Log(dataY[i], Math.E);
				dblXLnY[i] = dataX[i] * dblLnY[i];
				dblX2LnY[i] = dblX2[i] * dblLnY[i];
			}
			double dblSumX = dataX.Sum();
			double dblSumX2 = dblX2.Sum();
			double dblSumX3 = dblX3.Sum();
			double dblSumX4 = dblX4.Sum();
			double dblSumLnY = dblLnY.Sum();
			double dblSumXLnY = dblXLnY.Sum();
			double dblSumX2LnY = dblX2LnY.Sum();
			// Normal equations for (a, b, c): each row multiplies the model by x², x or 1 and sums
			// over the points.
			DenseMatrix denseMatrix = DenseMatrix.OfArray(new double[,]
			{
				{
					dblSumX4,
					dblSumX3,
					dblSumX2
				},
				{
					dblSumX3,
					dblSumX2,
					dblSumX
				},
				{
					dblSumX2,
					dblSumX,
					len
				}
			});
			DenseVector denseVector = new DenseVector(new double[]
			{
				dblSumX2LnY,
				dblSumXLnY,
				dblSumLnY
			});
			double[] dblCoef = denseMatrix.LU().Solve(denseVector).ToArray();
			// E.g. y = exp(-(x-2)²) gives ln y = -x²+4x-4, so a = -1, b = 4 and the result is 2.
			return -dblCoef[1] / (2.0 * dblCoef[0]);
		}

		/// <summary>
		/// Picks m_nGaussCount consecutive rows around the maximum of column ncol and writes their
		/// row numbers and values into that column of the outputs.
		/// </summary>
		public void FindGaussData(ref float[,] data_outX, ref float[,] data_outY, float[,] data_in, int ncol)
		{
			int nMaxRow = 0;
			float fMax = data_in[0, ncol];
			for (int i = 1; i < ParamManager.m_nImageHeight; i++)
			{
				if (data_in[i, ncol] > fMax)
				{
					fMax = data_in[i, ncol];
					nMaxRow = i;
				}
			}
			// Windows are clamped to the image, e.g. height 512 and count 7 give rows 0..6 for a
			// peak at row 1, 505..511 for row 510 and 97..103 for row 100.
			if (nMaxRow < ParamManager.m_nGaussCount / 2)
			{
				for (int i = 0; i < ParamManager.m_nGaussCount; i++)
				{
					// Adding 3.3 undoes the offset subtracted during decoding, so the fit sees the
					// scaled raw counts.
					data_outY[i, ncol] = data_in[i, ncol] + 3.3f;
					data_outX[i, ncol] = i;
				}
				return;
			}
			if (nMaxRow >= ParamManager.m_nImageHeight - ParamManager.m_nGaussCount / 2)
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
				data_outY[i, ncol] = data_in[i + nMaxRow - ParamManager.m_nGaussCount / 2, ncol] + 3.3f;
				data_outX[i, ncol] = i + nMaxRow - ParamManager.m_nGaussCount / 2;
			}
		}

		/// <summary>
		/// Copies image column m_nPeakPos[nchnum, ncol] into column ncol of data_out; a position at
		/// or beyond the width leaves that column unchanged.
		/// </summary>
		public void FindCalData(ref float[,] data_out, float[,] data_in, int ncol, int nchnum)
		{
			int nCol = ParamManager.m_nPeakPos[nchnum, ncol];
			if (nCol < ParamManager.m_nImageWidth)
			{
				for (int i = 0; i < ParamManager.m_nImageHeight; i++)
				{
					data_out[i, ncol] = data_in[i, nCol];
				}
			}
		}

		/// <summary>
		/// Same copy restricted to rows nstart up to nend, exclusive.
		/// </summary>
		public void FindCalData(ref float[,] data_out, float[,] data_in, int ncol, int nstart, int nend, int nchnum)
		{
			int nCol = ParamManager.m_nPeakPos[nchnum, ncol];
			if (nCol < ParamManager.m_nImageWidth)
			{
				for (int i = nstart; i < nend; i++)
				{
					data_out[i, ncol] = data_in[i, nCol];
				}
			}
		}

		/// <summary>
		/// -10 is the starting value, so an empty range or one with every value at or below -10
		/// returns -10.
		/// </summary>
		public float FindColMax(float[,] data_in, int ncol, int nrownum)
		{
			float fMax = -10f;
			for (int i = 0; i < nrownum; i++)
			{
				if (fMax < data_in[i, ncol])
				{
					fMax = data_in[i, ncol];
				}
			}
			return fMax;
		}

		/// <summary>
		/// Rows at or beyond the image height are skipped, so the upper bound may exceed it.
		/// </summary>
		public float FindColMax(float[,] data_in, int ncol, int nrownum1, int nrownum2)
		{
			float fMax = -10f;
			for (int i = nrownum1; i < nrownum2; i++)
			{
				if (i < ParamManager.m_nImageHeight && fMax < data_in[i, ncol])
				{
					fMax = data_in[i, ncol];
				}
			}
			return fMax;
		}

		/// <summary>
		/// npos changes only when a larger value is found, so callers must initialize it; ties keep
		/// the first row.
		/// </summary>
		public float FindColMax(float[,] data_in, int ncol, int nrownum1, int nrownum2, ref int npos)
		{
			float fMax = -10f;
			for (int i = nrownum1; i < nrownum2; i++)
			{
				if (i < ParamManager.m_nImageHeight && fMax < data_in[i, ncol])
				{
					fMax = data_in[i, ncol];
					npos = i;
				}
			}
			return fMax;
		}
	}
}
