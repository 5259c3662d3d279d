namespace MultiPdfWebsocket.Common
{
    /// <summary>
    /// 响应体
    /// </summary>
    class Response
    {
        /// <summary>
        /// 请求方法
        /// </summary> 
        public string Method { get; set; }

        /// <summary>
        /// 返回结果
        /// </summary>
        public Result Result { get; set; }

        /// <summary>
        /// 给参数赋值的构造方法
        /// </summary>
        /// <param name="Method">请求方法</param>
        /// <param name="result">响应体</param>
        /// 
        public Response(string method, Result result)
        {
            // Both values are stored exactly as given with no null check, so a response may carry
            // a null Result.
            Method = method;
            Result = result;
        }
    }
}
