/*
 * Adapts a TCP driver, whose DLL and class names the constructors set, to the edge framework's
 * dataset and tag calls. HiClassInit stores the framework API and output flag.
 * fnServiceTagNameCreate builds the property tag names that fnSetConfig and fnSetTarget read to
 * produce the driver's option string and target address. HiReadExAll and HiWriteExAll move dataset
 * or per-port bytes between the driver and the framework, folding statuses into the result with
 * fnRetValue and OR. Exceptions are logged and returned as EG_STS_BTH_ERR.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using RTedge;
using ExtCommon;

namespace eWrap
{
    public class HiApiCall : eWrapCls
    {
        public string ARG_KEEPALIVE = "KeepAlive";
        public string ARG_KEEPALIVETIME = "KeepAliveTime";
        public string ARG_KEEPALIVEINTERVAL = "KeepAliveInterval";
        public string ARG_LOCALIP = "LocalIP";
        public string ARG_REUSEADDR = "ReUseAddr";
        public string ARG_TARGETIP = "TargetIP";

        public string PROP_MYSERV_KEEPALIVE; //bool
        public string PROP_MYSERV_KEEPALIVETIME; //int
        public string PROP_MYSERV_KEEPALIVEINTERVAL; //int
        public string PROP_MYSERV_LOCALIP; //string
        public string PROP_MYSERV_REUSEADDR; //bool
        public string PROP_MYSERV_TARGETIP; //string

        /// <summary>
        /// Data is written at offset 8192 and read from TCP_RECV_OFFSET, which is not assigned here
        /// and so keeps the uint default of 0.
        /// </summary>
        public uint TCP_SEND_OFFSET = 8192;
        public uint TCP_RECV_OFFSET;

        public HiApiCall()
        {
            HIAPI_RSI_DLLNAME = "HiTCP.dll";
            HIAPI_RSI_CLASSNAME = "HiTCPC";

        }

        public HiApiCall(edge_API _EGAPI) : base(_EGAPI)
        {
            HIAPI_RSI_DLLNAME = "HiTCP.dll";
            HIAPI_RSI_CLASSNAME = "HiTCPC";

        }

        public override void HiClassInit(object _EGAPI, object _OutputDifferentFlag)
        {
          try
          {
            this.EGAPI = (edge_API)_EGAPI;
            // Unboxing to byte needs an object holding exactly a byte; a boxed int throws, the
            // error is logged, and EGAPI, assigned first, stays set.
            this.OutputDifferentFlag = (byte)_OutputDifferentFlag;
          }
          catch (System.Exception err)
          {
            this.LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + err.Message);
          }
        }

        public override uint HiReadExAll(ushort woID, List<EgHgTagRef> tagRefs_IN, List<EgHgEdgeIOPort> tagRef_IN_IOPorts, uint dwTimeout, ref uint dwAPIStatus)
        {
          try
          {
            if (dyRsiClass == null)
            {
              return EG_STS_BTH_ERR;
            }

            uint ret = 0;
            // isScan starts true and is latched false by the first port whose IsValied is 1; later
            // ports never switch it back, so port order decides each port's branch.
            bool isScan = true;

            // Dataset Buffer
            byte[] raBuffer = null;
            uint raOffset = 0;
            uint raLength = 0;
            int ipIdx = 0;

            bool isDatasetRead = false;

            // Each port's Index selects its tag in tagRefs_IN; an index outside that list throws,
            // and the catch returns EG_STS_BTH_ERR.
            for(int i = 0; i < tagRef_IN_IOPorts.Count; i++)
            {
                ipIdx = tagRef_IN_IOPorts[i].Index;

                if (tagRef_IN_IOPorts[i].IsValied == 1)
                {
                    isScan = false;
                }

                // Until the dataset is read successfully, every scan-mode port tries the dataset
                // read with its own tag's Address, so a failed read is retried with the next port.
                if (isScan && !isDatasetRead)
                {
                    if (tagRefs_IN[ipIdx].Address == null || tagRefs_IN[ipIdx].Address.Length == 0)
                    {
                      dwAPIStatus = EW_NOADDRESS;
                      return EG_STS_BTH_ERR;
                    }

                    string apiDataset = tagRefs_IN[ipIdx].Address;

                    // Dataset Size
                    int datasetSize = EGAPI.EgDatasetGetSize(apiDataset);
                    // A size of 0 stops the whole call at once, and the bits gathered in ret from
                    // earlier ports are not returned.
                    if (datasetSize == 0)
                    {
                      dwAPIStatus = EW_DATASET_NOTFOUND;
                      return EG_STS_BTH_ERR;
                    }

                    // [2byte] Receive Size + Receive Data
                    byte[] tmpBuffer = new byte[datasetSize + 2];
              
                    // The driver reads into a buffer two bytes longer than the dataset because the
                    // stream starts with a 2-byte receive size, and reads the whole of it. With a
                    // 100-byte dataset the buffer and the read are 102 bytes.
                    dwAPIStatus = dyRsiClass.HiReadOffset(TCP_RECV_OFFSET, ref tmpBuffer, (uint)tmpBuffer.Length, dwTimeout); // offset + read
               
                    ret |= fnRetValue(dwAPIStatus);

                    if (dwAPIStatus == 0)
                    {
                      byte[] apiBuffer = new byte[datasetSize];

                      // Skips the 2-byte receive size: for a 100-byte dataset, tmpBuffer[2] to
                      // tmpBuffer[101] become apiBuffer[0] to apiBuffer[99].
                      Array.Copy(tmpBuffer, 2, apiBuffer, 0, datasetSize);

                      dwAPIStatus = (uint)EGAPI.EgDatasetSetBinary(apiDataset, apiBuffer, (uint)datasetSize);
                      ret |= fnRetValue(dwAPIStatus);

                      // Set after any successful driver read, even if storing into the dataset
                      // fails, so the dataset is read at most once per call.
                      isDatasetRead = true;
                    }
                }
                else
                {
                    // Per-port reads use the port's Offset and the tag's Size. The bytes reach the
                    // tag only once isScan is false, so a scan-mode port after the dataset read is
                    // read but not stored.
                    raOffset = tagRef_IN_IOPorts[i].Offset;
                    raLength = tagRefs_IN[ipIdx].Size;
                    raBuffer = new byte[raLength];
                 
                    dwAPIStatus = dyRsiClass.HiReadOffset(raOffset, ref raBuffer, raLength, dwTimeout);
                  
                    if (dwAPIStatus == 0)
                    {
                      if (!isScan)
                        dwAPIStatus = (uint)EGAPI.EgTagWriteByEntry(tagRefs_IN[ipIdx].Entry, raBuffer);
                    }
               
                    // Every status is ORed into ret, so one failing port shows in the result while
                    // later ports are still read; dwAPIStatus keeps only the last call's status.
                    ret |= fnRetValue(dwAPIStatus);
                }
            }

            return ret;
          }
          catch (System.Exception err)
          {
            this.LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + err.Message);
            return EG_STS_BTH_ERR;
          }
        }

        public override uint HiWriteExAll(ushort woID, List<EgHgTagRef> tagRefs_OUT, List<EgHgEdgeIOPort> tagRef_OUT_IOPorts, uint dwTimeout, ref uint dwAPIStatus)
        {
          try
          {
            if (dyRsiClass == null)
            {
              return EG_STS_BTH_ERR;
            }

            uint ret = 0;

            bool isScan = true;
            int opIdx = 0;

            bool isDatasetWrite = false;

            for (int i = 0; i < tagRef_OUT_IOPorts.Count; i++)
            {
                opIdx = tagRef_OUT_IOPorts[i].Index;
                if (tagRef_OUT_IOPorts[i].IsValied == 1)
                {
                    isScan = false;
                }

                // Output has only the dataset path: once a port with IsValied 1 is met or the
                // dataset has been sent, the remaining ports are skipped.
                if (isScan && !isDatasetWrite)
                {
                    if (tagRefs_OUT[opIdx].Address == null || tagRefs_OUT[opIdx].Address.Length == 0)
                    {
                        dwAPIStatus = EW_NOADDRESS;
                        return EG_STS_BTH_ERR;
                    }

                    string apiDataset = tagRefs_OUT[opIdx].Address;

                    // Dataset Size
                    int datasetSize = EGAPI.EgDatasetGetSize(apiDataset);
                    if (datasetSize == 0)
                    {
                      dwAPIStatus = EW_DATASET_NOTFOUND;
                      return EG_STS_BTH_ERR;
                    }

                    byte[] apiBuffer = new byte[datasetSize];

                    // DataSet -> Array[]
                    dwAPIStatus = (uint)EGAPI.EgDatasetGetBinary(apiDataset, apiBuffer, (uint)datasetSize);
                    ret |= fnRetValue(dwAPIStatus);

                    if (dwAPIStatus == 0)
                    {
                      dwAPIStatus = dyRsiClass.HiWriteOffset(TCP_SEND_OFFSET, ref apiBuffer, (uint)datasetSize, dwTimeout); // offset + write
                    
                        ret |= fnRetValue(dwAPIStatus);

                        // Set whatever the driver write returned, but only when fetching the
                        // dataset succeeded, so a failed fetch lets the next scan-mode port retry
                        // with its own Address.
                        isDatasetWrite = true;
                    }
                }
            }

            return ret;
          }
          catch (System.Exception err)
          {
            this.LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + err.Message);
            return EG_STS_BTH_ERR;
          }
        }

        /// <summary>
        /// Has no try/catch, so EGAPI must already be set. It must also run before fnSetConfig and
        /// fnSetTarget, which read tags by these names.
        /// </summary>
        public override void fnServiceTagNameCreate()
        {
            PROP_MYSERV_KEEPALIVE = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".KeepAlive";
            PROP_MYSERV_KEEPALIVETIME = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".KeepAliveTime";
            PROP_MYSERV_KEEPALIVEINTERVAL = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".KeepAliveInterval";
            PROP_MYSERV_LOCALIP = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".LocalIP";
            PROP_MYSERV_REUSEADDR = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".ReUseAddr";
            PROP_MYSERV_TARGETIP = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".TargetIP";
        }

        /// <summary>
        /// Joins with a pipe unless str is empty: "" plus "KeepAlive" gives "KeepAlive", then
        /// "KeepAliveTime=30" makes "KeepAlive|KeepAliveTime=30".
        /// </summary>
        public void fnAddString(ref string str, string addStr)
        {
            if (str.Length > 0)
            {
                str = str + "|" + addStr;
            }
            else
            {
                str = addStr;
            }
        }

        public override void fnSetConfig(ref string apiConfig)
        {
          try
          {
            object value = new object();
            // Flags appear as bare names only when true, numbers as Name=value, and unread tags
            // add nothing. With KeepAlive true, KeepAliveTime 30, KeepAliveInterval 5, no LocalIP
            // and ReUseAddr false, the result is "KeepAlive|KeepAliveTime=30|KeepAliveInterval=5".
            apiConfig = "";

            if (EGAPI.EgTagRead(PROP_MYSERV_KEEPALIVE, ref value, false) == 0)
            {
                // A non-bool tag value throws here; the catch logs it and apiConfig keeps only the
                // parts added before.
                if ((bool)value)
                    fnAddString(ref apiConfig, ARG_KEEPALIVE);
            }

            if (EGAPI.EgTagRead(PROP_MYSERV_KEEPALIVETIME, ref value, false) == 0)
            {
                fnAddString(ref apiConfig, ARG_KEEPALIVETIME + "=" + value.ToString().ToLower());
            }

            if (EGAPI.EgTagRead(PROP_MYSERV_KEEPALIVEINTERVAL, ref value, false) == 0)
            {
                fnAddString(ref apiConfig, ARG_KEEPALIVEINTERVAL + "=" + value.ToString().ToLower());
            }

            string strValue = "";

            fnGetPropertyString(PROP_MYSERV_LOCALIP, ref strValue, "");
            if (strValue.Length > 0)
            {
                fnAddString(ref apiConfig, ARG_LOCALIP + "=" + strValue);
            }

            if (EGAPI.EgTagRead(PROP_MYSERV_REUSEADDR, ref value, false) == 0)
            {
                if ((bool)value)
                    fnAddString(ref apiConfig, ARG_REUSEADDR);
            }
          }
          catch (System.Exception err)
          {
            this.LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + err.Message);
          }
        }

        public override void fnSetTarget(ref string apiTarget)
        {
          try
          {
            // TargetIP stays out of the option string and is returned here alone; an empty
            // property leaves apiTarget empty.
            apiTarget = "";

            string strValue = "";

            fnGetPropertyString(PROP_MYSERV_TARGETIP, ref strValue, "");
            if (strValue.Length > 0)
            {
                apiTarget = strValue;
            }
          }
          catch (System.Exception err)
          {
            this.LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + err.Message);
          }
        }
    }

}
