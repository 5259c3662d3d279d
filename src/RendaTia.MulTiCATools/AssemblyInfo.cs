using System;
using System.IO;
using System.Reflection;


namespace RendaTia.MulTiCATools
{
    internal static class AssemblyInfo
    {
        /// <summary>
        /// 应用程序的完整标题
        /// </summary>
        public static string Title
        {
            get
            {
                // 获取该程序集的标题
                object[] _AssemblyTitleAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);

                if (_AssemblyTitleAttributes.Length > 0)
                {
                    AssemblyTitleAttribute _AssemblyTitleAttribute = (AssemblyTitleAttribute)_AssemblyTitleAttributes[0];

                    if (_AssemblyTitleAttribute.Title != "")
                    {
                        return _AssemblyTitleAttribute.Title;
                    }
                }
                // 如果标题不存在则返回完整文件名
                return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }
        /// <summary>
        /// 应用程序主版本
        /// </summary>
        public static string Version
        {
            get
            {
                // 获取该程序集的版本号 指定修订号
                return Assembly.GetExecutingAssembly().GetName().Version.ToString(2);
            }
        }
        /// <summary>
        /// 应用程序描述
        /// </summary>
        public static string Description
        {
            get
            {
                // 获取该程序集的说明信息
                object[] _AssemblyDescriptionAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                if (_AssemblyDescriptionAttributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyDescriptionAttribute)_AssemblyDescriptionAttributes[0]).Description;
            }
        }
        /// <summary>
        /// 应用程序名称
        /// </summary>
        public static string Product
        {
            get
            {
                // 获取产品信息
                object[] _AssemblyProductAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (_AssemblyProductAttributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyProductAttribute)_AssemblyProductAttributes[0]).Product;
            }
        }
        /// <summary>
        /// 应用程序版权
        /// </summary>
        public static string Copyright
        {
            get
            {
                // 获取版权信息
                object[] _AssemblyCopyrightAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                if (_AssemblyCopyrightAttributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyCopyrightAttribute)_AssemblyCopyrightAttributes[0]).Copyright;
            }
        }
        /// <summary>
        /// 程序公司
        /// </summary>
        public static string Company
        {
            get
            {
                // 获取公司名称
                object[] _AssemblyCompanyAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                if (_AssemblyCompanyAttributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyCompanyAttribute)_AssemblyCompanyAttributes[0]).Company;
            }
        }
    }
}
