using System;
using System.IO;
using System.Windows.Forms;
using edcPlugins;
using EDCSender;
using Stubs;

/// <summary>
/// Does the host program's part for a run here: creates the Drive plug-in with the host stand-ins, hands
/// it each URL read from standard input as the browser's Navigated would, then uploads the files named
/// on the command line to the Google stand-in, which stores them under ./uploads.
/// </summary>
static class Program
{
    static int Main(string[] files)
    {
        if (files.Length == 0)
        {
            Console.WriteLine("usage: start.sh FILE... < URLS");
            return 2;
        }
        DateTime started = DateTime.UtcNow.AddSeconds(-1);
        using (GoogleStandIn google = new GoogleStandIn(Path.GetFullPath("uploads")))
        {
            CEDCSender host = new CEDCSender();
            snsGoogleDriveUploader uploader = new snsGoogleDriveUploader();
            uploader.Init(new WebBrowser(), host, new ErrorHandler(), files, "");
            host.WaitFor("StopProgress", 10000);
            for (string url; (url = Console.ReadLine()) != null; )
                uploader.ProcessAutorizedURL(url);

            uploader.StartUpload();
            if (!host.WaitFor("StopProgress", 60000))
                Console.WriteLine("The batch stopped without an end.");
            if (Directory.Exists(google.Folder))
                foreach (string file in Directory.GetFiles(google.Folder, "*", SearchOption.AllDirectories))
                    if (File.GetLastWriteTimeUtc(file) >= started)
                        Console.WriteLine("stored " + file.Substring(google.Folder.Length + 1) + " " + new FileInfo(file).Length + " bytes");
        }
        return 0;
    }
}
