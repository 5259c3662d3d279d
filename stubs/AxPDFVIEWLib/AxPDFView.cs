// 替身：厂商的PDF阅读与签章ActiveX控件(AxPDFVIEWLib)，是渲染器，此处无法获得。
// 只有Form1和WebsocketHandler调用的成员，不渲染页面；以PdfPig读取PDF的页数、每页文字和书签，
// 记录当前页、搜索命中页和每个文件上的签章，保存时复制文件，上传时POST文件，
// 并触发AfterOpenFile和AfterSignPDF事件。
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Outline;

namespace AxPDFVIEWLib
{
    public delegate void _DPDFViewEvents_ToolBarButtonedEventHandler(object sender, _DPDFViewEvents_ToolBarButtonedEvent e);

    public class _DPDFViewEvents_ToolBarButtonedEvent
    {
        public int buttonID;
    }

    /// <summary>
    /// Derives from Control rather than AxHost, which aximp-generated Ax wrappers extend, so no
    /// ActiveX control is created or hosted here.
    /// </summary>
    public class AxPDFView : Control, ISupportInitialize
    {
        private static readonly Dictionary<string, List<XElement>> Signatures = new Dictionary<string, List<XElement>>();
        private readonly Dictionary<int, bool> ToolBarButtons = new Dictionary<int, bool>();
        private string FilePath = "";
        private List<string> Texts = new List<string>();
        private List<DocumentBookmarkNode> Marks = new List<DocumentBookmarkNode>();
        private int CurrentPage, TSAMode, TSAPort, Outline, CaType, SkfInterfaceType, SealInterfaceType;
        private List<int> SearchHits = new List<int>();
        private string RCPath = "", TSAUrl = "";

        private int PageCount => Texts.Count;

        /// <summary>
        /// OcxState is a plain property that is stored and never read here, unlike AxHost, where
        /// the persisted state is applied to the ActiveX control.
        /// </summary>
        public AxHost.State OcxState { get; set; }

        public event EventHandler OnmoveCacheSigComplete;
        public event EventHandler AfterOpenFile;
        public event EventHandler AfterDelSignature;
        public event EventHandler AfterSignPDF;
        public event EventHandler ButtonedSign;
        public event EventHandler ButtonedSignErr;
        public event EventHandler OnSaveComment;
        public event _DPDFViewEvents_ToolBarButtonedEventHandler ToolBarButtoned;

        public void BeginInit() { }
        public void EndInit() { }

        /// <summary>从其他线程调用时在窗口线程上执行</summary>
        private T OnWindow<T>(Func<T> Call) => InvokeRequired ? (T)Invoke(Call) : Call();

        private void Raise(EventHandler Handler) => OnWindow(() => { Handler?.Invoke(this, EventArgs.Empty); return 0; });

        private List<XElement> Signed => Signatures.TryGetValue(FilePath, out var List) ? List : (Signatures[FilePath] = new List<XElement>());

        public void SetRCPath(string Path) { RCPath = Path; }
        public void SetCaType(int Type) { CaType = Type; }
        public void SetSkfinterfaceType(int Type) { SkfInterfaceType = Type; }
        public void SetsealinterfaceType(int Type) { SealInterfaceType = Type; }

        public int EnableToolBarButton(int buttonID, bool isEnable)
        {
            ToolBarButtons[buttonID] = isEnable;
            return 0;
        }

        public int SNCAOpenPdf()
        {
            return OnWindow(() =>
            {
                using (OpenFileDialog Dialog = new OpenFileDialog { Filter = "PDF|*.pdf" })
                {
                    return Dialog.ShowDialog() == DialogResult.OK ? SNCAOpenPdfByPath(Dialog.FileName, 0) : -1;
                }
            });
        }

