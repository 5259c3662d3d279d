/*
 * Prepares the on-disk key folders the key tests use, and turns off parallel test runs for the
 * assembly through the CollectionBehavior attribute. Tests here share key folders, fixed ports and
 * one PDF window, so they must run one at a time. The static constructor points SKF_KEYS at a
 * folder unique to this process and builds the two fixed keys with a shell script. Init is empty;
 * calling it only forces that constructor to run first. Make and Cert are also used by tests to
 * add keys and to read back the expected certificate and picture bytes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Key folders for the SKF key stand-in, made once with stubs/makekey.sh before KeyManger looks for keys:
    /// one FeiTian3000GM key (seals through ReadStamp) and one HaiKey20045 key (seals through ReadStampEx).
    /// </summary>
    public static class KeyFolders
    {
        public const string PIN = "12345678";
        public const string FeiTian = "FTSN0001";
        public const string HaiKey = "HKSN0002";
        public const string Issuer = "国政通数字证书服务平台系统";
        /// <summary>
        /// The process id in the name keeps separate test runs from sharing or overwriting key
        /// folders.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "skf-keys-" + Process.GetCurrentProcess().Id);

        static KeyFolders()
        {
            // Set before any key is made, so this process and every child it starts, including the
            // bash script, see Root.
            Environment.SetEnvironmentVariable("SKF_KEYS", Root);
            Make("FT3000GM", "KEYA", FeiTian, "张三");
            Make("HK20045", "KEYB", HaiKey, "李四");
        }

        /// <summary>
        /// Calling any static member runs the static constructor first. If a key build failed
        /// there, every later use of KeyFolders throws TypeInitializationException.
        /// </summary>
        public static void Init() { }

        /// <summary>
        /// Each key lives at Root/Type/Device, and deleting that folder removes the key.
        /// </summary>
        public static string Folder(string Type, string Device) => Path.Combine(Root, Type, Device);

        public static void Make(string Type, string Device, string Serial, string SubjectCN)
        {
            // The script is found relative to the test binaries' folder, one level up under stubs.
            string Script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "stubs", "makekey.sh");
            // Only the script path and the type folder are quoted. Device, serial, subject CN,
            // issuer and PIN are passed bare, so none of them may contain spaces.
            Process Make = Process.Start(new ProcessStartInfo("bash", $"\"{Script}\" \"{Path.Combine(Root, Type)}\" {Device} {Serial} {SubjectCN} {Issuer} {PIN}") { UseShellExecute = false });
            Make.WaitForExit();
            // A non-zero script exit fails the calling test, or the static constructor for the two
            // fixed keys.
            Assert.Equal(0, Make.ExitCode);
        }

        /// <summary>
        /// Base64 of a file in a key folder, matching how certificates and seal pictures come back
        /// from the server.
        /// </summary>
        public static string Cert(string Type, string Device, string Name) => Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Folder(Type, Device), Name)));
    }
}
