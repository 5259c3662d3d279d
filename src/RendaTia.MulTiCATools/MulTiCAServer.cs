/*
 * Exposes the IMulTiCA methods over WebSocket. The constructor starts a server at the given URL
 * with one behaviour at the root path. Each incoming message is deserialized as a TMessage whose
 * Method names an IMulTiCA method, which is invoked by reflection on the MulTiCA instance. The
 * same message, with Result and any out parameters filled in, is serialized back to the sender.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using RendaTia.MulTiCACore;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace RendaTia.MulTiCATools
{
    /// <summary>
    /// MulTiCA的WebSocket接口：每条消息是一个TMessage，按Method调用IMulTiCA的方法
    /// </summary>
    internal class MulTiCAServer
    {
        private WebSocketServer Server;

        public MulTiCAServer(String Url)
        {
            Server = new WebSocketServer(Url);
            Server.AddWebSocketService<MulTiCABehavior>("/");
            Server.Start();
            Logger.Log("MulTiCA的WebSocket服务已启动：" + Url);
        }

        private class MulTiCABehavior : WebSocketBehavior
        {
            protected override void OnMessage(MessageEventArgs e)
            {
                JavaScriptSerializer Serializer = new JavaScriptSerializer();
                TMessage Message = null;
                try
                {
                    Message = Serializer.Deserialize<TMessage>(e.Data);
                    MethodInfo Method = typeof(IMulTiCA).GetMethod(Message.Method);
                    if (Method == null)
                    {
                        throw new HintException("不支持的方法：" + Message.Method);
                    }
                    Message.Parameter = Message.Parameter ?? new System.Collections.Generic.Dictionary<String, Object>();
                    ParameterInfo[] Parameters = Method.GetParameters();
                    // Out parameters and parameters missing from the message get null; the rest
                    // are converted to the declared type with Convert.ChangeType, and a failed
                    // conversion lands in the catch.
                    Object[] Args = Parameters.Select(Item => Item.IsOut || !Message.Parameter.ContainsKey(Item.Name) ? null
                        : Convert.ChangeType(Message.Parameter[Item.Name], Item.ParameterType)).ToArray();
                    Message.Result = Method.Invoke(MulTiCA.CreateInstance(), Args);
                    // After the call, the values written to out parameters sit in Args at their
                    // positions and are copied back into the message by parameter name.
                    foreach (ParameterInfo Item in Parameters.Where(Item => Item.IsOut))
                    {
                        Message.Parameter[Item.Name] = Args[Item.Position];
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("WebSocket消息处理失败：" + e.Data, ex);
                    Message = Message ?? new TMessage();
                    // Method.Invoke wraps exceptions thrown by the called method in
                    // TargetInvocationException, so the inner exception's message is reported when
                    // there is one.
                    Message.Result = (ex.InnerException ?? ex).Message;
                }
                Send(Serializer.Serialize(Message));
            }
        }
    }
}
