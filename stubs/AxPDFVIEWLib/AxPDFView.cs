// Stand-in for the vendor's PDF viewer and signing ActiveX control (AxPDFVIEWLib), a
// renderer that cannot be had here: a plain control with the members Form1 and
// WebsocketHandler use. It renders nothing; it keeps the open file, its page count read
// from the PDF, the current page and the signatures made on each file, copies the file
// on save, posts it on upload, and raises AfterOpenFile and AfterSignPDF.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;

namespace AxPDFVIEWLib
{
    public delegate void _DPDFViewEvents_ToolBarButtonedEventHandler(object sender, _DPDFViewEvents_ToolBarButtonedEvent e);

    public class _DPDFViewEvents_ToolBarButtonedEvent
    {
        public int buttonID;
        public _DPDFViewEvents_ToolBarButtonedEvent(int buttonID) { this.buttonID = buttonID; }
    }

    public class AxPDFView : Control, ISupportInitialize
    {
        private static readonly Dictionary<string, List<XElement>> Signatures = new Dictionary<string, List<XElement>>();
        private readonly Dictionary<int, bool> ToolBarButtons = new Dictionary<int, bool>();
        private string FilePath = "";
        private string Content = "";
        private int PageCount, CurrentPage, SearchIndex = -1, TSAMode, Outline, CaType, SkfInterfaceType, SealInterfaceType;
        private List<int> SearchHits = new List<int>();
        private string RCPath = "";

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

        /// <summary>Runs on the window's thread when the call comes from another one.</summary>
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

        public int SNCAOpenPdfByPath(string path, int type)
        {
            if (!File.Exists(path)) return -1;
            FilePath = Path.GetFullPath(path);
            Content = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(FilePath));
            PageCount = Regex.Matches(Content, @"/Type\s*/Page(?![a-zA-Z])").Count;
            CurrentPage = PageCount > 0 ? 1 : 0;
            Raise(AfterOpenFile);
            return 0;
        }

        public string GetFilePath() => FilePath;

        public int CloseFile()
        {
            if (FilePath == "") return -1;
            FilePath = Content = "";
            PageCount = CurrentPage = 0;
            return 0;
        }

        public int PrintFile() => FilePath == "" ? -1 : 0;

        /// <summary>Copies the open file and its signatures to Path; 1 on success.</summary>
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

        private int Sign(int Page, int X, int Y, string Keyword)
        {
            if (Page < 1 || Page > PageCount) return -1;
            Signed.Add(new XElement("Signed", new XElement("Page", Page), new XElement("X", X), new XElement("Y", Y), new XElement("Keyword", Keyword),
                new XElement("SignValueb64", Convert.ToBase64String(Guid.NewGuid().ToByteArray()))));
            Raise(AfterSignPDF);
            return 0;
        }

        /// <summary>Pages: "1", "1,3" or "2-4".</summary>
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

        public int TZSignByKeyword3(string keywords, string pages, string indexes)
        {
            if (FilePath == "" || keywords == "" || Content.IndexOf(keywords, StringComparison.Ordinal) < 0) return -1;
            List<int> Pages = ParsePages(pages).Where(Page => Page >= 1 && Page <= PageCount).DefaultIfEmpty(CurrentPage).ToList();
            foreach (int Page in Pages) Sign(Page, 0, 0, keywords);
            return 0;
        }

        public string GetRealSignature(string param) => FilePath == "" || Signed.Count == 0 ? "" : new XElement("SignedList", Signed.Last()).ToString(SaveOptions.DisableFormatting);

        public string GetRealSignatures(string param) => FilePath == "" || Signed.Count == 0 ? "" : new XElement("SignedList", Signed).ToString(SaveOptions.DisableFormatting);

        public int GetCurrentSignatureCount() => FilePath == "" ? -1 : Signed.Count;

        public int TZGetUserSignCount(string certcode) => FilePath == "" ? -1 : Signed.Count;

        /// <summary>Adds the signatures of a SignedList document to the file.</summary>
        public bool MergeRealSignature(string filename, string signdata)
        {
            if (!File.Exists(filename)) return false;
            try
            {
                List<XElement> Merged = XElement.Parse(signdata).Elements("Signed").ToList();
                if (Merged.Count == 0) return false;
                string Target = Path.GetFullPath(filename);
                if (!Signatures.ContainsKey(Target)) Signatures[Target] = new List<XElement>();
                Signatures[Target].AddRange(Merged);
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

        public int GoToBookMarkByBookMarkName(string bookmarkname) => FilePath != "" && Content.Contains("/Title (" + bookmarkname + ")") ? 0 : -1;

        /// <summary>Posts the open file to the URL, with ResData as a query value; 0 on success.</summary>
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
            return mode;
        }

        public void SearchStr(string strkey, int cases, int mode)
        {
            SearchHits = new List<int>();
            StringComparison Comparison = cases == 1 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            for (int At = strkey == "" ? -1 : Content.IndexOf(strkey, Comparison); At >= 0; At = Content.IndexOf(strkey, At + 1, Comparison)) SearchHits.Add(At);
            SearchIndex = SearchHits.Count > 0 ? 0 : -1;
        }

        public int SearchNext() => SearchHits.Count == 0 ? -1 : (SearchIndex = (SearchIndex + 1) % SearchHits.Count);

        public int SearchPrev() => SearchHits.Count == 0 ? -1 : (SearchIndex = (SearchIndex + SearchHits.Count - 1) % SearchHits.Count);

        public void ShowOutline(int bshow) { Outline = bshow; }
    }
}