        /// <summary>以PdfPig读取每页文字和书签；PdfPig无法打开的文件返回-1</summary>
        public int SNCAOpenPdfByPath(string path, int type)
        {
            List<string> PageTexts;
            List<DocumentBookmarkNode> BookMarks;
            try
            {
                using (PdfDocument Document = PdfDocument.Open(path))
                {
                    PageTexts = Document.GetPages().Select(Page => Page.Text).ToList();
                    BookMarks = Document.TryGetBookmarks(out Bookmarks List) ? List.GetNodes().OfType<DocumentBookmarkNode>().ToList() : new List<DocumentBookmarkNode>();
                }
            }
            catch (Exception)
            {
                return -1;
            }
            FilePath = Path.GetFullPath(path);
            Texts = PageTexts;
            Marks = BookMarks;
            CurrentPage = PageCount > 0 ? 1 : 0;
            SearchHits = new List<int>();
            Raise(AfterOpenFile);
            return 0;
        }

        public string GetFilePath() => FilePath;

        public int CloseFile()
        {
            if (FilePath == "") return -1;
            FilePath = "";
            Texts = new List<string>();
            Marks = new List<DocumentBookmarkNode>();
            CurrentPage = 0;
            SearchHits = new List<int>();
            return 0;
        }

        public int PrintFile() => FilePath == "" ? -1 : 0;

        /// <summary>把打开的文件及其签章复制到Path；成功返回1</summary>
        private int CopyTo(string Path, bool Replace)
        {
            if (FilePath == "" || (!Replace && File.Exists(Path))) return 0;
            string Target = System.IO.Path.GetFullPath(Path);
            if (Target != FilePath) File.Copy(FilePath, Target, true);
            Signatures[Target] = new List<XElement>(Signed);
            return 1;
        }

        public int SaveAs(string path, int type) => CopyTo(path, type == 1);

        public int SaveToFile(string path) => CopyTo(path, true);

        public int Stamp(int type) => FilePath == "" ? -1 : Sign(CurrentPage, 0, 0, "") == 0 ? 1 : -1;

        /// <summary>签章：记录页、位置、关键字和签章设置，签名值为文件内容连同页、位置、关键字的SHA-256</summary>
        private int Sign(int Page, int X, int Y, string Keyword)
        {
            if (Page < 1 || Page > PageCount) return -1;
            byte[] Hash;
            using (SHA256 Sha = SHA256.Create())
            {
                Hash = Sha.ComputeHash(File.ReadAllBytes(FilePath).Concat(Encoding.UTF8.GetBytes(Page + "," + X + "," + Y + "," + Keyword)).ToArray());
            }
            Signed.Add(new XElement("Signed", new XElement("Page", Page), new XElement("X", X), new XElement("Y", Y), new XElement("Keyword", Keyword),
                new XElement("CaType", CaType), new XElement("SkfInterfaceType", SkfInterfaceType), new XElement("SealInterfaceType", SealInterfaceType),
                new XElement("TSAMode", TSAMode), new XElement("TSAUrl", TSAUrl), new XElement("TSAPort", TSAPort),
                new XElement("SignValueb64", Convert.ToBase64String(Hash))));
            Raise(AfterSignPDF);
            return 0;
        }

        /// <summary>签章的位置：页、坐标和关键字</summary>
        private static string Place(XElement Signature) => string.Join(",", new[] { "Page", "X", "Y", "Keyword" }.Select(Name => (string)Signature.Element(Name)));

        /// <summary>页码："1"、"1,3"或"2-4"</summary>
        private IEnumerable<int> ParsePages(string Pages)
        {
            foreach (string Part in Pages.Split(','))
            {
                string[] Range = Part.Split('-');
                int First, Last;
                if (int.TryParse(Range[0], out First) && int.TryParse(Range[Range.Length - 1], out Last))
                    for (int Page = First; Page <= Last; Page++) yield return Page;
                else yield return -1;
            }
        }

        public int TZSignByPos3(string pages, int x, int y)
        {
            if (FilePath == "") return -1;
            List<int> Pages = ParsePages(pages).ToList();
            if (Pages.Count == 0 || Pages.Any(Page => Page < 1 || Page > PageCount)) return -1;
            foreach (int Page in Pages) Sign(Page, x, y, "");
            return 0;
        }

        /// <summary>在pages中(都不在范围内时为当前页)文字含关键字的每一页签章；至少签了一页才返回0</summary>
        public int TZSignByKeyword3(string keywords, string pages, string indexes)
        {
            if (FilePath == "" || keywords == "") return -1;
            List<int> Pages = ParsePages(pages).Where(Page => Page >= 1 && Page <= PageCount).DefaultIfEmpty(CurrentPage)
                .Where(Page => Page >= 1 && Texts[Page - 1].Contains(keywords)).ToList();
            foreach (int Page in Pages) Sign(Page, 0, 0, keywords);
            return Pages.Count > 0 ? 0 : -1;
        }

