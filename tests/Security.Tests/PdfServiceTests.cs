/*
 * Drives the PDF WebSocket service in Form1 as a client would. The PdfService fixture, shared by
 * all tests in the class, writes a three-page test PDF, runs Form1 on its own window thread and
 * connects one WebSocket client. Call sends a JSON request of the form Method plus Parameter and
 * returns the first reply whose Method matches. Messages that arrive meanwhile are treated as
 * events, either collected or dropped. Each test's constructor reopens the PDF, so a test that
 * closed or changed the open file leaves the next one a known starting point. Signature counts are
 * read before signing because the document is shared and test order is not fixed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MultiPdfWebsocket;
using MultiPdfWebsocket.Common;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Outline;
using UglyToad.PdfPig.Outline.Destinations;
using UglyToad.PdfPig.Writer;
using WebSocketSharp;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// One Form1 for all tests, on its own window thread, serving ws://127.0.0.1:10055/MIDEBEXPdfWebsocket/.
    /// </summary>
    public class PdfService : IDisposable
    {
        public Form1 Form;
        /// <summary>
        /// The client targets the address Form1 is expected to serve, and is connected only after
        /// the window has been shown.
        /// </summary>
        private readonly WebSocket Client = new WebSocket("ws://127.0.0.1:10055/MIDEBEXPdfWebsocket/");
        /// <summary>
        /// Every incoming message is parsed to JSON and queued here, and Call consumes this queue.
        /// </summary>
        public readonly BlockingCollection<JObject> Messages = new BlockingCollection<JObject>();
        public readonly string Pdf = Path.Combine(Path.GetTempPath(), "service-test.pdf");

        public PdfService()
        {
            // 三页，关键字CONTRACT只在第2页，书签Terms指向第2页
            PdfDocumentBuilder Builder = new PdfDocumentBuilder();
            // One Helvetica font for the single line of text placed on each page.
            PdfDocumentBuilder.AddedFont Font = Builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (string Text in new[] { "Introduction", "Terms of the CONTRACT", "Signatures" }) Builder.AddPage(PageSize.A4).AddText(Text, 12, new PdfPoint(50, 700), Font);
            Builder.Bookmarks = new Bookmarks(new[] { new DocumentBookmarkNode("Terms", 0, new ExplicitDestination(2, ExplicitDestinationType.XyzCoordinates, ExplicitDestinationCoordinates.Empty), new BookmarkNode[0]) });
            File.WriteAllBytes(Pdf, Builder.Build());
            // Signalled from the window thread once the form is first shown, which the constructor
            // waits for before connecting.
            ManualResetEvent Shown = new ManualResetEvent(false);
            // The form is created and run on this thread, so the form's event loop runs here and
            // any later access to the form must go through Invoke.
            Thread Window = new Thread(() =>
            {
                Form = new Form1();
                Form.Shown += (sender, e) => Shown.Set();
                Application.Run(Form);
            }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment thread. IsBackground lets the
            // process end without closing the form.
            Window.SetApartmentState(ApartmentState.STA);
            Window.Start();
            // Fails the fixture if the window has not shown within 20 seconds, since the service
            // would not be reachable.
            Assert.True(Shown.WaitOne(20000));
            // The handler is attached before Connect, so no message that arrives right after
            // connecting is lost.
            Client.OnMessage += (sender, e) => Messages.Add(JObject.Parse(e.Data));
            Client.Connect();
        }

        /// <summary>Sends a request and returns the reply to it; events pushed meanwhile stay in Events.</summary>
        public JObject Call(string Request, string Method, ConcurrentQueue<JObject> Events = null)
        {
            Client.Send(Request);
            // The 15-second limit applies to each wait, not to the whole call. Any stream of
            // non-matching messages keeps the loop going.
            while (Messages.TryTake(out JObject Message, 15000))
            {
                if ((string)Message["Method"] == Method) return Message;
                // Non-matching messages are consumed either way: queued when Events is given,
                // otherwise dropped. An event that arrives after its reply is left for the next
                // Call.
                Events?.Enqueue(Message);
            }
            // The exception message is the method name whose reply never arrived.
            throw new TimeoutException(Method);
        }

        /// <summary>
        /// Runs Read on the window thread through Invoke and casts the boxed result back to T.
        /// </summary>
        public T OnWindow<T>(Func<T> Read) => (T)Form.Invoke(Read);

        /// <summary>
        /// Only the client is closed; the window thread is a background thread and ends with the
        /// process.
        /// </summary>
        public void Dispose() => Client.Close();
    }

    /// <summary>
    /// IClassFixture makes xUnit build one PdfService for the whole class and pass it to each test
    /// instance.
    /// </summary>
    public class PdfServiceTests : IClassFixture<PdfService>
    {
        private readonly PdfService Service;

        public PdfServiceTests(PdfService Service)
        {
            this.Service = Service;
            // Reopens the test PDF before every test. This undoes a CloseFile from an earlier test
            // and keeps the open path fixed.
            JObject Open = Service.Call("{\"Method\":\"SNCAOpenPdfByPath\",\"Parameter\":{\"Type\":0,\"Path\":\"" + Service.Pdf + "\"}}", "SNCAOpenPdfByPath");
            Assert.Equal(0, (int)Open["Result"]["Code"]);
        }

        /// <summary>
        /// Code must equal OperationalStateConstant's success value; the message is checked only
        /// when one is given.
        /// </summary>
        private static void Success(JObject Reply, string Message = null)
        {
            Assert.Equal(OperationalStateConstant.OPERATION_SUCCESSFUL, (int)Reply["Result"]["Code"]);
            if (Message != null) Assert.Equal(Message, (string)Reply["Result"]["Message"]);
        }

        private static void Failure(JObject Reply, string Message)
        {
            Assert.Equal(OperationalStateConstant.OPERATION_FAILED, (int)Reply["Result"]["Code"]);
            Assert.Equal(Message, (string)Reply["Result"]["Message"]);
        }

        [Fact]
        public void OpenByPathAnswersThePathAndPushesTheEvent()
        {
            ConcurrentQueue<JObject> Events = new ConcurrentQueue<JObject>();
            Success(Service.Call("{\"Method\":\"SNCAOpenPdfByPath\",\"Parameter\":{\"Type\":0,\"Path\":\"" + Service.Pdf + "\"}}", "SNCAOpenPdfByPath", Events), Service.Pdf);
            // The open reply must be preceded by an Event_AfterOpenFile push carrying the
            // open-complete message.
            Assert.Contains(Events, Event => (string)Event["Method"] == "Event_AfterOpenFile" && (string)Event["Result"]["Message"] == "打开文件完成");
            string Text = Path.GetTempFileName();
            File.WriteAllText(Text, "not a PDF");
            // A text file passed as a PDF must be refused with the open-failed message.
            Failure(Service.Call("{\"Method\":\"SNCAOpenPdfByPath\",\"Parameter\":{\"Type\":0,\"Path\":\"" + Text + "\"}}", "SNCAOpenPdfByPath"), "文件打开失败");
        }

        [Fact]
        public void PageCountGoToPageBookmarkAndSearch()
        {
            Success(Service.Call("{\"Method\":\"GetPageCounts\"}", "GetPageCounts"), "3");
            // Pages are numbered from 1, so page 3 is the last valid page of the three.
            Success(Service.Call("{\"Method\":\"SetPageIndex\",\"Parameter\":{\"PageIndex\":3}}", "SetPageIndex"));
            Success(Service.Call("{\"Method\":\"GetCurPageNo\"}", "GetCurPageNo"), "3");
            // Page 4 and page 0 fall outside 1..3. The test expects them to be answered with the
            // same message as when no file is open.
            Failure(Service.Call("{\"Method\":\"SetPageIndex\",\"Parameter\":{\"PageIndex\":4}}", "SetPageIndex"), "未打开文件，请打开文件后操作");
            Failure(Service.Call("{\"Method\":\"SetPageIndex\",\"Parameter\":{\"PageIndex\":0}}", "SetPageIndex"), "未打开文件，请打开文件后操作");
            // Terms points at page 2, so the current page must be 2 afterwards.
            Success(Service.Call("{\"Method\":\"GoToBookMarkByBookMarkName\",\"Parameter\":{\"BookMarkName\":\"Terms\"}}", "GoToBookMarkByBookMarkName"), "书签跳转成功");
            Success(Service.Call("{\"Method\":\"GetCurPageNo\"}", "GetCurPageNo"), "2");
            Failure(Service.Call("{\"Method\":\"GoToBookMarkByBookMarkName\",\"Parameter\":{\"BookMarkName\":\"Absent\"}}", "GoToBookMarkByBookMarkName"), "未打开文件，请打开文件后操作");
            // The key is lower case while page 3's text is Signatures. Landing on page 3 after
            // SearchNext means the search is expected to ignore case.
            Success(Service.Call("{\"Method\":\"SearchStr\",\"Parameter\":{\"SearchKey\":\"signatures\"}}", "SearchStr"));
            Success(Service.Call("{\"Method\":\"SearchNext\"}", "SearchNext"));
            Success(Service.Call("{\"Method\":\"GetCurPageNo\"}", "GetCurPageNo"), "3");
        }

        [Fact]
        public void SignByPositionThenTheSignatureCount()
        {
            // Reads the count first because earlier tests may already have signed the shared
            // document.
            int Before = int.Parse((string)Service.Call("{\"Method\":\"GetCurrentSignatureCount\"}", "GetCurrentSignatureCount")["Result"]["Message"]);
            ConcurrentQueue<JObject> Events = new ConcurrentQueue<JObject>();
            // Pages "1,2" signs both pages, so the count must rise by 2; the reply comes after an
            // Event_AfterSignPDF push.
            Success(Service.Call("{\"Method\":\"TZSignByPos3\",\"Parameter\":{\"Pages\":\"1,2\",\"xCenter\":100,\"yCenter\":200}}", "TZSignByPos3", Events), "坐标签章成功");
            Assert.Contains(Events, Event => (string)Event["Method"] == "Event_AfterSignPDF");
            Success(Service.Call("{\"Method\":\"GetCurrentSignatureCount\"}", "GetCurrentSignatureCount"), (Before + 2).ToString());
            // Page 9 lies outside the three-page document and must fail.
            Failure(Service.Call("{\"Method\":\"TZSignByPos3\",\"Parameter\":{\"Pages\":\"9\",\"xCenter\":1,\"yCenter\":1}}", "TZSignByPos3"), "坐标签章失败");
        }

        [Fact]
        public void SignByKeywordSignsOnlyThePageThatHoldsIt()
        {
            int Before = int.Parse((string)Service.Call("{\"Method\":\"GetCurrentSignatureCount\"}", "GetCurrentSignatureCount")["Result"]["Message"]);
            // Only page 2 contains CONTRACT, so scanning pages 1-3 adds exactly one signature.
            Success(Service.Call("{\"Method\":\"TZSignByKeyword3\",\"Parameter\":{\"Pages\":\"1-3\",\"Keyword\":\"CONTRACT\",\"Indexes\":\"\"}}", "TZSignByKeyword3"), "关键字签章成功");
            Success(Service.Call("{\"Method\":\"GetCurrentSignatureCount\"}", "GetCurrentSignatureCount"), (Before + 1).ToString());
            // GetRealSignature returns base64 of UTF-8 XML, which is decoded to check the page and
            // keyword recorded for the last signature.
            string Signature = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)Service.Call("{\"Method\":\"GetRealSignature\"}", "GetRealSignature")["Result"]["Message"]));
            Assert.Contains("<Page>2</Page>", Signature);
            Assert.Contains("<Keyword>CONTRACT</Keyword>", Signature);
            Failure(Service.Call("{\"Method\":\"TZSignByKeyword3\",\"Parameter\":{\"Pages\":\"1-3\",\"Keyword\":\"ABSENT\",\"Indexes\":\"\"}}", "TZSignByKeyword3"), "关键字签章失败");
        }

        [Fact]
        public void MergingTheRealSignaturesBackKeepsTheCount()
        {
            Success(Service.Call("{\"Method\":\"TZSignByPos3\",\"Parameter\":{\"Pages\":\"3\",\"xCenter\":10,\"yCenter\":20}}", "TZSignByPos3"));
            // Unlike GetRealSignature, this reply is plain XML whose root has one child element
            // per signature.
            string Signatures = (string)Service.Call("{\"Method\":\"GetRealSignatures\"}", "GetRealSignatures")["Result"]["Message"];
            int Count = System.Xml.Linq.XElement.Parse(Signatures).Elements().Count();
            string Data = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Signatures));
            // MergeRealSignature takes the same XML as base64 in Data and is expected to answer
            // with the message True.
            Success(Service.Call("{\"Method\":\"MergeRealSignature\",\"Parameter\":{\"PathType\":0,\"Data\":\"" + Data + "\"}}", "MergeRealSignature"), "True");
            Success(Service.Call("{\"Method\":\"GetFilePath\"}", "GetFilePath"), Service.Pdf);
            // After the merge the file path is unchanged and the count equals the number of merged
            // elements, so merging does not add duplicates.
            Success(Service.Call("{\"Method\":\"GetCurrentSignatureCount\"}", "GetCurrentSignatureCount"), Count.ToString());
        }

        [Fact]
        public void SaveAsCopiesTheFile()
        {
            string Copy = Path.Combine(Path.GetTempPath(), "service-test-copy.pdf");
            // Removes any copy left by an earlier run so the first SaveAs writes a fresh file.
            File.Delete(Copy);
            Success(Service.Call("{\"Method\":\"SaveAs\",\"Parameter\":{\"IsReplace\":1,\"FilePath\":\"" + Copy + "\"}}", "SaveAs"), "另存为文件成功");
            Assert.Equal(File.ReadAllBytes(Service.Pdf), File.ReadAllBytes(Copy));
            // With IsReplace 0 and the copy now present, SaveAs must fail.
            Failure(Service.Call("{\"Method\":\"SaveAs\",\"Parameter\":{\"IsReplace\":0,\"FilePath\":\"" + Copy + "\"}}", "SaveAs"), "另存为文件失败");
        }

        [Fact]
        public void UploadSendsTheFileToTheUrl()
        {
            using (HttpListener Listener = new HttpListener())
            {
                Listener.Prefixes.Add("http://127.0.0.1:18081/upload/");
                Listener.Start();
                // Accepts a single request in the background, keeps its body and closes the
                // response so the upload can finish.
                Task<byte[]> Received = Task.Run(() =>
                {
                    HttpListenerContext Context = Listener.GetContext();
                    MemoryStream Body = new MemoryStream();
                    Context.Request.InputStream.CopyTo(Body);
                    Context.Response.Close();
                    return Body.ToArray();
                });
                Success(Service.Call("{\"Method\":\"UploadCurrentFileToUrl\",\"Parameter\":{\"UrlPath\":\"http://127.0.0.1:18081/upload/\",\"ResData\":\"1\"}}", "UploadCurrentFileToUrl"), "文件上传成功");
                Assert.True(Received.Wait(10000));
                // The uploaded body must equal the PDF's bytes exactly.
                Assert.Equal(File.ReadAllBytes(Service.Pdf), Received.Result);
            }
        }

        [Fact]
        public void ShowAndHideTheWindow()
        {
            // The first request gives a position and size and the second gives neither; both must
            // show the window.
            foreach (string Parameter in new[] { "\"TopMost\":false,\"posX\":10,\"posY\":10,\"width\":800,\"height\":600", "\"TopMost\":false" })
            {
                Success(Service.Call("{\"Method\":\"ShowPdfService\",\"Parameter\":{" + Parameter + "}}", "ShowPdfService"), "PDF服务端展示成功");
                // Form properties are read on the window thread through OnWindow.
                Assert.Equal("True Normal", Service.OnWindow(() => Service.Form.Visible + " " + Service.Form.WindowState));
                Success(Service.Call("{\"Method\":\"ClosePdfService\"}", "ClosePdfService"), "PDF服务端隐藏成功");
                // Hiding is expected to leave the form both invisible and minimized.
                Assert.Equal("False Minimized", Service.OnWindow(() => Service.Form.Visible + " " + Service.Form.WindowState));
            }
        }

        [Fact]
        public void TheServiceAnswersOnLoopbackOnly()
        {
            // Tries every IPv4 address of every local interface. If the machine has only loopback,
            // nothing is checked.
            foreach (IPAddress Address in NetworkInterface.GetAllNetworkInterfaces().SelectMany(Interface => Interface.GetIPProperties().UnicastAddresses).Select(Unicast => Unicast.Address))
            {
                // Connecting to the service port on any non-loopback address must throw, which
                // shows the listener is bound to loopback.
                if (Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(Address)) Assert.Throws<SocketException>(() => new TcpClient().Connect(Address, 10055));
            }
        }

        [Fact]
        public void SealInfoFromTheCADeviceIsRefused()
        {
            Failure(Service.Call("{\"Method\":\"GetMultiCaSealinfo\",\"Parameter\":{\"devSn\":\"SN0001\"}}", "GetMultiCaSealinfo"), "获取印章信息失败");
        }

        [Fact]
        public void BadRequestsAreAnsweredWithAnError()
        {
            // Unparseable input has no method of its own, so the reply is matched by the Method
            // value the service puts on parse errors.
            Failure(Service.Call("not json {", "Json数据解析错误"), "异常参数");
            Failure(Service.Call("{\"Method\":\"NoSuchMethod\"}", "NoSuchMethod"), "异常参数");
            // SaveAs with no Parameter object is expected to fail with the unknown-error message
            // rather than the bad-parameter one.
            Failure(Service.Call("{\"Method\":\"SaveAs\"}", "SaveAs"), "未知错误");
            Success(Service.Call("{\"Method\":\"CloseFile\"}", "CloseFile"), "文件关闭成功");
            // After CloseFile, calls that need an open file must fail; the next test's constructor
            // reopens it.
            Failure(Service.Call("{\"Method\":\"GetFilePath\"}", "GetFilePath"), "未打开文件，请打开文件后操作");
            Failure(Service.Call("{\"Method\":\"GetPageCounts\"}", "GetPageCounts"), "未打开文件，请打开文件后操作");
        }

        [Fact]
        public void ConfigIniReadsSealInfoGet()
        {
            string Ini = Path.GetTempFileName();
            // The same key in another section must be ignored, and spaces around the key and value
            // must be trimmed.
            File.WriteAllText(Ini, "[Other]\nSealInfo_Get=0\n[Form_Config]\n SealInfo_Get = 1 \n");
            Assert.Equal("1", new ConfigIni().ProfileReadValue("Form_Config", "SealInfo_Get", Ini));
            File.WriteAllText(Ini, "[Form_Config]\nOther=1\n");
            // A missing key and a missing file both give an empty string.
            Assert.Equal("", new ConfigIni().ProfileReadValue("Form_Config", "SealInfo_Get", Ini));
            Assert.Equal("", new ConfigIni().ProfileReadValue("Form_Config", "SealInfo_Get", Ini + ".absent"));
        }
    }
}
