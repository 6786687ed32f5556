/*
 * Wraps a driver class that is loaded by reflection from a separate assembly and called through
 * dynamic dispatch, turning its raw status words into three-level results for the edge service.
 * HiInit loads the assembly and checks that the class has the five required methods. It then runs
 * the service-tag and config hooks and calls Init. HiOpen, HiRead, HiWrite and HiClose then go
 * through the same instance held in dyRsiClass. Each of these stores the driver's raw status in
 * its ref argument and returns fnRetValue of it, or CB_STS_FATALERR on an exception. The hooks and
 * Ex methods are virtual; here they are empty or only log.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

namespace eWrap
{
    public  class eWrapCls
    {
        /// <summary>
        /// These are the three results the Hi methods return. fnRetValue maps a driver status onto
        /// one of them, and caught exceptions give CB_STS_FATALERR.
        /// </summary>
        public const uint CB_STS_OK = 0x00000000;
        public const uint CB_STS_ERROR = 0x00000001;
        public const uint CB_STS_FATALERR = 0x00000010;
        // Error and fatal together, so the service sees bit 16 on it.
        public const uint EG_STS_BTH_ERR = CB_STS_ERROR | CB_STS_FATALERR;

        /// <summary>
        /// Each of these codes is 0x80000000 or above, so if a driver returns one as its status,
        /// fnRetValue reports it as CB_STS_FATALERR, not CB_STS_ERROR.
        /// </summary>
        public const uint EW_RTCD_RECORD_NUM_ERROR = 0xFFFFFFF6;
        public const uint EW_RTCD_BUFFER_FULL_ERROR = 0xFFFFFFF7;
        public const uint EW_RTCD_EXIST_ERROR = 0xFFFFFFF8;
        public const uint EW_TTABLE_ISEXIST_TAGNAME = 0xFFFFFFF9;
        public const uint EW_TTABLE_NOEXISTT_DSETNAME = 0xFFFFFFFA;

        public const uint EW_RTCD_ALREADY_OPEN_READ_ERROR = 0xFFFFFFFB;
        public const uint EW_DATASET_NOTFOUND = 0xFFFFFFFC;

        public const uint EW_ILLEGALDATA = 0xFFFFFFFD;
        public const uint EW_NOADDRESS = 0xFFFFFFFE;
        public const uint EW_NOAPI = 0xFFFFFFFF;


        /// <summary>
        /// fnLoadLibrary sets the assembly, class type and instance in that order. HiOpen and
        /// HiClose treat a null dyRsiClass as not yet initialized.
        /// </summary>
        public System.Reflection.Assembly hRsiDllLib;
        public dynamic dyRsiClass;
        public Type ClassType;

        /// <summary>
        /// Only fnClsChkMethod uses these names. The calls themselves name Init, Open, Close, Read
        /// and Write directly through dynamic binding, so changing a constant changes the check
        /// alone.
        /// </summary>
        public const string HIAPI_RSL_FUNCNAME_INIT = "Init";
        public const string HIAPI_RSL_FUNCNAME_OPEN = "Open";
        public const string HIAPI_RSL_FUNCNAME_CLOSE = "Close";
        public const string HIAPI_RSL_FUNCNAME_READ = "Read";
        public const string HIAPI_RSL_FUNCNAME_WRITE = "Write";

        public const string HIAPI_CONFIG_DELIMITER = "|";

        public byte OutputDifferentFlag = 0;                    /* 1:値に変化あり */
        public RTedge.edge_API EGAPI;

        /// <summary>
        /// These are public fields, so a caller can point at another assembly or class before
        /// HiInit. Assembly.LoadFrom resolves a relative path against the current directory.
        /// </summary>
        public string HIAPI_RSI_DLLNAME = "HiTCP.dll";
        public string HIAPI_RSI_CLASSNAME = "HiTCP";

        /// <summary>
        /// With this constructor EGAPI stays null, so LOG and fnGetPropertyString hit a null
        /// reference that their own catch blocks absorb.
        /// </summary>
        public eWrapCls() { }

        public eWrapCls(RTedge.edge_API _EGAPI)
        {
            EGAPI = _EGAPI;        // EdgePlus API I/F定義
        }

        public bool fnLoadLibrary()
        {
            // Any exception from loading, type scanning, construction or method lookup ends in the
            // catch and turns into false.
            try
            {
                hRsiDllLib = Assembly.LoadFrom(HIAPI_RSI_DLLNAME);
                if (hRsiDllLib == null)
                {
                    LOG(RTedge.edge_FW.EG_LOG_ERR, $"Failed to load library.[{HIAPI_RSI_DLLNAME}]");
                    return false;
                }
                string ClassFullName = "";
                // Finds the class by its simple name, the part after the last dot of its full
                // name, so the namespace need not be known; for example, a type My.Driver.HiTCP
                // matches "HiTCP".
                foreach (Type typ in hRsiDllLib.GetTypes())
                {
                    ClassFullName = typ.FullName;
                    if (ClassFullName.Contains("."))
                    {
                        int lastDot = ClassFullName.LastIndexOf(".");
                        if (ClassFullName.Substring(lastDot + 1) == HIAPI_RSI_CLASSNAME)
                        {
                            break;
                        }
                        else
                        {
                            ClassFullName = "";
                        }
                    }
                }
                // With no matching type this returns false without a log entry, and HiInit then
                // reports CB_STS_FATALERR.
                if (ClassFullName.Length == 0)
                {
                    return false;
                }
                ClassType = hRsiDllLib.GetType(ClassFullName);
                if (ClassType == null)
                {
                    LOG(RTedge.edge_FW.EG_LOG_ERR, "Failed to load class.[" + ClassFullName + "]");
                    return false;
                }
                // The class needs a public parameterless constructor; otherwise CreateInstance
                // throws and the catch returns false.
                dyRsiClass = Activator.CreateInstance(ClassType);
                if (dyRsiClass == null)
                {
                    LOG(RTedge.edge_FW.EG_LOG_ERR, "Failed to load class.[" + ClassFullName + "]");
                    return false;

                }
                // All five methods must exist before success is reported, so a missing Write fails
                // initialization rather than the first write.
                if (!fnClsChkMethod(HIAPI_RSL_FUNCNAME_INIT))
                {
                    return false;
                }
                if (!fnClsChkMethod(HIAPI_RSL_FUNCNAME_OPEN))
                {
                    return false;
                }
                if (!fnClsChkMethod(HIAPI_RSL_FUNCNAME_CLOSE))
                {
                    return false;
                }
                if (!fnClsChkMethod(HIAPI_RSL_FUNCNAME_READ))
                {
                    return false;
                }
                if (!fnClsChkMethod(HIAPI_RSL_FUNCNAME_WRITE))
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LOG(RTedge.edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return false;
            }
        }

        public virtual void HiClassInit(object a, object b)
        {
        }

        /// <summary>
        /// If loading fails, this returns CB_STS_FATALERR and leaves dwAPIStatus untouched.
        /// Otherwise dwAPIStatus holds the driver's raw Init status and the return is its mapped
        /// result.
        /// </summary>
        public virtual uint HiInit(string APIName, ref uint dwAPIStatus, uint dwTimeout)
        {
            try
            {
                // 読込
                if (!fnLoadLibrary())
                {
                    return CB_STS_FATALERR;
                }
                string apiConfig = "";

                //empty 対策に追加。 2021.Jul 。
                //serviceTagをセットしてからファンクションを処理するように連接。
                fnServiceTagNameCreate();

                // apiConfig starts empty and reaches the driver as the hook leaves it. In this
                // class the hook does nothing, so Init gets an empty string.
                fnSetConfig(ref apiConfig);
                // Binding happens at run time, so a return value that cannot convert to uint
                // throws here and becomes CB_STS_FATALERR.
                dwAPIStatus = dyRsiClass.Init(APIName, apiConfig, dwTimeout);
                LOG(RTedge.edge_FW.EG_LOG_DBG, "End HiInit config[" + apiConfig + "] Status[" + dwAPIStatus.ToString("x8") + "H]");
                return fnRetValue(dwAPIStatus);
            }
            catch (Exception ex)
            {
                LOG(RTedge.edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return CB_STS_FATALERR;
            }
        }

        /// <summary>
        /// Needs a prior successful HiInit; without an instance it returns CB_STS_FATALERR and
        /// leaves dwAPIStatus as it was.
        /// </summary>
        public virtual uint HiOpen(ref uint dwAPIStatus, uint dwTimeout)
        {
            try
            {
                // 読込
                if (dyRsiClass == null)
                {
                    return CB_STS_FATALERR;
                }
                string apiTarget = "";
                fnSetTarget(ref apiTarget);
                dwAPIStatus = dyRsiClass.Open(apiTarget, dwTimeout);
                LOG(RTedge.edge_FW.EG_LOG_DBG, "End HiOpen target[" + apiTarget + "] Status[" + dwAPIStatus.ToString("x8") + "H]");
                return fnRetValue(dwAPIStatus);
            }
            catch (Exception ex)
            {
                LOG(RTedge.edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return CB_STS_FATALERR;
            }
        }

        /// <summary>
        /// Does not clear dyRsiClass, so HiOpen can be called again afterwards, as HiReConnect
        /// does.
        /// </summary>
        public virtual uint HiClose(ref uint dwAPIStatus)
        {
            try
            {
                if (dyRsiClass == null)
                {
                    return CB_STS_FATALERR;
                }
                dwAPIStatus = dyRsiClass.Close();

                return fnRetValue(dwAPIStatus);
            }
            catch (Exception ex)
            {
                LOG(RTedge.edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return CB_STS_FATALERR;
            }
        }

        /// <summary>
        /// woID and readsize are not passed on; the driver gets buffersize as the size. A null
        /// dyRsiClass makes the dynamic call throw, and the catch returns CB_STS_FATALERR with
        /// pData set to null.
        /// </summary>
        public virtual uint HiRead(UInt16 woID, uint address, uint readsize, ref byte[] pData, uint buffersize, uint dwTimeout, ref uint dwAPIStatus)
        {
            try
            {
                dwAPIStatus = dyRsiClass.Read(address, ref pData, buffersize, dwTimeout);
                return fnRetValue(dwAPIStatus);
            }
            catch (Exception ex)
            {
                LOG(RTedge.edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                pData = null;
                return CB_STS_FATALERR;
            }
        }

        /// <summary>
        /// In this class it logs at error level and returns 0, equal to CB_STS_OK, without setting
        /// dwAPIStatus. The other three Ex methods behave the same way.
        /// </summary>
        public virtual uint HiReadEx(UInt16 woID, List<RTedge.EgHgTagRef> tagRefs_IN, Int32 IndexTagRef, List<RTedge.EgHgEdgeIOPort> tagRef_IN_IOPorts, Int32 IndexIOPort, uint dwTimeout, ref uint dwAPIStatus)
        {
            try
            {
                LOG(RTedge.edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : Not Implemented");
                return 0;
            }
            catch (Exception ex)
            {
                LOG(RTedge.edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return CB_STS_FATALERR;
            }
        }

        public virtual uint HiReadExAll(UInt16 woID, List<RTedge.EgHgTagRef> tagRefs_IN, List<RTedge.EgHgEdgeIOPort> tagRef_IN_IOPorts, uint dwTimeout, ref uint dwAPIStatus)
        {
            try
            {
                LOG(RTedge.edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : Not Implemented");
                return 0;
            }
            catch (Exception ex)
            {
                LOG(RTedge.edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return CB_STS_FATALERR;
            }
        }

        /// <summary>
        /// As with HiRead, woID is not passed on, writesize is, and a failed call sets pData to
        /// null.
        /// </summary>
        public virtual uint HiWrite(UInt16 woID, uint address, uint writesize, ref byte[] pData, uint dwTimeout, ref uint dwAPIStatus)
        {
            try
            {
                dwAPIStatus = dyRsiClass.Write(address, ref pData, writesize, dwTimeout);
                return fnRetValue(dwAPIStatus);
            }
            catch (Exception ex)
            {
                LOG(RTedge.edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                pData = null;
                return CB_STS_FATALERR;
            }
        }

        public virtual uint HiWriteEx(UInt16 woID, List<RTedge.EgHgTagRef> tagRefs_OUT, Int32 IndexTagRef, List<RTedge.EgHgEdgeIOPort> tagRef_OUT_IOPorts, Int32 IndexIOPort, uint dwTimeout, ref uint dwAPIStatus)
        {
            try
            {
                LOG(RTedge.edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : Not Implemented");
                return 0;
            }
            catch (Exception ex)
            {
                LOG(RTedge.edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return CB_STS_FATALERR;
            }
        }

        public virtual uint HiWriteExAll(UInt16 woID, List<RTedge.EgHgTagRef> tagRefs_OUT, List<RTedge.EgHgEdgeIOPort> tagRef_OUT_IOPorts, uint dwTimeout, ref uint dwAPIStatus)
        {
            try
            {
                LOG(RTedge.edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : Not Implemented");
                return 0;
            }
            catch (Exception ex)
            {
                LOG(RTedge.edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return CB_STS_FATALERR;
            }
        }

        /// <summary>
        /// The close result is not checked. Open overwrites dwAPIStatus, so both the return and the
        /// status reflect only the reopen.
        /// </summary>
        public virtual uint HiReConnect(ref uint dwAPIStatus, uint dwTimeout)
        {
            HiClose(ref dwAPIStatus);

            return HiOpen(ref dwAPIStatus, dwTimeout);
        }

        /// <summary>
        /// Always reports connected in this class; dwAPIStatus and dwTimeout are not used.
        /// </summary>
        public virtual bool HiConnectChk(ref uint dwAPIStatus, uint dwTimeout)
        {

            return true;
        }

        /// <summary>
        /// These are empty hooks. HiInit calls fnServiceTagNameCreate and then fnSetConfig, and
        /// HiOpen calls fnSetTarget.
        /// </summary>
        public virtual void fnServiceTagNameCreate()
        {
        }

        public virtual void fnSetConfig(ref string apiConfig)
        {
        }

        public virtual void fnSetTarget(ref string apiTarget)
        {
        }

        #region fnFunction
        /// <summary>
        /// Always reads the tag's "Address" property, and a nonzero result from EgTagGetProperty
        /// gives defValue. If the value is not a string, the cast throws and stValue keeps its
        /// prior value; only a log line is written.
        /// </summary>
        public void fnGetPropertyString(string TagName, ref string stValue, string defValue)
        {
            try
            {
                Object value = new object();
                if (EGAPI.EgTagGetProperty(TagName, "Address", ref value) == 0)
                {
                    stValue = (string)value;
                }
                else
                {
                    stValue = defValue;
                }
            }
            catch (Exception ex)
            {
                LOG(RTedge.edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
            }
        }

        /// <summary>
        /// dwAPIStatus(下位24bit/シーケンレジスタの引数、上位byte：備考) をRTCdのAPIの結果（正常系:0/異常系:1/FatalError系:16)に変換する。
        /// </summary>
        /// <param name="dwAPIStatus">シーケンレジスタStatus値　(下位24bit/シーケンレジスタの引数、上位byte：備考)</param>
        /// <returns>RTCdのAPIの結果（正常系:0/異常系:1/FatalError系:16)</returns>
        public uint fnRetValue(uint dwAPIStatus)
        {
            // Example: 0 gives CB_STS_OK and 0x00000005 gives CB_STS_ERROR. Both 0x80000001 and
            // EW_NOAPI give CB_STS_FATALERR, since only the top bit decides the fatal case.
            if (dwAPIStatus == 0)
            {
                return CB_STS_OK;
            }
            else if (dwAPIStatus >= 0x80000000)
            {
                return CB_STS_FATALERR;
            }
            return CB_STS_ERROR;

        }

        private bool fnClsChkMethod(string stFuncName)
        {
            if (ClassType == null)
            {
                return false;
            }
            // Matches a public method by name only, so any signature passes. An overloaded name
            // makes GetMethod throw, which reaches fnLoadLibrary's catch.
            if (ClassType.GetMethod(stFuncName) == null)
            {
                LOG(RTedge.edge_FW.EG_LOG_ERR, $"DLL {stFuncName} Function Load Fiald [{HIAPI_RSI_DLLNAME}]. FuncName [{stFuncName}]\n");
                return false;
            }
            return true;
        }


        /// <summary>
        /// ログ出力処理
        /// </summary>
        /// <param name="Mode">LOG_DBGなど</param>
        /// <param name="message">出力メッセージ</param>
        public void LOG(string Mode, string message)
        {
            // Writes to the console first, then to the framework log. Any exception, including one
            // from a null EGAPI, is swallowed, so logging never breaks the caller.
            try
            {
                Console.WriteLine(EGAPI.EGFW.ServiceRealName + " : " + Mode + " : " + message);
                EGAPI.EGFW.PrintLog(Mode, message);
            }
            catch
            {

            }
        }
        /// <summary>
        /// Two nulls count as equal, and exactly one null counts as unequal. The runtime types must
        /// match exactly, so a boxed int 1 and a boxed long 1 compare unequal. Byte arrays compare
        /// by their contents.
        /// </summary>
        public static bool fnIsEqualObj(object src, object dst)
        {
            try
            {
                if (src == null && dst == null)
                {
                    return true;
                }
                if (src == null || dst == null)
                {
                    return false;
                }

                if (src.GetType() != dst.GetType())
                {
                    return false;
                }

                // Other arrays fall through to Equals, which compares arrays by reference, so two
                // int[] with the same contents compare unequal.
                if (src is byte[] srcBytes)
                {
                    return srcBytes.AsSpan().SequenceEqual((byte[])dst);
                }

                if (src.Equals(dst))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                // An exception from a type's own Equals gives false instead of reaching the
                // caller.
                return false;
            }

        }
        #endregion

    }
}
