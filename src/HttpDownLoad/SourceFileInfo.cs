namespace HttpDownLoad
{
    /// <summary>
    /// 资源文件
    /// </summary>
    public class SourceFileInfo
    {
        /// <summary>
        /// 文件路径
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// 文件长度
        /// </summary>
        public long FileLength { get; set; }
    }
}
