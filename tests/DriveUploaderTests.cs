using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using edcPlugins;
using EDCSender;
using Google.GData.Client;
using Stubs;
using Xunit;

public class DriveUploaderTests : IDisposable
{
    const string CodeUrl = "http://www.quavilor.com/edc?state=%2Fprofile&code=4abc";
    const string TokenProperty = "boot.save.sns.googledocs.refresh_token";

    readonly string m_folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly CEDCSender m_host = new CEDCSender();
    readonly ErrorHandler m_errors = new ErrorHandler();
    readonly string[] m_files;
    GoogleStandIn m_google;

    public DriveUploaderTests()
    {
        Directory.CreateDirectory(m_folder);
        m_google = new GoogleStandIn(Path.Combine(m_folder, "drive"));
        m_files = new[] { Write("a.pdf", 3000), Write("b.png", 70000) };
    }

    public void Dispose()
    {
        m_google.Dispose();
        Directory.Delete(m_folder, true);
    }

    /// <summary>
    /// Makes the protected processException callable, so a test can feed it exceptions directly.
    /// </summary>
    class Uploader : snsGoogleDriveUploader
    {
        public void Report(Exception ex) { processException(ex); }
    }

    string Write(string name, int size)
    {
        byte[] bytes = new byte[size];
        // Seeding with the size keeps each file's bytes the same on every run: one seed for a.pdf
        // (3000), another for b.png (70000).
        new Random(size).NextBytes(bytes);
        string path = Path.Combine(m_folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    snsGoogleDriveUploader Start(snsGoogleDriveUploader uploader = null, CEDCSender host = null)
    {
        uploader = uploader ?? new snsGoogleDriveUploader();
        host = host ?? m_host;
        uploader.Init(new WebBrowser(), host, m_errors, m_files, "");
        Assert.True(host.WaitFor("StopProgress", 10000));
        return uploader;
    }

    void Upload(snsGoogleDriveUploader uploader, CEDCSender host = null)
    {
        uploader.StartUpload();
        Assert.True((host ?? m_host).WaitFor("StopProgress", 10000));
    }

    void AssertStored(string driveFolder)
    {
        string folder = Path.Combine(m_google.Folder, driveFolder);
        // The stored names are sorted before the comparison; m_files is already in order, with
        // a.pdf before b.png.
        Assert.Equal(m_files.Select(Path.GetFileName), Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
        foreach (string file in m_files)
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(folder, Path.GetFileName(file))));
        // Removing the folder lets a later AssertStored in the same test see only the files of its
        // own batch.
        Directory.Delete(folder, true);
    }

    [Fact]
    public void SignInThenBatchStoresEachFile()
    {
        snsGoogleDriveUploader uploader = Start();
        uploader.ProcessAutorizedURL(CodeUrl);
        Upload(uploader);

        AssertStored("root");
        object scale = null;
        // Read gives 0 when the property is held; a scale of 100 is what CancelUpload(true) sets
        // at the end of a successful batch.
        Assert.Equal(0u, m_host.Read("base.scale", ref scale, IntPtr.Zero));
        Assert.Equal(100u, scale);
        Assert.Empty(m_errors.Reports);
    }

    [Fact]
    public void FailedTokenRequestIsReportedNotThrown()
    {
        snsGoogleDriveUploader uploader = Start();
        // With the listener closed, the code exchange can't connect, and the test expects that
        // WebException as the single report.
        m_google.Dispose();
        uploader.ProcessAutorizedURL(CodeUrl);

        Assert.IsType<System.Net.WebException>(Assert.Single(m_errors.Reports));
        // No OnChange of the token property means no refresh token reached the host.
        Assert.Equal(0, m_host.Count("OnChange " + TokenProperty));
    }

    [Fact]
    public void BatchStopsAtAFileThatCannotBeRead()
    {
        snsGoogleDriveUploader uploader = Start();
        uploader.ProcessAutorizedURL(CodeUrl);
        // With the second file gone after sign-in, the batch is expected to stop without a scale
        // of 100.
        File.Delete(m_files[1]);
        Upload(uploader);

        Assert.Equal(0, m_host.Count("OnChange base.scale 100"));
    }

    [Fact]
    public void BatchGoesToTheOpenedFolder()
    {
        snsGoogleDriveUploader uploader = Start();
        uploader.ProcessAutorizedURL(CodeUrl);
        // The test expects a Drive page with #folders/F1 to send the next batch to F1, and the
        // my-drive page below to send the one after it back to root.
        uploader.ProcessAutorizedURL("https://drive.google.com/drive/?ddrp=1#folders/F1");
        Upload(uploader);
        AssertStored("F1");

        uploader.ProcessAutorizedURL("https://drive.google.com/drive/my-drive");
        Upload(uploader);
        AssertStored("root");
    }

    [Fact]
    public void SavedTokenSignsInWhereTheServerIssuedIt()
    {
        Start().ProcessAutorizedURL(CodeUrl);
        snsGoogleDriveUploader second = Start();
        // The second uploader shares m_host, which holds the refresh token the first one saved;
        // the test waits for a token OnChange after the second Init.
        Assert.True(m_host.WaitFor("OnChange " + TokenProperty, 10000));
        Upload(second);
        AssertStored("root");
        Assert.Empty(m_errors.Reports);

        CEDCSender host = new CEDCSender();
        object unknown = "unknown";
        host.OnChange(CEDCSender.GUID_EDCPBase, TokenProperty, ref unknown);
        snsGoogleDriveUploader third = Start(null, host);
        Assert.True(SpinWait.SpinUntil(() => m_errors.Reports.Count == 1, 10000));
        Upload(third, host);
        Assert.False(Directory.Exists(Path.Combine(m_google.Folder, "root")));
        // The only OnChange of the token property is the one the test made above, so a rejected
        // token is not replaced.
        Assert.Equal(1, host.Count("OnChange " + TokenProperty));
        Assert.Equal(0, host.Count("OnChange base.scale"));
    }

    [Fact]
    public void LogoutRefusesTheBatch()
    {
        snsGoogleDriveUploader uploader = Start();
        uploader.ProcessAutorizedURL(CodeUrl);
        uploader.ProcessAutorizedURL("https://accounts.google.com/Logout");
        Upload(uploader);

        Assert.False(Directory.Exists(m_google.Folder));
        Assert.Equal(0, m_host.Count("OnChange base.scale"));
    }

    [Fact]
    public void RefusedUploadReportsAuthenticationOnceAndStops()
    {
        snsGoogleDriveUploader uploader = Start();
        uploader.ProcessAutorizedURL(CodeUrl);
        m_google.Dispose();
        m_google = new GoogleStandIn(m_google.Folder);
        Upload(uploader);

        Assert.Equal(new object[] { (int)snsErrorOperation.EDC_SNS_ERROR_AUTHENTICATION }, m_errors.Reports);
        Assert.False(Directory.Exists(m_google.Folder));
        Assert.Equal(0, m_host.Count("OnChange base.scale 100"));
    }

    [Fact]
    public void GDataFailuresMapToHostCodes()
    {
        Uploader uploader = (Uploader)Start(new Uploader());
        uploader.Report(new ServiceUnavailableException("down", null));
        // The expected list has no code for CaptchaRequiredException, so four exceptions yield
        // three reports.
        uploader.Report(new CaptchaRequiredException("captcha", null));
        uploader.Report(new GDataRequestException("forbidden", null));
        uploader.Report(new IOException("disk"));

        Assert.Equal(new object[] {
            (int)snsErrorOperation.EDC_SNS_ERROR_SERVICE_DOWN,
            (int)snsErrorOperation.EDC_SNS_ERROR_FORBIDDEN,
            (int)snsErrorOperation.EDC_SNS_ERROR_UPLOAD }, m_errors.Reports);
    }

    [Fact]
    public void HostIsRefreshedOnLoginStateChangesOnly()
    {
        snsGoogleDriveUploader uploader = Start();
        int refreshes = m_host.Count("Refresh");
        // Refresh is expected once when the sign-in page first appears, not when it repeats, and
        // again on the docs page.
        uploader.ProcessAutorizedURL("https://accounts.google.com/o/oauth2/auth?response_type=code");
        Assert.Equal(refreshes + 1, m_host.Count("Refresh"));
        uploader.ProcessAutorizedURL("https://accounts.google.com/o/oauth2/auth?response_type=code");
        Assert.Equal(refreshes + 1, m_host.Count("Refresh"));
        uploader.ProcessAutorizedURL("https://docs.google.com/#home");
        Assert.Equal(refreshes + 2, m_host.Count("Refresh"));
    }
}
