/*
 * Holds fixed values shared by edge services (up/down flags, run modes, default cycle, priorities
 * and thread counts, callback and init status codes, process-mode codes and wrapper type and
 * method names), plus one set of per-service name strings. The instance name fields start null and
 * are filled only by SET_EDGECONST. It joins "SERVICE.", the given service name and a fixed suffix
 * for each field, so SET_EDGECONST must run before any name field is read. MYSTATE takes its
 * starting cycle, priorities, connect-check cycle and process mode from these constants.
 */
namespace ExtCommon
{
    /// <summary>
    /// EDGE固有の定数定義クラス
    /// </summary>
    public class EDGECONST
    {
        #region 汎用固定値定義
        /// <summary>
        /// Leading part of every name built in SET_EDGECONST; HiApiCall writes the same literal
        /// directly when it builds its own property names.
        /// </summary>
        public const string TAG_PREFIX = "SERVICE.";

        public const byte SERVICE_UP = 1;
        public const byte SERVICE_DOWN = 0;

        public const int MODE_AUTO = 1;		//自動（周期毎に動く）
        public const int MODE_SEMIAUTO = 2;	//半自動（トリガがONの１回だけ動く）
        public const int MODE_MANUAL = 3;	//手動

        public const int DEFAULT_MODE = MODE_SEMIAUTO;
        /// <summary>
        /// MYSTATE copies this into Cycle at construction; the unit is not fixed by this class.
        /// </summary>
        public const int DEFAULT_CYCLE = 1000;

        /// <summary>
        /// MYSTATE stores both priorities in byte fields, so these constants must stay within 0–255
        /// for the constant assignments there to compile.
        /// </summary>
        public const int DEFAULT_INPRIO = 148;
        public const int DEFAULT_OUTPRIO = 149;
        /// <summary>
        /// Same value as MAX_IO_THREAD below, so the default thread count already sits at the upper
        /// limit.
        /// </summary>
        public const int DEFAULT_IO_THREAD = 32;
        public const int DEFAULT_CONNECTCHKCYCLE = 1000;

        public const bool DEFAULT_EXECUTE_RECONNECT = false;
        
        //Thread state
        public const int CB_STS_OK = 0;
        /// <summary>
        /// These codes are kept in MYSTATE.State, a byte; the fatal code is 16, not 2, so they are
        /// separate codes rather than a sequence.
        /// </summary>
        public const int CB_STS_ERROR = 1;      //エラー
        public const int CB_STS_FATALERR = 16;	//キャンセル終了

        //INIT State
        public const int INIT_STS_IDLE = 0;
        /// <summary>
        /// The init states advance 0, 1, 2, 3; MYSTATE.CheckInitRun tests for 2 and CheckInitEnd
        /// for 3, while SetInitStatus stores any value without checking this order.
        /// </summary>
        public const int INIT_STS_INIT = 1;     //BEGIN時にセット
        public const int INIT_STS_INITRUN = 2;  //HiClassInit実行開始時
        public const int INIT_STS_INITEND = 3;  //HiClassInit実行後

        public const int MAX_IO_THREAD = 32;    //INまたはOUTのスレッドの最大数
        //ProcessMode設定値 ここから
        public const int PROC_MODE_OBJECT = 0;   //1プロセス：読み取り・書き込みを１スレッド内で処理する       
        public const int PROC_MODE_VALUE = 1;    //1プロセス：読み取り・書き込みを１EdgeAPI呼出しで処理する
        public const int PROC_MODE_OBJECTS = 2;  //多プロセス：読み取り・書き込みを複数スレッド内で処理する
        
        /// <summary>
        /// These direction flags reuse 0 and 1, the same numbers as the first two process modes, so
        /// a bare 0 or 1 does not show which set it belongs to.
        /// </summary>
        public const int PROC_IO_MODE_IN = 0;    //読み取り＊内部用
        public const int PROC_IO_MODE_OUT = 1;   //書き込み＊内部用
        //ProcessMode設定値 ここまで

        #endregion

        #region サービス毎の固定値定義

        public string SERVICENAME = null; //サービス名（変数名またファイル名作成などに使用）

