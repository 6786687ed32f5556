/*
 * Connects the edge tag API to the inherited library object dyRsiClass for single-tag reads and
 * writes, and builds that library's setup strings. HiClassInit stores the API object and output
 * flag. fnServiceTagNameCreate then derives property tag names from the service's real name, and
 * fnSetConfig and fnSetTarget read those properties into a "|"-joined option string and a target
 * URL. HiReadEx and HiWriteEx each handle one tag. When the port's IsValied is not 1 they pass the
 * tag's Address text as ASCII bytes; otherwise they move Size bytes at the port's Offset, and a
 * read converts them into the tag. Library status goes through fnRetValue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ExtCommon;
using RTedge;

namespace eWrap
{   /// <summary>
    /// API Call Class
    /// </summary>
    public class HiApiCall : eWrapCls
    {
        #region　Const Definition
        /////////////////////////////////////////////////////////////////////////////
        //  PROPERTY ARGUMENT DEFINE
        /////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// ascii mode argument
        /// </summary>
        public const string ARG_ASCII_MODE = "ASCII"; //Binary or ASCII
        /// <summary>
        /// fnSetConfig joins these option words and key names with "|"; each of the four mode words
        /// is added only when its property reads "1" or "true".
        /// </summary>
        public const string ARG_PASV_MODE = "PASV"; //Disable or Enable
        public const string ARG_SSL_MODE = "SSL"; //Disable or Enable
        public const string ARG_KEEPALIVE_MODE = "KeepAlive"; //Disable or Enable
        public const string ARG_LOCALFOLDER = "LocalFolder";
        public const string ARG_USERNAME = "User";
        public const string ARG_PASSWORD = "Password";
        /// <summary>
        /// Write address used by HiWriteEx in path mode; HiReadEx sends its path at address 0
        /// instead.
        /// </summary>
        public const uint UPPathArea_StartAddr = 0x2000;
        /// <summary>
        /// These property names stay null until fnServiceTagNameCreate runs.
        /// </summary>
        public string PROP_MYSERV_ASCIIMODE = null;
        public string PROP_MYSERV_PASVMODE = null;
        public string PROP_MYSERV_SSLMODE = null;
        public string PROP_MYSERV_KEEPALIVEMODE = null;
        public string PROP_MYSERV_LOCALFOLDER = null;
        public string PROP_MYSERV_URL = null;
        public string PROP_MYSERV_USERNAME = null;
        public string PROP_MYSERV_PASSWORD = null;
        #endregion

        /// <summary>
        /// コンストラクター
        /// </summary>
        public HiApiCall()
        {
            // Sets the library and class names in inherited fields; both constructors set the same
            // pair.
            HIAPI_RSI_DLLNAME = "HiFTP.dll";
            HIAPI_RSI_CLASSNAME = "HiFTP";
        }

        /// <summary>
        /// コンストラクター
        /// </summary>
        public HiApiCall(edge_API _EGAPI) : base (_EGAPI)
        {
            // Same names as the parameterless constructor; this one also hands the API object to
            // the base constructor.
            HIAPI_RSI_DLLNAME = "HiFTP.dll";
            HIAPI_RSI_CLASSNAME = "HiFTP";
        }
        #region Override void HiClassInit(+2)
        /// *******************************************************
        /// <summary>
        /// 公開メソッド:[HiClassInit] RSIクラスの初期化
        /// </summary>
        /// <returns>[None] </returns>
        /// *******************************************************/
        public override void HiClassInit(object _EGAPI, object _OutputDifferentFlag)
        {
            // EGAPI is assigned before the flag is unboxed. If _OutputDifferentFlag is boxed as
            // any type but byte, for example an int, the unboxing throws and the error is logged.
            // EGAPI is then already replaced, but OutputDifferentFlag keeps its old value.
            try
            {
                EGAPI = (edge_API)_EGAPI;
                OutputDifferentFlag = (byte)_OutputDifferentFlag;
            }
            catch (Exception ex)
            {
                LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
            }
            return;
        }
        #endregion
        #region Override dwHiRead(+2)<IN>, Override dwHiWrite(+2)<OUT>
        /// <summary>
        /// HIAPIコール（INプロセス）
        /// </summary>
        /// <param name="woID"></param>
        /// <param name="tagRefs_IN"></param>
        /// <param name="IndexTagRef"></param>
        /// <param name="tagRef_IN_IOPorts"></param>
        /// <param name="IndexIOPort"></param>
        /// <param name="dwTimeout"></param>
        /// <param name="dwAPIStatus"></param>
        public override uint HiReadEx(ushort woID, List<EgHgTagRef> tagRefs_IN, int IndexTagRef, List<EgHgEdgeIOPort> tagRef_IN_IOPorts, int IndexIOPort, uint dwTimeout, ref uint dwAPIStatus)
        {
            // Any exception, such as an out-of-range IndexTagRef or IndexIOPort, is logged and
            // returned as CB_STS_FATALERR.
            try
            {
                // A null library object means the connection was never set up; the result is
                // CB_STS_FATALERR, and dwAPIStatus is left unchanged.
                if (dyRsiClass == null) //connect error status ?
                {
                    return CB_STS_FATALERR;// Fatal Ret
                }

                bool bWhole = true;
                byte[] TmpBuff = null;
                uint RdAddress = 0;
                uint RdSize = 0;

                // IsValied equal to 1 selects address mode; any other value, including 0, keeps
                // path mode.
                if (tagRef_IN_IOPorts[IndexIOPort].IsValied == 1)
                {
                    // アドレス指定読み取り
                    bWhole = false;
                }

                if (bWhole == true)
                {
                    //  指定アドレスを取り出します

                    if ((tagRefs_IN[IndexTagRef].Address == null) || (tagRefs_IN[IndexTagRef].Address.Length == 0))
                    {
                        // An empty or null Address ends the call as fatal, with EW_NOADDRESS in
                        // dwAPIStatus, before the library is called.
                        dwAPIStatus = EW_NOADDRESS;
                        return (CB_STS_FATALERR);
                    }

                    // The buffer is the Address text itself, sent with address 0. For Address
                    // "in/data.csv" it holds 11 bytes and RdSize is 11. Characters outside ASCII
                    // become '?' bytes.
                    TmpBuff = Encoding.ASCII.GetBytes(tagRefs_IN[IndexTagRef].Address);
                    RdAddress = 0;
                    RdSize = (uint)TmpBuff.Length;
                }
                else
                {
                    // A zeroed buffer of the tag's Size bytes is read at the port's Offset; a Size
                    // of 0 gives an empty buffer.
                    RdAddress = tagRef_IN_IOPorts[IndexIOPort].Offset;
                    RdSize = tagRefs_IN[IndexTagRef].Size;
                    TmpBuff = new byte[RdSize];
                }

                // TmpBuff is passed by ref, so the library may return a different array, and the
                // conversion below reads whatever array comes back.
                dwAPIStatus = dyRsiClass.HiRead(woID, RdAddress, ref TmpBuff, RdSize, dwTimeout);

                // Only a successful address-mode read is converted and stored into the tag. A
                // path-mode read stores nothing here, and a failed read passes the library status
                // straight to fnRetValue.
                if ((dwAPIStatus == 0) && (bWhole == false)) // パス読み込み＆正常の場合
                {
                    // The bytes are decoded from offset 0 as the tag's data type; a null result
                    // gives EW_ILLEGALDATA and no tag write.
                    object ChgData = egCommonFunc.GetTagAnyData(TmpBuff, (EGDEFINE.egTagDataType)tagRefs_IN[IndexTagRef].Type, 0);
                    if (ChgData != null)
                    {
                        // The tag write's status replaces the read status, so a failed store is
                        // reported even though the read succeeded.
                        dwAPIStatus = (uint)EGAPI.EgTagWriteByEntry(tagRefs_IN[IndexTagRef].Entry, ChgData);
                    }
                    else
                    {
                        dwAPIStatus = EW_ILLEGALDATA;
                    }
                }

                // The final status comes from the library, the tag write or EW_ILLEGALDATA, and
                // fnRetValue maps it to the returned result.
                return (fnRetValue(dwAPIStatus));
            }
            catch (Exception ex)
            {
                LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return CB_STS_FATALERR;
            }
        }
        /// <summary>
        /// HIAPIコール（OUTプロセス）
        /// </summary>
        /// <param name="woID"></param>
        /// <param name="tagRefs_OUT"></param>
        /// <param name="IndexTagRef"></param>
        /// <param name="tagRef_OUT_IOPorts"></param>
        /// <param name="IndexIOPort"></param>
        /// <param name="dwTimeout"></param>
        /// <param name="dwAPIStatus"></param>
        public override uint HiWriteEx(ushort woID, List<EgHgTagRef> tagRefs_OUT, int IndexTagRef, List<EgHgEdgeIOPort> tagRef_OUT_IOPorts, int IndexIOPort, uint dwTimeout, ref uint dwAPIStatus)
        {
            try
            {
                // As in HiReadEx, a missing library object returns fatal without touching
                // dwAPIStatus.
                if (dyRsiClass == null) //connect error status ?
                {
                    return CB_STS_FATALERR;// Fatal Ret
                }

                bool bWhole = true;
                byte[] TmpBuff = null;
                uint WrAddress = 0;
                uint WrSize = 0;

                if (tagRef_OUT_IOPorts[IndexIOPort].IsValied == 1)
                {
                    // アドレス指定書き込み
                    bWhole = false;
                }

                if (bWhole == true) //ファイル指定
                {
                    //  指定アドレスを取り出します

                    if ((tagRefs_OUT[IndexTagRef].Address == null) || (tagRefs_OUT[IndexTagRef].Address.Length == 0))
                    {
                        dwAPIStatus = EW_NOADDRESS;
                        return (CB_STS_FATALERR);
                    }

                    // Path mode writes the Address text at UPPathArea_StartAddr (0x2000), not at 0
                    // as the read does; for Address "out/result.txt", WrSize is 14.
                    TmpBuff = Encoding.ASCII.GetBytes(tagRefs_OUT[IndexTagRef].Address);
                    WrAddress = UPPathArea_StartAddr;
                    WrSize = (uint)TmpBuff.Length;
                }
                else
                {
                    // In address mode the tag's raw bytes are written, Size bytes at the port's
                    // Offset, the reverse of HiReadEx's address read.
                    object TagVal = null;
                    // A non-zero status from the tag read returns at once through fnRetValue,
                    // without a library call.
                    dwAPIStatus = (uint)EGAPI.EgTagReadByEntry(tagRefs_OUT[IndexTagRef].Entry, ref TagVal, true);
                    if (dwAPIStatus != 0)
                    {
                        return (fnRetValue(dwAPIStatus));
                    }
                    // The value must be a byte array: any other type makes the cast throw, which
                    // the catch logs and reports as fatal. WrSize comes from the tag's Size, not
                    // from the array length.
                    TmpBuff = (byte[])TagVal;
                    WrAddress = tagRef_OUT_IOPorts[IndexIOPort].Offset;
                    WrSize = tagRefs_OUT[IndexTagRef].Size;
                }

                // Only the library's status is mapped here; the write stores nothing back into
                // tags.
                dwAPIStatus = dyRsiClass.HiWrite(woID, WrAddress, ref TmpBuff, WrSize, dwTimeout);
                return (fnRetValue(dwAPIStatus));
            }
            catch (Exception ex)
            {
                LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return CB_STS_FATALERR;
            }
        }
        #endregion

        #region Override fnServiceTagNameCreate
        /// ******************************************************
        /// <summary>
        /// サービスごとに異なるタグ名（Property）を生成し返します
        /// (継承して使う)
        /// </summary>
        /// <returns>void</returns>
        /// ******************************************************
        public override void fnServiceTagNameCreate()
        {
            // fnSetConfig and fnSetTarget read tags by these names, so this must run first. There
            // is no try block, so a null EGAPI or EGFW throws to the caller. ServiceRealName
            // "FTP1" gives "SERVICE.FTP1.Url".
            PROP_MYSERV_ASCIIMODE = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".ASCIIMode";
            PROP_MYSERV_PASVMODE = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".PASVMode";
            PROP_MYSERV_SSLMODE = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".SSLMode";
            PROP_MYSERV_KEEPALIVEMODE = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".KeepAliveMode";
            PROP_MYSERV_LOCALFOLDER = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".LocalFolder";
            PROP_MYSERV_URL = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".Url";
            PROP_MYSERV_USERNAME = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".Username";
            PROP_MYSERV_PASSWORD = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".Password";
        }
        #endregion

        #region fnAddString, Override fnSetConfig, fnSetTarget
        /// ******************************************************
        /// <summary>
        /// 文字列を結合する(use)
        /// </summary>
        /// <returns>void</returns>
        /// ******************************************************
        public void fnAddString(ref string str , string addStr)
        {
            // str must not be null. A non-empty str gets "|" before the addition, so "" then
            // "ASCII" then "PASV" builds "ASCII|PASV". An empty addStr still adds a separator when
            // str is non-empty.
            if (str.Length > 0) { str = str + "|";}
            str = str + addStr;
        }
        /// ******************************************************
        /// <summary>
        /// API設定文字列を生成する
        /// </summary>
        /// <returns>void</returns>
        /// ******************************************************
        public override void fnSetConfig(ref string apiConfig)
        {
            try
            {
              // One value object is reused for all four flag reads, and each flag is tested only
              // when its own read returns 0.
              object value = new object();
              // apiConfig is cleared first, so after an exception the caller keeps only the
              // options built up to that point.
              apiConfig = "";

              if (EGAPI.EgTagRead(PROP_MYSERV_ASCIIMODE, ref value) == 0)
              {
                 // Matches "1" or "true" regardless of case: "TRUE" adds the option, while "yes",
                 // "0" or a failed read leave it out. A null value after a successful read throws,
                 // which is logged and ends the build.
                 if (String.Compare(value.ToString(), "1", true) == 0 || String.Compare(value.ToString(), "true", true) == 0)
                 {
                    fnAddString(ref apiConfig, ARG_ASCII_MODE);
                 }
              }

             if (EGAPI.EgTagRead(PROP_MYSERV_PASVMODE, ref value) == 0)
                   {
                       if (String.Compare(value.ToString(), "1", true) == 0 || String.Compare(value.ToString(), "true", true) == 0)
                       {
                           fnAddString(ref apiConfig, ARG_PASV_MODE);
                       }
                   }

             if (EGAPI.EgTagRead(PROP_MYSERV_SSLMODE, ref value) == 0)
                   {
                       if (String.Compare(value.ToString(), "1", true) == 0 || String.Compare(value.ToString(), "true", true) == 0)
                       {
                           fnAddString(ref apiConfig, ARG_SSL_MODE);
                       }
                   }
             if (EGAPI.EgTagRead(PROP_MYSERV_KEEPALIVEMODE, ref value) == 0)
                   {
                       if (String.Compare(value.ToString(), "1", true) == 0 || String.Compare(value.ToString(), "true", true) == 0)
                       {
                           fnAddString(ref apiConfig, ARG_KEEPALIVE_MODE);
                       }
                   }

              string szStrTmp = "";
              fnGetPropertyString(PROP_MYSERV_LOCALFOLDER, ref szStrTmp, "");
              // A non-empty folder without a trailing / or \ gets "/" appended, so "C:\ftp"
              // becomes "C:\ftp/" while "C:\ftp\" stays as it is.
              if (szStrTmp.Length > 0 && !szStrTmp.EndsWith("/") && !szStrTmp.EndsWith("\\"))
              {
                szStrTmp += "/";
              }
              // With ASCII and SSL on and folder "data", the string so far reads
              // "ASCII|SSL|LocalFolder=data/".
              if (szStrTmp.Length > 0) { fnAddString(ref apiConfig, ARG_LOCALFOLDER + "=" + szStrTmp); }

              // Reset so that, if the fetch leaves the string unchanged, the previous property's
              // text is not reused; empty values add no entry.
              szStrTmp = "";
              fnGetPropertyString(PROP_MYSERV_USERNAME, ref szStrTmp, "");
              if (szStrTmp.Length > 0) { fnAddString(ref apiConfig, ARG_USERNAME + "=" + szStrTmp); }

              szStrTmp = "";
              fnGetPropertyString(PROP_MYSERV_PASSWORD, ref szStrTmp, "");
              if (szStrTmp.Length > 0) { fnAddString(ref apiConfig, ARG_PASSWORD + "=" + szStrTmp); }

            }
            catch (Exception ex)
            {
                LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
            }
        }

        /// ******************************************************
        /// <summary>
        /// 接続先URLを設定する
        /// </summary>
        /// <returns>void</returns>
        /// ******************************************************
        public override void fnSetTarget(ref string apiTarget)
        {
            try
            {
                // Cleared first, so apiTarget stays empty unless the Url property yields non-empty
                // text, including when the fetch throws.
                apiTarget = "";

                string szStrTmp = "";
                fnGetPropertyString(PROP_MYSERV_URL, ref szStrTmp, "");
                if (szStrTmp.Length > 0) { apiTarget = szStrTmp; }

            }
            catch (Exception ex)
            {
                LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
            }
        }
        #endregion
    }
}
