/*
 * Copies the example site to a fresh temp folder, starts the example host on it under mono at a
 * free loopback port, and fetches Default.aspx with a given query, cookies and user agent. Dispose
 * stops the host and deletes the copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace MitaRel.Tests
{
  // A copy of the example site, served by the example host on 127.0.0.1 for the tests of one class.
  public class Site : IDisposable
  {
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "MitaRel" + Guid.NewGuid().ToString("N"));
    private readonly Process host;
    private readonly string address;

    public Site()
    {
      // The example folder is expected four levels above the test binaries.
      string example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example"));
      foreach (string file in Directory.GetFiles(example, "*", SearchOption.AllDirectories))
      {
        // Stored personalization is not copied, so each fixture starts without stored part
        // settings.
        if (file.EndsWith(".personalization")) continue;
        string copy = Folder + file.Substring(example.Length);
        Directory.CreateDirectory(Path.GetDirectoryName(copy));
        File.Copy(file, copy);
      }
      // Port 0 lets the system pick a free port, which is read and released for the host to bind.
      TcpListener free = new TcpListener(IPAddress.Loopback, 0);
      free.Start();
      int port = ((IPEndPoint)free.LocalEndpoint).Port;
      free.Stop();
      address = "http://127.0.0.1:" + port + "/Default.aspx?";
      host = Process.Start(new ProcessStartInfo("mono", "\"" + Folder + "/bin/Host.exe\" \"" + Folder + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
      // Blocks until the host prints its first line, after its listener has started.
      host.StandardOutput.ReadLine(); // "Serving ..." once it listens
    }

    public string Get(string query, CookieContainer cookies = null, string userAgent = "Mozilla/5.0 (X11; Linux x86_64)")
    {
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address + query);
      request.UserAgent = userAgent;
      request.CookieContainer = cookies ?? new CookieContainer();
      using (WebResponse response = request.GetResponse())
      {
        return new StreamReader(response.GetResponseStream()).ReadToEnd();
      }
    }

    public void Dispose()
    {
      // Waiting for exit lets the host release the folder's files before the folder is deleted.
      host.Kill();
      host.WaitForExit();
      Directory.Delete(Folder, true);
    }
  }
}
