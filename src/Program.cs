/*
 * Copies the contents of a "fastosapi" folder next to the executable over an installed application
 * directory, then restarts a Windows service. Main runs three checks in order: the update folder
 * exists, the registry "Path" value is non-empty, and that directory exists. Any failed check
 * prints a message, waits for a key and exits before anything is changed. After that it kills
 * three processes by name, merges the files through the recursive Copy, and starts the service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace Update
{
    class Program
    {
        //当前可执行文件所在目录
        public static string AppPath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>  
        /// 复制文件夹及其包含的文件与子文件夹  
        /// </summary>  
        /// <param name="sourceFolder">待复制的文件夹</param>  
        /// <param name="destFolder">复制后的文件夹</param>  
        public static int Copy(string sourceFolder, string destFolder)
        {
            // Returns 1 on success and -1 on the first failure. An exception inside a nested call
            // is printed and caught there, and its -1 then passes up through each caller. Files
            // copied before the failure are left in place.
            try
            {
                //如果目标路径不存在,则创建目标路径  
                if (!Directory.Exists(destFolder))
                {
                    Directory.CreateDirectory(destFolder);
                }

                //得到原文件根目录下的所有文件  
                string[] files = Directory.GetFiles(sourceFolder);
                foreach (string sourcePath in files)
                {
                    string name = Path.GetFileName(sourcePath);
                    string destPath = Path.Combine(destFolder, name);
                    // Passing true overwrites files that already exist in the install directory.
                    // Files found only in the destination are left untouched, so the copy merges
                    // rather than replaces.
                    File.Copy(sourcePath, destPath, true);
                }

                //得到原文件根目录下的所有文件夹  
                string[] folders = Directory.GetDirectories(sourceFolder);
                foreach (string sourcePath in folders)
                {
                    string name = Path.GetFileName(sourcePath);
                    string destFolderNew = Path.Combine(destFolder, name);
                    // Stops at the first subfolder that fails, so later subfolders and their files
                    // are not copied.
                    if (Copy(sourcePath, destFolderNew) != 1)
                        return -1;
                }

                return 1;
            }
            catch (Exception e)
            {
                Console.WriteLine("更新文件出现错误；" + e.Message);
                return -1;
            }
        }

        /// <summary>
        /// 主方法
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            Console.WriteLine("正在验证环境...");
            //检验更新目录是否存在
            if (!Directory.Exists(AppPath + "\\fastosapi"))
            {
                Console.WriteLine("找不到FastOSAPI更新目录：" + AppPath + "\\fastosapi，终止更新，按任意键退出...");
                Console.ReadKey(true);
                return;
            }

            //检验安装目录是否存在
            var appInstallPath = "";
            var hk = Registry.LocalMachine;
            try
            {
                var reg = hk.OpenSubKey(@"SOFTWARE\FastOSAPI");
                // If the key or the value is missing, this throws a NullReferenceException. The
                // empty catch below swallows it, and appInstallPath stays empty for the check that
                // follows.
                appInstallPath = reg.GetValue("Path").ToString();
            }
            catch (Exception)
            {
            }
            if (string.IsNullOrEmpty(appInstallPath))
            {
                Console.WriteLine("获取FastOSAPI安装目录失败，终止更新，按任意键退出...");
                Console.ReadKey(true);
                return;
            }
            if (!Directory.Exists(appInstallPath))
            {
                Console.WriteLine("FastOSAPI安装目录" + appInstallPath + "不存在，终止更新，按任意键退出...");
                Console.ReadKey(true);
                return;
            }
            Console.WriteLine("环境验证通过...");

            //停止服务
            Console.WriteLine("正在停止服务...");
            Process[] processes = Process.GetProcesses();
            foreach (Process p in processes)
            {
                // A process that exits on its own before it is read or killed is passed over; one
                // that may not be killed is reported, and the update goes on.
                try
                {
                    // ProcessName has no ".exe" extension, and lower-casing makes the comparison
                    // ignore case.
                    if (p.ProcessName.ToLower() == "fastosapirmservice" || p.ProcessName.ToLower() == "fastosapiservice" || p.ProcessName.ToLower() == "fastosapi") //要结束的进程名称
                    {
                        Console.WriteLine("正在停止" + p.ProcessName);
                        p.Kill();
                        // Kill only requests termination and does not wait for the process to
                        // exit, so this pause is the only delay before the next step.
                        Thread.Sleep(1000);
                    }
                }
                catch (InvalidOperationException)
                {
                }
                catch (Exception e)
                {
                    Console.WriteLine("停止服务出现错误；" + e.Message);
                }
            }
            Console.WriteLine("服务停止完成...");
            Thread.Sleep(1000);

            //开始更新
            Console.WriteLine("正在更新文件...");
            Thread.Sleep(1000);
            // If this fails, the files copied so far remain in place and the service is not
            // restarted.
            if (Copy(AppPath + "\\fastosapi", appInstallPath) != 1)
            {
                Console.WriteLine("文件更新失败，终止更新，按任意键退出...");
                Console.ReadKey(true);
                return;
            }
            Console.WriteLine("文件更新完成...");

            //启动服务
            Console.WriteLine("正在启动服务...");
            var service = new ServiceController("FastOSAPIService");
            service.Refresh();
            service.Start();
            // If the service is not Running within 10 seconds, WaitForStatus throws a timeout
            // exception instead of returning.
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
            Console.WriteLine("服务启动完成...");
            Console.WriteLine("完成本次更新，感谢您的使用，按任意键退出...");
            Console.ReadKey(true);
        }
    }
}
