using RTedge;
using System;
using System.Collections.Generic;
using System.Threading;
using ExtCommon;

namespace EdgeCode
{
    //--------------------------------------------------
    // Thread info class (for both IN and OUT)
    //-------------------------------------------------- 
    public class IO_TRDINFO
    {
        public UInt16                       usID;           // Thread ID
        public SemaphoreSlim                hTrigSem;       // TagRef access
        public CancellationTokenSource      threadCTS;

        // Performance measurement

        public UInt32                       uiOpeCnt;       // Thread access count
        /// <summary>
        /// flTime, flTimeMin and flTimeMax are in milliseconds. They are set only by EgStopwatch
        /// while measuring is on.
        /// </summary>
        public Single                       flTime;         // Latest Thread Time
        /// <summary>
        /// Zero here means no minimum has been recorded yet.
        /// </summary>
        public Single                       flTimeMin;      // Minimum
        public Single                       flTimeMax;      // Maximum
        /// <summary>
        /// These entry handles are passed to EgTagWriteByEntry for the monitoring tags. They start
        /// as IntPtr.Zero until they are set.
        /// </summary>
        public IntPtr                       pEntryThreadCnt = IntPtr.Zero;
        public IntPtr                       pEntryThreadTime = IntPtr.Zero;
        public IntPtr                       pEntryThreadTimeMin = IntPtr.Zero;
        public IntPtr                       pEntryThreadTimeMax = IntPtr.Zero;
        public IntPtr                       pEntryThreadLastErr = IntPtr.Zero;
    }

    //--------------------------------------------------
    // Driver class
    //-------------------------------------------------- 
    public class EgFWdesc
    {
        public string                       stDLLPath = "";

        /// <summary>
        /// The tables are created empty in the constructor, so they are never null on a new object.
        /// They hold one entry per input or output thread.
        /// </summary>
        public List<IO_TRDINFO>             ThreadInTbl;
        public List<IO_TRDINFO>             ThreadOutTbl;

        /// <summary>
        /// These fields start as null, and the driver may leave them unset, so check for null
        /// before calling them.
        /// </summary>
        public EgFwCBs.p_funcConnectChk     cb_ConnectChk = null;
        public EgFwCBs.p_funcReConnect      cb_ReConnect = null;

        public EgDevDesc                    pDevDesc;           // Unified driver device descriptor. For ChkConnection and handler notification
        public System.Reflection.Assembly   hDllLib;
        public dynamic                      dyClass;
        public Type                         ClassType;
        public System.Reflection.MethodInfo DLLHiClassInit;
        public System.Reflection.MethodInfo DLLHiInit;
        public System.Reflection.MethodInfo DLLHiOpen;
        public System.Reflection.MethodInfo DLLHiClose;
        public System.Reflection.MethodInfo DLLHiRead;
        public System.Reflection.MethodInfo DLLHiWrite;
        public System.Reflection.MethodInfo DLLHiReadEx;
        public System.Reflection.MethodInfo DLLHiWriteEx;
        public System.Reflection.MethodInfo DLLHiReConnect;
        public System.Reflection.MethodInfo DLLHiConnectChk;
        /// <summary>
        /// Only the thread tables are created here. The reflection members and the device
        /// descriptor stay unset until the driver is loaded.
        /// </summary>
        public EgFWdesc()
        {
            ThreadInTbl = new List<IO_TRDINFO>();
            ThreadOutTbl = new List<IO_TRDINFO>();
        }
    }

    //-----------------------------------------------------------
    //  You need to prepare information for each specific driver to be used and set it in the following function.
    //  The names of variables and functions may be different from the driver side, so be careful. 
    //-----------------------------------------------------------
    public class EgFwCBs
    {
        //----------------------------
        //  Prototype declaration of each function
        //----------------------------
        // Initialization at application startup, early stage of repeated startup and stop/end, etc.
        public delegate int p_funcINIT      (string ApiName, ref UInt32 dwStatus, uint dwTimeout);
        // Open call for connection
        public delegate int p_funcOPEN      (ref UInt32 dwStatus, uint dwTimeout);
        // Close call to disconnect
        public delegate int p_funcCLOSE     (ref UInt32 dwStatus);
        // Single session read
        public delegate int p_funcREAD      (UInt16 usID, EgHgTagRef tagref, ref Byte[] Data, int size, int bufsize, EgHgEdgeIOPort egIoPort, uint dwTimeout, ref UInt32 dwStatus);
        // Single session write
        public delegate int p_funcWRITE     (UInt16 usID, EgHgTagRef tagref, Byte[] Data, int size, EgHgEdgeIOPort egIoPort, uint dwTimeout, ref UInt32 dwStatus);
        // Multi-session read: Read up to 64 sessions in the same IO thread
        public delegate int p_funcREADEX    (UInt16 usID, List<EgHgTagRef> tagRefs_IN, int IndexTagRef, List<EgHgEdgeIOPort> tagRef_IN_IOPorts, int IndexIOPorts, uint dwTimeout, ref UInt32 dwStatus);
        // Write to multiple sessions: Write to up to 64 sessions in the same IO thread
        public delegate int p_funcWRITEEX(UInt16 usID, List<EgHgTagRef> tagRefs_OUT, int IndexTagRef, List<EgHgEdgeIOPort> tagRef_OUT_IOPorts, int IndexIOPorts, uint dwTimeout, ref UInt32 dwStatus);
        // Read all multiple sessions in the same IO thread
        public delegate int p_funcREADEXALL (UInt16 usID, List<EgHgTagRef> tagRefs_IN,  List<EgHgEdgeIOPort> tagRef_IN_IOPorts,  uint dwTimeout, ref UInt32 dwStatus);
        // Write to all multiple sessions in the same IO thread
        public delegate int p_funcWRITEEXALL(UInt16 usID, List<EgHgTagRef> tagRefs_OUT, List<EgHgEdgeIOPort> tagRef_OUT_IOPorts, uint dwTimeout, ref UInt32 dwStatus);
        // Reconnect
        public delegate int p_funcReConnect     (ref UInt32 dwStatus, uint dwTimeout);
        // Connection status check
        public delegate bool p_funcConnectChk   (ref UInt32 dwStatus, uint dwTimeout);
        // Message notification from driver to Edge
        public delegate int p_funcMSGHandler    (string senderName, int messNo, byte[] paramArray); // Handler to receive driver message

