using System;
using Nini.Config;
using System.Net;
using System.IO;
using System.Timers;
using BytesRoad.Net.Ftp;

namespace RssFeedDownloader
{
    class Program
    {
        public static IConfigSource ini;
        public static bool flag;

        static void Main(string[] args)
        {
            //set some defaults
            Console.SetWindowSize(110, 50); //default = 110 x 31
            Console.Title = "RssFeedDownloader";

            //read jobs in startup folder
            int choice = DrawMenu();

            //based on the choice of user, read other ini file with contents of the job
            ini = new IniConfigSource("Job" + choice + ".ini");


            //timer stuff start here..
            //Read ini file to read the timer interval time
            string _TimeInMSstring = ini.Configs["Timer"].Get("TimerInterval");
            //convert the interval string to a int
            int _TimeInMS = int.Parse(_TimeInMSstring);
            //convert the interval to minutes so we can show it to user in minutes
            int _TimeInMinutes = _TimeInMS / 1000 / 60;

            //start timer to read the rss feed every xx minutes
            System.Timers.Timer aTimer = new System.Timers.Timer();
            // Hook up the Elapsed event for the timer. 
            aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            // Set the time interval every xx minutes.
            aTimer.Interval = _TimeInMS;
            // The timer is left disabled, so OnTimedEvent does not run and the job runs only once,
            // through the direct call at the end of Main.
            aTimer.Enabled = false;

            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("***** Starting ******");
            Console.WriteLine();
            Console.WriteLine("Program will download and upload the feed every {0} minutes..", _TimeInMinutes.ToString());
            Console.WriteLine();
            Console.WriteLine("To stop the program, just hit the Enter key anytime");
            Console.WriteLine();
            Console.WriteLine();
            

            //Start the job
            DoUploadDownloadProcess(ini);
        }

        public static int DrawMenu()
        {
            System.Collections.ArrayList filesArrayList = new System.Collections.ArrayList();
            System.Collections.ArrayList jobnames = new System.Collections.ArrayList();

            var CurrentDirectory = Directory.GetCurrentDirectory();
            var directory = new DirectoryInfo(CurrentDirectory);

            foreach (var file in directory.GetFiles("*.ini"))
            {
                filesArrayList.Add(file.Name);
            }

            int count = filesArrayList.Count;

            Console.WriteLine("Jobs found:");

            Console.WriteLine();
            int i = 0;
            for (int n = 0; n < count; n++)
            {
                i = n + 1;


                // Job files are named Job1.ini to JobN.ini; the jobs end at the first missing
                // number, as any other .ini file here adds to the count.
                if (!File.Exists("Job" + i.ToString() + ".ini"))
                {
                    count = n;
                    break;
                }
                ini = new IniConfigSource("Job" + i.ToString() + ".ini");
                // A job file without a Jobname section or Name entry is listed as "Nothing".
                string jobname = ini.Configs["Jobname"]?.Get("Name", "Nothing") ?? "Nothing";
                jobnames.Add(jobname);

                Console.WriteLine(i.ToString() + ": " + jobname);

            }

            if (flag == true)
            {
                Console.WriteLine();
                Console.Write("You chose an invalid job number, please choose which job you want to start (enter 0 to quit): ");
            }
            else
            {
                Console.WriteLine();
                Console.Write("Please choose which job you want to start (enter 0 to quit): ");
            }
            

            string choice = Console.ReadLine();
            int nChoice;
            // Text that is no number is a wrong choice; the end of the input quits like 0.
            if (!int.TryParse(choice, out nChoice) && choice != null)
            {
                nChoice = -1;
            }

            //program should quit
            if (nChoice == 0)
            {
                Environment.Exit(0);
            }

            //user made a wrong choice (a negative number turns huge as uint), redraw the menu
            if ((uint)nChoice > count)
            {
                flag = true;
                Console.Clear();
                
                nChoice = DrawMenu();
            }
            else
            {
                flag = false;
            }

            //return the users choice to main(), so main knows which ini to open.
            return nChoice;



        }