        #region インジケータ定義
        /// <summary>
        /// This field and every name field below stay null until SET_EDGECONST runs.
        /// </summary>
        public string IND_MYSERV_STATUS = null;
        public string IND_MYSERV_ERROR = null;
        public string IND_MYSERV_RUN = null;
        public string IND_MYSERV_LIVE = null;
        #endregion

        #region プロパティ定義
        public string PROP_MYSERV_MODE = null;
        public string PROP_MYSERV_CYCLE = null;
        public string PROP_MYSERV_INPRIO = null;
        public string PROP_MYSERV_OUTPRIO = null;
        public string PROP_MYSERV_IN_TRDNUM = null;
        public string PROP_MYSERV_OUT_TRDNUM = null;
        public string PROP_MYSERV_EXECUTE_RECONNECT = null;	//コネクトリトライ実行有無

        public string PROP_MYSERV_CONNECTCHKCYCLE = null;   //コネクトチェック周期時間
        public string PROP_MYSERV_MEASURE = null;           //パフォーマンス計測有無
        public string PROP_MYSERV_RECONNECTCOUNT = null;    //再接続回数

        public string PROP_MYSERV_OUTPUTDIFFERENT = null;   //出力整理処理
        public string PROP_MYSERV_INTERVALCYCLE = null;     //通信間隔時間
        public string PROP_MYSERV_TIMEOUT = null;           //タイムアウト時間
        public string PROP_MYSERV_PROCESSMODE = null;       //IN/OUT処理までの順番
        #endregion

        #region タグ定義
        /// <summary>
        /// The thread tag names keep a {0} placeholder that the caller must fill; see the example
        /// in SET_EDGECONST.
        /// </summary>
        public string TAG_MYSERV_IN_CNT = null;
        public string TAG_MYSERV_IN_TIME = null;
        public string TAG_MYSERV_IN_TIMEMIN = null;
        public string TAG_MYSERV_IN_TIMEMAX = null;
        public string TAG_MYSERV_IN_LASTERR = null;

        public string TAG_MYSERV_OUT_CNT = null;
        public string TAG_MYSERV_OUT_TIME = null;
        public string TAG_MYSERV_OUT_TIMEMIN = null;
        public string TAG_MYSERV_OUT_TIMEMAX = null;
        public string TAG_MYSERV_OUT_LASTERR = null;

        public string TAG_MYSERV_DRV_CONNECT = null;
        public string TAG_MYSERV_DRV_CONNECT_LASTERR = null;
        #endregion
        #endregion

        //EWRAP 用定義
        #region EWRAP 用定義
        public const string EWRAP_RSL_NAME = "eWrap.HiApiCall";
        /// <summary>
        /// These strings match the names of the HiClassInit, HiReadEx and HiWriteEx overrides in
        /// eWrap.HiApiCall, whose full type name equals EWRAP_RSL_NAME. The strings carry no link
        /// to those members, so a rename must be made in both places.
        /// </summary>
        public const string EWRAP_RSL_CLASSINIT = "HiClassInit";
        public const string EWRAP_RSL_INIT = "HiInit";
        public const string EWRAP_RSL_OPEN = "HiOpen"; 
        public const string EWRAP_RSL_CLOSE = "HiClose";
        public const string EWRAP_RSL_READ = "HiRead";
        public const string EWRAP_RSL_WRITE = "HiWrite";
        public const string EWRAP_RSL_READEX = "HiReadEx";
        public const string EWRAP_RSL_WRITEEX = "HiWriteEx"; 
        public const string EWRAP_RSL_RECON = "HiReConnect"; 
        public const string EWRAP_RSL_CONCHK = "HiConnectChk"; 
        public const string SERVICENAME_DELIMITER = "_";

        /// <summary>
        /// Leaves every name field null; SET_EDGECONST must be called before they are used.
        /// </summary>
        public EDGECONST()
        {
        }