        //----------------------------------
        // Function instance
        //----------------------------------
        public p_funcINIT       cbInit;
        public p_funcOPEN       cbOpen;
        public p_funcCLOSE      cbClose;
        public p_funcREAD       cbRead;
        /// <summary>
        /// The Ex forms take a start index into both the tag list and the port list. The ExAll
        /// forms take whole lists with no index.
        /// </summary>
        public p_funcREADEX     cbReadEx;
        public p_funcREADEXALL  cbReadExAll;
        public p_funcWRITE      cbWrite;
        public p_funcWRITEEX    cbWriteEx;
        public p_funcWRITEEXALL cbWriteExAll;
        public p_funcConnectChk cbConnectChk;
        public p_funcReConnect  cbReConnect;
        public p_funcMSGHandler cbMSGHandler;
    }

    //--------------------------------------------------
    // Performance measurement related
    //-------------------------------------------------- 

    public class EgStopwatch
    {
        private System.Diagnostics.Stopwatch sw;
        private edge_API egapi;
        private MYSTATE state;

        /// <summary>
        /// The state object is held by reference, so a change to IsMeasure affects the next Start
        /// or Stop call.
        /// </summary>
        public EgStopwatch(edge_API _egapi, MYSTATE _state)
        {
            sw = new System.Diagnostics.Stopwatch();
            egapi = _egapi;
            state = _state;
        }

        public void Start()
        {
            // When measuring is off, the stopwatch is not touched, and Stop then skips the update,
            // so the stored times keep their last values.
            if (state.IsMeasure)
            {
                // Restart resets the elapsed time to zero, so each cycle is timed on its own and
                // not added to the last one.
                sw.Restart();
            }
        }

        /// <summary>
        /// Stop should be called on the same thread info whose cycle Start began. The min and max
        /// are kept per thread, in trdInfo.
        /// </summary>
        public void Stop(IO_TRDINFO trdInfo)
        {
            if (state.IsMeasure)
            {
                sw.Stop();
                // Elapsed is converted to milliseconds as a float. For example, 1.5 ms of elapsed
                // time gives 1.5 in flTime and in the tag.
                UpdateIOThreadOpeTime(trdInfo, (Single)sw.Elapsed.TotalMilliseconds);
            }
        }
        // I/O processing time
        private void UpdateIOThreadOpeTime(IO_TRDINFO trdInfo, Single time)
        {
            trdInfo.flTime = time;
            // The latest time is written to its tag on every measured cycle, even when min and max
            // stay the same.
            egapi.EgTagWriteByEntry(trdInfo.pEntryThreadTime, trdInfo.flTime);

            // Zero means no minimum yet, so the first timing always sets it. After that, only a
            // smaller non-zero time replaces it, so a zero reading never becomes the minimum. The
            // && binds tighter than ||, so the zero check on time applies only to the second test.
            if (trdInfo.flTimeMin == 0 || trdInfo.flTimeMin > time && time != 0)
            {
                trdInfo.flTimeMin = time;
                egapi.EgTagWriteByEntry(trdInfo.pEntryThreadTimeMin, trdInfo.flTimeMin);
            }

            // Max starts at zero, so any positive first reading sets it. The tag is written only
            // when the value grows, which keeps tag writes to one per new peak.
            if (trdInfo.flTimeMax < time)
            {
                trdInfo.flTimeMax = time;
                egapi.EgTagWriteByEntry(trdInfo.pEntryThreadTimeMax, trdInfo.flTimeMax);
            }
        }
    }
}
