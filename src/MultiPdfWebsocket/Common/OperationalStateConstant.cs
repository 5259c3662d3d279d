/*
 * Business status codes returned in JSON-RPC replies: zero for success, minus one for failure.
 */
namespace MultiPdfWebsocket.Common
{
    /// <summary>
    /// jsonrpc返回的业务常规状态码
    /// </summary>
    class OperationalStateConstant
    {
        public const int OPERATION_SUCCESSFUL = 0;
        public const int OPERATION_FAILED = -1;
    }
}
