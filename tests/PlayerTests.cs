/*
 * Requests the example site's Default.aspx through the shared Site fixture, passing the web part's
 * settings in the query string, and checks the rendered HTML by substring, regex or counts of
 * player markup. All tests in the class use one host process and one copied folder, so files
 * written under App_Data persist across tests. A test that writes such a file removes it in a
 * finally block. Cookies and the user agent are varied per request where a case depends on them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace MitaRel.Tests
{
  // Default.aspx of the example site with the tool pane settings of each job, as a browser asks for it.
  public class PlayerTests : IClassFixture<Site>
  {
    /// <summary>
    /// Every HTML5 player starts with this text, so counting it counts the rendered players.
    /// </summary>
    private const string Audio = "<audio controls><source src='";
    private const string Banner = "Evaluation Version";
    private readonly Site site;

    public PlayerTests(Site site)
    {
      this.site = site;
    }

    /// <summary>
    /// Regex.Escape makes the text literal, so characters such as '(' or '.' in markup are not
    /// treated as patterns. Matches are counted without overlap.
    /// </summary>
    private static int Count(string html, string text)
    {
      return Regex.Matches(html, Regex.Escape(text)).Count;
    }

    [Fact]
    public void PlaysTheNamedFile()
    {
      string html = site.Get("ListName=Audio&AudioName=theme.mp3");
      Assert.Contains("<strong>Theme</strong><br />The theme tune<p style='margin-top:5px'>" + Audio + "/Audio/theme.mp3'", html);
      Assert.Equal(1, Count(html, Audio));
    }

    [Fact]
    public void ShowsEveryAudioFileAsPlaylist()
    {
      string html = site.Get("ListName=Audio&ShowPlaylist=true");
      // The Audio list yields four players, including concert.mp3 from its Live subfolder. The
      // non-audio notes.txt is left out.
      Assert.Equal(4, Count(html, Audio));
      Assert.Contains("<strong>Concert</strong><br />Recorded live<p style='margin-top:5px;margin-bottom:0px'>" + Audio + "/Audio/Live/concert.mp3'", html);
      Assert.DoesNotContain("notes.txt", html);
    }

    [Fact]
    public void PlaysAllFilesInOnePlayerAboveThePlaylist()
    {
      // html5=0 switches to the object player. With PlayAll, all four files and their titles are
      // joined in the same order into one soundFile value, and the regex requires that single
      // object to come before the first playlist entry.
      string html = site.Get("ListName=Audio&ShowPlaylist=true&PlayAll=true&Options=html5=0");
      Assert.Matches("&soundFile=/Audio/welcome.mp3,/Audio/theme.mp3,/Audio/interview.wav,/Audio/Live/concert.mp3&titles=Welcome,Theme,Interview,Concert\" />.*</object><hr[^>]*><strong>Welcome</strong><br />A short greeting<hr", html);
      Assert.Equal(1, Count(html, "<object"));
      // The joined list is also produced when no playlist is shown.
      Assert.Contains("&soundFile=/Audio/welcome.mp3,/Audio/theme.mp3,/Audio/interview.wav,/Audio/Live/concert.mp3&", site.Get("ListName=Audio&PlayAll=true&Options=html5=0"));
    }

    [Fact]
    public void PlaysARandomFileOrSaysTheListIsEmpty()
    {
      string html = site.Get("ListName=Audio");
      // A random item is chosen, so the pattern accepts any of the five titles. The count check
      // ensures exactly one player.
      Assert.Matches("<strong>(Welcome|Theme|Interview|Notes|Concert)</strong><br />[^<]+<p style='margin-top:5px'>" + Audio, html);
      Assert.Equal(1, Count(html, Audio));
      Assert.Contains("The specified Sharepoint List is empty!", site.Get("ListName=Empty"));
    }

    /// <summary>
    /// A view filter, a folder given as a list path, and the same folder with an explicit root site
    /// each select only their own files.
    /// </summary>
    [Theory]
    [InlineData("ListName=Audio&ViewName=Talks", "welcome.mp3,interview.wav")]
    [InlineData("ListName=Audio/Live", "concert.mp3")] // folder by URL
    [InlineData("ListName=Audio/Live&SiteName=/", "concert.mp3")] // folder by name
    public void PlaysTheFilesOfAViewOrFolder(string settings, string files)
    {
      string html = site.Get(settings + "&ShowPlaylist=true");
      // For "welcome.mp3,interview.wav", exactly two players are expected.
      Assert.Equal(files.Split(',').Length, Count(html, Audio));
      foreach (string file in files.Split(','))
      {
        // The trailing quote ensures the file name ends the src attribute rather than just
        // appearing somewhere in the page.
        Assert.Contains(file + "'", html);
      }
    }

    [Fact]
    public void PlaysFromAnotherSite()
    {
      // An item with no description renders "<br />" directly followed by the player. With the
      // playlist shown, the description's markup arrives HTML-encoded.
      Assert.Contains("<strong>Episode 1</strong><br /><p style='margin-top:5px'>" + Audio + "/sub/Podcasts/episode1.mp3'", site.Get("SiteName=/sub&ListName=Podcasts"));
      Assert.Contains("<strong>Episode 1</strong><br />The &lt;i&gt;first&lt;/i&gt; episode<p", site.Get("SiteName=/sub&ListName=Podcasts&ShowPlaylist=true"));
    }

    /// <summary>
    /// Each missing site, list, view, folder or file produces its own message and no player.
    /// </summary>
    [Theory]
    [InlineData("SiteName=/nope&ListName=Audio", "<br>Site not found:/nope")]
    [InlineData("SiteName=/sub", "No Sharepoint List defined!")]
    [InlineData("ListName=Nope", "Nope: Sharepoint List not found!")]
    [InlineData("ListName=Audio&ViewName=Nope", "Sharepoint View not found: Nope")]
    [InlineData("ListName=Audio/Nope", "<br>Folder Audio/Nope:")]
    [InlineData("ListName=Audio&AudioName=nope.mp3", "The specified Audio file could not be found in the Sharepoint List!")]
    public void SaysWhatIsNotFound(string settings, string message)
    {
      string html = site.Get(settings);
      Assert.Contains(message, html);
      Assert.DoesNotContain(Audio, html);
    }

    /// <summary>
    /// Rows come from a connected provider list. The second Links row renders its Notes text
    /// encoded, and with no row selected the part's div stays empty.
    /// </summary>
    [Theory]
    [InlineData("provider=Links&row=0", "Theme link</span></strong><br />Linked from a links list<p class=AEAPplayer style='margin-top:5px;margin-bottom:0px'>" + Audio + "/Audio/theme.mp3'")]
    [InlineData("provider=Links&row=1", " Welcome link</span></strong><br />No &lt;b&gt;title&lt;/b&gt;<p class=AEAPplayer style='margin-top:5px;margin-bottom:0px'>" + Audio + "/Audio/welcome.mp3'")]
    [InlineData("provider=Audio&row=1", "Theme</span></strong><br />The theme tune<p class=AEAPplayer style='margin-top:5px;margin-bottom:0px'>" + Audio + "/Audio/theme.mp3'")]
    [InlineData("provider=Audio", "<div id=\"g_player\">\n\t\n</div>")] // no row selected
    public void PlaysTheConnectedRow(string settings, string player)
    {
      // Carriage returns are removed so the expected "\n\t\n" matches whatever line endings the
      // page writes.
      Assert.Contains(player, site.Get(settings).Replace("\r", ""));
    }

    [Theory]
    [InlineData("AudioName=theme.mp3&Options=html5=0", "<object type=\"application/x-shockwave-flash\" data=\"/_layouts/15/images/MitaRel/player.swf\" width=\"290\"")]
    [InlineData("AudioName=theme.mp3&Options=html5=0&SimplePlayer=true&PlayerWidth=300", "data=\"/_layouts/15/images/MitaRel/player_mp3_mini.swf\" width=\"300\" height=\"20\"")]
    [InlineData("AudioName=theme.mp3&Options=html5=0|googledrive=1", "data=\"https://googledrive.com/host/0B6F02bZW5W9RaXFJMjBhRUxHQlU/player.swf\"")]
    [InlineData("AudioName=interview.wav&Options=html5=0|embedheight=40", "<embed height='40' src='/Audio/interview.wav' volume='50' loop='false' controls='console' autostart='FALSE' width='200'")]
    public void ChoosesThePlayer(string settings, string player)
    {
      Assert.Contains(player, site.Get("ListName=Audio&" + settings));
    }

    /// <summary>
    /// Mobile agents get the HTML5 player even with html5=0. A desktop agent gets it only through
    /// the useragent=iphone option.
    /// </summary>
    [Theory]
    [InlineData("Mozilla/5.0 (iPad; CPU OS 12_0 like Mac OS X)", "")]
    [InlineData("Mozilla/5.0 (Linux; Android 9)", "")]
    [InlineData("Mozilla/5.0 (X11; Linux x86_64)", "&useragent=iphone")]
    public void ForcesHtml5ForMobiles(string userAgent, string settings)
    {
      string html = site.Get("ListName=Audio&AudioName=theme.mp3&Options=html5=0" + settings, null, userAgent);
      Assert.Contains(Audio + "/Audio/theme.mp3'", html);
      Assert.DoesNotContain("<object", html);
    }

    [Fact]
    public void AutoplaysOncePerVisitor()
    {
      const string settings = "ListName=Audio&AudioName=theme.mp3&AutoPlay=true&Options=html5=0";
      CookieContainer cookies = new CookieContainer();
      // The shared container carries the first response's cookies into the second request, which
      // must not autoplay again.
      Assert.Contains("&autostart=yes", site.Get(settings, cookies));
      Assert.DoesNotContain("&autostart=yes", site.Get(settings, cookies));

      // the session alone, then the cookie alone, remember the visitor
      Uri uri = new Uri("http://127.0.0.1/");
      // Each kept cookie is sent alone in a fresh container, and either one by itself must still
      // suppress autoplay.
      foreach (Cookie kept in cookies.GetCookies(uri))
      {
        CookieContainer one = new CookieContainer();
        one.Add(uri, new Cookie(kept.Name, kept.Value));
        Assert.DoesNotContain("&autostart=yes", site.Get(settings, one));
      }
      Assert.Equal(2, cookies.GetCookies(uri).Count);
    }

    [Fact]
    public void ShowsHeaderFooterStyleAndAnotherDescription()
    {
      // description=Genre takes the text under the title from the item's Genre field ("Music")
      // instead of its description.
      string html = site.Get("ListName=Audio&AudioName=theme.mp3&HeaderText=<h3>Head</h3>&FooterText=Foot&Options=css=.x{color:red}|description=Genre");
      Assert.Contains("<h3>Head</h3><strong>Theme</strong><br />Music<p", html);
      Assert.Contains("</audio><br/>Foot<style>.x{color:red}</style>", html);
    }

    [Fact]
    public void RunsTheTrialFromTheStoredInstallDate()
    {
      string html = site.Get("ListName=Audio&AudioName=theme.mp3&edit=1");
      Assert.Contains("<font color=green>30 day Evaluation period: 30 days left</font>", html);
      Assert.DoesNotContain(Banner, html);
      // The file name is built from "~/Default.aspx" minus its first two characters plus the part
      // ID: "Default.aspx.g_player.personalization".
      string stored = File.ReadAllText(Path.Combine(site.Folder, "App_Data/Default.aspx.g_player.personalization"));
      // StartsWith is used because the stored value can carry a time after the date.
      Assert.StartsWith("InstallDate=" + DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), stored);
    }

    [Fact]
    public void ExpiresTheTrialAfter30Days()
    {
      string file = Path.Combine(site.Folder, "App_Data/Default.aspx.g_player.personalization");
      // An install date 40 days old exceeds the 30-day period. Deleting the file in finally keeps
      // other tests in the shared folder from seeing it.
      File.WriteAllText(file, "InstallDate=" + DateTime.Now.AddDays(-40).ToString(CultureInfo.InvariantCulture));
      try
      {
        string html = site.Get("ListName=Audio&AudioName=theme.mp3");
        Assert.Contains("<br>30 day Evaluation period has expired!<br><b><a href='http://www.vendor.example/apps/page.asp?Q=5756'><font color=#cc0000>" + Banner, html);
      }
      finally
      {
        File.Delete(file);
      }
    }

    [Fact]
    public void RefusesAMalformedKey()
    {
      string html = site.Get("ListName=Audio&AudioName=theme.mp3&LicenseKey=XYZ-2-1");
      Assert.Contains("<br>Invalid License Key<br><b>", html);
      Assert.Contains(Banner, html);
    }

    /// <summary>
    /// Either the AEdisabled option or a title ending in "/disabled" leaves only the empty div.
    /// </summary>
    [Theory]
    [InlineData("AEdisabled=1")]
    [InlineData("Title=Audio Player/disabled")]
    public void IsSwitchedOff(string settings)
    {
      Assert.Contains("<div id=\"g_player\">\n\n</div>", site.Get("ListName=Audio&AudioName=theme.mp3&" + settings).Replace("\r", ""));
    }

    [Fact]
    public void WritesTheTrace()
    {
      Assert.Contains("<li>Option trace=1<li>SP Version=15|Build=4569<li>LicPath=", site.Get("ListName=Audio&AudioName=theme.mp3&Options=trace=1"));
      Assert.Contains("<br>Notes;Notes=No &lt;b&gt;title&lt;/b&gt;", site.Get("provider=Links&row=1&Options=trace=1"));
    }

    [Fact]
    public void ShowsTheToolPane()
    {
      string html = site.Get("ListName=Audio&AudioName=theme.mp3&edit=1");
      // The editor part is rendered after the player's div and shows the version and the
      // evaluation notice.
      Assert.Matches("</audio>\\s*</div>\\s*<div id=\"g_player_editorPart\">\\s*Audio Player Web Part<br>.*Version 1.0.25.*<font color=green>30 day Evaluation period", html);
    }
  }
}
