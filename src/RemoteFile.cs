/*
 * A file to download, given by its URL and its path relative to the game folder.
 */
namespace TelnoVo
{
    /// <summary>服务器上的一个待下载文件。</summary>
    sealed class RemoteFile
    {
        public string Url { get; set; }
        public string RelPath { get; set; }
    }
}
