/*
 * Accepts JSON commands over a WebSocket connection, each of the form {"Method": ..., "Parameter":
 * {...}}, and drives a PDF viewer control and the window that hosts it. OnMessage moves onto the
 * window's thread, checks that the text parses as JSON, and picks a branch by the Method string.
 * Each branch reads its parameters and calls an OCX_ wrapper, which calls axPDFView1 and sometimes
 * changes mainform. The branch then sends back one JSON reply built from the method name and a
 * success or error result. DoPostPdfEvent uses the same reply shape to push events the client did
 * not ask for.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using WebSocketSharp;
using WebSocketSharp.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MultiPdfWebsocket.Common;
using System.Drawing;
using System.Windows.Forms;

namespace WebSocketDemo.Handler
{
    /// <summary>
    /// Both public fields below must be assigned on each instance before its first message arrives,
    /// because OnMessage reads mainform before doing anything else.
    /// </summary>
    public class WebsocketHandler : WebSocketBehavior
    {
        /// <summary>
        /// Viewer control that every OCX_ wrapper calls into; it is never null-checked here.
        /// </summary>
        public AxPDFVIEWLib.AxPDFView axPDFView1 = null;
         /// <summary>
         /// Window that hosts the viewer; used for thread marshalling, showing, hiding and toggling
         /// TopMost.
         /// </summary>
         public Form mainform = null;

        protected override void OnOpen()
        {
            LogUtil.WriteLog("Connection Open");
            base.OnOpen();
        }

        /// <summary>
        /// Every request ends with exactly one Send. Early rejection, a completed branch and a
        /// caught exception each produce one reply, so a client can match each reply to one request
        /// in order.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)
        {
            // 消息在窗口线程上处理，窗体与控件只在其所属线程上调用
            if (mainform.InvokeRequired)
            {
                // Invoke blocks the socket thread until the re-entered call has finished on the
                // window thread. Inside that call InvokeRequired is false, so the later
                // mainform.Invoke calls run the delegate directly and do not queue again.
                mainform.Invoke(new Action(() => OnMessage(e)));
                return;
            }


            LogUtil.WriteLog("OnMessage!!!" + e.Data);
            string smessage = "";
            string method = "";

            string strData = e.Data;

            // Null text, or text that Json.NET cannot parse, is answered here without a Method
            // name and the handler stops, so the dispatch below only sees parseable JSON.
            if (TestJson(strData)== false)
            {
                string responseMessage = JsonConvert.SerializeObject(new Response("Json数据解析错误", Result.Error("异常参数")));
                LogUtil.WriteLog("responseMessage=" + responseMessage);
                Send(responseMessage);
                return;
            }
           

            try
            {
                if (strData == null || strData == "")
                {
                    smessage = JsonConvert.SerializeObject(new Response("方法参数异常", Result.Error("异常参数")));
                }
                // Text that is valid JSON but not an object, such as "[1]", throws here and is
                // answered by the catch with "未知错误".
                JObject data = JsonConvert.DeserializeObject<JObject>(strData);
                // A request without "Method" makes this line throw while method is still "", so
                // the error reply carries an empty method name. Matching below is exact and
                // case-sensitive.
                method = data["Method"].ToString();

              
                if (method.Equals("ShowPdfService"))
                {
                    bool TopMost = false;
                    int posX = 0, posY = 0,width=1300,height=650;
                    // Convert.ToBoolean accepts "True"/"False" in any case, which is what a JSON
                    // boolean gives through ToString. A value like "1" throws and falls to the
                    // catch.
                    TopMost = Convert.ToBoolean(data["Parameter"]["TopMost"].ToString());
                    // Counts the properties of Parameter. With only TopMost present (count 1), the
                    // window is just brought up with that TopMost flag. With more than one, all
                    // four geometry keys must exist, because a missing key makes ToString fail on
                    // null.
                    if (data["Parameter"].ToList().Count > 1)
                    {
                        // TryParse writes 0 when parsing fails, so an unparsable width or height
                        // here becomes 0 rather than the 1300/650 starting values.
                        int.TryParse(data["Parameter"]["posX"].ToString(), out posX);
                        int.TryParse(data["Parameter"]["posY"].ToString(), out posY);
                        int.TryParse(data["Parameter"]["width"].ToString(), out width);
                        int.TryParse(data["Parameter"]["height"].ToString(), out height);
                        mainform.Invoke(new Action(() => OCX_Show(posX,posY,width,height, TopMost)));
                    }
                    else
                    {
                        mainform.Invoke(new Action(() => OCX_TopMost(TopMost)));
                    }
                    smessage = JsonConvert.SerializeObject(new Response(method, Result.Success("PDF服务端展示成功")));
                }
                else if (method.Equals("ClosePdfService"))
                {
                    // The argument 0 is not read by OCX_Hide.
                    mainform.Invoke(new Action(() => OCX_Hide(0)));
                    smessage = JsonConvert.SerializeObject(new Response(method, Result.Success("PDF服务端隐藏成功")));
                }
                else if (method.Equals("EnableToolBarButton"))
                {
                   
                    
                    int ret = -1;

                    bool isenable = false;
                    // ButtonId is a '-'-separated list of toolbar indexes that all receive the
                    // same IsEnable value.
                    isenable = Convert.ToBoolean(data["Parameter"]["IsEnable"].ToString());
                    string buttonId =data["Parameter"]["ButtonId"].ToString();
                    if (buttonId.Length > 0)
                    {
                        // "3-5-7" gives the calls (3,isenable), (5,isenable), (7,isenable) in that
                        // order. A part that is not a number becomes index 0 through TryParse, and
                        // an empty ButtonId skips the loop.
                        string[] buttonIds = buttonId.Split("-".ToCharArray());
                        foreach (var id in buttonIds)
                        {
                            int buttonIndex = 0;
                            int.TryParse(id, out buttonIndex);
                            ret = OCX_EnableToolBarButton(buttonIndex, isenable);
                        }
                    }           
                    // The reply is success whatever the individual EnableToolBarButton calls
                    // returned.
                    smessage = JsonConvert.SerializeObject(new Response("EnableToolBarButton", Result.Success("工具栏按钮设置成功")));
                }
                else if (method.Equals("SNCAOpenPdf"))
                {
                    int ret = -1;
                    // The control returns 0 on success for this call; the path of the file it
                    // opened is then read back and returned to the client.
                    ret = OCX_SNCAOpenPdf();
                    if (ret == 0)
                    {
                        string sfilepath = OCX_GetFilePath();
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success(sfilepath)));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("文件打开失败")));
                    }
                }
                 else if (method.Equals("SNCAOpenPdfByPath"))
                {
                    int type = 0;

                    // The Type value is passed straight to the control; unparsable text gives 0.
                    int.TryParse(data["Parameter"]["Type"].ToString(), out type);
                    string filepath=data["Parameter"]["Path"].ToString();

                    int ret = -1;
                    ret = OCX_SNCAOpenPdfByPath(filepath,type);
                    if (ret == 0)
                    {
                        string sfilepath = OCX_GetFilePath();
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success(sfilepath)));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("文件打开失败")));
                    }
                }
                else if (method.Equals("GetFilePath"))
                {
                    // An empty path means no document is open, which is reported as an error.
                    string sfilepath = OCX_GetFilePath();
                    if (sfilepath.Length > 0)
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success(sfilepath)));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("未打开文件，请打开文件后操作")));
                    }
                }
                else if (method.Equals("CloseFile"))
                {
                    int ret = -1;
                    // Any nonzero return is reported as "no file open".
                    ret = OCX_CloseFile();
                    if (ret == 0)
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success("文件关闭成功")));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("未打开文件，请打开文件后操作")));
                    }
                }
                else if (method.Equals("PrintFile"))
                {
                    int ret = -1;
                    ret = OCX_PrintFile();
                    if (ret == 0)
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success("文件打印成功")));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("文件打印失败")));
                    }
                }
                else if (method.Equals("SaveAs"))
                {
                    int ret = -1;
                    int type = 0;

                    // IsReplace is sent to the control as an int flag. Unlike most branches,
                    // SaveAs counts 1, not 0, as success.
                    int.TryParse(data["Parameter"]["IsReplace"].ToString(), out type);
                    string filepath =data["Parameter"]["FilePath"].ToString();

                    ret = OCX_SaveAs(filepath, type);
                    if (ret == 1)
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success("另存为文件成功")));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("另存为文件失败")));
                    }
                }
                
                else if (method.Equals("GetStamp"))
                {
                    int ret = -1;
                    int type = 0;

                    int.TryParse(data["Parameter"]["SignType"].ToString(), out type);

                    ret = OCX_GetStamp(type);
                    // GetStamp also counts 1 as success. On failure the raw control return code is
                    // sent as the error text so the client can tell failures apart.
                    if (ret == 1)
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success("签章保存文件成功")));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error(ret.ToString())));
                    }
                }
                else if (method.Equals("SaveToFile"))
                {
                    int ret = -1;
                    string filepath = data["Parameter"]["FilePath"].ToString();

                    // SaveToFile uses the same convention: 1 means success, and any other code is
                    // echoed back.
                    ret = OCX_SaveToFile(filepath);
                    if (ret == 1)
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success("签章保存文件成功")));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error(ret.ToString())));
                    }
                }
                else if (method.Equals("SaveAndUploadToUrl"))
                {
                    int ret = -1;
                    string urlpath = data["Parameter"]["UrlPath"].ToString();
                    string resdata = data["Parameter"]["ResData"].ToString();
                    // This call and the plain upload below count 0 as success and echo any other
                    // code.
                    ret = OCX_SaveAndUploadToUrl(urlpath, resdata);
                    if (ret == 0)
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success("签章并上传成功")));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error(ret.ToString())));
                    }
                }
                else if (method.Equals("UploadCurrentFileToUrl"))
                {
                    int ret = -1;
                    string urlpath = data["Parameter"]["UrlPath"].ToString();
                    string resdata = data["Parameter"]["ResData"].ToString();
                    ret = OCX_UploadToUrl(urlpath, resdata);
                    if (ret == 0)
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success("文件上传成功")));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error(ret.ToString())));
                    }
                }
                else if (method.Equals("GetPageCounts"))
                {
                    int ret = -1;
                    // A page count of 0 or less is taken to mean no document is loaded.
                    ret = OCX_GetPageCounts();
                    if (ret > 0)
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success(ret.ToString())));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("未打开文件，请打开文件后操作")));
                    }
                }
                else if (method.Equals("GetCurPageNo"))
                {
                    int ret = -1;
                    // Page numbers here are 1-based, so 0 or below means no document.
                    ret = OCX_GetCurPageNo();
                    if (ret > 0)
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success(ret.ToString())));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("未打开文件，请打开文件后操作")));
                    }
                }
                else if (method.Equals("SetPageIndex"))
                {
                    int ret = -1;

                    int index = 0;

                    // A missing or unparsable PageIndex becomes 0, which OCX_SetPageIndex rejects
                    // as out of range.
                    int.TryParse(data["Parameter"]["PageIndex"].ToString(), out index);

                    // OCX_SetPageIndex returns -1 for any index outside 1..page count, and that
                    // case shares the "no file open" message.
                    ret = OCX_SetPageIndex(index);
                    if (ret == 0)
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success("跳转页面成功")));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("未打开文件，请打开文件后操作")));
                    }
                }
                else if (method.Equals("GoToBookMarkByBookMarkName"))
                {
                    string bookmark =data["Parameter"]["BookMarkName"].ToString();
                    int ret = -1;
                    ret = OCX_GoToBookMarkByBookMarkName(bookmark);
                    if (ret == 0)
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success("书签跳转成功")));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("未打开文件，请打开文件后操作")));
                    }
                }
                else if (method.Equals("TZSignByPos3"))
                {
                    int ret = -1;

                    int x = 0, y = 0;
                    // Pages is passed through as text; the control reads its format. The two
                    // centre coordinates are parsed to ints, with 0 on failure.
                    string pages = data["Parameter"]["Pages"].ToString();
                    int.TryParse(data["Parameter"]["xCenter"].ToString(), out x);
                    int.TryParse(data["Parameter"]["yCenter"].ToString(), out y);

                    // While this call runs, the window's TopMost flag is off (see
                    // OCX_TZSignByPos3).
                    ret = OCX_TZSignByPos3(pages, x, y);
                    if (ret == 0)
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success("坐标签章成功")));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("坐标签章失败")));
                    }
                }
                else if (method.Equals("TZSignByKeyword3"))
                {
                    int ret = -1;

                  
                    string pages = data["Parameter"]["Pages"].ToString();
                    string keywords =data["Parameter"]["Keyword"].ToString();
                    string indexes = data["Parameter"]["Indexes"].ToString();

                    // Keyword comes before Pages in the control call, which is the reverse of the
                    // JSON reading order above.
                    ret = OCX_TZSignByKeyword3(keywords, pages, indexes);
                    if (ret == 0)
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success("关键字签章成功")));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("关键字签章失败")));
                    }
                }
                else if (method.Equals("GetRealSignature"))
                {
                    string param = "";
                    param =OCX_GetRealSignature("");
                    // A result of 10 characters or fewer counts as failure.
                    if(param.Length>10)
                    {
                        // The signature text is sent as Base64 of its UTF-8 bytes.
                        // MergeRealSignature expects its Data parameter in this same encoding.
                        string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(param));
                            smessage = JsonConvert.SerializeObject(new Response(method, Result.Success(base64)));
                    }else{
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("获取印章信息失败")));
                    }
                
                }
                else if (method.Equals("GetRealSignatures"))
                {
                    string param = "";
                    // Unlike the single-signature branch, this result is returned as-is, without
                    // Base64.
                    param =OCX_GetRealSignatures("");
                    if(param.Length>10)
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success(param)));
                    }else{
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("获取印章信息失败")));
                    }

                }
                
                else if (method.Equals("GetCurrentSignatureCount"))
                {
                    int ret = -1;

                    ret = OCX_GetCurrentSignatureCount();
                    // Zero signatures counts as success; only a negative count is an error.
                    if (ret>=0)
                    {
                    smessage = JsonConvert.SerializeObject(new Response(method, Result.Success(ret.ToString())));
                    }else{
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("获取印章数量失败")));
                    }
                }
               
                else if (method.Equals("TZGetUserSignCount"))
                {
                    int ret = -1;
                    string certcode = data["Parameter"]["CertCode"].ToString();
                    ret = OCX_TZGetUserSignCount(certcode);
                    // The certificate code is passed as text, and a count of 0 is still success.
                    if (ret >= 0)
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success(ret.ToString())));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("获取印章数量失败")));
                    }
                }
                else if (method.Equals("MergeRealSignature"))
                {
                    string filename = "";
                    bool ret=false;
                    int pathType = 0;

                    // PathType 0 works on the document already open. PathType 1 reads an explicit
                    // Path. Any other value leaves filename empty.
                    int.TryParse(data["Parameter"]["PathType"].ToString(), out pathType);

                    if (pathType == 1)
                         filename = data["Parameter"]["Path"].ToString();
                    String signdata = data["Parameter"]["Data"].ToString();
                    ret = false;
                    
                    // Data must be valid Base64; otherwise FromBase64String throws and the reply
                    // is "未知错误". Example: Data "YWJj" decodes to the text "abc".
                    var devInfo = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(signdata));   
                     // See OCX_MergeRealSignature for the close, merge and reopen order that this
                     // call triggers.
                     ret = OCX_MergeRealSignature(pathType, filename, devInfo);
                    if (ret != false)
                    {
                        // On success the result text is the bool rendered by ToString, i.e.
                        // "True".
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Success(ret.ToString())));
                    }
                    else
                    {
                        smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("获取印章信息失败")));
                    }
                }
            else if (method.Equals("GetMultiCaSealinfo"))
            {
                string devSn = data["Parameter"]["devSn"].ToString();
                // A new helper is created for each request, so no helper state carries over
                // between calls.
                MultiPdfWebsocket.Helper.P11Helper p11Helper = new MultiPdfWebsocket.Helper.P11Helper();
                string sealInfo = p11Helper.getSealInfoBySN(devSn);
                // A result of 5 characters or fewer counts as failure.
                if (sealInfo.Length > 5)
                {
                    smessage = JsonConvert.SerializeObject(new Response(method, Result.Success(sealInfo)));
                }
                else
                {
                    smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("获取印章信息失败")));
                }
            }
            else if (method.Equals("SetTSAMode"))
            {
                int ret = -1;

                int mode = 0, port = 0;

                // Mode and port fall back to 0 when they cannot be parsed, and the URL is passed
                // through unchanged.
                int.TryParse(data["Parameter"]["TSAMode"].ToString(), out mode);
                int.TryParse(data["Parameter"]["TSAPort"].ToString(), out port);

                string strurl = data["Parameter"]["TSAUrl"].ToString();

                // Any non-negative return is success and is sent back as text.
                ret = OCX_SetTSAMode(mode, strurl, port);
                if (ret >= 0)
                {
                    smessage = JsonConvert.SerializeObject(new Response(method, Result.Success(ret.ToString())));
                }
                else
                {
                    smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("设置时间戳模式失败")));
                }
            }

            else if (method.Equals("SearchStr"))
            {
                string strkey= data["Parameter"]["SearchKey"].ToString();
                // The search always uses 0 and 1 for the control's two option arguments, and the
                // reply is success whatever the search finds.
                OCX_SearchStr(strkey,0,1);

                smessage = JsonConvert.SerializeObject(new Response(method, Result.Success("搜索关键字完成")));
            }

            else if (method.Equals("SearchNext"))
            {

                // The return value is not used, so the reply is the same whether or not another
                // match exists.
                int ret = OCX_SearchNext();

                smessage = JsonConvert.SerializeObject(new Response(method, Result.Success("搜索关键字完成")));
            }

            else if (method.Equals("SearchPrev"))
            {

                int ret = OCX_SearchPrev();

                smessage = JsonConvert.SerializeObject(new Response(method, Result.Success("搜索关键字完成")));
            }

            else if (method.Equals("ShowOutline"))
            {
                int show = 0;

                // IsShow is sent to the control as an int; unparsable text gives 0.
                int.TryParse(data["Parameter"]["IsShow"].ToString(), out show);
                OCX_ShowOutline(show);

                smessage = JsonConvert.SerializeObject(new Response(method, Result.Success("设置目录栏显示完成")));
            }

            else if (method.Equals("EncodeSignaturesbyHash"))
            {
                string signData = data["Parameter"]["SignData"].ToString();
                string hashData = data["Parameter"]["HashData"].ToString();
                MultiPdfWebsocket.Helper.P11Helper p11Helper = new MultiPdfWebsocket.Helper.P11Helper();
                // Argument order is hash first, then sign data, the reverse of the JSON reading
                // order.
                string result = p11Helper.getSignatureInfoByHash(hashData, signData);
                // Same rule as GetMultiCaSealinfo: more than 5 characters counts as success.
                if (result.Length > 5)
                {
                    smessage = JsonConvert.SerializeObject(new Response(method, Result.Success(result)));
                }
                else
                {
                    smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("获取印章信息失败")));
                }
            }
            else
            {
                // Any Method name not matched above, including a wrong letter case, is answered as
                // a bad parameter.
                smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("异常参数")));
            }




            }
            catch (Exception)
            {
                // Catches everything thrown in the dispatch: missing Parameter keys (ToString on
                // null), bad booleans, bad Base64, and exceptions raised by the control. The reply
                // keeps whatever method name was read before the failure.
                smessage = JsonConvert.SerializeObject(new Response(method, Result.Error("未知错误")));
            }

            // Reached after every branch and after the catch, so every request that passed the
            // JSON check is logged and answered once.
            LogUtil.WriteLog("responseMessage="+ smessage);
            Send(smessage);
        }

        /// <summary>
        /// Logs the close and passes it to the library without touching the viewer or the window.
        /// </summary>
        protected override void OnClose(CloseEventArgs e)
        {
            LogUtil.WriteLog("Connection Closed");
            base.OnClose(e);
        }

        /// <summary>
        /// Errors are only logged; no reply is sent to the client from here.
        /// </summary>
        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            LogUtil.WriteLog("Error: " + e.Message);
            base.OnError(e);
        }

        /// <summary>
        /// Used as a gate before dispatch. Only JsonReaderException is caught here.
        /// </summary>
        private static bool TestJson(string json)
        {
            try
            {
                if(json==null)
                {
                return false;
                }
                // Parses to any token kind, so arrays and bare values also pass this check.
                JToken.Parse(json);
                return true;
            }
            catch (JsonReaderException exc)
            {
                LogUtil.WriteLog("JsonReaderException=" + exc);

                return false;
            }
        }
  
        #region 常规方法
        //文件转Base64字符串  
        public string FileToBase64String(string path)
        {
            // Opening the file happens before the try, so a missing or locked file throws straight
            // to the caller instead of returning "".
            FileStream stream = new FileStream(path, FileMode.Open);
            string outstr = "";
            try
            {
                stream.Seek(0, SeekOrigin.Begin);//定位到文件头位置  
                // The buffer is sized to the whole file, so the file is read fully into memory
                // before it is encoded.
                byte[] buffer = new byte[stream.Length];
                int readCount = Convert.ToInt32(stream.Length);
                // A single Read call fills the buffer, and its return count is not checked.
                stream.Read(buffer, 0, readCount);

                outstr = Convert.ToBase64String(buffer);

                return outstr;
            }
            catch (System.Exception e)
            {

                // On failure the message goes to the console and the method waits for a console
                // line before returning an empty string.
                Console.Write(e.Message);
                Console.ReadLine();
                return outstr;
            }
            finally
            {
                // Runs on both paths, so the stream is closed after success and after a caught
                // failure.
                stream.Close();
            }
        }

        
         #region pdf回调主动推送消息
        /// <summary>
        /// Pushes an unsolicited message on this session. The event name takes the place of a
        /// method name and msg is the success payload, so clients read it like a normal reply.
        /// </summary>
        public void DoPostPdfEvent(string eventname,string msg)
        {

            string strResult = JsonConvert.SerializeObject(new Response(eventname, Result.Success(msg)));
            Send(strResult); 
        }
         #endregion

        #endregion
        #region Pdf阅读客户端调用
        /// <summary>
        /// Sets the window state to Normal first, so a window minimized by OCX_Hide is restored
        /// before position and size are set in screen pixels. It is then activated with the given
        /// TopMost flag.
        /// </summary>
        public void OCX_Show(int posx,int posy,int width,int height,bool topmost)
        {
            mainform.WindowState = FormWindowState.Normal;
            mainform.Visible = true;
            Point p=new Point(posx,posy);
            mainform.Location = p;
            mainform.Width = width;
            mainform.Height = height;
            mainform.TopMost = topmost;
           mainform.Activate();
        }

        /// <summary>
        /// Same restore and activate as OCX_Show, but keeps the current position and size.
        /// </summary>
        public void OCX_TopMost(bool topmost)
        {
            mainform.WindowState = FormWindowState.Normal;
            mainform.Visible = true;
            mainform.TopMost = topmost;
            mainform.Activate();

        }
        /// <summary>
        /// Hides the window and also minimizes it. Both showing methods undo this by setting Normal
        /// and Visible.
        /// </summary>
        public void OCX_Hide(int i)
        {
            mainform.Visible = false;
            mainform.WindowState = FormWindowState.Minimized;
        }
        /// <summary>
        /// Returns the control's code; OnMessage ignores it.
        /// </summary>
        public int OCX_EnableToolBarButton(int buttonID, bool isEnable)
        {
            return axPDFView1.EnableToolBarButton(buttonID, isEnable);
        }

        public int OCX_SNCAOpenPdf()
        {

            int ret = -1;
            // The current TopMost value is saved and cleared during the open call, so the form is
            // not held above other windows while the control works. It is restored afterwards.
            bool topmost = mainform.TopMost;

            mainform.TopMost = false;

            ret = axPDFView1.SNCAOpenPdf();
            mainform.TopMost = topmost;
            return ret;
        }
       public int OCX_SNCAOpenPdfByPath(string path,int type)
        {
           
            // Returns 0 on success, which is what OnMessage checks for.
            return axPDFView1.SNCAOpenPdfByPath(path,type);
        }

        public string OCX_GetFilePath()
        {

            // Empty when nothing is open; OnMessage relies on that to report "no file".
            return axPDFView1.GetFilePath();
        }
        public int OCX_CloseFile()
        {

            return axPDFView1.CloseFile();
        }
        public int OCX_PrintFile()
        {

            return axPDFView1.PrintFile();
        }

        public int OCX_SaveAs(string path,int type)
        {
            return axPDFView1.SaveAs(path, type);
        }
        public int OCX_GetStamp(int type)
        {
            // Passes the SignType value straight to the control's Stamp call.
            return axPDFView1.Stamp(type);
        }
        public int OCX_SaveToFile(string path)
        {
            // Same save, clear and restore of TopMost as in OCX_SNCAOpenPdf.
            bool topmost = mainform.TopMost;
            mainform.TopMost = false;
            int ret = axPDFView1.SaveToFile(path);

            mainform.TopMost = topmost;
            return ret;
        }

        public int OCX_SaveAndUploadToUrl(string path,string res)
        {
             // Same TopMost handling around the save-and-upload call; the plain upload below
             // leaves TopMost unchanged.
             bool topmost = mainform.TopMost;
            mainform.TopMost = false;
  
            int ret = axPDFView1.SaveAndUploadToUrl(path, res);
             mainform.TopMost = topmost;
            return ret;
        }

        public int OCX_UploadToUrl(string path, string res)
        {
            
            return axPDFView1.UpLoadToUrl(path, res);
        }
        public int OCX_GetPageCounts()
        {
            
            return axPDFView1.GetPageCounts();
        }
        public int OCX_GetCurPageNo()
        {
            
            return axPDFView1.GetCurPageNo();
        }
        public int OCX_SetPageIndex(int index)
        {
            // Stays -1 unless the index is in range.
            int ret = -1;
            int ipagecounts = axPDFView1.GetPageCounts();

            // Accepts only 1..page count. With 5 pages, index 5 jumps and returns 0, while 6 or 0
            // returns -1 and the control is never told to move.
            if (index >= 1 && index <= ipagecounts)
            {
                // The return value of TZGoToPage is not used, so 0 is returned for any in-range
                // index.
                axPDFView1.TZGoToPage(index);
                ret = 0;
            }

            return ret;
        }
        public int OCX_GoToBookMarkByBookMarkName(string bookmarkname)
        {
            // The bookmark name is passed unchanged, and OnMessage treats a return of 0 as
            // success.
            return axPDFView1.GoToBookMarkByBookMarkName(bookmarkname);
        }
        public int OCX_TZSignByPos3(string pages, int x, int y)
        {
            int ret = -1;
            // TopMost is saved and cleared for the signing call and restored afterwards, as in the
            // other signing and save wrappers.
            bool topmost = mainform.TopMost;

            mainform.TopMost = false;

            ret = axPDFView1.TZSignByPos3(pages, x, y);
            
            mainform.TopMost = topmost;

            return ret;
        }
        public int OCX_TZSignByKeyword3(string keywords, string pages, string indexes)
        {
            int ret = -1;
            // Same TopMost save, clear and restore around keyword signing.
            bool topmost = mainform.TopMost;

            mainform.TopMost = false;

            ret = axPDFView1.TZSignByKeyword3(keywords, pages, indexes);


            mainform.TopMost = topmost;

            return ret;
        }
        public string OCX_GetRealSignature(string param)
        {
            // OnMessage passes an empty string as param and judges the result by its length.
            return axPDFView1.GetRealSignature(param);
        }

        public string OCX_GetRealSignatures(string param)
        {
            // Also called with an empty string by OnMessage.
            return axPDFView1.GetRealSignatures(param);
        }       

        public int OCX_GetCurrentSignatureCount()
        {
            return axPDFView1.GetCurrentSignatureCount();
        }
        public int OCX_TZGetUserSignCount(string certcode)
        {
            // The certificate code goes straight to the control.
            return axPDFView1.TZGetUserSignCount(certcode);
        }
        public bool OCX_MergeRealSignature(int type,string filename,string signdata)
        {

            

            bool ret = false;
            // Type 0 replaces filename with the path of the open document and closes it before
            // merging. With nothing open, the path used is empty.
            if(type==0)
            {
                filename= axPDFView1.GetFilePath();
                axPDFView1.CloseFile();
            }
            // Merges the decoded signature text into the file by name.
            ret = axPDFView1.MergeRealSignature(filename, signdata);

            // Opens filename with type 0 after the merge, whatever the merge returned. For type 1
            // this leaves the Path file from the request open in the viewer.
            axPDFView1.SNCAOpenPdfByPath(filename,0);
            
           
            return ret;
        }
        public int OCX_SetTSAMode(int mode,string strUrl,int port)
        {
            // Mode, URL and port pass straight through; OnMessage counts any non-negative return
            // as success.
            return axPDFView1.SetTSAMode(mode, strUrl, port);
        }

        public void OCX_SearchStr(string strkey,int cases,int mode)
        {
            // Returns nothing, so OnMessage cannot tell whether a match was found.
            axPDFView1.SearchStr(strkey, cases, mode);
        }

        public int OCX_SearchNext()
        {
            // The return value is discarded by OnMessage.
            return axPDFView1.SearchNext();
        }

        public int OCX_SearchPrev()
        {
            // The return value is also discarded by OnMessage.
            return axPDFView1.SearchPrev();
        }

        public void OCX_ShowOutline(int bshow)
        {
            // The int flag goes straight to the control.
            axPDFView1.ShowOutline(bshow);
        }
        #endregion
    }
}
