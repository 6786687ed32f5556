/*
 * Holds the fixed codes an edge service shares: service up/down, run modes, default cycle and
 * priorities, callback, initialize and process-mode statuses, and the eWrap entry-point names. It
 * also holds a set of per-service tag names. Those tag-name fields are null until SET_EDGECONST is
 * called with the service name. That call fills every one of them from TAG_PREFIX and the name, so
 * it must run before any field is read. Calling it again with another name replaces all of them.
 */
using System.IO.Ports;

namespace ExtCommon
{
    /// <summary>
    /// Constants belong to the class, but the tag-name fields are per instance, so each service can
    /// keep its own EDGECONST with its own names.
    /// </summary>
    public class EDGECONST
    {
        // START CONST DEFINED
        // SERVICE NAME
        public const string TAG_PREFIX = "SERVICE.";

        // SERVICE STS
        public const byte SERVICE_UP = 1;
        public const byte SERVICE_DOWN = 0;

        // MODE
        public const int MODE_AUTO = 0x01;
        public const int MODE_SEMIAUTO = 0x02;
        public const int MODE_MANUAL = 0x03;

        public const int DEFAULT_MODE = MODE_SEMIAUTO;

        // CYCLE
        public const int DEFAULT_CYCLE = 1000;
        public const int DEFAULT_INPRIO = 148;
        public const int DEFAULT_OUTPRIO = 149;
        /// <summary>
        /// DEFAULT_IO_THREAD equals MAX_IO_THREAD, so the default thread count is already the upper
        /// limit of 32.
        /// </summary>
        public const int DEFAULT_IO_THREAD = 32;
        public const int DEFAULT_CONNECTCHKCYCLE = 1000;
        public const bool DEFAULT_EXECUTE_RECONNECT = false;

        // CALLBACK
        public const int CB_STS_OK = 0;
        public const int CB_STS_ERROR = 1;
        /// <summary>
        /// The callback codes are 0, 1 and 16, so error and fatal error fall on different bits.
        /// </summary>
        public const int CB_STS_FATALERR = 16;

        // INITIALIZE STS
        public const int INIT_STS_IDLE = 0;
        public const int INIT_STS_INIT = 1;
        public const int INIT_STS_INITRUN = 2;
        public const int INIT_STS_INITEND = 3;
        /// <summary>
        /// MAX_IO_THREAD is a thread-count limit, not an initialize status, although it is declared
        /// in this group.
        /// </summary>
        public const int MAX_IO_THREAD = 32;

        // PROCESS MODE
        public const int PROC_MODE_OBJECT = 0;
        public const int PROC_MODE_VALUE = 1;
        public const int PROC_MODE_OBJECTS = 2;

        // PROCESS IO MODE
        public const int PROC_IO_MODE_IN = 0;
        public const int PROC_IO_MODE_OUT = 1;

        // END CONST DEFINED

    // START EWRAP DEFINE
        // EWRAP FUNCTION NAME
      public const string EWRAP_RSL_NAME = "eWrap.HiApiCall";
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
    // END EWRAP DEFINE

        // Service Name(변경불가)(subService의 경우 Main Name + '_' + 대체 Nmae으로 잡음)
        public string SERVICENAME;

        /* Status TAG Name Const*/
        public string IND_MYSERV_STATUS;
        public string IND_MYSERV_ERROR;
        public string IND_MYSERV_RUN;
        public string IND_MYSERV_LIVE;

        // Prop. TAG Name Const
        public string PROP_MYSERV_MODE;
        public string PROP_MYSERV_CYCLE;
        public string PROP_MYSERV_INPRIO;
        public string PROP_MYSERV_OUTPRIO;
        public string PROP_MYSERV_IN_TRDNUM;
        public string PROP_MYSERV_OUT_TRDNUM;

        public string PROP_MYSERV_EXECUTE_RECONNECT;
        public string PROP_MYSERV_CONNECTCHKCYCLE;
        public string PROP_MYSERV_MEASURE;
        public string PROP_MYSERV_RECONNECTCOUNT;
        public string PROP_MYSERV_OUTPUTDIFFERENT;

      // New
      public string PROP_MYSERV_INTERVALCYCLE;
      public string PROP_MYSERV_TIMEOUT;
      public string PROP_MYSERV_PROCESSMODE;

      // Measure TAG Name Const
      public string TAG_MYSERV_IN_CNT;
        public string TAG_MYSERV_IN_TIME;
        public string TAG_MYSERV_IN_TIMEMIN;
        public string TAG_MYSERV_IN_TIMEMAX;
        public string TAG_MYSERV_IN_LASTERR;

        public string TAG_MYSERV_OUT_CNT;
        public string TAG_MYSERV_OUT_TIME;
        public string TAG_MYSERV_OUT_TIMEMIN;
        public string TAG_MYSERV_OUT_TIMEMAX;
        public string TAG_MYSERV_OUT_LASTERR;

        public string TAG_MYSERV_DRV_CONNECT;
        public string TAG_MYSERV_DRV_CONNECT_LASTERR;

        /// <summary>
        /// SET_EDGECONST does not insert this separator, so a sub-service name has to arrive
        /// already joined with it.
        /// </summary>
        public const string SERVICENAME_DELIMITER = "_";

        public EDGECONST()
        {
        }

        /// <summary>
        /// Each name is TAG_PREFIX, the service name and a dotted suffix; for Name "Pump",
        /// IND_MYSERV_STATUS becomes "SERVICE.Pump.Status". A null Name concatenates as an empty
        /// string, giving names such as "SERVICE..Status".
        /// </summary>
        public void SET_EDGECONST( string Name )
        {
            SERVICENAME = Name;

            IND_MYSERV_STATUS = TAG_PREFIX + SERVICENAME + ".Status";
            IND_MYSERV_ERROR = TAG_PREFIX + SERVICENAME + ".Error";
            IND_MYSERV_RUN = TAG_PREFIX + SERVICENAME + ".Run";
            IND_MYSERV_LIVE = TAG_PREFIX + SERVICENAME + ".Live";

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
          // NEW
          PROP_MYSERV_INTERVALCYCLE = TAG_PREFIX + SERVICENAME + ".IntervalCycle";
          PROP_MYSERV_TIMEOUT = TAG_PREFIX + SERVICENAME + ".Timeout";
          PROP_MYSERV_PROCESSMODE = TAG_PREFIX + SERVICENAME + ".ProcessMode";

          // Measure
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

            // The driver connection state and its last error use names without a thread
            // placeholder, so there is one of each per service.
            TAG_MYSERV_DRV_CONNECT = TAG_PREFIX + SERVICENAME + ".Connected";
            TAG_MYSERV_DRV_CONNECT_LASTERR = TAG_PREFIX + SERVICENAME + ".ConnectLastError";

            PROP_MYSERV_EXECUTE_RECONNECT = TAG_PREFIX + SERVICENAME + ".ExecuteReConnect";
        }
    }
}
