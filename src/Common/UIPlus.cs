/*
 * Launches name.exe from the application's base directory, but only when type is 1, no process of
 * that name is running and the file exists.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Common
{
    public class UIPlus
    {
        /// <summary>
        /// type为1时：进程没有运行则启动程序目录下的name.exe
        /// </summary>
        public void ProcessApp(string name, int type)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".exe");
            // GetProcessesByName expects the name without ".exe", so name is passed bare here.
            if (type == 1 && Process.GetProcessesByName(name).Length == 0 && File.Exists(path))
            {
                Process.Start(path);
            }
        }
    }
}
