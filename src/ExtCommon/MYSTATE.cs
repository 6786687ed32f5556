/*
 * Holds one service's changeable runtime state: init progress, run and error flags, a live
 * counter, mode, cycle, priorities, thread counts, connection status and counters, and I/O working
 * flags. The constructor takes the cycle, priorities, connect-check cycle and ProcMode from
 * EDGECONST and zeroes or clears the other fields. The three methods read or set InitState against
 * the EDGECONST init codes.
 */
namespace ExtCommon
{
    /// <summary>
    /// 処理状態格納クラス
    /// </summary>
    public class MYSTATE
    {
        //EWRAP 専用ステータス
      public byte InitState;	//初期化状態(INIT_STS_xxxx) EWRAP専用

      //処理管理
      public byte State;        //初期化状態(CB_STS_xxx: RP_STS_xxx 準拠)
      public bool Run;		    //動作状態指示
      public bool Error;		//エラーステータス
      public uint Live;		    //成立カウンタ
      public ulong StartTime;   //処理開始時間 

      public byte Mode;
      public uint Cycle;
      public byte InPriority;
      public byte OutPriority;
      public byte InThreadNum;
      public byte OutThreadNum;

      public bool Connect;              //コネクトステータス
      public uint ConnectChkCycle;      //コネクトチェック周期時間

      public bool IsMeasure;

      public bool EndStartFlag;

      public uint dwReConnectCount;

      public byte OutputDifferentFlag;

      public uint dwConnectErrorCount;			//コネクトエラー回数(コネクトチェック時) 

      public uint IntervalCycle;		//通信間隔時間

      public uint Timeout;				//タイムアウト時間

      public bool bIsOutProcWorking;	//出力処理実行有無
      public bool bIsInProcWorking;		//入力処理実行有無

      public byte ProcMode;				//処理モード(ProcessMode設定値)

      public bool ExecuteReConnect;		//コネクトリトライ実行有無
      
      /// <summary>
      /// Mode starts at 0, outside the EDGECONST mode codes 1–3, and both thread counts start at 0
      /// rather than DEFAULT_IO_THREAD.
      /// </summary>
      public MYSTATE()
      {
        InitState = EDGECONST.INIT_STS_IDLE;			//INIT不完全状態
        State = 0;
        Run = false;
        Error = false;
        Live = 0;
        StartTime = 0;
        Mode = 0;
        Cycle = EDGECONST.DEFAULT_CYCLE;
        InPriority = EDGECONST.DEFAULT_INPRIO;
        OutPriority = EDGECONST.DEFAULT_OUTPRIO;
        InThreadNum = 0;
        OutThreadNum = 0;
        Connect = false;
        ConnectChkCycle = EDGECONST.DEFAULT_CONNECTCHKCYCLE;
        IsMeasure = false;
        EndStartFlag = false;
        dwReConnectCount = 0;
        OutputDifferentFlag = 0;
        dwConnectErrorCount = 0;
        IntervalCycle = 0;

        Timeout = 0;
        bIsOutProcWorking = false;
        bIsInProcWorking = false;
         
        ProcMode = EDGECONST.PROC_MODE_OBJECT;        
      }

      /// <summary>
      /// 初期化処理完了確認(INIT_STS_INITEND)
      /// </summary>
      public bool CheckInitEnd()
      {
            // True only for 3 (INIT_STS_INITEND); states 0, 1 and 2 give false.
            if (InitState == EDGECONST.INIT_STS_INITEND)
            {
                return true;
            }
            return false;
      }

      /// <summary>
      /// 初期化処理実行確認(INIT_STS_INITRUN)
      /// </summary>
      public bool CheckInitRun()
      {
          if (InitState == EDGECONST.INIT_STS_INITRUN)
          {
              return true;
          }
          return false;
      }

      /// <summary>
      /// 初期化ステータスの設定
      /// </summary>
      public void SetInitStatus(byte sts)
      {
            // Stores the value as given, with no check that it is an init code or that states go
            // in order.
            InitState = sts;
      }
    }
}
