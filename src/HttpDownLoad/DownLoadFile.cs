/*
 * Downloads the files listed in a project's FileList.txt from an HTTP root into a local root, with
 * at most ThreadCount downloads running at once. DownLoadFileList first calls GetFileInfoList,
 * which fetches or reuses the list and fills SourceFileList. Each entry then runs
 * DownLoadSingleFile on a pool task. That method asks CheckIsNeedDownLoad whether the local copy
 * is complete, calls HttpDownLoadHelper.DownloadFile, retries up to ReTryCount times, and writes
 * one log entry per file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace HttpDownLoad
{
    /// <summary>
    /// 下载文件类
    /// </summary>
    public class DownLoadFile
    {
        /// <summary>
        /// 项目ID
        /// </summary>
        private string ProjectId { get; set; }

        /// <summary>
        /// Http路径
        /// </summary>
        private string HttpRootPath { get; set; }

        /// <summary>
        /// 本地路径
        /// </summary>
        private string LocalRootPath { get; set; }

        /// <summary>
        /// 线程数
        /// </summary>
        private int ThreadCount { get; set; }

        /// <summary>
        /// 重试次数
        /// </summary>
        private int ReTryCount { get; set; }

        /// <summary>
        /// Set only by GetFileInfoList, so it is null until DownLoadFileList has called that
        /// method.
        /// </summary>
        private List<SourceFileInfo> SourceFileList { get; set; }

        /// <summary>
        /// Stores the settings as given, without checks; threadCount caps concurrent downloads and
        /// reTryCount is the number of extra attempts after a failed first download.
        /// </summary>
        public DownLoadFile(string projectId, string httpRootPath, string localRootPath, int threadCount, int reTryCount)
        {
            ProjectId = projectId;
            HttpRootPath = httpRootPath;
            LocalRootPath = localRootPath;
            ThreadCount = threadCount;
            ReTryCount = reTryCount;
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        public void DownLoadFileList()
        {
            LogHelper.WriteLog("***********开始下载文件***********");

            GetFileInfoList();
            List<Task> taskList = new List<Task>();
            foreach (var sourceFile in SourceFileList)
            {
                // With ThreadCount 3 and three unfinished tasks, this blocks until one ends, then
                // drops the finished tasks so the next file can start.
                if (taskList.Count(n => n.Status != TaskStatus.RanToCompletion) >= ThreadCount)
                {
                    Task.WaitAny(taskList.ToArray());
                    taskList = taskList.Where(n => n.Status != TaskStatus.RanToCompletion).ToList();
                }
                // sourceFile is a fresh variable on each foreach iteration, so each task downloads
                // its own entry.
                taskList.Add(Task.Run(() => { DownLoadSingleFile(sourceFile); }));
            }

            // Waits for the last batch so the completion message is logged only after every task
            // has ended.
            Task.WaitAll(taskList.ToArray());

            LogHelper.WriteLog("***********文件下载完成***********");
        }

        /// <summary>
        /// 下载单个文件
        /// </summary>
        private void DownLoadSingleFile(SourceFileInfo sourceFile)
        {
            string downloadLog = string.Empty;

            // Both paths are joined with a backslash; HttpDownLoadHelper turns the HTTP one into
            // forward slashes.
            string httpFullPath = HttpRootPath + @"\" + sourceFile.FilePath;
            string localFullPath = LocalRootPath + @"\" + sourceFile.FilePath;
            // Starts as true so that a file needing no download skips the retry block.
            bool result = true;

            //第一次下载
            if (CheckIsNeedDownLoad(sourceFile))
            {
                downloadLog += "开始下载文件时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,fff") + "\r\n";
                result = HttpDownLoadHelper.DownloadFile(httpFullPath, localFullPath);
                downloadLog += "完成下载文件（" + (result ? "成功" : "失败") + "）时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,fff") + "\r\n";
            }
            else
            {
                downloadLog += "文件已经下载完成，不需要下载";
            }

            //重试
            if (!result && ReTryCount > 0)
            {
                for (int i = 1; i <= ReTryCount; i++)
                {
                    bool retryResult = true;
                    if (CheckIsNeedDownLoad(sourceFile))
                    {
                        downloadLog += "尝试重新下载文件（第" + i + "次）开始下载文件时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,fff") + "\r\n";
                        retryResult = HttpDownLoadHelper.DownloadFile(httpFullPath, localFullPath);
                        downloadLog += "尝试重新下载文件（第" + i + "次）完成下载文件（" + (retryResult ? "成功" : "失败") + "）时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,fff") + "\r\n";
                    }

                    if (retryResult) break;
                }
            }

            LogHelper.WriteLog("文件（" + httpFullPath + "）下载日志：" + downloadLog);
        }

        /// <summary>
        /// 检查文件是否需要下载
        /// </summary>
        /// <returns></returns>
        private bool CheckIsNeedDownLoad(SourceFileInfo sourceFile)
        {
            // Defaults to true, so a missing file, a shorter file or an error while checking all
            // lead to a download.
            bool result = true;
            string localFullPath = LocalRootPath + @"\" + sourceFile.FilePath;
            try
            {
                if (File.Exists(localFullPath))
                {
                    FileInfo fileInfo = new FileInfo(localFullPath);
                    // Expected 1000 bytes: a local size of 1000 means done, 400 means resume from
                    // byte 400, and 1200 means the file is deleted and fetched again from the
                    // start.
                    if (fileInfo.Length == sourceFile.FileLength)
                    {
                        result = false;
                    }
                    else if (fileInfo.Length > sourceFile.FileLength)
                    {
                        File.Delete(localFullPath);
                    }
                    else
                    {
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("检查文件是否需要下载异常，文件信息：" + sourceFile.FilePath + ";异常信息：" + ex.Message + "堆栈信息：" + ex.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// 获取文件信息表
        /// </summary>
        private void GetFileInfoList()
        {
            // The list sits under the ProjectId folder on both sides, while the entries it names
            // are resolved against the roots themselves; an existing local copy is reused without
            // fetching.
            string fileListPath = "FileList.txt";
            string httpFullPath = HttpRootPath + @"\" + ProjectId + @"\" + fileListPath;
            string localFullPath = LocalRootPath + @"\" + ProjectId + @"\" + fileListPath;
            if (!File.Exists(localFullPath))
            {
                bool isSuccess = HttpDownLoadHelper.DownloadFile(httpFullPath, localFullPath);
                if (!isSuccess)
                {
                    // A failed fetch leaves an empty or partial list behind, which the next run would reuse.
                    if (File.Exists(localFullPath)) File.Delete(localFullPath);
                    throw new Exception("下载FileList.txt失败，路径为：" + httpFullPath);
                }
            }

            List<string> fileListArray = new List<string>();
            // Reads the list with the system default encoding, one entry per line.
            using (StreamReader sr = new StreamReader(localFullPath, Encoding.Default))
            {
                string line = sr.ReadLine();
                while (line != null)
                {
                    fileListArray.Add(line);
                    line = sr.ReadLine();
                }
            }

            List<SourceFileInfo> list = new List<SourceFileInfo>();
            foreach (var fileInfo in fileListArray)
            {
                // Only lines with exactly one pipe are used, such as "lib\a.dll|2048"; blank or
                // malformed lines are ignored without a log entry.
                if (!string.IsNullOrWhiteSpace(fileInfo) && fileInfo.Split('|').Length == 2)
                {
                    if (!IsInLocalRoot(fileInfo.Split('|')[0]))
                    {
                        LogHelper.WriteLog("文件路径不在本地目录内，已跳过：" + fileInfo.Split('|')[0]);
                        continue;
                    }

                    long fileLength;
                    // An entry whose length is not a whole number is skipped without logging.
                    if (!long.TryParse(fileInfo.Split('|')[1], out fileLength))
                        continue;

                    var file = new SourceFileInfo
                    {
                        FilePath = fileInfo.Split('|')[0],
                        FileLength = fileLength
                    };
                    list.Add(file);
                }
            }

            SourceFileList = list;
        }

        /// <summary>
        /// 检查文件路径是否位于本地目录内
        /// </summary>
        private bool IsInLocalRoot(string filePath)
        {
            try
            {
                // GetFullPath resolves ".." segments and a relative root against the current
                // directory, and the trailing separator stops a sibling such as "data2" from
                // matching "data". With root C:\data, the entry "..\x.txt" resolves to C:\x.txt
                // and is rejected.
                string rootPath = Path.GetFullPath(LocalRootPath + @"\");
                string fullPath = Path.GetFullPath(LocalRootPath + @"\" + filePath);
                return fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A path that GetFullPath cannot resolve counts as outside the root, so its entry
                // is skipped.
                return false;
            }
        }

    }
}
