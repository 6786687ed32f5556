/*
 * Moves tag values between the edge tag store and a module object held in dyRsiClass, in both
 * directions. HiReadExAll first pulls one Shift_JIS text block of '|'-separated "name=value" items
 * from the input area. It then walks the port list: a port marked valid copies raw bytes from its
 * offset into the tag, and any other port takes its value from the parsed text. HiWriteExAll reads
 * the tags of ports not marked valid and sends them all as one '|'-joined Shift_JIS string to the
 * output area. fnServiceTagNameCreate builds the service tag names that fnSetConfig and
 * fnSetTarget read, so it has to run before them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RTedge;

namespace eWrap
{
    /// <summary>
    /// edge HiAPI通信クラス
    /// </summary>
    public class HiApiCall : eWrapCls
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public HiApiCall()
        {
            // The DLL and class name fields belong to the base class and are set the same way in
            // both constructors, so either construction path ends with equal values.
            HIAPI_RSI_DLLNAME = "HiMQTT.dll";
            HIAPI_RSI_CLASSNAME = "HiMQTT";
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="_EGAPI">edgeAPIクラス</param>
        public HiApiCall(edge_API _EGAPI)
            : base(_EGAPI)
        {
            // The base constructor receives the edge API object before these names are assigned.
            HIAPI_RSI_DLLNAME = "HiMQTT.dll";
            HIAPI_RSI_CLASSNAME = "HiMQTT";
        }

        //----------------------------
        // サービス設定用プロパティ
        //----------------------------
        public string PROP_MYSERV_USEWEBSOCKET;      // ServiceTagから値を取得
        /// <summary>
        /// These PROP_ fields hold full service tag names and stay null until
        /// fnServiceTagNameCreate fills them.
        /// </summary>
        public string PROP_MYSERV_USER;              // ServiceTagから値を取得
        public string PROP_MYSERV_PASS;              // ServiceTagから値を取得
        public string PROP_MYSERV_SERVERSETTING;      // ServiceTagから値を取得

        //----------------------------
        // 引数名
        //----------------------------
        public string ARG_USEWEBSOCKET = "UseWebSocket";
        /// <summary>
        /// fnSetConfig adds ARG_USER and ARG_PASS as "key=value" pairs, while ARG_USEWEBSOCKET is
        /// added bare, with no value.
        /// </summary>
        public string ARG_USER = "User";     // TagRef_IN/OUTとして設定する値
        public string ARG_PASS = "Pass";     // TagRef_IN/OUTとして設定する値
        public string ARG_SERVERSETTING = "ServerSetting";     // TagRef_IN/OUTとして設定する値

        //----------------------------
        // 待ち時間用
        //----------------------------
        public const uint WAIT_FOREVER = 0xFFFFFFFF;
        /// <summary>
        /// NO_WAIT is the timeout for the first bulk read in HiReadExAll, so that read does not
        /// block; WAIT_FOREVER is the all-ones 32-bit value.
        /// </summary>
        public const uint NO_WAIT = 0;

        //----------------------------
        // CONSTデータ
        //----------------------------
        public const uint ER_HI_TIMEOUT = 0xC0000003;

        /// <summary>
        /// The area selectors are shifted left by 10: OUTPUT is 0x8 &lt;&lt; 10 = 0x2000 and
        /// INFORMATION is 0x10 &lt;&lt; 10 = 0x4000. INPUT is used for the bulk text read and
        /// OUTPUT for the bulk text write.
        /// </summary>
        public const uint EDGE_IO_INPUT = 0x00000000;                                  // Input
        public const uint EDGE_IO_OUTPUT = 0x00000008 << 10;                           // Output
        public const uint EDGE_IO_INFORMATION = 0x00000010 << 10;                      // Infomation

        // タグ名と取得した名称の対応リスト
        public Dictionary<string, string> dicTagRefOuts = new Dictionary<string, string>();


        /// <summary>
        /// HiClass初期化
        /// </summary>
        /// <param name="_EGAPI">edgeAPIクラス</param>
        /// <param name="_OutputDifferentFlag">出力時に変更された時のみ送信のフラグ</param>
        public override void HiClassInit(object _EGAPI, object _OutputDifferentFlag)
        {
            // A failed cast is logged and not rethrown; if only the second cast fails, EGAPI is
            // already assigned and OutputDifferentFlag keeps its prior value.
            try
            {
                EGAPI = (edge_API)_EGAPI;
                // The unboxing cast needs a boxed byte, because a boxed int throws here. A value
                // of 0 makes HiWriteExAll send only changed values, and any other value sends on
                // every call.
                OutputDifferentFlag = (byte)_OutputDifferentFlag;

            }
            catch (Exception ex)
            {
                LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
            }
        }

        /// <summary>
        /// HI Read関数
        /// </summary>   
        /// <param name="woID">ワークエリアID(0-7)</param>
        /// <param name="tagRefs_IN">HIへのリードデータというよりは、どのような値をAPIから取得したいかの指定</param>
        /// <param name="tagRef_IN_IOPorts">タグと紐づいているEdgeのデータ取得位置を出し入れし易くする為に取った動きに合わせたポート番号を使用する。</param>
        /// <param name="dwTimeout">呼び出しタイムアウトm (NO_WAITなら待ちなし / WAIT_FOREVERなら無制限 / 指定待ち時間(ms))</param>
        /// <param name="dwAPIStatus">HiReadの戻り値</param>
        /// <returns>エラーリターン</returns>
        public override uint HiReadExAll(ushort woID, List<EgHgTagRef> tagRefs_IN, List<EgHgEdgeIOPort> tagRef_IN_IOPorts, uint dwTimeout, ref uint dwAPIStatus)
        {
            try
            {

                // Without the module object no read is possible, so a parameter error is returned
                // before the lists are touched.
                if (dyRsiClass == null)
                {
                    return edge_FW.EG_RETURN_PARAMERTER_ERROR;
                }

                // タグリストの数が無いときは戻ります
                if (tagRefs_IN.Count < 1)
                {
                    // An empty tag list returns OK and leaves dwAPIStatus as the caller passed it.
                    return edge_FW.EG_RETURN_OK;
                }

                // 変数名と値の対応リスト
                // 自分用のリスト
                Dictionary<string, string> listQueryValueEx = new Dictionary<string, string>();

                // HiAPIからReadデータを取得
                byte[] readBuffer = new byte[0x2000];
                // The bulk read fills a zeroed buffer of 0x2000 bytes from the input area, without
                // waiting.
                dwAPIStatus = dyRsiClass.fnRead(EDGE_IO_INPUT, ref readBuffer, 0, NO_WAIT);

                // ER_HI_TIMEOUT counts as success: the status is reset to OK and the buffer is
                // still parsed, which gives an empty list if nothing was filled in.
                if (dwAPIStatus == edge_FW.EG_RETURN_OK || dwAPIStatus == ER_HI_TIMEOUT)
                {
                    dwAPIStatus = edge_FW.EG_RETURN_OK;

                    // 取得データをmsg化
                    String strReadbuf = Encoding.GetEncoding("shift_jis").GetString(readBuffer);
                    // The buffer starts zero-filled, so trailing NULs are trimmed; for example,
                    // "A=1|B=2" followed by zeros becomes "A=1|B=2".
                    StringBuilder strRead = new StringBuilder(strReadbuf.TrimEnd('\0'));// Nullを削除

                    // 自分用リストに入れ込む
                    if (strRead.Length > 0)
                    {
                        // For example, "A=1|B=2" yields A→"1" and B→"2" in listQueryValueEx.
                        String[] itemsKvp = strRead.ToString().Split('|');
                        foreach (String itemKvp in itemsKvp)
                        {
                            // Only the first two parts are kept. "A=x=y" stores "x", and an item
                            // with no '=' is skipped. A repeated name keeps its last value.
                            String[] itemPair = itemKvp.Split('=');

                            if (itemPair.Length > 1)
                            {
                                listQueryValueEx[itemPair[0]] = itemPair[1];
                            }
                        }
                    }
                }

                // ローカル変数定義
                uint ret = edge_FW.EG_RETURN_OK;
                int ResIndex;
                bool IsIOPortValied = false;

                // 指定されたタグリストの数だけループ
                for (int j = 0; j < tagRef_IN_IOPorts.Count; j++)
                {
                    // 指定されたポートのデータ取得位置を取る
                    ResIndex = tagRef_IN_IOPorts[j].Index;

                    // ポートが有効に指定されているか
                    IsIOPortValied = false;
                    // Only IsValied == 1 counts as valid; every other value takes the text-parsed
                    // branch.
                    if (tagRef_IN_IOPorts[j].IsValied == 1)
                    {
                        IsIOPortValied = true;
                    }

                    // ポートが有効なら
                    if (IsIOPortValied)
                    {


                        // edgeのプロパティがReadになっていたらデータはアクセスされているのでそのまま使用する
                        uint ResAddressOffset = tagRef_IN_IOPorts[j].Offset; // Offsetは暫定処理
                        // The port's Index selects the tag in tagRefs_IN, so every Index must lie
                        // inside that list. An out-of-range Index throws and is reported by the
                        // catch as a parameter error.
                        uint ResSize = tagRefs_IN[ResIndex].Size;
                        byte[] outputbuffer = new byte[ResSize];

                        // A valid port reads exactly Size bytes at its Offset and honours the
                        // caller's dwTimeout, unlike the bulk read.
                        dwAPIStatus = dyRsiClass.fnRead(ResAddressOffset, ref outputbuffer, ResSize, dwTimeout);

                        // HIAPIから取得したデータを元に、edgeAPIを使い値の更新処理を行う。
                        // Readに成功していたら 
                        // EgTagWriteによりEdgeへ値の更新を行う。さもなくばそのまま
                        if (dwAPIStatus == edge_FW.EG_RETURN_OK)
                        {

                            if (tagRefs_IN[ResIndex].Type == edge_FW.EG_ITEM_STRING)
                            {

                                // String tags are decoded from offset 0 of the bytes read. A null
                                // result skips the write and leaves the read status, OK, in
                                // dwAPIStatus.
                                object o = RTedge.egCommonFunc.GetTagAnyData(outputbuffer, RTedge.EGDEFINE.egTagDataType.STRING, 0);

                                if (o != null)
                                {
                                    dwAPIStatus = (uint)EGAPI.EgTagWriteString(tagRefs_IN[ResIndex].Name, (String)o);
                                }
                            }
                            else {
                                // All non-string types hand the raw bytes to the tag entry
                                // unchanged.
                                dwAPIStatus = (uint)EGAPI.EgTagWriteByEntry(tagRefs_IN[ResIndex].Entry, outputbuffer);
                            }
                                                       

                        }
                    }
                    else
                    {
                        // もし、Readで値を正常に取得して来ていなかったら
                        // 値の更新となるタグだったら処理
                        if (listQueryValueEx.Count > 0 && listQueryValueEx.ContainsKey(tagRefs_IN[ResIndex].Name))
                        {
                            // fnTagWrite converts the text according to the tag type. If the name
                            // is absent, dwAPIStatus keeps its earlier value, and that value is
                            // still folded into ret below.
                            dwAPIStatus = fnTagWrite(tagRefs_IN[ResIndex], listQueryValueEx[tagRefs_IN[ResIndex].Name]);
                        }
                    }

                    // Each port's status is mapped by fnRetValue and OR-ed into ret, so one port's
                    // error does not stop the later ports.
                    ret |= fnRetValue(dwAPIStatus);


                }
                return ret;
            }
            catch (Exception ex)
            {
				LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                // Any exception, including a bad index or a failed cast, is logged and returned as
                // a parameter error.
                return edge_FW.EG_RETURN_PARAMERTER_ERROR;
            }
        }

        /// <summary>
        /// HI Write関数
        /// </summary>   
        /// <param name="woID">ワークエリアID(0-7)</param>
        /// <param name="tagRefs_OUT">HIへのライトデータをセットしてもらう為のリスト</param>
        /// <param name="tagRef_OUT_IOPorts">タグリストより引数として取得したIOPortのリスト</param>
        /// <param name="dwTimeout">呼び出しタイムアウトm (NO_WAITなら待ちなし / WAIT_FOREVERなら無制限 / 指定待ち時間(ms))</param>
        /// <param name="dwAPIStatus">HiWriteの戻り値</param>
        /// <returns>エラーリターン</returns>
        public override uint HiWriteExAll(ushort woID, List<EgHgTagRef> tagRefs_OUT, List<EgHgEdgeIOPort> tagRef_OUT_IOPorts, uint dwTimeout, ref uint dwAPIStatus)
        {
            try
            {

                if (dyRsiClass == null)
                {
                    return edge_FW.EG_RETURN_PARAMERTER_ERROR;
                }

                // ローカル変数定義
                uint ret = edge_FW.EG_RETURN_OK;
                int ResIndex;
                bool IsIOPortValied = false;
                // strbuf gathers every "name=value" item so that a single write goes out after the
                // loop.
                String strbuf = "";
                // 指定されたタグリストの数だけループ
                for (int j = 0; j < tagRef_OUT_IOPorts.Count; j++)
                {
                    // 指定されたポートのデータ位置を取る
                    ResIndex = tagRef_OUT_IOPorts[j].Index;

                    // ポートが有効に指定されているか
                    IsIOPortValied = false;
                    if (tagRef_OUT_IOPorts[j].IsValied == 1)
                    {
                        IsIOPortValied = true;
                    }


                    // タグ名変更チェック
                    String tagName = "";

                    // dicTagRefOuts persists across calls and maps each tag Name to its "Name"
                    // property, so the property is read only the first time a name is seen, for
                    // valid and other ports alike. On a failed read the Name maps to itself, which
                    // keeps the dictionary lookups below from missing.
                    if (!dicTagRefOuts.TryGetValue(tagRefs_OUT[ResIndex].Name, out tagName))
                    {
                        object tagRefProp = new object();
                        dwAPIStatus = (uint)EGAPI.EgTagGetPropertyByEntry(tagRefs_OUT[ResIndex].Entry, "Name", ref tagRefProp);
                        if (dwAPIStatus == edge_FW.EG_RETURN_OK)
                        {
                            tagName = (string)tagRefProp;

                            dicTagRefOuts.Add(tagRefs_OUT[ResIndex].Name, tagName);
                        }
                        else
                        {
                            dicTagRefOuts.Add(tagRefs_OUT[ResIndex].Name, tagRefs_OUT[ResIndex].Name);
                        }
                    }


                    // ポートが有効に指定されていない時にeGIOの値をつかい、serviceで使を送る
                    if (!IsIOPortValied)
                    {
                        // 値を貰う
                        object outValue = new object();
                        // Only ports not marked valid are handled here; valid ports add nothing to
                        // the outgoing string.
                        dwAPIStatus = (uint)EGAPI.EgTagReadByEntry(tagRefs_OUT[ResIndex].Entry, ref outValue, false);

                        if (dwAPIStatus == edge_FW.EG_RETURN_OK)
                        {

                            // HiAPIに値を渡す
                            if (OutputDifferentFlag == 0)
                            {
                                // 変化があった時のみ
                                if (!fnIsEqualObj(outValue, EGAPI.EGFW.tagRef_OUT_List[ResIndex].OldVal))
                                {
                                    // OldVal comes from the framework's output list at the same
                                    // ResIndex, so that list must line up with tagRefs_OUT. For
                                    // example, with OldVal 5, a value of 5 is skipped, while a
                                    // value of 6 appends "Name=6" and sets OldVal to 6.
                                    fnAddString(ref strbuf, dicTagRefOuts[tagRefs_OUT[ResIndex].Name] + "=" + outValue.ToString());
                                    EGAPI.EGFW.tagRef_OUT_List[ResIndex].OldVal = outValue;
                                }
                            }
                            else
                            {
                                // 常時更新
                                fnAddString(ref strbuf, dicTagRefOuts[tagRefs_OUT[ResIndex].Name] + "=" + outValue.ToString());
                            }
                        }

                        // The status is folded in only for the ports handled in this branch.
                        ret |= fnRetValue(dwAPIStatus);
                    }

                }

                // Nothing is sent when no item was appended, for example when every value is
                // unchanged.
                if (strbuf.Length > 0)
                {
                    byte[] outBuf = Encoding.GetEncoding("shift_jis").GetBytes(strbuf);
                    // A payload such as "Temp=21.5|Run=True" is Shift_JIS-encoded and written to
                    // the output area in one call, with its byte count as the size; bool values
                    // appear as "True" or "False" through ToString.
                    dwAPIStatus = dyRsiClass.fnWrite(EDGE_IO_OUTPUT, ref outBuf, (uint)outBuf.Length, dwTimeout);
                    ret |= fnRetValue(dwAPIStatus);
                }
                return ret;

            }
            catch (Exception ex)
            {
                LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
                return edge_FW.EG_RETURN_PARAMERTER_ERROR;
            }
        }

        /// <summary>
        /// Service用TagName作成
        /// </summary>
        public override void fnServiceTagNameCreate()
        {
            //---------------------------------------
            // 自分自身のサービスのTag名称を取得
            // 形式 SERVICE.<サービス名>.<プロパティ名>
            // 例 SERVICE.HiExport_1.Export_File
            //---------------------------------------
            PROP_MYSERV_USEWEBSOCKET = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".UseWebSocket";
            // ServiceRealName is read at each call, so for a service named S the user tag becomes
            // "SERVICE.S.User".
            PROP_MYSERV_USER = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".User";
            PROP_MYSERV_PASS = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".Pass";
            PROP_MYSERV_SERVERSETTING = "SERVICE." + EGAPI.EGFW.ServiceRealName + ".ServerSetting";
        }

        /// <summary>
        /// The separator goes in only between items: "" plus "A" gives "A", and "A" plus "B" gives
        /// "A|B". An empty addStr still adds a '|' when str is non-empty, and str must not be null.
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

        /// <summary>
        /// Service用Config作成
        /// </summary>
        public override void fnSetConfig(ref string apiConfig)
        {
            try
            {
                object val = new Object();
                // The result is cleared first, so an exception part-way through leaves only the
                // entries built up to that point.
                apiConfig = "";
                // UseWebSocket is added only when the read succeeds and the value is true. A
                // non-bool value throws at the cast and is logged, which leaves apiConfig empty; a
                // full result looks like "UseWebSocket|User=u|Pass=p".
                if ((EGAPI.EgTagRead(PROP_MYSERV_USEWEBSOCKET, ref val, false) == edge_FW.EG_RETURN_OK) && (bool)val)
                {
                    fnAddString(ref apiConfig, ARG_USEWEBSOCKET);
                }
                string user = "";
                fnGetPropertyString(PROP_MYSERV_USER, ref user, "");
                // An empty user, the default, leaves the User entry out.
                if (user.Length > 0)
                {
                    fnAddString(ref apiConfig, ARG_USER + "=" + user);
                }
                string pass = "";
                fnGetPropertyString(PROP_MYSERV_PASS, ref pass, "");
                // The Pass entry uses the same user-length test, so it appears only with a
                // non-empty user, even when the password itself is empty.
                if (user.Length > 0)
                {
                    fnAddString(ref apiConfig, ARG_PASS + "=" + pass);
                }
            }
            catch (Exception ex)
            {
                LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
            }
        }

        /// <summary>
        /// Service用Target作成
        /// </summary>
        public override void fnSetTarget(ref string apiTarget)
        {
            try
            {
                LOG(edge_FW.EG_LOG_DBG, "SetTarget TagRef_IN_List Count = " + EGAPI.EGFW.tagRef_IN_List.Count.ToString());
                apiTarget = "";

                string conectionsetting = "";
                fnGetPropertyString(PROP_MYSERV_SERVERSETTING, ref conectionsetting, "");
                // The server setting, if any, comes first, followed by each input tag name, for
                // example "<setting>|TagA|TagB".
                if(conectionsetting.Length > 0){
                    fnAddString(ref apiTarget, conectionsetting);
                }

                for (int i = 0; i < EGAPI.EGFW.tagRef_IN_List.Count; i++)
                {
                    fnAddString(ref apiTarget, EGAPI.EGFW.tagRef_IN_List[i].Name);
                }
            }
            catch (Exception ex)
            {
                LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
            }
        }

        public uint fnTagWrite(EgHgTagRef edgetag, string strValue)
        {
            uint ret = edge_FW.EG_RETURN_OK;
            try
            {
                // Types not listed, such as strings, match no case, so nothing is written and ret
                // stays OK.
                switch (edgetag.Type)
                {
                    case edge_FW.EG_ITEM_BOOL:
                        try
                        {   // 文字列型ならBoolに変換
                            // Convert.ToBoolean accepts "True" or "false" in any letter case. Any
                            // other text is parsed as Int16 with nonzero meaning true, so "1"
                            // gives true and "0" gives false; if that parse also fails, the outer
                            // catch logs it.
                            ret = (uint)EGAPI.EgTagWriteByEntry(edgetag.Entry, Convert.ToBoolean(strValue));
                        }
                        catch// booleanに変換出来なければshiftJISからShortに変換
                        {   // boolean = Shortで 0以外を true としてはいる。
                            ret = (uint)EGAPI.EgTagWriteByEntry(edgetag.Entry, Convert.ToInt16(strValue) == 0 ? false : true);

                        }
                        break;
                    case edge_FW.EG_ITEM_SINT:
                        // Each conversion throws on bad format or overflow; for example, "300" for
                        // USINT raises OverflowException. The catch logs it and ret stays OK, and
                        // floating-point parsing follows the current culture.
                        ret = (uint)EGAPI.EgTagWriteByEntry(edgetag.Entry, Convert.ToSByte(strValue));
                        break;
                    case edge_FW.EG_ITEM_USINT:
                        ret = (uint)EGAPI.EgTagWriteByEntry(edgetag.Entry, Convert.ToByte(strValue));
                        break;
                    case edge_FW.EG_ITEM_INT:
                        ret = (uint)EGAPI.EgTagWriteByEntry(edgetag.Entry, Convert.ToInt16(strValue));
                        break;
                    case edge_FW.EG_ITEM_UINT:
                        ret = (uint)EGAPI.EgTagWriteByEntry(edgetag.Entry, Convert.ToUInt16(strValue));
                        break;
                    case edge_FW.EG_ITEM_DINT:
                        ret = (uint)EGAPI.EgTagWriteByEntry(edgetag.Entry, Convert.ToInt32(strValue));
                        break;
                    case edge_FW.EG_ITEM_UDINT:
                        ret = (uint)EGAPI.EgTagWriteByEntry(edgetag.Entry, Convert.ToUInt32(strValue));
                        break;
                    case edge_FW.EG_ITEM_REAL:
                        ret = (uint)EGAPI.EgTagWriteByEntry(edgetag.Entry, Convert.ToSingle(strValue));
                        break;
                    case edge_FW.EG_ITEM_LREAL:
                        ret = (uint)EGAPI.EgTagWriteByEntry(edgetag.Entry, Convert.ToDouble(strValue));
                        break;
                }

            }
            catch (Exception ex)
            {
                LOG(edge_FW.EG_LOG_ERR, System.Reflection.MethodBase.GetCurrentMethod().Name + " : " + ex.Message);
            }
            return ret;
        }
    }
}
