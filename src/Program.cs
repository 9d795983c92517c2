/*
 * Lets only one copy of the program run at a time, then tidies the DMSR folder under the roaming
 * application-data directory. It deletes every .dmp file there first, and remembers whether any
 * were found. It then deletes .log files by age: more than 5 minutes old if a dump was seen,
 * otherwise more than 30 minutes old.
 */
using System;
using System.Threading;
using System.IO;

namespace DMService
{
    class Program
    {
        static void Main(string[] args)
        {
            bool createNew;
            // With initiallyOwned true, createNew comes back false when another process already
            // holds a mutex of this name, so a second instance exits before touching any files.
            Mutex m = new Mutex(true, "DMSR DMService APP", out createNew);
            if (false == createNew)
            {
                return;
            }
            Console.WriteLine("------------------------------------------------");
            Console.WriteLine("               Start DMService");
            Console.WriteLine("------------------------------------------------");
            Program DMService = new Program();
            // handle log and dmp files
            Console.WriteLine("\n");
            Console.WriteLine("------------------------------------------------");
            Console.WriteLine(" Start to Handle log and dmp files");
            DMService.HandleDMSRLog();
            Console.WriteLine("------------------------------------------------");
        }
        //  delete all dmp files; if any were found, delete log files created more than 5 min ago
        //  if not, delete log files created more than 30 min ago
        public void HandleDMSRLog()
        {
            Boolean haveDMP = false;
            string spath;
            string sName;
            int index;
            string sFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\DMSR";
            DirectoryInfo TheFolder = new DirectoryInfo(sFolderPath);
            Console.WriteLine("start to search dmp files in: " + sFolderPath);
            // A missing folder ends the cleanup quietly, after only the search message.
            if (false == TheFolder.Exists)
            {
                return;
            }
            foreach (FileInfo TheFile in TheFolder.GetFiles())
            {
                sName = TheFile.Name;
                index = sName.LastIndexOf(".");
                // Taking the text from the last dot makes "a.b.dmp" match, while index > 0 skips
                // names that start with a dot, such as ".dmp". The match is case-sensitive, so
                // "crash.DMP" is left alone.
                if (index > 0 && sName.Substring(index) == ".dmp")
                {
                    spath = sFolderPath + @"\" + sName;
                    Console.WriteLine("found dmp file: " + spath);
                    Console.WriteLine("delete file: " + spath);
                    try
                    {
                        System.IO.File.Delete(spath);
                    }
                    catch (IOException e)
                    {
                        Console.WriteLine("cannot delete file: " + e.Message);
                    }
                    // This is set even when the delete failed, so a locked dump still brings in
                    // the shorter 5-minute rule for logs.
                    haveDMP = true;
                }
            }
            // The folder is listed again only after the dump loop has finished, so haveDMP is
            // final before any log is judged.
            foreach (FileInfo TheFile in TheFolder.GetFiles())
            {
                sName = TheFile.Name;
                index = sName.LastIndexOf(".");
                if (index > 0 && sName.Substring(index) == ".log")
                {
                    spath = sFolderPath + @"\" + sName;
                    Console.WriteLine("found log file: " + spath);
                    // Creation time is local time, which matches DateTime.Now in the checks below.
                    DateTime datetm = System.IO.File.GetCreationTime(spath);
                    if (true == haveDMP)
                    {
                        // A positive result means the cutoff is later than the creation time. At
                        // 12:10 the cutoff is 12:05, so a log made at 12:03 is deleted and one
                        // made at 12:07 is kept.
                        if (DateTime.Compare(DateTime.Now.AddMinutes(-5), datetm) > 0)
                        {
                            Console.WriteLine("delete file: " + spath);
                            try
                            {
                                System.IO.File.Delete(spath);
                            }
                            catch (IOException e)
                            {
                                Console.WriteLine("cannot delete file: " + e.Message);
                            }
                        }
                    }
                    else
                    {
                        // The same test with a 30-minute cutoff: at 12:40, a log made at 12:05
                        // goes and one made at 12:15 stays.
                        if (0 < DateTime.Compare(DateTime.Now.AddMinutes(-30), datetm))
                        {
                            Console.WriteLine("delete file: " + spath);
                            try
                            {
                                System.IO.File.Delete(spath);
                            }
                            catch (IOException e)
                            {
                                Console.WriteLine("cannot delete file: " + e.Message);
                            }
                        }
                    }
                }
            }

        }
    }
}
