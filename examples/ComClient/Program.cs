/*
 * Creates a MulTiCA from RendaTia.MulTiCAComSrv directly and connects it with a fixed security
 * code. It prints the inserted key indexes and then the info for each key. When arguments are
 * given, it runs the one operation named by the first argument and passes the remaining arguments
 * as that operation's parameters.
 */
using System;
using System.Linq;
using RendaTia.MulTiCAComSrv;

/// <summary>
/// COM客户端示例：Windows上RendaTia.MulTiCATools的MulTiCA经ProgID "MulTiCA.MulTiCACom"调用COM服务，
/// 这里直接创建RendaTia.MulTiCAComSrv的MulTiCA，列出钥匙并执行命令行指定的一个操作。
/// 用法：mono bin/ComClient.exe [操作 参数...]
/// </summary>
static class Program
{
    static void Main(string[] Args)
    {
        MulTiCA CA = new MulTiCA();
        CA.ConnectComSrv("RendaTia.MulTiCATools");
        string Indexes = CA.GetInsertKeyIndexs();
        Console.WriteLine("GetInsertKeyIndexs: " + Indexes);
        // The index list is separated by '|'. RemoveEmptyEntries means that an empty list, with no
        // keys inserted, prints no GetKeyInfo lines instead of querying an empty index.
        foreach (string Index in Indexes.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
        {
            Console.WriteLine("GetKeyInfo(" + Index + "): " + CA.GetKeyInfo(Index));
        }
        if (Args.Length == 0) return;
        // A holds the parameters that follow the operation name, in the same order as the matching
        // IMulTiCA method, and A[0] is the key index in every case. For example, "sign KEY 123456
        // hello" calls Signature("KEY", "123456", "hello").
        string[] A = Args.Skip(1).ToArray();
        int RetryCount;
        string Ciphertext, Cipher, Plaintext;
        switch (Args[0])
        {
            case "verifypin": Console.WriteLine(CA.VerifyUserPIN(A[0], A[1], out RetryCount) + " RetryCount=" + RetryCount); break;
            case "changepin": Console.WriteLine(CA.ChangeUserPIN(A[0], A[1], A[2], out RetryCount) + " RetryCount=" + RetryCount); break;
            case "sign": Console.WriteLine(CA.Signature(A[0], A[1], A[2])); break;
            case "verify": Console.WriteLine(CA.Verify(A[0], A[1], A[2])); break;
            case "signfile": Console.WriteLine(CA.SignatureFile(A[0], A[1], A[2])); break;
            case "verifyfile": Console.WriteLine(CA.VerifyFile(A[0], A[1], A[2])); break;
            case "encrypt": Console.WriteLine(CA.Encrypt(A[0], A[1], A[2], out Ciphertext, out Cipher) + " Ciphertext=" + Ciphertext + " Cipher=" + Cipher); break;
            case "decrypt": Console.WriteLine(CA.Decrypt(A[0], A[1], A[2], A[3], out Plaintext) + " Plaintext=" + Plaintext); break;
            case "encryptfile": Console.WriteLine(CA.EncryptFile(A[0], A[1], A[2], A[3], out Cipher) + " Cipher=" + Cipher); break;
            case "decryptfile": Console.WriteLine(CA.DecryptFile(A[0], A[1], A[2], A[3], A[4])); break;
            case "seal": Console.WriteLine(CA.GetSeal(A[0])); break;
            default: Console.WriteLine("未知操作：" + Args[0]); break;
        }
    }
}
