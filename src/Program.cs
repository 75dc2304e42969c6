namespace wusaExecutorNet
{
    using System;
    using System.Diagnostics;
    using System.IO;

    class Program
    {
        private static string _logPath = Path.GetTempPath();
        private static StreamWriter _logfile;

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                {
                    Console.Out.WriteLine("This application update the OS with a hotfix and generates log output.");
                    Console.Out.WriteLine("usage: wusaExecuterNet <path to msu file> <target log directory>");
                    return -1;
                }

            }

            try
            {
                {

                    //determine log dir
                    string logDir = "";
                    if (args[0].ToLower().CompareTo("-pnputil") == 0)
                    {
                        //pnpUtil request
                        logDir = args[2];
                    }
                    else
                    {
                        logDir = args[1];
                    }

                    //if the log dir is not empty, set it as the global
                    if( logDir.Length > 0 )
                    {
                        try
                        {
                            Directory.CreateDirectory(logDir);
                            _logPath = logDir;
                        }
                        catch (System.Exception ex2)
                        {
                            System.Console.Out.WriteLine("Unable to find/create log directory: " + ex2.Message);
                            return -1;
                        }
                    }

                    //open log file
                    openLogFile();

                    //log arguments
                    writeToLog("------------------------------------------");
                    writeToLog(System.DateTime.Now.ToString());
                    writeToLog("------------------------------------------");
                    writeToLog("Application arguments:");
                    foreach (string arg in args)
                    {
                        writeToLog("   " + arg);
                    }

                    if (args[0].ToLower().CompareTo("-pnputil") == 0)
                    {
                        //assume this is a pnputil request, handle it and return
                        return handlePnpUtilRequest(args);
                    }

                    //standard installer checks
                    string kb = getKBString(args[0]);
                    Console.Out.WriteLine("Installing hotfix: " + kb);
                    writeToLog("Installing hotfix: " + kb);

                    {
                        //check to see if hotfix is already installed
                        if (hotFixInstalled(kb))
                        {
                            Console.Out.WriteLine("Hotfix already installed.");
                            writeToLog("Hotfix already installed.");
                            return 0;
                        }
                        else
                        {
                            //assume msu is valid and hotfix is not installed, so lets go through and attempt to apply it

                            //logPath ( log will be generated here )
                            string logPath = logDir;

                            //create log dir
                            try
                            {
                                Directory.CreateDirectory(args[1]);
                            }
                            catch( System.Exception ex2 )
                            {
                                System.Console.Out.WriteLine("Unable to find/create log directory: " + ex2.Message);
                                writeToLog("Unable to find/create log directory: " + ex2.Message);
                                return -1;
                            }
                            Console.Out.WriteLine("Creating target filenames.");

                            writeToLog("Creating target filenames.");

                            string eventLogName = "";
                            {
                                string temp = Path.GetFileNameWithoutExtension(args[0]);
                                {
                                    eventLogName = Path.Combine(logPath, temp + ".etl");
                                    //run wusa
                                    Console.Out.WriteLine("Creating WUSA process.");
                                    writeToLog("Creating WUSA process.");
                                    {
                                        Process proc = new Process();
                                        proc.StartInfo.FileName = "wusa.exe";
                                        proc.StartInfo.Arguments = string.Format("\"{0}\" /quiet /norestart /log:\"{1}\"", args[0], eventLogName);
                                        proc.StartInfo.Verb = "runas";
                                        proc.StartInfo.UseShellExecute = false;
                                        Console.Out.WriteLine("Executing windows update.");
                                        Console.Out.WriteLine(proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
                                        writeToLog("Executing windows update.");
                                        writeToLog(proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
                                        proc.Start();

                                        bool needRebootOverall = false;

                                        {
                                            //wait for completion ( timeout of 40 minutes )
                                            if (proc.WaitForExit(2400000))
                                            {

                                                {
                                                    //process etl log into xml
                                                    string xmlLogFileName = Path.Combine(logPath, temp + ".log.xml");
                                                    Process proc2 = new Process();
                                                    proc2.StartInfo.FileName = "tracerpt.exe";
                                                    proc2.StartInfo.Arguments = string.Format("-y \"{0}\" -o \"{1}\"", eventLogName, xmlLogFileName);
                                                    proc2.StartInfo.UseShellExecute = false;
                                                    proc2.StartInfo.Verb = "runas";
                                                    Console.Out.WriteLine("Generating xml log (" + xmlLogFileName + ") from " + eventLogName);
                                                    writeToLog("Generating xml log (" + xmlLogFileName + ") from " + eventLogName);
                                                    Console.Out.WriteLine(proc2.StartInfo.FileName + " " + proc2.StartInfo.Arguments);
                                                    writeToLog(proc2.StartInfo.FileName + " " + proc2.StartInfo.Arguments);
                                                    proc2.Start();
                                                    //wait for completion ( timeout of 20 minutes )
                                                    proc2.WaitForExit(1200000);

                                                    //check to see if a reboot is needed
                                                    needRebootOverall = needRebootOverall | needReboot(xmlLogFileName);

                                                    if (needRebootOverall)
                                                    {
                                                        Console.Out.WriteLine("Reboot is needed for installation to complete.");
                                                        writeToLog("Reboot is needed for installation to complete.");
                                                    }

                                                    //check to see if it does not apply
                                                    if (doesnotApply(xmlLogFileName))
                                                    {
                                                        Console.Out.WriteLine("Install is not needed because no updates are applicable.");
                                                        writeToLog("Install is not needed because no updates are applicable.");
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                Console.Out.WriteLine("Timeout waiting for wusa process to complete.");
                                                writeToLog("Timeout waiting for wusa process to complete.");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                }

            }
            catch (System.Exception ex)
            {
                writeToLog("EXCEPTION: " + ex.Message);
                writeToLog(ex.StackTrace.ToString());
            }
            finally
            {
                closeLogFile();
            }

            //return 0
            return 0;
        }

        private static int handlePnpUtilRequest(string[] args)
        {
            try
            {
                writeToLog("Handling pnpUtil Request.");
                string target = args[1];
                System.Console.Out.WriteLine("Installing driver: " + target);
                writeToLog("Installing driver: " + target);

                //run pnputil
                Process proc = new Process();
                proc.StartInfo.FileName = "pnpUtil.exe";
                proc.StartInfo.Arguments = string.Format("-i -a \"{0}\"", target);
                proc.StartInfo.Verb = "runas";
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.UseShellExecute = false;
                Console.Out.WriteLine("Executing pnputil driver install.");
                Console.Out.WriteLine(proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
                writeToLog("Executing pnputil driver install.");
                writeToLog(proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
                proc.Start();
                string output = proc.StandardOutput.ReadToEnd();
                //wait for completion ( timeout of 40 minutes )
                if (proc.WaitForExit(2400000))
                {
                   //write output
                   Console.Out.WriteLine(output);
                   writeToLog(output);
                   if( output.IndexOf("Adding the driver package failed") >= 0 )
                   {
                       return -1;
                   }
                   else
                   {
                       return 0;
                   }
                }

            }
            catch (System.Exception ex)
            {
                writeToLog("EXCEPTION: " + ex.Message);
                writeToLog(ex.StackTrace.ToString());
            }

            //return success
            return 0;
        }

        private static void openLogFile()
        {
            //build full path to log file
            string logPathName = Path.Combine(_logPath, "dorvaRex.log");
            _logfile = new StreamWriter(logPathName, true);
            _logfile.AutoFlush = true;
        }

        private static void writeToLog(string msg)
        {
            _logfile.WriteLine(msg);
        }

        private static void closeLogFile()
        {
            if (_logfile != null)
            {
                _logfile.Close();
            }
        }

        private static bool doesnotApply(string xmlLogFile)
        {
            string txt;
            txt = File.ReadAllText(xmlLogFile);
            //check to see if it does not apply
            if (txt.IndexOf("0x80240017") >= 0 || txt.IndexOf("There is no update bundle to install") >= 0)
            {
                return true;
            }
            return false;
        }

        private static bool needReboot(string xmlLogFile)
        {
            string txt;
            txt = File.ReadAllText(xmlLogFile);
            //check to see if it requires reboot
            if (txt.IndexOf("Reboot was required for update") >= 0)
            {
                return true;
            }
            return false;
        }

        private static bool hotFixInstalled(string kb)
        {
            Process proc = new Process();
            proc.StartInfo.FileName = "wmic";
            proc.StartInfo.Arguments = "qfe list brief";
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.UseShellExecute = false;
            proc.Start();
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            if (output.IndexOf(kb) > 0)
            {
                //kb found
                return true;
            }
            return false;
        }

        private static string getKBString(string input)
        {
            //get the index of "KB"
            int indexKB = input.IndexOf("KB");
            if (indexKB > 0)
            {
                //get the index of the second "-"
                int indexKB_2 = input.IndexOf("-", indexKB);
                if (indexKB_2 > 0)
                {
                    return input.Substring(indexKB, indexKB_2 - indexKB);
                }
            }
            
            return "";
        }
    }
}
