// Stand-in for AutoUpdate.exe (the program that Update.exe updates) and MonitorService.exe (its monitor
// service), both outside this project: copied under either name beside Update.exe, it appends one line,
// its own file name and its arguments, to started.txt in its current directory, and ends.
using System;
using System.IO;

class Stub
{
    static void Main(string[] args)
    {
        File.AppendAllText("started.txt", Path.GetFileName(AppDomain.CurrentDomain.FriendlyName.Replace('\\', '/')) + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
