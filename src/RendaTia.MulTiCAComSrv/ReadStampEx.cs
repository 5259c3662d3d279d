/*
 * Builds a SealList XML document from a seal library. It opens a session, asks for the seal count
 * on the device handle, and reads each seal in up to three GetSealInfoAPI calls: a first with a
 * null buffer, a second that fills a KGStampData structure, and a third that fetches the picture
 * bytes sized by that structure. Each seal becomes a Seal element with name, owner, type, size and
 * Base64 data. The session is closed after the loop, and a failed session start returns the
 * declaration and an empty SealList.
 */
using System;
using System.Xml;
using RendaTia.MulTiCACore;

namespace RendaTia.MulTiCAComSrv
{
    /// <summary>
    /// 核心读章接口加载器 扩展版
    /// </summary>
    class ReadStampEx : ReadStampExAPI, IReadStamp
    {
        public ReadStampEx(String FilePath) : base(FilePath)
        {

        }

        /// <summary>
        /// 核心读章接口 扩展版
        /// </summary>
        /// <param name="Handle">SKF_HANDLE</param>
        /// <returns></returns>
        public String GetSeal(SKF_HANDLE Handle)
        {
            byte[] Buffer;
            uint BufferLength;
            // 创建文档
            XmlDocument XDoc = new XmlDocument();
            XmlDeclaration Root = XDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            XDoc.AppendChild(Root);
            // 创建根节点
            XmlElement SealList = XDoc.CreateElement("SealList");
            XDoc.AppendChild(SealList);
            // 开启会话
            IntPtr SKF_SessionHandle = IntPtr.Zero;
            // Counting and reading seals use Handle.DeviceHandle; the session handle is only
            // passed to CloseSessionAPI.
            if (InitialSessionAPI.Invoke(out SKF_SessionHandle))
            {
                Logger.Log("KG_InitialSession 执行成功！");
                Int32 Count = GetSealCountAPI.Invoke(Handle.DeviceHandle);
                Logger.Log(String.Format("KG_GetSealCount 执行返回：{0}", Count));
                // A Count of zero or less adds no Seal elements.
                for (Int32 Index = 0; Index < Count; Index++)
                {
                    // Each seal's buffer is sized from an empty KGStampData so the second call can
                    // fill a whole struct that BytesToStruct then reads back.
                    Buffer = StructToBytes(new KGStampData());
                    BufferLength = (uint)Buffer.Length;
                    // 获取图片大小
                    GetSealInfoAPI.Invoke(Handle.DeviceHandle, Index, 0, null, out BufferLength);
                    Logger.Log("KG_GetSealInfoAPI 第一次执行！");
                    if (!GetSealInfoAPI.Invoke(Handle.DeviceHandle, Index, 0, Buffer, out BufferLength))
                    {
                        Logger.Log("KG_GetSealInfoAPI Fail!获取结构体");
                        // Any failed read stops the loop; seals appended earlier stay in the
                        // output and the session is still closed.
                        break;
                    }

                    KGStampData kgStampData = (KGStampData)BytesToStruct(Buffer, typeof(KGStampData));
                    Logger.Log("KG_GetSealInfoAPI 第二次执行！结构体中图片大小字段返回：" + Convert.ToString(kgStampData.dwPicSize));

                    // 获取主体数据
                    BufferLength = kgStampData.dwPicSize;
                    // The structure's dwPicSize alone sizes the picture buffer for the mode 1
                    // call.
                    Buffer = new byte[BufferLength];

                    if (!GetSealInfoAPI.Invoke(Handle.DeviceHandle, Index, 1, Buffer, out BufferLength))
                    {
                        Logger.Log("KG_GetSealInfoAPI Fail!获取图片流");
                        break;
                    }
                    Logger.Log("KG_GetSealInfoAPI 第三次执行！图片流返回大小：" + Convert.ToString(BufferLength));
                    //输出结果
                    XmlElement Seal = XDoc.CreateElement("Seal");
                    XmlElement SealName = XDoc.CreateElement("Name");
                    // NULs padding the fixed char array become spaces and are trimmed: "AB\0\0"
                    // gives "AB", while an inner NUL as in "A\0B" becomes "A B".
                    SealName.InnerText = new String(kgStampData.szStampName).Replace('\0', ' ').Trim();
                    Seal.AppendChild(SealName);

                    XmlElement SealOwner = XDoc.CreateElement("OwnerName");
                    SealOwner.InnerText = new String(kgStampData.szOwnerName).Replace('\0', ' ').Trim();
                    Seal.AppendChild(SealOwner);

                    XmlElement SealType = XDoc.CreateElement("Type");
                    SealType.InnerText = Convert.ToString(kgStampData.dwStampType);
                    Seal.AppendChild(SealType);

                    XmlElement SealWidth = XDoc.CreateElement("Width");
                    SealWidth.InnerText = Convert.ToString(kgStampData.dwPicWidth);
                    Seal.AppendChild(SealWidth);

                    XmlElement SealHeigth = XDoc.CreateElement("Heigth");
                    SealHeigth.InnerText = Convert.ToString(kgStampData.dwPicHeight);
                    Seal.AppendChild(SealHeigth);

                    XmlElement SealData = XDoc.CreateElement("Data");
                    // The whole dwPicSize-byte buffer is encoded; the length reported by the third
                    // call is only logged.
                    SealData.InnerText = Convert.ToBase64String(Buffer);
                    Seal.AppendChild(SealData);

                    SealList.AppendChild(Seal);
                }
                CloseSessionAPI.Invoke(SKF_SessionHandle);
                Logger.Log("KG_CloseSession 已执行！");
            }
            else
            {
                Logger.Log("KG_InitialSession 失败!");
            }
            Logger.Log(XDoc.InnerXml);
            // The document's InnerXml includes the declaration, so the result starts with <?xml
            // ...?> followed by SealList.
            return XDoc.InnerXml;
        }
    }
}
