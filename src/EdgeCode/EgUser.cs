/*
 * EgUser connects the edge framework to a device library object, EGFWDESC.dyClass, through a table
 * of callbacks. The constructor stores the framework objects and builds that table from this
 * instance's methods. CB_INIT must run first: it calls HiInit and, if that succeeds, registers the
 * connection-check and reconnect callbacks and the device descriptor in EGFWDESC. The open, close,
 * read and write callbacks hand their arguments to the matching Hi* method and return its result
 * as an int. Connection state lives in the shared STATE object: CB_OPEN and CB_CLOSE set its
 * flags, and mycb_ConnectChk and mycb_ReConnect share its error counter.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using ExtCommon;
using RTedge;

namespace EdgeCode
{
    /// <summary>
    /// Every callback except CB_MSGHandler checks dyClass for null first, and every callback
    /// catches exceptions. So a missing library or a failing call reaches the framework as a status
    /// code (false for the connection check), not as an exception.
    /// </summary>
    public class EgUser
    {
        //====================================
        // Define of EdgeAPI
        //====================================
        public edge_API EGAPI;
        /// <summary>
        /// STATE is shared state: Connect and Error are set by open/close/init, and
        /// dwConnectErrorCount is compared against dwReConnectCount to decide when a reconnect is
        /// attempted.
        /// </summary>
        public ExtCommon.MYSTATE STATE;
        public ExtCommon.EDGECONST EGCONST;
        public EgFwCBs egFwCBs;
        /// <summary>
        /// This descriptor is created here but reaches the framework only when CB_INIT assigns it
        /// to EGFWDESC.pDevDesc.
        /// </summary>
        public EgDevDesc egDevDesc;
        /// <summary>
        /// EGFWDESC supplies dyClass, the DLL path used in error logs and the optional
        /// DLLHiConnectChk/DLLHiReConnect entries, and receives the connection callbacks from
        /// CB_INIT.
        /// </summary>
        public EgFWdesc EGFWDESC;

        //====================================
        // Constructor
        //====================================
        public EgUser(edge_API egapi, EgFWdesc egFWdesc, ExtCommon.MYSTATE mystate, ExtCommon.EDGECONST egconst)
        {
            EGAPI = egapi;
            STATE = mystate;
            EGCONST = egconst;
            EGFWDESC = egFWdesc;
            egDevDesc = new EgDevDesc();
            // The table holds delegates bound to this instance, so the callbacks read and change
            // this object's STATE and EGFWDESC.
            egFwCBs = SetCallback();
        }

        //====================================
        // Initialize
        //====================================
        public EgFwCBs SetCallback()
        {
            // Each call builds a new table. Every entry is a method-group conversion, so the
            // framework calls the methods below through these delegates.
            EgFwCBs funcCB = new EgFwCBs
            {
                //Basic interface
                cbInit = CB_INIT,
                cbOpen = CB_OPEN,
                cbClose = CB_CLOSE,
                cbRead = CB_READ,
                cbReadEx = CB_READEX,
                cbReadExAll = CB_READEXALL,
                cbWrite = CB_WRITE,
                cbWriteEx = CB_WRITEEX,
                cbWriteExAll = CB_WRITEEXALL,
                cbMSGHandler = CB_MSGHandler
            };

            return funcCB;
        }

        //====================================
        //device function
        //====================================
        #region CB_INIT
        /// <summary>
        /// Initialize 
        /// </summary>
        /// <param name="ApiName"></param>
        /// <param name="dwStatus"></param>
        /// <param name="dwTimeout"></param>
        /// <returns></returns>
        public int CB_INIT(string ApiName, ref uint dwStatus, uint dwTimeout)
        {
            try
            {
                int ret = 0;
                uint Status = 0;

                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_OPE, "CB_INIT Start...");

                // A null dyClass is reported as a library load failure and marks STATE.Error. The
                // connection callbacks are not registered in this case.
                if (EGFWDESC.dyClass == null)
                {
                    EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_ERR, "Failed to load library.[" + EGFWDESC.stDLLPath + "]");
                    STATE.Error = true;
                    return EDGECONST.CB_STS_FATALERR;
                }

                // Status is a local variable, so the status HiInit reports is not passed back
                // through dwStatus.
                ret = (int)EGFWDESC.dyClass.HiInit(ApiName, ref Status, dwTimeout);
                // Only CB_STS_FATALERR counts as failure. Any other value is returned unchanged
                // after the callbacks below are registered.
                if (ret == EDGECONST.CB_STS_FATALERR)
                {
                    EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_ERR, "Failed to load library.[" + EGFWDESC.stDLLPath + "]");
                    STATE.Error = true;
                    return EDGECONST.CB_STS_FATALERR;
                }

                // The connect-check and reconnect hooks are registered only after a non-fatal
                // HiInit. Until then, the framework has no way to reach mycb_ConnectChk or
                // mycb_ReConnect.
                EGFWDESC.cb_ConnectChk = mycb_ConnectChk;
                EGFWDESC.cb_ReConnect = mycb_ReConnect;
                EGFWDESC.pDevDesc = egDevDesc;
                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_OPE, "CB_INIT End.");
                return ret;
            }
            catch (Exception ex)
            {
                // Unlike the explicit failure paths above, an exception here returns fatal without
                // setting STATE.Error.
                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_ERR, MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return EDGECONST.CB_STS_FATALERR;
            }
        }
        #endregion

        #region CB_OPEN
        /// <summary>
        /// Open
        /// </summary>
        /// <param name="dwStatus"></param>
        /// <param name="dwTimeout"></param>
        /// <returns></returns>
        public int CB_OPEN(ref uint dwStatus, uint dwTimeout)
        {
            try
            {
                int ret = 0;
                uint Status = 0;

                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_OPE, "CB_OPEN Start...");

                if (EGFWDESC.dyClass == null)
                {
                    // Returns fatal without logging and without touching STATE, so Connect keeps
                    // its previous value.
                    return EDGECONST.CB_STS_FATALERR;
                }

                ret = (int)EGFWDESC.dyClass.HiOpen(ref Status, dwTimeout);

                // A fatal result logs the library status (Status) in 8-digit hex and sets
                // STATE.Error. Any other result is treated as a successful open.
                if (ret == EDGECONST.CB_STS_FATALERR)
                {
                    EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_ERR, "Open Failure. Status[{0}]", Status.ToString("x8"));
                    STATE.Error = true;
                    return EDGECONST.CB_STS_FATALERR;
                }

                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_OPE, "CB_OPEN Success. Status[{0}]", ret.ToString("x8"));
                // Success sets Connect and clears Error, undoing a failure from an earlier CB_INIT
                // or CB_OPEN.
                STATE.Connect = true;
                STATE.Error = false;
                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_OPE, "CB_OPEN End.");
                return ret;
            }
            catch (Exception ex)
            {
                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_ERR, MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return EDGECONST.CB_STS_FATALERR;
            }
        }
        #endregion

        #region CB_CLOSE
        /// <summary>
        /// Close
        /// </summary>
        /// <param name="dwStatus"></param>
        /// <returns></returns>
        public int CB_CLOSE(ref uint dwStatus)
        {
            try
            {
                int ret = 0;
                uint Status = 0;

                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_OPE, "CB_CLOSE Start...");

                // Connect is cleared before the null check and before HiClose, so the instance
                // counts as disconnected even when the close fails or throws.
                STATE.Connect = false;

                if (EGFWDESC.dyClass == null)
                {
                    return EDGECONST.CB_STS_FATALERR;
                }

                ret = (int)EGFWDESC.dyClass.HiClose(ref Status);

                // Both the return code and the library status are logged in hex. The return code
                // is passed back whatever its value.
                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_OPE, "CB_CLOSE End. Status[{0}H] API Status[{1}H]", ret.ToString("x8"), Status.ToString("x8"));
                return ret;
            }
            catch (Exception ex)
            {
                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_ERR, MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return EDGECONST.CB_STS_FATALERR;
            }
        }
        #endregion

        #region CB_READ
        /// <summary>
        /// Read
        /// </summary>
        /// <param name="woID"></param>
        /// <param name="pData"></param>
        /// <param name="readsize"></param>
        /// <param name="buffsize"></param>
        /// <param name="dwStatus"></param>
        /// <returns></returns>
        public int CB_READ(ushort woID, EgHgTagRef tagref, ref byte[] pData, int readsize, int buffsize, EgHgEdgeIOPort egio, uint dwTimeout, ref uint dwStatus)
        {
            try
            {
                if (EGFWDESC.dyClass == null)
                {
                    // pData is a ref parameter, so the caller's buffer reference becomes null when
                    // no library is present.
                    pData = null;
                    return EDGECONST.CB_STS_FATALERR;
                }

                // Reads at the port's Offset. readsize and buffsize are cast to uint, so a
                // negative int becomes a very large value, for example -1 becomes 4294967295.
                return (int)EGFWDESC.dyClass.HiRead(woID, egio.Offset, (uint)readsize, ref pData, (uint)buffsize, dwTimeout, ref dwStatus);

            }
            catch (Exception ex)
            {
                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_ERR, MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return EDGECONST.CB_STS_FATALERR;
            }
        }
        #endregion

        #region CB_READEX
        /// <summary>
        /// ReadEx
        /// </summary>
        /// <param name="dwStatus"></param>
        /// <returns></returns>
        public int CB_READEX(ushort usID, List<EgHgTagRef> tagRefs_IN, int IndexTagRef, List<EgHgEdgeIOPort> tagRef_IN_IOPorts, int IndexIOPort, uint dwTimeout, ref uint dwStatus)
        {
            try
            {
                if (EGFWDESC.dyClass == null)
                {
                    return EDGECONST.CB_STS_FATALERR;
                }

                // A plain pass-through: the lists and both start indexes reach HiReadEx unchanged,
                // with no range checks here.
                return (int)EGFWDESC.dyClass.HiReadEx(usID, tagRefs_IN, IndexTagRef, tagRef_IN_IOPorts, IndexIOPort, dwTimeout, ref dwStatus);

            }
            catch (Exception ex)
            {
                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_ERR, MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return EDGECONST.CB_STS_FATALERR;
            }
        }
        #endregion

        #region CB_READEXALL
        /// <summary>
        /// ReadEx All
        /// </summary>
        /// <param name="dwStatus"></param>
        /// <returns></returns>
        public int CB_READEXALL(ushort usID, List<EgHgTagRef> tagRefs_IN, List<EgHgEdgeIOPort> tagRef_IN_IOPorts, uint dwTimeout, ref uint dwStatus)
        {
            try
            {
                if (EGFWDESC.dyClass == null)
                {
                    return EDGECONST.CB_STS_FATALERR;
                }

                // Same as CB_READEX but without indexes. The library receives the full tag and
                // port lists.
                return (int)EGFWDESC.dyClass.HiReadExAll(usID, tagRefs_IN, tagRef_IN_IOPorts, dwTimeout, ref dwStatus);

            }
            catch (Exception ex)
            {
                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_ERR, MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return EDGECONST.CB_STS_FATALERR;
            }
        }
        #endregion

        #region CB_WRITE
        /// <summary>
        /// Write
        /// </summary>
        /// <param name="pData"></param>
        /// <param name="size"></param>
        /// <param name="dwStatus"></param>
        /// <returns></returns>
        public int CB_WRITE(ushort usID, EgHgTagRef tagref, byte[] pData, int size, EgHgEdgeIOPort egIoPort, uint dwTimeout, ref uint dwStatus)
        {
            try
            {
                if (EGFWDESC.dyClass == null)
                {
                    pData = null;
                    return EDGECONST.CB_STS_FATALERR;
                }

                // HiWrite takes pData by ref, but CB_WRITE's own pData is not by ref, so any array
                // the library swaps in stays inside this method.
                return (int)EGFWDESC.dyClass.HiWrite(usID, egIoPort.Offset, (uint)size, ref pData, dwTimeout, ref dwStatus);
            }
            catch (Exception ex)
            {
                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_ERR, MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return EDGECONST.CB_STS_FATALERR;
            }
        }
        #endregion

        #region CB_WRITEEX
        /// <summary>
        /// WriteEX
        /// </summary>
        /// <param name="dwStatus"></param>
        /// <returns></returns>
        public int CB_WRITEEX(ushort usID, List<EgHgTagRef> tagRefs_OUT, int IndexTagRef, List<EgHgEdgeIOPort> tagRef_OUT_IOPorts, int IndexIOPort, uint dwTimeout, ref uint dwStatus)
        {
            try
            {
                if (EGFWDESC.dyClass == null)
                {
                    return EDGECONST.CB_STS_FATALERR;
                }

                // Forwards the output tag and port lists with their start indexes unchanged.
                // Ranges are left to HiWriteEx.
                return (int)EGFWDESC.dyClass.HiWriteEx(usID, tagRefs_OUT, IndexTagRef, tagRef_OUT_IOPorts, IndexIOPort, dwTimeout, ref dwStatus);
            }
            catch (Exception ex)
            {
                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_ERR, MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return EDGECONST.CB_STS_FATALERR;
            }
        }
        #endregion

        #region CB_WRITEEXALL
        /// <summary>
        /// WriteEx All
        /// </summary>
        /// <param name="dwStatus"></param>
        /// <returns></returns>
        public int CB_WRITEEXALL(ushort usID, List<EgHgTagRef> tagRefs_OUT, List<EgHgEdgeIOPort> tagRef_OUT_IOPorts, uint dwTimeout, ref uint dwStatus)
        {
            try
            {
                if (EGFWDESC.dyClass == null)
                {
                    return EDGECONST.CB_STS_FATALERR;
                }

                // Forwards the full output lists to HiWriteExAll.
                return (int)EGFWDESC.dyClass.HiWriteExAll(usID, tagRefs_OUT, tagRef_OUT_IOPorts, dwTimeout, ref dwStatus);
            }
            catch (Exception ex)
            {
                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_ERR, MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return EDGECONST.CB_STS_FATALERR;
            }
        }
        #endregion


        #region CB_RECONNECT
        /// <summary>
        /// ReConnect Port
        /// </summary>
        /// <param name="dwStatus"></param>
        /// <param name="dwTimeout"></param>
        /// <returns></returns>
        public int mycb_ReConnect(ref uint dwStatus, uint dwTimeout)
        {
            try
            {
                // CB_STS_ERROR is returned whenever no reconnect is attempted: the threshold is
                // not passed yet, or STATE.ExecuteReConnect is false.
                int ret = EDGECONST.CB_STS_ERROR;
                // The counter goes up on every call, including calls that end up attempting
                // nothing.
                STATE.dwConnectErrorCount++;

                // Strictly greater: with dwReConnectCount = 3, the attempt happens once the
                // counter reaches 4.
                if (STATE.dwConnectErrorCount > STATE.dwReConnectCount)
                {
                    if (STATE.ExecuteReConnect)
                    {
                        // The presence of the DLLHiReConnect entry selects the path. With it, the
                        // library's own HiReConnect is used; without it, the connection is cycled
                        // through CB_CLOSE and CB_OPEN.
                        if (EGFWDESC.DLLHiReConnect != null)
                        {
                            ret = (int)EGFWDESC.dyClass.HiReConnect(ref dwStatus, dwTimeout);
                        }
                        else
                        {
                            //retry close & open
                            CB_CLOSE(ref dwStatus);
                            // CB_CLOSE's result is discarded, and CB_OPEN's result decides the
                            // outcome, so a reopen clears STATE.Error.
                            ret = CB_OPEN(ref dwStatus, dwTimeout);
                        }
                    }
                }

                return ret;
            }
            catch (Exception ex)
            {
                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_ERR, MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return EDGECONST.CB_STS_FATALERR;
            }
        }
        #endregion

        #region CB_CONNECTCHK
        /// <summary>
        /// Connect Check
        /// </summary>
        /// <param name="dwStatus"></param>
        /// <param name="dwTimeout"></param>
        /// <returns></returns>
        public bool mycb_ConnectChk(ref uint dwStatus, uint dwTimeout)
        {
            try
            {
                int ret = 0;
                // dwStatus is reset first, so it reads 0 when the library offers no
                // connection-check entry.
                dwStatus = 0;
                bool ResCheck = true;

                // Without DLLHiConnectChk, ResCheck stays true. The connection then always counts
                // as healthy and the error counter is reset.
                if ((EGFWDESC.DLLHiConnectChk != null))
                {
                    ResCheck = EGFWDESC.dyClass.HiConnectChk(ref dwStatus, dwTimeout);
                }


                if (ResCheck == false)
                {
                    // This increment adds to the one inside mycb_ReConnect. With dwReConnectCount
                    // = 3 and a counter at 3, this step makes 4, the reconnect is called and makes
                    // 5, and the reconnect is attempted.
                    STATE.dwConnectErrorCount++;

                    if (STATE.dwConnectErrorCount > STATE.dwReConnectCount)
                    {
                        ret = mycb_ReConnect(ref dwStatus, dwTimeout);

                        // The check is repeated only after a reconnect that returned 0, and its
                        // result replaces the earlier false. Any other reconnect result leaves
                        // false.
                        if (ret == 0)
                        {
                            ResCheck = EGFWDESC.dyClass.HiConnectChk(ref dwStatus, dwTimeout);
                        }

                    }

                }
                else
                {
                    // One successful check resets the counter, so the threshold counts consecutive
                    // failures only.
                    STATE.dwConnectErrorCount = 0;
                }

                return ResCheck;
            }
            catch (Exception ex)
            {
                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_ERR, MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                // An exception reports the connection as down, but does not raise the error
                // counter.
                return false;
            }
        }
        #endregion


        #region CB_MSGHANDLER
        /// <summary>
        /// MSG受信ﾊﾝﾄﾞﾗ
        /// </summary>
        /// <param name="senderName"></param>
        /// <param name="paramArray"></param>
        /// <returns></returns>
        public int CB_MSGHandler(string senderName, int messNo, byte[] paramArray)
        {
            try
            {
                // Returns 0 for every message without reading senderName, messNo or paramArray.
                return 0;
            }
            catch (Exception ex)
            {
                EGAPI.EGFW.PrintLog(edge_FW.EG_LOG_ERR, MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return EDGECONST.CB_STS_FATALERR;
            }
        }
        #endregion

    }
}