        public string GetRealSignature(string param) => FilePath == "" || Signed.Count == 0 ? "" : new XElement("SignedList", Signed.Last()).ToString(SaveOptions.DisableFormatting);

        public string GetRealSignatures(string param) => FilePath == "" || Signed.Count == 0 ? "" : new XElement("SignedList", Signed).ToString(SaveOptions.DisableFormatting);

        public int GetCurrentSignatureCount() => FilePath == "" ? -1 : Signed.Count;

        public int TZGetUserSignCount(string certcode) => FilePath == "" ? -1 : Signed.Count;

        /// <summary>把SignedList中的签章合并到文件：替换页、位置、关键字相同的签章，没有相同的才加入</summary>
        public bool MergeRealSignature(string filename, string signdata)
        {
            if (!File.Exists(filename)) return false;
            try
            {
                List<XElement> Merged = XElement.Parse(signdata).Elements("Signed").ToList();
                if (Merged.Count == 0) return false;
                string Target = Path.GetFullPath(filename);
                if (!Signatures.ContainsKey(Target)) Signatures[Target] = new List<XElement>();
                List<XElement> List = Signatures[Target];
                foreach (XElement Signature in Merged)
                {
                    int At = List.FindIndex(Old => Place(Old) == Place(Signature));
                    if (At >= 0) List[At] = Signature;
                    else List.Add(Signature);
                }
                return true;
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
        }

        public int GetPageCounts() => PageCount;

        public int GetCurPageNo() => CurrentPage;

        public void TZGoToPage(int index)
        {
            if (index >= 1 && index <= PageCount) CurrentPage = index;
        }

        /// <summary>转到该标题书签所在的页；文档中没有该书签返回-1</summary>
        public int GoToBookMarkByBookMarkName(string bookmarkname)
        {
            DocumentBookmarkNode Mark = Marks.FirstOrDefault(Node => Node.Title == bookmarkname);
            if (Mark == null) return -1;
            TZGoToPage(Mark.PageNumber);
            return 0;
        }

        /// <summary>把打开的文件POST到url，ResData作为查询参数；成功返回0</summary>
        public int UpLoadToUrl(string url, string res)
        {
            if (FilePath == "") return -1;
            try
            {
                using (WebClient Client = new WebClient())
                {
                    Client.QueryString.Add("ResData", res);
                    Client.UploadData(url, File.ReadAllBytes(FilePath));
                }
                return 0;
            }
            catch (WebException)
            {
                return -2;
            }
        }

        public int SaveAndUploadToUrl(string url, string res) => UpLoadToUrl(url, res);

        public int SetTSAMode(int mode, string strUrl, int port)
        {
            if (mode < 0) return -1;
            TSAMode = mode;
            TSAUrl = strUrl;
            TSAPort = port;
            return mode;
        }

        /// <summary>命中页为文字含strkey的页(cases为1时区分大小写)</summary>
        public void SearchStr(string strkey, int cases, int mode)
        {
            StringComparison Comparison = cases == 1 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            SearchHits = Enumerable.Range(1, PageCount).Where(Page => strkey != "" && Texts[Page - 1].IndexOf(strkey, Comparison) >= 0).ToList();
        }

        /// <summary>转到当前页之后的命中页(没有则回到第一个)；无命中返回-1</summary>
        public int SearchNext() => SearchHits.Count == 0 ? -1 : (CurrentPage = SearchHits.Where(Page => Page > CurrentPage).DefaultIfEmpty(SearchHits.First()).First());

        /// <summary>转到当前页之前的命中页(没有则回到最后一个)；无命中返回-1</summary>
        public int SearchPrev() => SearchHits.Count == 0 ? -1 : (CurrentPage = SearchHits.Where(Page => Page < CurrentPage).DefaultIfEmpty(SearchHits.Last()).Last());

        public void ShowOutline(int bshow) { Outline = bshow; }
    }
}