        /// <summary>
        /// Each name is "SERVICE." + Name + suffix, so Name "FTP1" gives IND_MYSERV_STATUS
        /// "SERVICE.FTP1.Status". A null Name concatenates as empty and gives "SERVICE..Status".
        /// Calling this again overwrites every name with the new service name.
        /// </summary>
        public void SET_EDGECONST(string Name)
        {
            SERVICENAME = Name;

            #region インジケータ定義
            IND_MYSERV_STATUS = TAG_PREFIX + SERVICENAME + ".Status";
            IND_MYSERV_ERROR = TAG_PREFIX + SERVICENAME + ".Error";
            IND_MYSERV_RUN = TAG_PREFIX + SERVICENAME + ".Run";
            IND_MYSERV_LIVE = TAG_PREFIX + SERVICENAME + ".Live";
            #endregion
            #region プロパティ定義
            PROP_MYSERV_MODE = TAG_PREFIX + SERVICENAME + ".Mode";
            PROP_MYSERV_CYCLE = TAG_PREFIX + SERVICENAME + ".Cycle";
            PROP_MYSERV_INPRIO = TAG_PREFIX + SERVICENAME + ".InPriority";
            PROP_MYSERV_OUTPRIO = TAG_PREFIX + SERVICENAME + ".OutPriority";
            PROP_MYSERV_IN_TRDNUM = TAG_PREFIX + SERVICENAME + ".InThreadNum";
            PROP_MYSERV_OUT_TRDNUM = TAG_PREFIX + SERVICENAME + ".OutThreadNum";

            PROP_MYSERV_CONNECTCHKCYCLE = TAG_PREFIX + SERVICENAME + ".ConnectChkCycle";
            PROP_MYSERV_MEASURE = TAG_PREFIX + SERVICENAME + ".Measure";
            PROP_MYSERV_RECONNECTCOUNT = TAG_PREFIX + SERVICENAME + ".ReConnectCount";

            PROP_MYSERV_OUTPUTDIFFERENT = TAG_PREFIX + SERVICENAME + ".OutputDifferent";
            PROP_MYSERV_INTERVALCYCLE = TAG_PREFIX + SERVICENAME + ".IntervalCycle";
            PROP_MYSERV_TIMEOUT = TAG_PREFIX + SERVICENAME + ".Timeout";
            PROP_MYSERV_PROCESSMODE = TAG_PREFIX + SERVICENAME + ".ProcessMode";

            #endregion
            #region タグ定義
            // The {0} is left unformatted; with Name "FTP1", string.Format(TAG_MYSERV_IN_CNT, 3)
            // gives "SERVICE.FTP1.InThread3_Cnt".
            TAG_MYSERV_IN_CNT = TAG_PREFIX + SERVICENAME + ".InThread{0}_Cnt";
            TAG_MYSERV_IN_TIME = TAG_PREFIX + SERVICENAME + ".InThread{0}_Time";
            TAG_MYSERV_IN_TIMEMIN = TAG_PREFIX + SERVICENAME + ".InThread{0}_TimeMin";
            TAG_MYSERV_IN_TIMEMAX = TAG_PREFIX + SERVICENAME + ".InThread{0}_TimeMax";
            TAG_MYSERV_IN_LASTERR = TAG_PREFIX + SERVICENAME + ".InThread{0}_LastError";

            TAG_MYSERV_OUT_CNT = TAG_PREFIX + SERVICENAME + ".OutThread{0}_Cnt";
            TAG_MYSERV_OUT_TIME = TAG_PREFIX + SERVICENAME + ".OutThread{0}_Time";
            TAG_MYSERV_OUT_TIMEMIN = TAG_PREFIX + SERVICENAME + ".OutThread{0}_TimeMin";
            TAG_MYSERV_OUT_TIMEMAX = TAG_PREFIX + SERVICENAME + ".OutThread{0}_TimeMax";
            TAG_MYSERV_OUT_LASTERR = TAG_PREFIX + SERVICENAME + ".OutThread{0}_LastError";

            TAG_MYSERV_DRV_CONNECT = TAG_PREFIX + SERVICENAME + ".Connected";
            TAG_MYSERV_DRV_CONNECT_LASTERR = TAG_PREFIX + SERVICENAME + ".ConnectLastError";

            // Set last, inside the tag block, although it is one of the property names declared
            // above.
            PROP_MYSERV_EXECUTE_RECONNECT = TAG_PREFIX + SERVICENAME + ".ExecuteReConnect";
            #endregion
        }
        #endregion
    }
}
