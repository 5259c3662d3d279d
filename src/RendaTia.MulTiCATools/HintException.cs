using System;

namespace RendaTia.MulTiCATools
{
    /// <summary>
    /// 可以直接显示的异常提示，信息会直接显示到界面上
    /// </summary>
    internal class HintException : Exception
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="Hint"></param>
        public HintException(String Hint) : base(Hint) { }
    }
}
