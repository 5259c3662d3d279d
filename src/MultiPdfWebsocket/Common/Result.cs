namespace MultiPdfWebsocket.Common
{
    /// <summary>
    /// 返回结果
    /// </summary>
    class Result
    {
        /// <summary>
        /// 业务状态码(OperationalStateConstant)
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// 返回信息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 成功结果
        /// </summary>
        /// <param name="message">返回信息</param>
        public static Result Success(string message)
        {
            return new Result { Code = OperationalStateConstant.OPERATION_SUCCESSFUL, Message = message };
        }

        /// <summary>
        /// 失败结果
        /// </summary>
        /// <param name="message">错误信息</param>
        public static Result Error(string message)
        {
            return new Result { Code = OperationalStateConstant.OPERATION_FAILED, Message = message };
        }
    }
}
