// The example's host: serves an ASP.NET site folder on 127.0.0.1, as IIS serves SharePoint's pages, with the
// ASP.NET runtime hosted in this process. Usage: mono Host.exe SITE-FOLDER PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

public class Host : MarshalByRefObject
{
  /// <summary>
  /// Expects the site folder in args[0] and the port in args[1], then handles one request at a time
  /// on this thread, so a second browser request waits until the first response is closed.
  /// </summary>
  public static void Main(string[] args)
  {
    // The returned object lives in a new application domain rooted at the folder's full path and
    // mapped to virtual "/". Main holds only a proxy to it, so every Process call crosses into
    // that domain.
    Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", Path.GetFullPath(args[0]));
    HttpListener listener = new HttpListener();
    listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
    listener.Start();
    // The test fixture reads this first output line as the sign that the listener has started.
    Console.WriteLine("Serving " + args[0] + " at http://127.0.0.1:" + args[1] + "/Default.aspx");
    while (true)
    {
      HttpListenerContext context = listener.GetContext();
      HttpListenerRequest request = context.Request;
      // The leading slash and "?" are stripped, so "/Default.aspx?ListName=Audio" becomes page
      // "Default.aspx" and query "ListName=Audio". Only these five values are passed on.
      Answer answer = host.Process(request.HttpMethod, request.Url.AbsolutePath.Substring(1), request.Url.Query.TrimStart('?'), request.UserAgent, request.Headers["Cookie"]);
      context.Response.StatusCode = answer.Status;
      context.Response.ContentType = answer.ContentType;
      // Each cookie gets its own Set-Cookie header, so a session cookie and a second cookie stay
      // separate.
      answer.Cookies.ForEach(cookie => context.Response.AppendHeader("Set-Cookie", cookie));
      context.Response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
      context.Response.Close();
    }
  }

  // runs in the site's application domain
  public Answer Process(string verb, string page, string query, string userAgent, string cookie)
  {
    Request request = new Request(verb, page, query, userAgent, cookie);
    HttpRuntime.ProcessRequest(request);
    // ProcessRequest can return before the page finishes. Waiting for EndOfRequest to signal Done
    // ensures that Answer holds the status, headers and body.
    request.Done.WaitOne();
    return request.Answer;
  }
}

/// <summary>
/// Being serializable, an Answer is copied by value back across the domain boundary to Main.
/// </summary>
[Serializable]
public class Answer
{
  /// <summary>
  /// Stays 200 unless the runtime calls SendStatus.
  /// </summary>
  public int Status = 200;
  public string ContentType;
  public List<string> Cookies = new List<string>();
  public byte[] Body;
}

class Request : SimpleWorkerRequest
{
  private readonly string verb, page, userAgent, cookie;
  private readonly MemoryStream body = new MemoryStream();
  public readonly Answer Answer = new Answer();
  public readonly ManualResetEvent Done = new ManualResetEvent(false);

  /// <summary>
  /// The base class receives the page and query. Output goes through the overridden Send methods,
  /// so the base writer is never used.
  /// </summary>
  public Request(string verb, string page, string query, string userAgent, string cookie) : base(page, query, TextWriter.Null)
  {
    this.verb = verb;
    this.page = page;
    this.userAgent = userAgent;
    this.cookie = cookie;
  }

  public override string GetHttpVerbName() { return verb; }

  // the page's folders are part of its path, not path info
  public override string GetUriPath() { return "/" + page; }
  /// <summary>
  /// For page "sub/Default.aspx", the file path is "/sub/Default.aspx" and the physical path is
  /// under the application root.
  /// </summary>
  public override string GetFilePath() { return "/" + page; }
  public override string GetPathInfo() { return ""; }
  public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, page); }

  public override string GetKnownRequestHeader(int index)
  {
    // Only User-Agent and Cookie come from the browser; every other known header falls back to the
    // base class.
    return index == HeaderUserAgent ? userAgent : index == HeaderCookie ? cookie : base.GetKnownRequestHeader(index);
  }

  public override void SendStatus(int statusCode, string statusDescription) { Answer.Status = statusCode; }

  /// <summary>
  /// Known headers are routed by name into the same handler, so Content-Type and Set-Cookie are
  /// caught however the runtime sends them.
  /// </summary>
  public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }

  public override void SendUnknownResponseHeader(string name, string value)
  {
    if (name == "Content-Type") Answer.ContentType = value;
    if (name == "Set-Cookie") Answer.Cookies.Add(value);
  }

  public override void SendResponseFromMemory(byte[] data, int length) { body.Write(data, 0, length); }

  public override void SendResponseFromFile(string filename, long offset, long length)
  {
    byte[] data = File.ReadAllBytes(filename);
    // A negative length means "to the end of the file": with offset 10 on a 100-byte file, 90
    // bytes are written.
    body.Write(data, (int)offset, length < 0 ? data.Length - (int)offset : (int)length);
  }

  public override void EndOfRequest()
  {
    // Body must be set before Done, or Process could return an Answer whose Body is still null.
    Answer.Body = body.ToArray();
    Done.Set();
  }
}
