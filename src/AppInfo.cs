namespace MeldeRex
{
    /// <summary>
    /// 应用程序信息
    /// 统一管理版本号和显示名称，避免多处写死字符串
    /// 所有需要显示标题或版本号的地方，统一从这里读取
    /// </summary>
    public static class AppInfo
    {
        /// <summary>
        /// 软件版本号
        /// </summary>
        public const string Version = "3.12.2";
    }
}
