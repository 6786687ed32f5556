/*
 * Runs an edge service that moves data between tags and an external device through user callbacks
 * and an assembly loaded at run time. InitService sets up the API with MsgHandler as its message
 * handler, reads properties into STATE, creates per-thread tags and loads the assembly. It then
 * calls the init callback and starts one input worker per InThreadNum, one output worker per
 * OutThreadNum, a cyclic task and a connection-check task. Each worker waits on its own
 * SemaphoreSlim; KickInput and KickOutput release these from the cyclic task or command 104. Each
 * pass dispatches by ProcMode to a read or write routine that ends in fnUpdateIdc. All tasks share
 * STATE, and Release cancels and wakes the tasks at shutdown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using eWrap;
using ExtCommon;
using RTedge;

namespace EdgeCode
{
	public class edgeCode
	{
		//デリゲート
		public delegate void CallbackMainClose();

		//EG-APIインスタンスを作る
		public RTedge.edge_API EGAPI;

		//自サービス内で使用するステータスデータをまとめたクラスのインスタンスを作る
		public ExtCommon.MYSTATE STATE;
		//EdgeConnect Ver3 での定数数値をまとめたクラスのインスタンスを作る（編集不可）
		public ExtCommon.EDGECONST EGCONST;
		//EGFW EGFWDESC情報
		public EgFWdesc mEgFwDesc;

		/// <summary>
		/// Set in InitService from fnGetApiName and passed to the init callback.
		/// </summary>
		public string HiApiName = "";

		/// <summary>
		/// Token sources for the cyclic task and the connection-check task; Release cancels them
		/// and sets them to null.
		/// </summary>
		private CancellationTokenSource mThreadAutoTS = null;
		private CancellationTokenSource mConnectChkTS = null;

		// デリゲート インスタンス
		public CallbackMainClose mInstMainClose;

		// ユーザーコールバック
		private EgFwCBs.p_funcINIT m_cbInit = null;
		/// <summary>
		/// The delegates are filled by AddUserFunc and invoked without null checks, so AddUserFunc
		/// must run before InitService; a missing init callback throws there and InitService
		/// returns -1.
		/// </summary>
		private EgFwCBs.p_funcOPEN m_cbOpen = null;
		private EgFwCBs.p_funcCLOSE m_cbClose = null;
		private EgFwCBs.p_funcREAD m_cbRead = null;
		private EgFwCBs.p_funcREADEX m_cbReadEx = null;
		private EgFwCBs.p_funcREADEXALL m_cbReadExAll = null;
		private EgFwCBs.p_funcWRITE m_cbWrite = null;
		private EgFwCBs.p_funcWRITEEX m_cbWriteEx = null;
		private EgFwCBs.p_funcWRITEEXALL m_cbWriteExAll = null;
		/// <summary>
		/// m_cbConnectChk and m_cbReConnect are not set by AddUserFunc; InitService takes them from
		/// mEgFwDesc only after the init callback returns 0.
		/// </summary>
		private EgFwCBs.p_funcConnectChk m_cbConnectChk = null;
		private EgFwCBs.p_funcReConnect m_cbReConnect = null;
		private EgFwCBs.p_funcMSGHandler m_cbMSGHandler = null;

		/// <summary>
		/// Serializes MsgHandler against the init-status hand-off at the end of InitService.
		/// </summary>
		private object WMLOCK = new object();

		//コンストラクター
		public edgeCode()
		{
			//EG-APIインスタンスを生成
			EGAPI = new RTedge.edge_API();

			//ステータスデータを作成
			STATE = new ExtCommon.MYSTATE();

			//EdgeConnect Ver3のタグ名定数をまとめたクラスを作成
			EGCONST = new ExtCommon.EDGECONST();

			//EGFW EGFWDESC情報
			mEgFwDesc = new EgFWdesc();
		}

		//サービス終了時など準備した全てのタスクを破棄して処理を中断する
		public void Release()
		{
			try
			{
				// === スレッドをキャンセル ===
				foreach (IO_TRDINFO trd in mEgFwDesc.ThreadInTbl)
				{
					// Tokens are cancelled but not disposed. Workers blocked on their semaphore
					// notice cancellation when woken, which the release below does.
					if (trd.threadCTS != null)
					{
						trd.threadCTS.Cancel();
						trd.threadCTS = null;
					}
				}
				foreach (IO_TRDINFO trd in mEgFwDesc.ThreadOutTbl)
				{
					if (trd.threadCTS != null)
					{
						trd.threadCTS.Cancel();
						trd.threadCTS = null;
					}
				}

				// The cyclic and connection-check loops test their token once per iteration, so
				// they end after their current sleep.
				if (mThreadAutoTS != null)
				{
					mThreadAutoTS.Cancel();
					mThreadAutoTS = null;
				}

				if (mConnectChkTS != null)
				{
					mConnectChkTS.Cancel();
					mConnectChkTS = null;
				}

				// === セマフォ解放 ===
				for (int i = 0; i < mEgFwDesc.ThreadInTbl.Count; i++)
				{
					// Each semaphore is released once after cancellation, so a waiting worker wakes
					// and ends, then disposed; a later kick may hit ObjectDisposedException.
					if (mEgFwDesc.ThreadInTbl[i].hTrigSem != null)
					{
						try { mEgFwDesc.ThreadInTbl[i].hTrigSem.Release(); } catch (SemaphoreFullException) { }
						mEgFwDesc.ThreadInTbl[i].hTrigSem.Dispose();
					}
				}
				for (int i = 0; i < mEgFwDesc.ThreadOutTbl.Count; i++)
				{
					if (mEgFwDesc.ThreadOutTbl[i].hTrigSem != null)
					{
						try { mEgFwDesc.ThreadOutTbl[i].hTrigSem.Release(); } catch (SemaphoreFullException) { }
						mEgFwDesc.ThreadOutTbl[i].hTrigSem.Dispose();
					}
				}



			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
			}
		}

		/// <summary>
		/// Looks up a public method by name on the loaded type and stores it in Func. Returns false
		/// without touching Func when no instance or type exists, and sets Func to null and logs
		/// the DLL path when the method is missing.
		/// </summary>
		private bool fnClsGetMethod(ref MethodInfo Func, string stFuncName)
		{
			if (mEgFwDesc.dyClass == null) return false;

			if (mEgFwDesc.ClassType == null) return false;

			Func = mEgFwDesc.ClassType.GetMethod(stFuncName);
			if (null == Func)
			{
				LOG(edge_FW.EG_LOG_ERR, "DLL " + stFuncName + " Function Load Fiald [" + mEgFwDesc.stDLLPath + "]\n");
				return false;
			}

			return true;
		}

		//外部ライブラリのファイルをロードし、dllで定義された部分で必要な設定を行う
		//ロード、設定に成功すればtrueを、失敗すればfalseを返す
		public bool fnLoadLibrary()
		{
			try
			{
				// LOAD DLL CHK
				if (0 >= mEgFwDesc.stDLLPath.Length)
				{
					LOG(edge_FW.EG_LOG_ERR, "No dll path specified.");
					return false;
				}

				mEgFwDesc.hDllLib = Assembly.LoadFrom(mEgFwDesc.stDLLPath);
				if (null == mEgFwDesc.hDllLib)
				{
					LOG(edge_FW.EG_LOG_ERR, "Failed to load library.[" + mEgFwDesc.stDLLPath + "]");
					return false;
				}

				// The type name is fixed; if the assembly lacks it, the method returns false
				// without a log.
				var typeLoadClass = mEgFwDesc.hDllLib.GetType("eWrap.HiApiCall");
				if (null != typeLoadClass)
				{
					mEgFwDesc.ClassType = typeLoadClass;

					// The instance is created with its default constructor. Later calls go through
					// dyClass by dynamic dispatch.
					mEgFwDesc.dyClass = Activator.CreateInstance(mEgFwDesc.ClassType);
					if (null == mEgFwDesc.dyClass)
					{
						LOG(edge_FW.EG_LOG_ERR, "Failed to load class.[eWrap.HiApiCall]");
						return false;
					}

					// HiClassInit is called as soon as it is found, with EGAPI and
					// OutputDifferentFlag, so GetProperty must already have run for the flag to
					// hold its configured value.
					if (!fnClsGetMethod(ref mEgFwDesc.DLLHiClassInit, "HiClassInit")) return false;
					mEgFwDesc.dyClass.HiClassInit(EGAPI, STATE.OutputDifferentFlag);

					// These nine methods are only looked up and stored; if any one is missing, the
					// whole load fails.
					if (!fnClsGetMethod(ref mEgFwDesc.DLLHiInit, "HiInit")) return false;
					if (!fnClsGetMethod(ref mEgFwDesc.DLLHiOpen, "HiOpen")) return false;
					if (!fnClsGetMethod(ref mEgFwDesc.DLLHiClose, "HiClose")) return false;
					if (!fnClsGetMethod(ref mEgFwDesc.DLLHiRead, "HiRead")) return false;
					if (!fnClsGetMethod(ref mEgFwDesc.DLLHiWrite, "HiWrite")) return false;

					if (!fnClsGetMethod(ref mEgFwDesc.DLLHiReadEx, "HiReadEx")) return false;
					if (!fnClsGetMethod(ref mEgFwDesc.DLLHiWriteEx, "HiWriteEx")) return false;

					if (!fnClsGetMethod(ref mEgFwDesc.DLLHiReConnect, "HiReConnect")) return false;
					if (!fnClsGetMethod(ref mEgFwDesc.DLLHiConnectChk, "HiConnectChk")) return false;
				}
				else
				{
					return false;
				}

				return true;
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
				return false;
			}
		}

		//メッセージハンドラ（受信したコマンドに対する処理を行う）
		public int MsgHandler(string senderName, int messNo, byte[] paramArray)
		{
			// The user handler runs first, inside the lock. Commands 102, 103, and 101 when no
			// close delegate exists then overwrite its status. For example, a user status of 5 on
			// command 103 becomes PauseService's 0, while on 104 or any other number the 5 is
			// returned.
			int status = 0;
			try
			{
				status = 0;
				lock (WMLOCK)
				{
					if (m_cbMSGHandler != null)
					{
						status = m_cbMSGHandler(senderName, messNo, paramArray);
					}

					switch (messNo)
					{
						case 102: //EG-Controlの開始コマンド

							// Once init has ended, the service starts at once; before that,
							// INITRUN is recorded so that InitService starts it when init
							// finishes.
							if (STATE.CheckInitEnd())
							{
								status = StartService();
							}
							else
							{
								STATE.SetInitStatus(EDGECONST.INIT_STS_INITRUN);
							}
							break;

						case 101: //EG-Controlの終了コマンド

							// A registered close delegate takes precedence; KillService runs only
							// when none is set.
							if (mInstMainClose != null)
							{
								mInstMainClose();
							}
							else
							{
								status = KillService();
							}
							break;

						case 103: //EG-Controlの一時停止、再開コマンド

							status = PauseService();
							break;

						case 104: //EG-Controlのがトリガータグ書き込みコマンド
							// In semi-auto mode only output is kicked, because the cyclic task
							// already kicks input in that mode; manual and auto kick both.
							switch (STATE.Mode)
							{
								case EDGECONST.MODE_AUTO:
									KickInput();
									KickOutput();
									break;
								case EDGECONST.MODE_SEMIAUTO:
									KickOutput();
									break;
								case EDGECONST.MODE_MANUAL:
									KickInput();
									KickOutput();
									break;
							}
							break;

						default: //その他のコマンドは受信してもなにもしない

							break;
					}
				}

				return status;

			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
				// Any exception, including one from the user handler, makes the command return -1.
				return -1;
			}
		}

		//コネクション確立タスク
		public async void ThreadConnectChk(CancellationToken cancelToken)
		{
			// As an async void method, it returns to the caller at the first await, while the loop
			// runs on a pool thread. An exception inside the loop is logged and ends the loop for
			// good.
			try
			{
				// Declared outside the loop, so the status left by one check is what the next
				// check receives.
				uint dwStatus = 0;
				await Task.Run(() =>
				{
					try
					{
						while (!cancelToken.IsCancellationRequested)
						{
							if (STATE.Run == true)
							{
								if (m_cbConnectChk != null)
								{
									// Polls only while Run is set; a result that differs from
									// STATE.Connect rewrites both connection tags, and an equal
									// result writes nothing.
									bool boConnect = m_cbConnectChk(ref dwStatus, STATE.Timeout);
									if (STATE.Connect != boConnect) { fnTagWriteDrvConnect(boConnect, dwStatus); }
								}
							}

							// ConnectChkCycle is in milliseconds; 0 only yields the time slice
							// between checks.
							Thread.Sleep((int)STATE.ConnectChkCycle);
						}
					}
					catch (Exception ex)
					{
						LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
					}
				});
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
			}
		}

		//周期実行タスク
		public async void ThreadAutoCycle(CancellationToken cancelToken)
		{
			try
			{
				await Task.Run(() =>
				{
					try
					{
						// Decides when to kick the workers. With IntervalCycle 0, it kicks on
						// every cycle while running and connected. With IntervalCycle above 0, it
						// kicks only once after Run and Connect become true, because the workers
						// then re-trigger themselves. For example, with Cycle 100 and
						// IntervalCycle 500, one kick follows connection, and each worker then
						// runs every 500 ms plus its pass time.
						bool boFirst = true;
						while (!cancelToken.IsCancellationRequested)
						{
							// The live counter advances on every cycle, whether or not the service
							// runs or is connected.
							fnTagWriteLive();

							if (STATE.Run == true)
							{
								if (STATE.Connect == true)
								{
									if ((STATE.IntervalCycle == 0) || (boFirst == true))
									{
										boFirst = false;
										// Auto kicks input and output, semi-auto kicks only input
										// (output waits for command 104), and manual kicks
										// neither.
										switch (STATE.Mode)
										{
											case EDGECONST.MODE_AUTO:
												KickInput();
												KickOutput();
												break;
											case EDGECONST.MODE_SEMIAUTO:
												KickInput();
												break;
											case EDGECONST.MODE_MANUAL:
												break;
										}
									}
								}
								else
								{
									// Losing the connection or pausing re-arms boFirst, so the
									// next connected, running cycle kicks again.
									boFirst = true;
								}
							}
							else
							{
								boFirst = true;
							}

							Thread.Sleep((int)STATE.Cycle);
						}
					}
					catch (Exception ex)
					{
						LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
					}
				});
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
			}
		}

		//inサービスメイン 
		public void fnInServiceProc(IO_TRDINFO trdInfo)
		{
			try
			{

				// An unknown ProcMode does nothing, and the pass counter is not advanced, since
				// each routine advances its own counter.
				switch (STATE.ProcMode)
				{
					case EDGECONST.PROC_MODE_OBJECT:
						{
							fnInServiceProcObject(trdInfo);
							break;
						}
					case EDGECONST.PROC_MODE_VALUE:
						{
							fnInServiceProcValue(trdInfo);
							break;
						}
					case EDGECONST.PROC_MODE_OBJECTS:
						{
							fnInServiceProcObjects(trdInfo);
							break;
						}
				}

			}
			catch (Exception ex)
			{

				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
			}
		}

		// 外部機器のデータ読み込み処理 Object型
		public void fnInServiceProcObject(IO_TRDINFO trdInfo)
		{
			try
			{
				int status = 0;
				int PortIndex = 0;
				uint dwErrorStatus = 0;

				// The stopwatch wraps the whole pass; Stop receives trdInfo, and the per-thread
				// time tags are held there.
				EgStopwatch sw = new EgStopwatch(EGAPI, STATE);
				sw.Start();

				// The pass counter is incremented and written before any device I/O, so it also
				// counts passes that fail.
				EGAPI.EgTagWriteByEntry(trdInfo.pEntryThreadCnt, ++trdInfo.uiOpeCnt);

				status = 0;
				// Ports are read one by one in sorted order. Statuses are ORed, so any error bit
				// from any port reaches fnUpdateIdc. The last-error tag is rewritten after each
				// port and ends with what the last call left.
				for (int i = 0; i < EGAPI.EGFW.tagRef_IN_IOPortList.Count; i++)
				{
					PortIndex = EGAPI.EGFW.tagRef_IN_IOPortList[i].Index;
					status |= m_cbReadEx(trdInfo.usID, EGAPI.EGFW.tagRef_IN_List, PortIndex, EGAPI.EGFW.tagRef_IN_IOPortList, i, STATE.Timeout, ref dwErrorStatus);
					fnTagWriteInThreadLastErr(trdInfo.usID, dwErrorStatus);
				}

				fnUpdateIdc(trdInfo, status, EDGECONST.PROC_IO_MODE_IN);

				sw.Stop(trdInfo);
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
			}
		}

		// 外部機器のデータ読み込み処理 Objects型
		public void fnInServiceProcObjects(IO_TRDINFO trdInfo)
		{
			try
			{
				int status = 0;
				uint dwErrorStatus = 0;

				EgStopwatch sw = new EgStopwatch(EGAPI, STATE);
				sw.Start();

				EGAPI.EgTagWriteByEntry(trdInfo.pEntryThreadCnt, ++trdInfo.uiOpeCnt);

				// A single callback receives the whole tag and port lists; its status and error go
				// directly to the tags.
				status = m_cbReadExAll(trdInfo.usID, EGAPI.EGFW.tagRef_IN_List, EGAPI.EGFW.tagRef_IN_IOPortList, STATE.Timeout, ref dwErrorStatus);
				fnTagWriteInThreadLastErr(trdInfo.usID, dwErrorStatus);

				fnUpdateIdc(trdInfo, status, EDGECONST.PROC_IO_MODE_IN);
				sw.Stop(trdInfo);
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
			}
		}

		// 外部機器のデータ読み込み処理 Value型
		public void fnInServiceProcValue(IO_TRDINFO trdInfo)
		{
			// This routine has no try block, so an exception goes to the catch in fnInServiceProc,
			// skipping fnUpdateIdc and the stopwatch stop.
			int status = 0;
			int bit_status = 0;
			int PortIndex = 0;
			uint dwErrorStatus = 0;

			EgStopwatch sw = new EgStopwatch(EGAPI, STATE);
			sw.Start();

			EGAPI.EgTagWriteByEntry(trdInfo.pEntryThreadCnt, ++trdInfo.uiOpeCnt);

			status = 0;
			for (int i = 0; i < EGAPI.EGFW.tagRef_IN_IOPortList.Count; i++)
			{
				// A fresh 8-byte buffer for each port entry, which the read callback fills by
				// reference.
				byte[] woVal = new Byte[8];
				PortIndex = EGAPI.EGFW.tagRef_IN_IOPortList[i].Index;

				// Bit ports read 1 byte, or 2 when MaxBit exceeds 7; for example, MaxBit 10 gives
				// bit_size 2.
				if (EGAPI.EGFW.tagRef_IN_IOPortList[i].BitUse > 0)
				{
					int bit_size = 1;
					if (EGAPI.EGFW.tagRef_IN_IOPortList[i].MaxBit > 7)
					{
						bit_size = 2;
					}
					bit_status = m_cbRead(trdInfo.usID, EGAPI.EGFW.tagRef_IN_List[PortIndex], ref woVal, bit_size, bit_size, EGAPI.EGFW.tagRef_IN_IOPortList[i], STATE.Timeout, ref dwErrorStatus);

					fnTagWriteInThreadLastErr(trdInfo.usID, dwErrorStatus);
					if (bit_status == 0)
					{
						// Walks the run of following ports that share this Offset and writes each
						// bit to its own tag from the one buffer, advancing i so the outer loop
						// resumes after the run. For example, ports at offset 4 with BitPos 0, 3
						// and 9 need one 2-byte read and three tag writes. On a failed read, the
						// run is not skipped, and the outer loop reads again for the next port at
						// that offset.
						while (true)
						{
							object bit_value = 0;

							// With the 8-byte buffer, fnGetBitData takes the first two bytes as a
							// UInt16.
							fnGetBitData(ref bit_value, woVal, EGAPI.EGFW.tagRef_IN_IOPortList[i].BitPos);
							EGAPI.EgTagWriteByEntry(EGAPI.EGFW.tagRef_IN_List[PortIndex].Entry, bit_value);

							if (fnIsContinuousData(i, EGAPI.EGFW.tagRef_IN_IOPortList.Count, EGAPI.EGFW.tagRef_IN_IOPortList) == false)
							{
								break;
							}
							i++;
							PortIndex = EGAPI.EGFW.tagRef_IN_IOPortList[i].Index;
						}
					}

					status |= bit_status;
				}
				else
				{
					// Word ports read Size bytes into the buffer, and on success the whole buffer
					// is written to the tag.
					bit_status = m_cbRead(trdInfo.usID, EGAPI.EGFW.tagRef_IN_List[PortIndex], ref woVal, EGAPI.EGFW.tagRef_IN_List[PortIndex].Size, EGAPI.EGFW.tagRef_IN_List[PortIndex].Size, EGAPI.EGFW.tagRef_IN_IOPortList[i], STATE.Timeout, ref dwErrorStatus);
					fnTagWriteInThreadLastErr(trdInfo.usID, dwErrorStatus);
					if (bit_status == 0)
					{
						EGAPI.EgTagWriteByEntry(EGAPI.EGFW.tagRef_IN_List[PortIndex].Entry, woVal);
					}
					status |= bit_status;
				}
			}

			fnUpdateIdc(trdInfo, status, EDGECONST.PROC_IO_MODE_IN);
			sw.Stop(trdInfo);
		}

		//outサービスメイン
		public void fnOutServiceProc(IO_TRDINFO trdInfo)
		{
			try
			{
				switch (STATE.ProcMode)
				{
					case EDGECONST.PROC_MODE_OBJECT:
						{
							fnOutServiceProcObject(trdInfo);
							break;
						}
					case EDGECONST.PROC_MODE_VALUE:
						{
							fnOutServiceProcValue(trdInfo);
							break;
						}
					case EDGECONST.PROC_MODE_OBJECTS:
						{
							fnOutServiceProcObjects(trdInfo);
							break;
						}
				}
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
			}
		}

		// 外部機器のデータ書き込み処理 Objects型
		public void fnOutServiceProcObjects(IO_TRDINFO trdInfo)
		{
			try
			{

				int status = 0;
				uint dwErrorStatus = 0;
				EgStopwatch sw = new EgStopwatch(EGAPI, STATE);
				sw.Start();

				EGAPI.EgTagWriteByEntry(trdInfo.pEntryThreadCnt, ++trdInfo.uiOpeCnt);
				// The whole output list goes to one callback; ORing into the zeroed status equals
				// a plain assignment.
				status |= m_cbWriteExAll(trdInfo.usID, EGAPI.EGFW.tagRef_OUT_List, EGAPI.EGFW.tagRef_OUT_IOPortList, STATE.Timeout, ref dwErrorStatus);
				fnTagWriteOutThreadLastErr(trdInfo.usID, dwErrorStatus);
				fnUpdateIdc(trdInfo, status, EDGECONST.PROC_IO_MODE_OUT);

				sw.Stop(trdInfo);
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
			}
		}

		// 外部機器のデータ書き込み処理 Object型
		public void fnOutServiceProcObject(IO_TRDINFO trdInfo)
		{
			try
			{
				int status = 0;
				int PortIndex = 0;
				uint dwErrorStatus = 0;
				EgStopwatch sw = new EgStopwatch(EGAPI, STATE);
				sw.Start();

				EGAPI.EgTagWriteByEntry(trdInfo.pEntryThreadCnt, ++trdInfo.uiOpeCnt);

				status = 0;
				for (int i = 0; i < EGAPI.EGFW.tagRef_OUT_IOPortList.Count; i++)
				{
					PortIndex = EGAPI.EGFW.tagRef_OUT_IOPortList[i].Index;
					// Same per-port scheme as the Object input routine, with the write callback
					// and the output lists.
					status |= m_cbWriteEx(trdInfo.usID, EGAPI.EGFW.tagRef_OUT_List, PortIndex, EGAPI.EGFW.tagRef_OUT_IOPortList, i, STATE.Timeout, ref dwErrorStatus);
					fnTagWriteOutThreadLastErr(trdInfo.usID, dwErrorStatus);
				}

				fnUpdateIdc(trdInfo, status, EDGECONST.PROC_IO_MODE_OUT);
				sw.Stop(trdInfo);
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
			}
		}

		// 外部機器のデータ書き込み処理 Value型
		public void fnOutServiceProcValue(IO_TRDINFO trdInfo)
		{
			EgStopwatch sw = new EgStopwatch(EGAPI, STATE);
			int status = 0, bit_status = 0;
			int bit_size = 1;
			int PortIndex = 0;
			uint dwErrorStatus = 0;
			sw.Start();

			EGAPI.EgTagWriteByEntry(trdInfo.pEntryThreadCnt, ++trdInfo.uiOpeCnt);

			status = 0;
			for (int i = 0; i < EGAPI.EGFW.tagRef_OUT_IOPortList.Count; i++)
			{
				byte[] woVal = new Byte[8];
				PortIndex = EGAPI.EGFW.tagRef_OUT_IOPortList[i].Index;

				// Bit outputs do read, modify, write. The device word is read through m_cbRead,
				// each port in the same-offset run sets or clears its bit from its tag, and one
				// write sends the result.
				if (EGAPI.EGFW.tagRef_OUT_IOPortList[i].BitUse > 0)
				{
					bit_size = 1;
					if (EGAPI.EGFW.tagRef_OUT_IOPortList[i].MaxBit > 7)
					{
						bit_size = 2;
					}

					bit_status = m_cbRead(trdInfo.usID, EGAPI.EGFW.tagRef_OUT_List[PortIndex], ref woVal, bit_size, bit_size, EGAPI.EGFW.tagRef_OUT_IOPortList[i], STATE.Timeout, ref dwErrorStatus);

					fnTagWriteOutThreadLastErr(trdInfo.usID, dwErrorStatus);
					if (bit_status == 0)
					{
						while (true)
						{
							object bit_value = new Object();
							bit_status = 0;
							// A tag read failure ends the run early; the write below still runs
							// with the bits set so far, and bit_status is then ORed into status.
							bit_status = EGAPI.EgTagReadByEntry(EGAPI.EGFW.tagRef_OUT_List[PortIndex].Entry, ref bit_value, false);
							if (bit_status != 0)
							{
								break;
							}
							// fnSetBitData replaces woVal with a 4-byte array from the int value.
							// A rejected bit becomes a fatal status, which makes fnUpdateIdc raise
							// the error tag and try to reconnect.
							if (fnSetBitData(ref woVal, bit_size, bit_value, EGAPI.EGFW.tagRef_OUT_IOPortList[i].BitPos) == false)
							{
								bit_status = EDGECONST.CB_STS_FATALERR;
								break;
							}
							if (fnIsContinuousData(i, EGAPI.EGFW.tagRef_OUT_IOPortList.Count, EGAPI.EGFW.tagRef_OUT_IOPortList) == false)
							{
								break;
							}
							i++;
							PortIndex = EGAPI.EGFW.tagRef_OUT_IOPortList[i].Index;
						}

						// The write goes out when OutputDifferentFlag is 0 or when woVal differs
						// from the last value sent. OldVal is then updated.
						if ((STATE.OutputDifferentFlag == 0) || !eWrapCls.fnIsEqualObj(woVal, EGAPI.EGFW.tagRef_OUT_List[PortIndex].OldVal))
						{
							// PortIndex and i point at the last port of the run here, so that
							// port's entry supplies OldVal and receives the write.
							status |= m_cbWrite(trdInfo.usID, EGAPI.EGFW.tagRef_OUT_List[PortIndex], woVal, bit_size, EGAPI.EGFW.tagRef_OUT_IOPortList[i], STATE.Timeout, ref dwErrorStatus);
							fnTagWriteOutThreadLastErr(trdInfo.usID, dwErrorStatus);
							EGAPI.EGFW.tagRef_OUT_List[PortIndex].OldVal = woVal;
						}
					}
					status |= bit_status;
				}
				else
				{
					// Word outputs take the tag value as a byte array and always write Size bytes,
					// with no OldVal check. A tag read failure skips the write and leaves status
					// unchanged.
					object woObjVal = woVal;
					bit_status = EGAPI.EgTagReadByEntry(EGAPI.EGFW.tagRef_OUT_List[PortIndex].Entry, ref woObjVal, true);
					if (bit_status == 0)
					{
						woVal = (byte[])woObjVal;
						status |= m_cbWrite(trdInfo.usID, EGAPI.EGFW.tagRef_OUT_List[PortIndex], woVal, EGAPI.EGFW.tagRef_OUT_List[PortIndex].Size, EGAPI.EGFW.tagRef_OUT_IOPortList[i], STATE.Timeout, ref dwErrorStatus);
						fnTagWriteOutThreadLastErr(trdInfo.usID, dwErrorStatus);
					}
				}
			}

			fnUpdateIdc(trdInfo, status, EDGECONST.PROC_IO_MODE_OUT);
			sw.Stop(trdInfo);
		}

		/// <summary>
		/// Because statuses are ORed per pass, one fatal port makes the whole pass fatal.
		/// </summary>
		public void fnUpdateIdc(IO_TRDINFO trdInfo, int cbRet, int ioMode)
		{
			try
			{
				uint dwErrorStatus = 0;

				// Only when all FATALERR bits are present does this branch set the error tag and
				// call the reconnect callback; a reconnect result of 0 clears the error again.
				if ((cbRet & EDGECONST.CB_STS_FATALERR) == EDGECONST.CB_STS_FATALERR)
				{
					fnTagWriteError(true);
					if (m_cbReConnect != null)
					{
						if (0 == m_cbReConnect(ref dwErrorStatus, STATE.Timeout))
						{
							fnTagWriteError(false);
						}
					}
				}
				else if (cbRet == 0)
				{
					if (ioMode == EDGECONST.PROC_IO_MODE_IN)
					{
						fnTagWriteInThreadLastErr(trdInfo.usID, 0);
					}
					else
					{
						fnTagWriteOutThreadLastErr(trdInfo.usID, 0);
					}
				}
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
			}
		}

		public async void ThreadInService(CancellationToken cancelToken, IO_TRDINFO trdInfo)
		{
			try
			{
				// Stops this worker and raises the error tag when IN tags exist but have no I/O
				// ports; with no IN tags, the check is skipped.
				if (EGAPI.EGFW.tagRef_IN_List.Count > 0)
				{
					if (EGAPI.EGFW.tagRef_IN_IOPortList == null || EGAPI.EGFW.tagRef_IN_IOPortList.Count == 0)
					{
						LOG(edge_FW.EG_LOG_ERR, "Stop IN Service. Because TagRef(TagRefs_IN) edge I/O Port is NULL.\n");
						fnTagWriteError(true);
						return;
					}
				}

				// Sorting by Offset and then BitPos puts the bits of one offset next to each
				// other, which the grouping in the Value routines needs. Every input worker sorts
				// the same shared list when it starts.
				EGAPI.EGFW.tagRef_IN_IOPortList.Sort(CompareAddressAsc);

				await Task.Run(async () =>
				{
					while (true)
					{
						// The semaphore starts at 1, so each worker runs one pass as soon as it
						// waits. Kicks and self re-releases allow at most one pending trigger: a
						// Release on a full semaphore throws, and KickInput and the worker's own
						// re-release drop it, since the pending trigger runs the next pass.
						await trdInfo.hTrigSem.WaitAsync();

						// Cancellation is checked only after a wake-up; Release wakes a waiting
						// worker for it.
						if (cancelToken.IsCancellationRequested)
						{
							break;
						}

						// While disconnected, a wake-up is consumed without a pass and without a
						// re-release, so the worker idles until the next kick.
						if (STATE.Connect == true)
						{
							fnInServiceProc(trdInfo);

							// With IntervalCycle above 0, the worker triggers itself after each
							// pass, whatever Run is, and runs continuously at that spacing while
							// connected.
							if (STATE.IntervalCycle > 0)
							{
								Thread.Sleep((int)STATE.IntervalCycle);
								try { trdInfo.hTrigSem.Release(); } catch (SemaphoreFullException) { }
							}
						}
					}
				});

			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
			}
		}

		//外部機器への書き込みサービスタスク
		public async void ThreadOutService(CancellationToken cancelToken, IO_TRDINFO trdInfo)
		{
			try
			{
				if (EGAPI.EGFW.tagRef_OUT_List.Count > 0)
				{
					// Same start-up rules as ThreadInService, applied to the output lists and
					// semaphores.
					if (EGAPI.EGFW.tagRef_OUT_IOPortList == null || EGAPI.EGFW.tagRef_OUT_IOPortList.Count == 0)
					{
						LOG(edge_FW.EG_LOG_ERR, "Stop OUT Service. Because TagRef(TagRefs_OUT) edge I/O Port is NULL.\n");
						fnTagWriteError(true);
						return;
					}
				}

				EGAPI.EGFW.tagRef_OUT_IOPortList.Sort(CompareAddressAsc);

				await Task.Run(async () =>
				{
					while (true)
					{
						await trdInfo.hTrigSem.WaitAsync();

						if (cancelToken.IsCancellationRequested)
						{
							break;
						}

						if (STATE.Connect == true)
						{
							fnOutServiceProc(trdInfo);
							if (STATE.IntervalCycle > 0)
							{
								Thread.Sleep((int)STATE.IntervalCycle);
								try { trdInfo.hTrigSem.Release(); } catch (SemaphoreFullException) { }
							}
						}
					}
				});
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
			}
		}

		public void KickInput()
		{
			try
			{
				// A thread whose trigger is still pending (a full semaphore) keeps it, and the
				// threads after it are kicked all the same.
				for (int i = 0; i < mEgFwDesc.ThreadInTbl.Count; i++)
				{
					try { mEgFwDesc.ThreadInTbl[i].hTrigSem.Release(); } catch (SemaphoreFullException) { }
				}
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
			}
		}

		public void KickOutput()
		{
			try
			{
				// Same pending-trigger rule as KickInput, applied to the output workers.
				for (int i = 0; i < mEgFwDesc.ThreadOutTbl.Count; i++)
				{
					try { mEgFwDesc.ThreadOutTbl[i].hTrigSem.Release(); } catch (SemaphoreFullException) { }
				}
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
			}
		}

		//サービス起動時のタグ作成を行う。
		//スレッドごとの処理回数・処理時間・エラーのタグと、外部装置との接続状態を通知するタグを作成する。
		public int CreateServiceTags()
		{
			try
			{
				// Creates five tags per input and per output thread, named from format strings
				// with a two-digit number (thread 3 gives "03"), plus the two connection tags.
				// Every creation is attempted, and the ORed status is nonzero if any one fails.
				int status = 0;
				string sNo;

				for (int i = 0; i < STATE.InThreadNum; i++)
				{
					sNo = i.ToString("D2");
					// The EG_ITEM_ arguments are the tag type codes passed to EgTagCreateEx.
					status |= EGAPI.EgTagCreateEx(String.Format(EGCONST.TAG_MYSERV_IN_CNT, sNo), edge_FW.EG_ITEM_UDINT, "", "");
					status |= EGAPI.EgTagCreateEx(String.Format(EGCONST.TAG_MYSERV_IN_TIME, sNo), edge_FW.EG_ITEM_REAL, "", "");
					status |= EGAPI.EgTagCreateEx(String.Format(EGCONST.TAG_MYSERV_IN_TIMEMIN, sNo), edge_FW.EG_ITEM_REAL, "", "");
					status |= EGAPI.EgTagCreateEx(String.Format(EGCONST.TAG_MYSERV_IN_TIMEMAX, sNo), edge_FW.EG_ITEM_REAL, "", "");
					status |= EGAPI.EgTagCreateEx(String.Format(EGCONST.TAG_MYSERV_IN_LASTERR, sNo), edge_FW.EG_ITEM_UDINT, "", "");
				}

				for (int i = 0; i < STATE.OutThreadNum; i++)
				{
					sNo = i.ToString("D2");
					status |= EGAPI.EgTagCreateEx(String.Format(EGCONST.TAG_MYSERV_OUT_CNT, sNo), edge_FW.EG_ITEM_UDINT, "", "");
					status |= EGAPI.EgTagCreateEx(String.Format(EGCONST.TAG_MYSERV_OUT_TIME, sNo), edge_FW.EG_ITEM_REAL, "", "");
					status |= EGAPI.EgTagCreateEx(String.Format(EGCONST.TAG_MYSERV_OUT_TIMEMIN, sNo), edge_FW.EG_ITEM_REAL, "", "");
					status |= EGAPI.EgTagCreateEx(String.Format(EGCONST.TAG_MYSERV_OUT_TIMEMAX, sNo), edge_FW.EG_ITEM_REAL, "", "");
					status |= EGAPI.EgTagCreateEx(String.Format(EGCONST.TAG_MYSERV_OUT_LASTERR, sNo), edge_FW.EG_ITEM_UDINT, "", "");
				}

				status |= EGAPI.EgTagCreateEx(EGCONST.TAG_MYSERV_DRV_CONNECT, edge_FW.EG_ITEM_BOOL, "", "");
				status |= EGAPI.EgTagCreateEx(EGCONST.TAG_MYSERV_DRV_CONNECT_LASTERR, edge_FW.EG_ITEM_UDINT, "", "");

				return status;
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
				return -1;
			}
		}

		/// <summary>
		/// Builds one input worker's record: a semaphore that starts with one pending trigger, its
		/// own token source, and the Entry handles of its five tags. The tags must already exist,
		/// which is why InitService creates them first.
		/// </summary>
		private IO_TRDINFO CreateInThreadInfo(ushort usID)
		{
			IO_TRDINFO trd = new IO_TRDINFO();

			trd.usID = usID;
			trd.hTrigSem = new SemaphoreSlim(1, 1);
			trd.threadCTS = new CancellationTokenSource();

			string sNo = usID.ToString("D2");
			object objEntry = new object();

			// Entry handles are fetched once here, so the workers write by entry instead of by tag
			// name on every pass.
			EGAPI.EgTagGetProperty(String.Format(EGCONST.TAG_MYSERV_IN_CNT, sNo), "Entry", ref objEntry);
			trd.pEntryThreadCnt = (IntPtr)objEntry;

			EGAPI.EgTagGetProperty(String.Format(EGCONST.TAG_MYSERV_IN_TIME, sNo), "Entry", ref objEntry);
			trd.pEntryThreadTime = (IntPtr)objEntry;

			EGAPI.EgTagGetProperty(String.Format(EGCONST.TAG_MYSERV_IN_TIMEMIN, sNo), "Entry", ref objEntry);
			trd.pEntryThreadTimeMin = (IntPtr)objEntry;

			EGAPI.EgTagGetProperty(String.Format(EGCONST.TAG_MYSERV_IN_TIMEMAX, sNo), "Entry", ref objEntry);
			trd.pEntryThreadTimeMax = (IntPtr)objEntry;

			EGAPI.EgTagGetProperty(String.Format(EGCONST.TAG_MYSERV_IN_LASTERR, sNo), "Entry", ref objEntry);
			trd.pEntryThreadLastErr = (IntPtr)objEntry;

			return trd;
		}

		private IO_TRDINFO CreateOutThreadInfo(ushort usID)
		{
			// Mirrors CreateInThreadInfo, using the output tag names.
			IO_TRDINFO trd = new IO_TRDINFO();

			trd.usID = usID;
			trd.hTrigSem = new SemaphoreSlim(1, 1);
			trd.threadCTS = new CancellationTokenSource();

			string sNo = usID.ToString("D2");
			object objEntry = new object();

			EGAPI.EgTagGetProperty(String.Format(EGCONST.TAG_MYSERV_OUT_CNT, sNo), "Entry", ref objEntry);
			trd.pEntryThreadCnt = (IntPtr)objEntry;

			EGAPI.EgTagGetProperty(String.Format(EGCONST.TAG_MYSERV_OUT_TIME, sNo), "Entry", ref objEntry);
			trd.pEntryThreadTime = (IntPtr)objEntry;

			EGAPI.EgTagGetProperty(String.Format(EGCONST.TAG_MYSERV_OUT_TIMEMIN, sNo), "Entry", ref objEntry);
			trd.pEntryThreadTimeMin = (IntPtr)objEntry;

			EGAPI.EgTagGetProperty(String.Format(EGCONST.TAG_MYSERV_OUT_TIMEMAX, sNo), "Entry", ref objEntry);
			trd.pEntryThreadTimeMax = (IntPtr)objEntry;

			EGAPI.EgTagGetProperty(String.Format(EGCONST.TAG_MYSERV_OUT_LASTERR, sNo), "Entry", ref objEntry);
			trd.pEntryThreadLastErr = (IntPtr)objEntry;

			return trd;
		}

		//インジケータタグの状態更新を行う
		//現在の状態をサービス用のインジケータタグに書き込みを行った結果（エラーの有無オン・オフ）を返す
		//failure  0 以外
		public int UpdateIndicator()
		{
			try
			{
				// Writes the four indicator tags from STATE; the ORed result is nonzero if any
				// write fails.
				int woSts = 0;

				woSts |= EGAPI.EgTagWrite(EGCONST.IND_MYSERV_STATUS, STATE.State);
				woSts |= EGAPI.EgTagWrite(EGCONST.IND_MYSERV_RUN, STATE.Run);
				woSts |= EGAPI.EgTagWrite(EGCONST.IND_MYSERV_LIVE, STATE.Live);
				woSts |= EGAPI.EgTagWrite(EGCONST.IND_MYSERV_ERROR, STATE.Error);
				return woSts;
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
				return -1;
			}
		}

		//サービス実行のためのプロパティを取得する
		//取得したプロパティ数値を STATE(ExtCommon.MYSTATE) インスタンスへ格納
		//プロパティ取得に失敗した場合はデフォルト値を代替プロパティとして設定する
		//エラーの有無 エラーあり = -1 / エラーなし= 0
		public int GetProperty()
		{
			try
			{
				// Each property falls back to a default when its read returns nonzero. The
				// unboxing casts need the exact boxed type; a mismatch throws, leaves the
				// remaining properties unchanged and returns -1.
				object objRet = new object();

				//サービスの周期実行モードを設定する
				if (EGAPI.EgTagRead(EGCONST.PROP_MYSERV_MODE, ref objRet, false) == 0)
				{
					STATE.Mode = (byte)objRet;
				}
				else
				{
					STATE.Mode = EDGECONST.DEFAULT_MODE;
				}
				LOG(edge_FW.EG_LOG_DBG, EGCONST.PROP_MYSERV_MODE + " " + STATE.Mode.ToString());

				if (EGAPI.EgTagRead(EGCONST.PROP_MYSERV_CYCLE, ref objRet, false) == 0)
				{
					STATE.Cycle = (uint)objRet;
				}
				else
				{
					STATE.Cycle = EDGECONST.DEFAULT_CYCLE;
				}
				LOG(edge_FW.EG_LOG_DBG, EGCONST.PROP_MYSERV_CYCLE + " " + STATE.Cycle.ToString());

				if (EGAPI.EgTagRead(EGCONST.PROP_MYSERV_INPRIO, ref objRet, false) == 0)
				{
					STATE.InPriority = (byte)objRet;
				}
				else
				{
					STATE.InPriority = EDGECONST.DEFAULT_INPRIO;
				}
				LOG(edge_FW.EG_LOG_DBG, EGCONST.PROP_MYSERV_INPRIO + " " + STATE.InPriority.ToString());

				if (EGAPI.EgTagRead(EGCONST.PROP_MYSERV_OUTPRIO, ref objRet, false) == 0)
				{
					STATE.OutPriority = (byte)objRet;
				}
				else
				{
					STATE.OutPriority = EDGECONST.DEFAULT_OUTPRIO;
				}
				LOG(edge_FW.EG_LOG_DBG, EGCONST.PROP_MYSERV_OUTPRIO + " " + STATE.OutPriority.ToString());

				if (EGAPI.EgTagRead(EGCONST.PROP_MYSERV_IN_TRDNUM, ref objRet, false) == 0)
				{
					STATE.InThreadNum = (byte)objRet;
				}
				else
				{
					STATE.InThreadNum = EDGECONST.DEFAULT_IO_THREAD;
				}
				LOG(edge_FW.EG_LOG_DBG, EGCONST.PROP_MYSERV_IN_TRDNUM + " " + STATE.InThreadNum.ToString());

				if (EGAPI.EgTagRead(EGCONST.PROP_MYSERV_OUT_TRDNUM, ref objRet, false) == 0)
				{
					STATE.OutThreadNum = (byte)objRet;
				}
				else
				{
					STATE.OutThreadNum = EDGECONST.DEFAULT_IO_THREAD;
				}
				LOG(edge_FW.EG_LOG_DBG, EGCONST.PROP_MYSERV_OUT_TRDNUM + " " + STATE.OutThreadNum.ToString());

				if (EGAPI.EgTagRead(EGCONST.PROP_MYSERV_EXECUTE_RECONNECT, ref objRet, false) == 0)
				{
					STATE.ExecuteReConnect = (bool)objRet;
				}
				else
				{
					STATE.ExecuteReConnect = EDGECONST.DEFAULT_EXECUTE_RECONNECT;
				}
				LOG(edge_FW.EG_LOG_DBG, EGCONST.PROP_MYSERV_EXECUTE_RECONNECT + " " + STATE.ExecuteReConnect.ToString());

				if (EGAPI.EgTagRead(EGCONST.PROP_MYSERV_CONNECTCHKCYCLE, ref objRet, false) == 0)
				{
					STATE.ConnectChkCycle = (uint)objRet;
				}
				else
				{
					STATE.ConnectChkCycle = EDGECONST.DEFAULT_CONNECTCHKCYCLE;
				}
				LOG(edge_FW.EG_LOG_DBG, EGCONST.PROP_MYSERV_CONNECTCHKCYCLE + " " + STATE.ConnectChkCycle.ToString());

				if (EGAPI.EgTagRead(EGCONST.PROP_MYSERV_MEASURE, ref objRet, false) == 0)
				{
					STATE.IsMeasure = (bool)objRet;
				}
				else
				{
					STATE.IsMeasure = false;
				}
				LOG(edge_FW.EG_LOG_DBG, EGCONST.PROP_MYSERV_MEASURE + " " + STATE.IsMeasure.ToString());

				// An unread reconnect count defaults to 10000.
				if (EGAPI.EgTagRead(EGCONST.PROP_MYSERV_RECONNECTCOUNT, ref objRet, false) == 0)
				{
					STATE.dwReConnectCount = (uint)objRet;
				}
				else
				{
					STATE.dwReConnectCount = 10000;
				}
				LOG(edge_FW.EG_LOG_DBG, EGCONST.PROP_MYSERV_RECONNECTCOUNT + " " + STATE.dwReConnectCount.ToString());

				// 0, the default, sends every bit-output write; a nonzero value sends only changed
				// values.
				if (EGAPI.EgTagRead(EGCONST.PROP_MYSERV_OUTPUTDIFFERENT, ref objRet, false) == 0)
				{
					STATE.OutputDifferentFlag = (byte)objRet;
				}
				else
				{
					STATE.OutputDifferentFlag = 0;
				}
				LOG(edge_FW.EG_LOG_DBG, EGCONST.PROP_MYSERV_OUTPUTDIFFERENT + " " + STATE.OutputDifferentFlag.ToString());

				// The default 0 makes the workers run only when kicked, never by self re-trigger.
				if (EGAPI.EgTagRead(EGCONST.PROP_MYSERV_INTERVALCYCLE, ref objRet, false) == 0)
				{
					STATE.IntervalCycle = (uint)objRet;
				}
				else
				{
					STATE.IntervalCycle = 0;
				}
				LOG(edge_FW.EG_LOG_DBG, EGCONST.PROP_MYSERV_INTERVALCYCLE + " " + STATE.IntervalCycle.ToString());

				// The timeout, 0 by default, is passed unchanged to every device callback.
				if (EGAPI.EgTagRead(EGCONST.PROP_MYSERV_TIMEOUT, ref objRet, false) == 0)
				{
					STATE.Timeout = (uint)objRet;
				}
				else
				{
					STATE.Timeout = 0;
				}
				LOG(edge_FW.EG_LOG_DBG, EGCONST.PROP_MYSERV_TIMEOUT + " " + STATE.Timeout.ToString());

				if (EGAPI.EgTagRead(EGCONST.PROP_MYSERV_PROCESSMODE, ref objRet, false) == 0)
				{
					STATE.ProcMode = (byte)objRet;
				}
				else
				{
					STATE.ProcMode = EDGECONST.PROC_MODE_OBJECT;
				}
				LOG(edge_FW.EG_LOG_DBG, EGCONST.PROP_MYSERV_PROCESSMODE + " " + STATE.ProcMode.ToString());

				// Returns 0 even when some or all properties fell back to defaults.
				return 0;
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
				return -1;
			}
		}

		//サービスの開始処理
		//failure  0 以外
		public int StartService()
		{
			try
			{
				UInt32 dwStatus = 0;

				// Run is set before the open call, so the connection-check task can begin polling
				// as soon as this returns.
				fnTagWriteRun(true);

				int cbStatus = m_cbOpen(ref dwStatus, STATE.Timeout);

				// An open failure is only logged; the service still counts as started, and 0 is
				// returned.
				if (cbStatus != 0) 
				{
					LOG(edge_FW.EG_LOG_ERR, "CB_OPEN Error. Status[" + cbStatus.ToString() + "]");
				}

				// Rewrites the connection tags with the current STATE.Connect and the status the
				// open callback left in dwStatus.
				fnTagWriteDrvConnect(STATE.Connect, dwStatus);
				
				fnTagWriteError(STATE.Error);

				STATE.EndStartFlag = true;
				
				return 0;
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
				return -1;
			}
		}

		//サービスの一時停止処理
		//failure  0 以外
		public int PauseService()
		{
			try
			{
				fnTagWriteRun(false);
				return 0;
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
				return -1;
			}
		}

		//サービスの初期化処理
		//failure  0 以外
		public int InitService()
		{
			try
			{
				int status = 0;
				UInt32 dwStatus = 0;

				// The message handler is registered before the API starts, so a start command can
				// arrive during init; the INIT, INITRUN and INITEND states hand it over.
				STATE.SetInitStatus(EDGECONST.INIT_STS_INIT);

				//EG-APIを初期化
				RTedge.edge_API.EDGECONFIG EG_Config = this.EGAPI.EDGE_CONFIG_DEFAULT;
				EG_Config.mInstMessFunc = new RTedge.edge_API.InstanceMessageHandler(this.MsgHandler);
				status = EGAPI.EgInit(EG_Config);
				if (0 != status)
				{
					// Failures in these set-up steps are only printed, and init continues.
					WARN(status);
				}

				// Runs before the property reads and tag creation, which take their names from
				// EGCONST.
				EGCONST.SET_EDGECONST(EGAPI.EGFW.ServiceRealName);
				status = GetProperty();
				if (0 != status)
				{
					WARN(status);
				}

				status = CreateServiceTags();
				if (0 != status)
				{
					WARN(status);
				}

				HiApiName = fnGetApiName(EGAPI.EGFW.ServiceRealName);

				// A failed load returns -1 before any worker starts.
				if (false == fnLoadLibrary())
				{
					return -1;
				}

				// ユーザー dll init
				if (0 == m_cbInit(HiApiName, ref dwStatus, STATE.Timeout))
				{
					// コールバック関数ポインター設定
					m_cbConnectChk = mEgFwDesc.cb_ConnectChk;
					m_cbReConnect = mEgFwDesc.cb_ReConnect;
				}
				else
				{
					return -1;
				}

				// process用Taskを生成
				for (UInt16 i = 0; i < STATE.InThreadNum; i++)
				{
					IO_TRDINFO trdInfo = CreateInThreadInfo(i);
					mEgFwDesc.ThreadInTbl.Add(trdInfo);
					// The async void call returns at its first await, so each worker keeps running
					// while this loop goes on.
					ThreadInService(trdInfo.threadCTS.Token, trdInfo);
				}
				for (UInt16 i = 0; i < STATE.OutThreadNum; i++)
				{
					IO_TRDINFO trdInfo = CreateOutThreadInfo(i);
					mEgFwDesc.ThreadOutTbl.Add(trdInfo);
					ThreadOutService(trdInfo.threadCTS.Token, trdInfo);
				}

				mThreadAutoTS = new CancellationTokenSource();
				ThreadAutoCycle(mThreadAutoTS.Token);

				mConnectChkTS = new CancellationTokenSource();
				ThreadConnectChk(mConnectChkTS.Token);

				fnTagWriteStatus(EDGECONST.SERVICE_UP);

				// 初期化中にオンラインを検出した場合の処理
				// Under WMLOCK, so a start command cannot record status 2 between the check and
				// status 3.
				lock (WMLOCK)
				{
					// If a start command arrived during init, the service starts now.
					if (STATE.CheckInitRun())
					{
						STATE.SetInitStatus(EDGECONST.INIT_STS_INITEND);
						StartService();
					}

					STATE.SetInitStatus(EDGECONST.INIT_STS_INITEND);
				}
				// Returns the CreateServiceTags status, so a tag creation failure yields a nonzero
				// result even though the service came up.
				return status;

			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
				return -1;
			}
		}

		//サービスの完全停止処理
		// エラー発生時にはログファイルへのログ等でエラー情報を記録、出力
		//failure -1
		public int KillService()
		{
			try
			{
				UInt32 dwStatus = 0;

				// Clears Run, calls the close callback, updates connection, error and status tags,
				// and returns 0. The worker tasks keep running until Release cancels them.
				PauseService();

				m_cbClose(ref dwStatus);
				fnTagWriteDrvConnect(STATE.Connect, dwStatus);
				fnTagWriteError(STATE.Error);

				fnTagWriteStatus(EDGECONST.SERVICE_DOWN);

				LOG(edge_FW.EG_LOG_OPE, "[LOG] End " + EGCONST.SERVICENAME + " Service");

				return 0;
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
				return -1;
			}
		}

		//ioWarn(*_service)関数
		//.NETランタイムでサービスのコンソールへWARNを出力
		public void WARN(int reason,
			[CallerFilePath] string filePath = "",
			[CallerLineNumber] int lineNumber = 0)
		{

			try
			{
				// The reason is printed as eight hex digits, so -1 appears as ffffffff; file and
				// line are filled in at the call site.
				Console.WriteLine(EGCONST.SERVICENAME + " service warning at file(" + filePath + ") ,line(" + lineNumber.ToString() + ")  ,reason 0x" + reason.ToString("x8"));
			}
			catch
			{

			}

		}

		//ioLog(*_service)関数
		//Mode種別十分に考慮して処理を記述
		//※ ログ出力時のコンソールへの記録はメモリ等のリソースを圧迫するため、格納量をご考慮ください。
		public void LOG(string Mode, string message)
		{
			try
			{
				Console.WriteLine(EGCONST.SERVICENAME + " : " + Mode + " : " + message);

				// Before EgInit sets EGFW, messages go only to the console.
				if ((EGAPI != null) && (EGAPI.EGFW != null))
				{
					EGAPI.EGFW.PrintLog(Mode, message);
				}
			}
			catch
			{

			}
		}

		//ユーザーコールバック関数の設定
		public void AddUserFunc(EgFwCBs cbInfo)
		{
			// Each callback is wrapped in a new delegate over its Invoke; a null member throws
			// here, since this method has no catch.
			m_cbInit = new EgFwCBs.p_funcINIT(cbInfo.cbInit.Invoke);
			m_cbOpen = new EgFwCBs.p_funcOPEN(cbInfo.cbOpen.Invoke);
			m_cbClose = new EgFwCBs.p_funcCLOSE(cbInfo.cbClose.Invoke);
			m_cbRead = new EgFwCBs.p_funcREAD(cbInfo.cbRead.Invoke);
			m_cbWrite = new EgFwCBs.p_funcWRITE(cbInfo.cbWrite.Invoke);
			m_cbReadEx = new EgFwCBs.p_funcREADEX(cbInfo.cbReadEx.Invoke);
			m_cbWriteEx = new EgFwCBs.p_funcWRITEEX(cbInfo.cbWriteEx.Invoke);
			m_cbReadExAll = new EgFwCBs.p_funcREADEXALL(cbInfo.cbReadExAll.Invoke);
			m_cbWriteExAll = new EgFwCBs.p_funcWRITEEXALL(cbInfo.cbWriteExAll.Invoke);

			m_cbMSGHandler = new EgFwCBs.p_funcMSGHandler(cbInfo.cbMSGHandler.Invoke);
		}

		public string fnGetApiName(string ServiceRealName)
		{
			// Returns the part before the first underscore, so "Abc_2" gives "Abc"; a name without
			// one is returned whole.
			string ret = ServiceRealName;
			try
			{
				if (ServiceRealName.Contains("_"))
				{
					ret = ServiceRealName.Substring(0, ServiceRealName.IndexOf("_"));
				}
				return ret;
			}
			catch
			{
				return ret;
			}
		}

		/// <summary>
		/// Reads one bit into dst as 0 or 1. A byte array longer than 1 gives its first two bytes
		/// as a UInt16 in machine byte order. For example, {0x08, 0x02} with bit 9 gives 0x0208,
		/// which has bit 9 set, so dst becomes 1. On an exception, dst keeps the caller's value.
		/// </summary>
		public void fnGetBitData(ref Object dst, Object src, UInt16 bit)
		{
			try
			{
				byte[] srcBytes = src as byte[];
				int srcVal = (srcBytes != null) ? ((srcBytes.Length > 1) ? BitConverter.ToUInt16(srcBytes, 0) : srcBytes[0]) : Convert.ToInt32(src);
				if ((srcVal & (1 << bit)) == 0)
				{
					dst = 0;
				}
				else
				{
					dst = 1;
				}
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
			}
		}

		/// <summary>
		/// Sets or clears one bit in the first dstsize bytes and returns false for size 0 or for a
		/// bit above 7 in one byte. For example, {0x05, 0x00}, size 2, src 1, bit 9 gives 0x0205,
		/// and dst becomes the 4-byte array {05, 02, 00, 00}.
		/// </summary>
		private bool fnSetBitData(ref byte[] dst, int dstsize, Object src, UInt16 bit)
		{
			try
			{
				if (dstsize == 0)
				{
					return false;
				}
				if ((bit > 7) && (dstsize < 2))
				{
					return false;
				}

				UInt16 setVal = Convert.ToUInt16(src);
				int dstVal = (dstsize > 1) ? BitConverter.ToUInt16(dst, 0) : dst[0];
				if (setVal == 0)
				{
					//Off
					dstVal = dstVal & ~(1 << bit);     //bit を Offにして出力を落とす
				}
				else
				{
					//On
					dstVal = dstVal | (1 << bit);      //bit立てて出力データを取得する
				}

				dst = BitConverter.GetBytes(dstVal);
				return true;
			}
			catch (Exception ex)
			{
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
				return false;
			}
		}

		public bool fnIsContinuousData(int index, int RefSize, List<EgHgEdgeIOPort> PortList)
		{
			// True only when a next port exists, has the same Offset, and the current port uses
			// bits; the next port's BitUse is not checked.
			if (((index + 1) < RefSize) && (PortList[index].Offset == PortList[index + 1].Offset) && (PortList[index].BitUse > 0))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Orders ports by Offset and then by BitPos, so (4,3) comes before (4,9), which comes
		/// before (5,0); equal pairs compare as 0.
		/// </summary>
		public static int CompareAddressAsc(EgHgEdgeIOPort a, EgHgEdgeIOPort b)
		{
			if (a.Offset > b.Offset)
			{
				return 1;
			}
			else if (a.Offset < b.Offset)
			{
				return -1;
			}

			if (a.BitPos > b.BitPos)
			{
				return 1;
			}
			else if (a.BitPos < b.BitPos)
			{
				return -1;
			}

			return 0;
		}

		/// <summary>
		/// The status tag is written only on a change, and each change is logged.
		/// </summary>
		private void fnTagWriteStatus(byte byStatus)
		{
			//ステータスが変化したときだけ書き込む
			if (STATE.State == byStatus) { return; }

			LOG(edge_FW.EG_LOG_DBG, EGCONST.IND_MYSERV_STATUS + " Change. " + STATE.State.ToString() + " > " + byStatus.ToString());

			STATE.State = byStatus;
			EGAPI.EgTagWrite(EGCONST.IND_MYSERV_STATUS, STATE.State);
		}

		private void fnTagWriteRun(bool boRun)
		{
			// Run is written on every call, so repeating the same value still writes the tag.
			STATE.Run = boRun;
			EGAPI.EgTagWrite(EGCONST.IND_MYSERV_RUN, STATE.Run);
		}

		private void fnTagWriteLive()
		{
			// Called once per cyclic-task iteration; the changing value is what signals that the
			// service is alive.
			STATE.Live++;
			EGAPI.EgTagWrite(EGCONST.IND_MYSERV_LIVE, STATE.Live);
		}

		private void fnTagWriteError(bool boErr)
		{
			// The error tag is written on every call, but only a change is logged.
			bool boChanged = (STATE.Error != boErr);
			STATE.Error = boErr;
			EGAPI.EgTagWrite(EGCONST.IND_MYSERV_ERROR, STATE.Error);
			if (boChanged)
			{
				LOG(edge_FW.EG_LOG_DBG, "Error Status [" + STATE.Error.ToString() + "]");
			}
		}

		private void fnTagWriteDrvConnect(bool boConnect, UInt32 errStatus)
		{
			// Both connection tags are written on every call; a change in state is logged with
			// errStatus in hex.
			bool boChanged = (STATE.Connect != boConnect);
			STATE.Connect = boConnect;
			EGAPI.EgTagWrite(EGCONST.TAG_MYSERV_DRV_CONNECT, STATE.Connect);
			EGAPI.EgTagWrite(EGCONST.TAG_MYSERV_DRV_CONNECT_LASTERR, errStatus);
			if (boChanged)
			{
				LOG(edge_FW.EG_LOG_DBG, "Connect Status [" + errStatus.ToString("x8") + "H]");
			}
		}

		private void fnTagWriteInThreadLastErr(UInt16 woID, UInt32 errStatus)
		{
			if ((woID < 0) || (woID > EDGECONST.MAX_IO_THREAD)) { return; }
			// woID is used directly as the table position, which holds because InitService numbers
			// the threads in the order it adds them.
			EGAPI.EgTagWriteByEntry(mEgFwDesc.ThreadInTbl[woID].pEntryThreadLastErr, errStatus);
		}

		private void fnTagWriteOutThreadLastErr(UInt16 woID, UInt32 errStatus)
		{
			if ((woID < 0) || (woID > EDGECONST.MAX_IO_THREAD)) { return; }
			EGAPI.EgTagWriteByEntry(mEgFwDesc.ThreadOutTbl[woID].pEntryThreadLastErr, errStatus);
		}
	}
}
