/*
 * Holds a mutable set of run, connection, thread and timing values as public fields, with defaults
 * set at construction. Callers read and write the fields directly. Only InitState has helpers:
 * SetInitStatus stores a code, and CheckInitRun and CheckInitEnd test it against two fixed values.
 */
using System;
using System.Threading;

namespace ExtCommon
{
    public class MYSTATE
    {
        public byte InitState;
        public byte State;
        public bool Run;
        public bool Error;
        public UInt32 Live;
        public UInt64 StartTime;
        public byte Mode;
        public UInt32 Cycle;
        public byte InPriority;
        public byte OutPriority;
        public byte InThreadNum;
        public byte OutThreadNum;
        public bool Connect;
        public UInt32 ConnectChkCycle;
        public bool IsMeasure;
        public UInt32 dwReConnectCount;
        public byte OutputDifferentFlag;
        public UInt32 dwConnectErrorCount;
        public UInt32 IntervalCycle;
        public UInt32 Timeout;
        public bool EndStartFlag;

        public bool bIsOutProcWorking;
        public bool bIsInProcWorking;

        public byte ProcMode;

        public bool ExecuteReConnect;

        /// <summary>
        /// Starts InitState and State at zero, both cycle fields at 1000, and the two priority
        /// bytes at different values. ExecuteReConnect is not assigned here, so it keeps the
        /// default of false.
        /// </summary>
        public MYSTATE()
        {
            InitState = ((byte)0x00);
            State = ((byte)0x00);
            Run = false;
            Error = false;
            Live = 0;
            StartTime = 0;
            Mode = ((byte)0x00);
            Cycle = 1000;
            InPriority = ((byte)0x94);
            OutPriority = ((byte)0x95);
            InThreadNum = ((byte)0x00);
            OutThreadNum = ((byte)0x00);
            Connect = false;
            ConnectChkCycle = 1000;
            IsMeasure = false;
            EndStartFlag = false;
            dwReConnectCount = 0;
            OutputDifferentFlag = ((byte)0x00);
            dwConnectErrorCount = 0;
            IntervalCycle = 0;
            Timeout = 0;
            bIsOutProcWorking = false;
            bIsInProcWorking = false;
            ProcMode = ((byte)0x00);
        }

        /// <summary>
        /// Matches only 0x03, so a new object, whose InitState is 0x00, returns false here and in
        /// CheckInitRun.
        /// </summary>
        public bool CheckInitEnd()
        {
            if (InitState == ((byte)0x03))
            {
                return true;
            }

            return false;
        }

        public bool CheckInitRun()
        {
            if (InitState == ((byte)0x02))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stores the byte without checking it; any value other than 0x02 or 0x03 makes both checks
        /// return false.
        /// </summary>
        public void SetInitStatus(byte sts)
        {
            InitState = sts;
        }
    }
}