        //timer event
        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            DoUploadDownloadProcess(ini);
        }

        

        public static void DoUploadDownloadProcess(IConfigSource ini)
        {

            //Read ftp job
            var ftpEntry = ini.Configs["FtpServer"].Get("Server");
            // The FtpServer value is pipe-separated: timeout, server, username, password, remote
            // path, local file, in that order; each index below depends on it.
            string[] ftpFields = ftpEntry.Split('|');

            var rssEntry = ini.Configs["RSSurl"].Get("Server");
            // The RSSurl value is pipe-separated as feed address then local file to save it to.
            string[] rssFields = rssEntry.Split('|');

            Console.WriteLine("Trying to download the feed");
            long localFileLength = 0;

            //Download RSS
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.DownloadFile(rssFields[0], rssFields[1]);
                }

                //check if the feed was really downloaded
                FileInfo feedFile = new FileInfo(rssFields[1]);
                localFileLength = feedFile.Length;

                if (localFileLength > 0.1)
                {
                    Console.WriteLine("Feed downloaded: " + DateTime.Now.ToShortTimeString());
                    Console.WriteLine("Success!");
                }
                else
                {
                    Console.WriteLine("****Error trying to download the file, wait for next attempt");
                }

            }
            catch (Exception exception)
            {
                Console.WriteLine("***************An error occured:");
                Console.Write(exception.ToString());

            }

            // localFileLength stays 0 when the download threw or the file is empty, so the upload
            // only runs after a non-empty file was found.
            if (localFileLength > 0.1)
            {

                try
                {
                    Console.WriteLine("Trying to upload file with ftp");
                    //Upload file
                    //timeout
                    // FtpServer
                    // username
                    // password
                    // Remote Path
                    // Local file
                    UploadFile(int.Parse(ftpFields[0]), ftpFields[1], ftpFields[2], ftpFields[3], ftpFields[4], ftpFields[5]);
                    Console.WriteLine("Success! File was downloaded and uploaded correct, waiting for the next update..");
                    Console.WriteLine("*******");
                }
                catch (Exception exception)
                {
                    Console.WriteLine("Error occured: " + exception.ToString());
                }

            }
            else
            {
                Console.WriteLine("**************Upload aborted, the download did not go well, wait for next attempt");
            }

            // Shown on every run whether or not the job succeeded; DefaultDesktopOnly lets the box
            // appear from a console process without a main window.
            System.Windows.Forms.MessageBox.Show("Thank you for trying RssDownloader!\n\nIn this LITE version, it is limited to download and upload the file only one time per session,\nif you buy the full version, the jobs will run forever, based on the time-interval you set.\n\nPlease visit http://www.vendor-shop.example to buy the program for only $9!\n\nThank you!", "Limitation in trial version", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly);

            System.Diagnostics.Process.Start("http://www.vendor-shop.example");
            // Exits after the single run, so the timer set up in Main never gets a chance to fire.
            Environment.Exit(0);

        }

        public static void UploadFile(int Timeout, string FtpServer, string Username, string Password, string RemotePath, string LocalFile)
        {
            // use FTP active mode = false
            // use FTP passive mode = true

            FtpClient client = new BytesRoad.Net.Ftp.FtpClient();
            client.PassiveMode = true;

            // Port is fixed at 21; timeout comes from the job's configuration.
            client.Connect(Timeout, FtpServer, 21/* optional parameter, default TCP port is 21*/);

            client.Login(Timeout, Username, Password);

            // Path.Combine uses backslashes on Windows; they are replaced because FTP paths use
            // forward slashes.
            string remotePath = Path.Combine(
              RemotePath,
              Path.GetFileName(LocalFile)).Replace("\\", "/");

            client.PutFile(Timeout, remotePath, LocalFile);
        }
    }
}
