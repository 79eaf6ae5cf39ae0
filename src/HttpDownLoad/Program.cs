/*
 * Reads projectId, HTTP root and local root from the first three arguments, plus an optional
 * thread count (default 1) and retry count (default 0), and runs one full download.
 */
using System;
using System.Linq;

namespace HttpDownLoad
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                string projectId = args[0];
                string httpPath = args[1];
                string localPath = args[2];
                int threadCount = args.Count() >= 4 ? int.Parse(args[3]) : 1;
                int reTryCount = args.Count() >= 5 ? int.Parse(args[4]) : 0;

                DownLoadFile downLoadFile = new DownLoadFile(projectId, httpPath, localPath, threadCount, reTryCount);
                downLoadFile.DownLoadFileList();
            }
            catch (Exception ex)
            {
                // Missing or non-numeric arguments, and a failed FileList.txt fetch, end up here
                // and are only logged.
                LogHelper.WriteLog("异常信息：" + ex.Message + "；堆栈信息：" + ex.StackTrace);
            }
        }
    }
}
