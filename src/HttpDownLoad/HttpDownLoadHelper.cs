/*
 * Copies one HTTP resource to a local file, resuming from the current length of the local file
 * when it already exists. It creates the target folder, opens or creates the file, asks the server
 * for bytes from that offset onward, and appends the response in 512-byte chunks. Any exception is
 * logged and reported as false, and both streams are closed before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace HttpDownLoad
{
    /// <summary>
    /// Http下载帮助类
    /// </summary>
    public static class HttpDownLoadHelper
    {
        public static bool DownloadFile(string httpFullPath, string localFullPath)
        {
            bool result = false;
            long startPosition = 0;
            FileStream writeStream = null;// 写入本地文件流对象
            Stream readStream = null;// 读取文件流对象

            // Callers build URLs with backslashes, so they are normalised to forward slashes
            // before the request is made.
            httpFullPath = httpFullPath.Replace("\\", "/");
            try
            {
                //获取本地目录
                string localDirectory = Path.GetDirectoryName(localFullPath);
                if (!Directory.Exists(localDirectory))
                {
                    Directory.CreateDirectory(localDirectory);
                }

                if (File.Exists(localFullPath))
                {
                    // OpenWrite leaves the position at 0, so the seek from Current by the file
                    // length moves it to the end and new bytes are appended.
                    writeStream = File.OpenWrite(localFullPath);//存在则打开要下载的文件
                    startPosition = writeStream.Length;//获取已经下载的长度
                    writeStream.Seek(startPosition, SeekOrigin.Current);//本地文件定位到已经下载的位置
                }
                else
                {
                    writeStream = new FileStream(localFullPath, FileMode.Create);//文件不保存创建一个文件
                    startPosition = 0;
                }

                HttpWebRequest myRequest = (HttpWebRequest)HttpWebRequest.Create(httpFullPath);//打开网络连接
                if (startPosition > 0)
                {
                    // For a local file of 400 bytes this requests bytes 400 onward, matching the
                    // append position set above.
                    myRequest.AddRange((int)startPosition);//设置Range值,与上面的writeStream.Seek用意相同,是为了定义远程文件读取位置
                }
                readStream = myRequest.GetResponse().GetResponseStream();//向服务器请求,获得服务器的回应数据流

                int iBufferSize = 512;
                byte[] btArray = new byte[iBufferSize];//定义缓冲数据
                int contentSize = readStream.Read(btArray, 0, iBufferSize);//把服务器端的回应数据流读到缓冲数据
                // Read returns 0 only at the end of the response, which ends the copy.
                while (contentSize > 0)//当读完后终止
                {
                    writeStream.Write(btArray, 0, contentSize);//把缓冲数据写入到本地文件
                    contentSize = readStream.Read(btArray, 0, iBufferSize);//继续实际的缓冲文件
                }

                // Set only after the whole response has been copied without an exception.
                result = true;
            }
            catch (Exception ex)
            {
                // Bytes already written stay on disk, and the next call resumes from them.
                result = false;
                LogHelper.WriteLog("文件下载失败，url：" + httpFullPath + ";异常信息：" + ex.Message + "堆栈信息：" + ex.StackTrace);
            }
            finally
            {
                // 关闭文件流对象
                if (writeStream != null)
                {
                    writeStream.Close();
                    writeStream.Dispose();
                }
                // 关闭数据流对象
                if (readStream != null)
                {
                    readStream.Close();
                    readStream.Dispose();
                }
            }

            return result;
        }
    }
}
