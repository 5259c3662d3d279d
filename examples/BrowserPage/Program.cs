/*
 * Creates a WebOBSAVIK and then an OBSAVIK, and writes one labelled console line for each of
 * GetVersion, GetKeyCount and EnumKeyInfo on each object, so the two objects' answers can be
 * compared side by side.
 */
using System;
using RendaTia.MulTiCAVerify;

/// <summary>
/// 浏览器控件示例：像网页一样创建WebOBSAVIK和OBSAVIK(构造时分配客户端6101_01)，
/// 打印GetVersion、GetKeyCount和EnumKeyInfo的结果。
/// 用法：mono bin/BrowserPage.exe
/// </summary>
static class Program
{
    static void Main()
    {
        WebOBSAVIK Web = new WebOBSAVIK();
        Console.WriteLine("WebOBSAVIK.GetVersion: " + Web.GetVersion());
        Console.WriteLine("WebOBSAVIK.GetKeyCount: " + Web.GetKeyCount());
        Console.WriteLine("WebOBSAVIK.EnumKeyInfo: " + Web.EnumKeyInfo());
        OBSAVIK Control = new OBSAVIK();
        Console.WriteLine("OBSAVIK.GetVersion: " + Control.GetVersion());
        Console.WriteLine("OBSAVIK.GetKeyCount: " + Control.GetKeyCount());
        Console.WriteLine("OBSAVIK.EnumKeyInfo: " + Control.EnumKeyInfo());
    }
}
