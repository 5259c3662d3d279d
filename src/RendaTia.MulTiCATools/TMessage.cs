using System;
using System.Collections.Generic;

namespace RendaTia.MulTiCATools
{
    /// <summary>
    /// 消息数据类型
    /// </summary>
    internal class TMessage
    {
        /// <summary>
        /// 调用名称
        /// </summary>
        public String Method { get; set; }
        /// <summary>
        /// 传入参数
        /// </summary>
        public Dictionary<String, Object> Parameter { get; set; }
        /// <summary>
        /// 返回结果
        /// </summary>
        public Object Result { get; set; }
    }
}
