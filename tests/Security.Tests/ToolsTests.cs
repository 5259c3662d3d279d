/*
 * Tests the MulTiCATools side: the COM client with no key library present, the online signature
 * check for this issuer, and the WebSocket server's reply to an unknown method. The key folders
 * come from KeyFolders, so the certificate read in the online check exists.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using RendaTia.MulTiCATools;
using WebSocketSharp;
using Xunit;

namespace Security.Tests
{
    public class ToolsTests
    {
        public ToolsTests() { KeyFolders.Init(); }

        [Fact]
        public void KeyMangerWithNoKeyLibraryFindsNoKeys()
        {
            // A fresh folder holding only the client, the tools and their support files, so no key
            // library can be found there.
            string Bin = AppDomain.CurrentDomain.BaseDirectory, Folder = Path.Combine(Path.GetTempPath(), "no-key-library");
            Directory.CreateDirectory(Folder);
            foreach (string File1 in new[] { "ComClient.exe", "RendaTia.MulTiCATools.exe", "RendaTia.MulTiCATools.exe.config", "RendaTia.MulTiCACore.dll", "libkernel32.so", "libole32.so" })
            {
                File.Copy(Path.Combine(Bin, File1), Path.Combine(Folder, File1), true);
            }
            // Runs ComClient under mono from that folder with the verifypin command for the first
            // fixed key and the shared PIN.
            Process Client = Process.Start(new ProcessStartInfo("mono", "ComClient.exe verifypin " + KeyFolders.FeiTian + " " + KeyFolders.PIN)
            {
                WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true
            });
            // Reading all output before WaitForExit avoids a deadlock when the child fills the
            // pipe buffer.
            string Output = Client.StandardOutput.ReadToEnd();
            Client.WaitForExit();
            // Carriage returns are stripped so either line ending passes. The expected output is
            // an empty index list followed by a false verification with zero retries.
            Assert.Equal("GetInsertKeyIndexs: \nFalse RetryCount=0\n", Output.Replace("\r", ""));
        }

        [Fact]
        public void OnlineVerifyAnswersThatTheIssuerIsNotSupported()
        {
            Assert.False(OnlineSignatureVerifyServer.OnlineSignatureVerify(KeyFolders.Cert("FT3000GM", "KEYA", "sign.crt"), "msg", "sig", out string OutMsg));
            // The check fails and the out message is expected to be exactly the issuer name.
            Assert.Equal(KeyFolders.Issuer, OutMsg);
        }

        [Fact]
        public void WebsocketApiAnswersAnUnknownMethod()
        {
            // The server object is not kept in a variable; constructing it is expected to start
            // listening on port 18080.
            new MulTiCAServer("ws://127.0.0.1:18080");
            BlockingCollection<string> Replies = new BlockingCollection<string>();
            using (WebSocket Client = new WebSocket("ws://127.0.0.1:18080/"))
            {
                Client.OnMessage += (sender, e) => Replies.Add(e.Data);
                Client.Connect();
                Client.Send("{\"Method\":\"NoSuchMethod\",\"Parameter\":{\"Index\":\"1\"}}");
                Assert.True(Replies.TryTake(out string Reply, 10000));
                // The reply echoes the requested method and puts the unsupported-method text in
                // Result.
                Assert.Contains("\"Method\":\"NoSuchMethod\"", Reply);
                Assert.Contains("\"Result\":\"不支持的方法：NoSuchMethod\"", Reply);
            }
        }
    }
}
