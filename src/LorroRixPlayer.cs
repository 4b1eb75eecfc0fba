/*
 * Renders a SharePoint web part that plays audio from a list, a folder, a view or a row supplied
 * by a connected web part. The public properties are personalizable settings shown in the tool
 * pane, and CreateEditorParts adds one custom editor. OnPreRender pulls the connected row into
 * myDRV and stamps the install date. RenderContents then parses Options, resolves and checks the
 * license, picks the player URL, applies the play-once rules, and builds all markup into the lit
 * field. AddPlayer appends player markup to lit and depends on fields RenderContents sets first
 * (player, https, useHtml5, quickTime, autoStart, ppID); the output is written only at the end.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Xml.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace MitaRel
{
  /// <summary>
  /// Web part whose state passes between OnPreRender, RenderContents and AddPlayer through instance
  /// fields within a single request.
  /// </summary>
  public class LorroRixPlayer: System.Web.UI.WebControls.WebParts.WebPart
  {
    // Website settings
    [Personalizable, WebBrowsable(true), WebDisplayName("Site Name"), WebDescription("Enter the name of the Sharepoint site")]
    public string SiteName { get { return _SiteName; } set { _SiteName = value; }}
    
		// Sharepoint List
    [WebDisplayName("List Name"), WebDescription("Enter the name of the Sharepoint list"), WebBrowsable(true), Personalizable]
    public string ListName { get { return _ListName; } set { _ListName = value; }}
		
    /// <summary>
    /// Used as the list view only when ListName has no '/'; in folder mode it becomes the query
    /// view applied to that folder.
    /// </summary>
    [WebBrowsable(true), WebDisplayName("View Name"), WebDescription("Enter the name of the List View (optional)")]
    [Personalizable]
    public string ViewName { get { return _ViewName; } set { _ViewName = value; }}

    /// <summary>
    /// Compared case-insensitively with the file name after the last '/' of each item's FileRef; in
    /// connected mode it is the fallback sound file when the row has no URL.
    /// </summary>
    [WebDisplayName("Audio File Name (optional)"), WebDescription("Enter the name of the Audio file"), Personalizable]
    [WebBrowsable(true)]
    public string AudioName { get { return _AudioName; } set { _AudioName = value; }}
    
    // Player Settings
    [WebBrowsable(true), WebDisplayName("Show Playlist"),WebDescription("Show the specified Sharepoint list as a playlist to manually select a file for playback"), Personalizable]
    public bool ShowPlaylist { get { return _ShowPlaylist; } set { _ShowPlaylist = value; }}

    /// <summary>
    /// When on, every matching audio file is joined by commas into one player; with ShowPlaylist
    /// also on, titles and descriptions are gathered in plData and shown below that player.
    /// </summary>
    [WebDisplayName("Play All Files"), WebDescription("Play all files contained in the playlist in succession"), WebBrowsable(true), Personalizable]
    public bool PlayAll { get { return _PlayAll; } set { _PlayAll = value; }}
    
    /// <summary>
    /// Copied into autoStart on each render, then possibly cleared by the cookie and session checks
    /// when the AEAP_PlayOnce app setting is "1".
    /// </summary>
    [WebDisplayName("Autoplay"), WebDescription("Automatically start playback of the audio file"), WebBrowsable(true), Personalizable]
		public bool AutoPlay { get { return _AutoPlay; } set { _AutoPlay = value; }}
		
		// Player Type
    [WebDisplayName("Use simple Audio Player"), WebDescription("use simple mini audio player"), WebBrowsable(true), Personalizable]
    public bool SimplePlayer { get { return _SimplePlayer; } set { _SimplePlayer = value; }}
    
    /// <summary>
    /// Used as the width of the simple Flash player and of the embed player; the standard Flash
    /// player has a fixed width of 290.
    /// </summary>
    [WebDisplayName("Player width (px)")]
    [Personalizable, WebBrowsable(true), WebDescription("Enter the Simple Player width in pixels or percent")]
    public int PlayerWidth { get { return _PlayerWidth; } set { _PlayerWidth = value; }}

    // Player Texts
    [WebBrowsable(true), WebDisplayName("Header Text"),WebDescription("Enter the optional header text"), Personalizable]
    public string HeaderText { get { return _HeaderText; } set { _HeaderText = value; }}

    /// <summary>
    /// Header and footer text are added only in list mode, not when the part renders a connected
    /// row.
    /// </summary>
    [WebDisplayName("Footer Text"), WebDescription("Enter the optional footer text"), Personalizable, WebBrowsable(true)]
    public string FooterText { get { return _FooterText; } set { _FooterText = value; }}
    
    // Player Options
    [WebBrowsable(true), WebDisplayName("Options"), WebDescription("Enter additional web part options as needed"), Personalizable]
    public string Options { get { return _Options; } set { _Options = value; }}

    /// <summary>
    /// When empty, RenderContents looks for a key in the AEAP app setting, then AEWB, then the
    /// License.txt feature file.
    /// </summary>
    [WebDisplayName("License Key"), WebDescription("Enter your Product License Key"), Personalizable, WebBrowsable(true)]
    public string LicenseKey { get { return _LicenseKey; } set { _LicenseKey = value; }}

    /// <summary>
    /// Not shown in the tool pane; OnPreRender sets it on the first render, and the 30-day
    /// evaluation is counted from it.
    /// </summary>
    [WebDisplayName("Install Date"), WebBrowsable(false), Personalizable]
    public DateTime InstallDate { get { return _InstallDate; } set { _InstallDate = value; }}

		/// <summary>
		/// Returns a single MyEditor whose ID is derived from this part's ID, so several instances
		/// on one page get distinct editor IDs.
		/// </summary>
		public override EditorPartCollection CreateEditorParts() 
		{ 
			ArrayList ed = new ArrayList(); 
			MyEditor myEditor = new MyEditor();
			myEditor.ID = this.ID + "_editorPart";
			ed.Add(myEditor);
			return new EditorPartCollection(ed);
		}

    /// <summary>
    /// Static, so it is shared by all instances and requests and overwritten by whichever render
    /// last reaches the license check.
    /// </summary>
    public static string licenseInfo = "";
    
    /// <summary>
    /// Suffix for the Flash object id and the playerID variable, taken from the shared counter
    /// modulo 10, so it cycles through 0–9.
    /// </summary>
    private int ppID;
   	private bool autoStart;
   	private bool trace;

    protected string _SiteName = "";
    protected string _ListName = "";
    protected string _ViewName = "";
    protected string _AudioName = "";

    protected bool _ShowPlaylist = false;
    protected bool _PlayAll = false;
    protected bool _AutoPlay = false;
    protected bool _SimplePlayer = false;
    protected int _PlayerWidth = 200;
    protected string _HeaderText = "";
    protected string _FooterText = "";
    protected string _Options = "";
    protected string _LicenseKey = "";
    protected DateTime _InstallDate = DateTime.MinValue;
    
    /// <summary>
    /// Markup accumulated for output; AddPlayer appends to it, while several error paths replace it
    /// entirely.
    /// </summary>
    private string lit = "";
    private string https = "";
    /// <summary>
    /// SWF URL chosen in RenderContents; it must be set before AddPlayer builds a Flash object.
    /// </summary>
    private string player = "";
    /// <summary>
    /// Trace items written only when the trace option is on; option lines and error messages are
    /// added regardless of trace.
    /// </summary>
    private string dmp = "";
    /// <summary>
    /// License message written after the content; an empty string adds nothing.
    /// </summary>
    private string lic = "";
    /// <summary>
    /// Selects the embed markup in AddPlayer; the list loop resets it per item from the file
    /// extension.
    /// </summary>
    private bool quickTime = false;
    private string embedHeight = "28";
    /// <summary>
    /// Defaults to true; the html5 option turns it off for any value other than "1", but iOS,
    /// Android and IE Mobile user agents force it back on.
    /// </summary>
    private bool useHtml5 = true;
    /// <summary>
    /// Static across all instances; incremented with Interlocked so concurrent renders each get a
    /// distinct value.
    /// </summary>
    private static int audioPlayerInstanceCounter = 0;
    
    /// <summary>
    /// Set by the connection; null means the part is unconnected and renders from a list.
    /// </summary>
    private IWebPartRow myProvider = null;
    /// <summary>
    /// Row delivered by the provider callback in OnPreRender; it stays null until a row is sent.
    /// </summary>
    private DataRowView myDRV = null;
    
    /// <summary>
    /// Callback passed to the provider; the cast requires the provider to deliver a DataRowView.
    /// </summary>
    void GetRowData(object rowData)
    {
      myDRV = (DataRowView)rowData;
    }
    
    /// <summary>
    /// Appends one player to lit. The branch order is HTML5 audio, then the embed player for
    /// QuickTime-type files, then the simple Flash player, then the standard Flash player. audioURL
    /// may be a comma-joined list in PlayAll mode, and titles is used only by the standard Flash
    /// player.
    /// </summary>
    void AddPlayer(string audioURL, string titles)
    {
      if (https != "")
      {
        audioURL = audioURL.Replace("http://", "https://");
      }
      if (useHtml5)
      {
          // The HTML5 branch ignores autoStart, width and titles.
          lit += "<audio controls><source src='" + audioURL + "' type='audio/mpeg'>Your browser does not support the audio element.</audio>";
      }
      else
      {
        if (quickTime)
        {
          string sAuto = "FALSE";
          // Only the first player with a non-empty URL autostarts; clearing autoStart keeps later
          // players in the same render from starting.
          if (autoStart && !string.IsNullOrEmpty(audioURL))
          {
            sAuto = "TRUE";
            autoStart = false;
          }
          lit += "<embed height='" + embedHeight + "' src='" + audioURL + "' volume='50' loop='false' controls='console' autostart='" + sAuto + "' width='" + _PlayerWidth + "' PLUGINSPAGE='http://www.apple.com/quicktime/download/win.html'></embed>";
        }
        else
        {
          if (_SimplePlayer)
          {
            lit += "<object type=\"application/x-shockwave-flash\" data=\"" + player + "\" width=\"" + PlayerWidth + "\" height=\"20\" id=\"audioplayer" + ppID + "\">";
            lit += "<param name=\"movie\" value=\"" + player + "\" />";
            // The URL is passed as the mp3 FlashVar, and the value attribute stays open until the
            // optional autoplay flag is appended.
            lit += "<param name=\"FlashVars\" value=\"mp3=" + audioURL + "&slidercolor=999999";
            if (autoStart && !string.IsNullOrEmpty(audioURL))
            {
              lit += "&autoplay=1";
              autoStart = false;
            }
            lit += "\" />";
            lit += "<param name=\"bgcolor\" value=\"#c0c0c0\" />";
            lit += "</object>";
          }
          else
          {
            lit += "<object type=\"application/x-shockwave-flash\" data=\"" + player + "\" width=\"290\" height=\"24\" id=\"audioplayer" + ppID + "\">";
            lit += "<param name=\"movie\" value=\"" + player + "\" />";
            // playerID matches the object id suffix set above, so the player can be addressed per
            // instance.
            lit += "<param name=\"FlashVars\" value=\"playerID=" + ppID + "&bg=0xf8f8f8&leftbg=0xeeeeee&lefticon=0x666666&rightbg=0xcccccc&rightbghover=0x999999";
              lit += "&righticon=0x666666&righticonhover=0xFFFFFF&text=0x666666&slider=0x666666&track=0xFFFFFF&border=0x666666&loader=0x9FFFB8";
            if (autoStart && !string.IsNullOrEmpty(audioURL))
            {
              lit += "&autostart=yes";
              autoStart = false;
            }
            
            // soundFile is left out when the URL is empty, so the player renders without a track.
            if (!string.IsNullOrEmpty(audioURL))
            {
              lit += "&soundFile=" + audioURL;
            }
            if (!string.IsNullOrEmpty(titles))
            {
              // Titles are attribute-encoded because they sit inside the FlashVars value
              // attribute.
              lit += "&titles=" + HttpUtility.HtmlAttributeEncode(titles);
            }
            
            lit += "\" />";
            lit += "<param name=\"quality\" value=\"high\" />";
            lit += "<param name=\"menu\" value=\"false\" />";
            lit += "<param name=\"wmode\" value=\"transparent\" >";
            lit += "</object>";
          }
        }
      }
    }

    /// <summary>
    /// Runs before rendering so the provider callback has filled myDRV by the time RenderContents
    /// reads it.
    /// </summary>
    protected override void OnPreRender(EventArgs e)
      {
			  if (myProvider != null)
			  {
		      //test the provider
		      myProvider.GetRowData(new RowCallback(GetRowData));
			  }
			  
			  // db is true only when a WebPartManager exists, and only then is the install date
			  // marked for saving; a lookup exception puts its message into lit.
			  bool db=false;
			  try
			  {
				  WebPartManager wpm =WebPartManager.GetCurrentWebPartManager(this.Page);
				  db = (wpm != null);
			  }
			  catch (Exception ex)
			  {
				  lit += "Web Part Manager:" + ex.Message;
			  }
			  
			  // On the first render the current time becomes the install date, which starts the
			  // 30-day evaluation count.
			  if (InstallDate == DateTime.MinValue)
			  {
				  InstallDate = DateTime.Now;
				  if (db)
				  {
					  this.SetPersonalizationDirty();
				  }
			  }
      }
		 	
			/// <summary>
			/// Consumer end of a row connection named "RowProvider"; the provider is stored and
			/// queried in OnPreRender.
			/// </summary>
			[ConnectionConsumer("RowProvider")]
      public void SetConnectionInterface(IWebPartRow provider)
      {
          myProvider = provider;
      }
      
			/// <summary>
			/// Builds the whole output into lit, then writes lit, optional CSS, the trace list and
			/// the license text, in that order.
			/// </summary>
			protected override void RenderContents(HtmlTextWriter writer)
      {
				// AEdisabled=1 in the query string, or a title ending in "/disabled", suppresses
				// all output, including the license text.
				if (this.Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled"))
				{
		      return;
				}
      	string sCSS = "";
      	bool googleDrive = false;
      	string description = "Description";
      	
				// Options is a list of key=value pairs separated by '|', with keys matched
				// case-insensitively; for example "html5=0|css=.a{}" sets useHtml5 to false and
				// sCSS to ".a{}", and unknown keys are ignored.
				string[] opts = _Options.Split('|');//Description=comments|main=y
				
				foreach(string optx in opts)
				{
					string s1 = optx;
					string s2 = "";
					// Requiring j > 0 means a pair without '=' or one starting with '=' keeps the
					// whole text as the key, with an empty value.
					int j = s1.IndexOf("=");
					if (j > 0)
					{
						s2 = s1.Substring(j+1);
						s1 = s1.Substring(0, j);
					}
					
					switch(s1.ToLower())
					{
            case "embedheight":
            {
              embedHeight = s2;
              break;
            }
            
						case "css":
							{
								sCSS = s2;
								break;
							}
						case "googledrive":
							{
								googleDrive = s2 == "1";
								break;
							}
						case "html5":
							{
								useHtml5 = s2 == "1";
								break;
							}
						case "description":
							{
								description = s2;
								break;
							}
						case "trace":
							{
								trace = s2 == "1";
								break;
							}
					}
					dmp += "<li>Option " + s1 + "=" + s2;
				}
				
				// Sharepoint 2010/2013 detection
				int k = SPFarm.Local.BuildVersion.Major;

				// l is the license level: 4 after a running evaluation or an accepted key, 0
				// otherwise, and 0 makes the evaluation banner appear; k and kb are the farm's
				// major version and build.
				int l = 0;
				int kb = SPFarm.Local.BuildVersion.Build;
				if (trace) dmp += "<li>SP Version=" + k + "|Build=" + kb;
				
				// Key lookup order is the LicenseKey property, the AEAP app setting, the AEWB app
				// setting, then License.txt.
				string sLicenseKey = _LicenseKey;
				if (string.IsNullOrEmpty(sLicenseKey))
				{
					sLicenseKey = System.Configuration.ConfigurationSettings.AppSettings["AEAP"];
				}
				if (string.IsNullOrEmpty(sLicenseKey))
				{
					sLicenseKey = System.Configuration.ConfigurationSettings.AppSettings["AEWB"];
				}
				    
				if (string.IsNullOrEmpty(sLicenseKey))
				{
          try //license file parsen
          {
            // Maps ~\_layouts, swaps "\14" for the farm's major version on 15 or 16, drops the
            // last path segment and appends Features\MitaRel\License.txt; a mapped path ending
            // \14\T\LAYOUTS on version 15 yields \15\T\Features\MitaRel\License.txt.
            string sv = HttpContext.Current.Server.MapPath("~\\_layouts");
            
            if (k == 15)
            {
              sv = sv.Replace("\\14", "\\15");
            }
            else if (k == 16)
            {
              sv = sv.Replace("\\14", "\\16");
            }
              
            if (trace) dmp += "<li>LicPath=" + sv;
            int v = sv.LastIndexOf("\\");
            string fn = sv.Substring(0, v) + "\\Features\\MitaRel\\License.txt";
            if (trace) dmp += "<li>LicFile=" + fn;
            
            // The whole file content becomes the key; a missing file only leaves the key empty,
            // which leads to the evaluation branch.
            System.IO.StreamReader readers = new System.IO.StreamReader(fn);
            sLicenseKey = readers.ReadToEnd();
            if (trace) dmp += "<li>LicKey=[" + sLicenseKey + "]";
            readers.Close();
             
          }
          catch (Exception ex)
          {
            if (trace) dmp += "<li>License File Read Error:" + ex.Message;
          }				 
				}
				
				// Without a key the install date governs. Installed 10 days ago gives ts.Days 10
				// and "20 days left" with l=4; on day 30 it still shows 0 days left; from day 31
				// the expired message shows and l stays 0.
				if (string.IsNullOrEmpty(sLicenseKey))
				{
					TimeSpan ts = DateTime.Now - _InstallDate;
					
					if (ts.Days > 30)
					{
						lic="30 day Evaluation period has expired!";
					}
					else
					{
  				  l = 4;
						licenseInfo = "30 day Evaluation period: " + (30-ts.Days) + " days left";
					}
				}
				else
				{
				  try
				  {
					  // lic starts as "Invalid License Key" and is cleared only when every check
					  // below passes.
					  licenseInfo = "";
					  lic = "Invalid License Key";

					  // The key is split on '-': field 0 must be AEAP with field 1 equal to "2",
					  // or AEWB; fields 2–4 parse to t, m and s. Too few fields or non-numeric
					  // parts throw into the catch below.
					  string[] keylist = sLicenseKey.Split('-');
					  if ((keylist[0] == "AEAP" && keylist[1] == "2") || keylist[0] == "AEWB")
					  {
							int t = int.Parse(keylist[2]);
							int m = int.Parse(keylist[3]);
							int s = int.Parse(keylist[4]);
							// On major version 16, keys whose m is below a build-dependent
							// threshold are rejected unless s is 11.
							if (k == 16 && kb > 10000 && m < 28130 && s != 11)
							{
		            lic = "No valid SP 2019 License Key"; 
							}
							else if (k == 16 && m < 27254 && s != 11)
							{
        		  	lic = "No valid SP 2016 License Key"; 
							}
							else
							{
		            // Field 5 must equal (t + m) % 99, otherwise lic keeps its invalid message.
		            int crc = (t + m) % 99;
		            if (crc == int.Parse(keylist[5]))
		            {
									// The key stays valid while the days elapsed since the fixed
									// seed date do not exceed m; with s equal to 11 the remaining
									// day count is shown as an evaluation copy.
									DateTime seed = new DateTime(1951, 10, 17);
									TimeSpan ts1 = DateTime.Now - seed;
									int daysAEP = ts1.Days;
				            if (daysAEP <= m)
				            {
			                lic = "";
			                l = 4;
			                if (s == 11) lic = "Evaluation copy:" + (m - daysAEP) + " days left";
			              }
			              else
			              {
			                lic = "Trial License has expired!";
			              }
        		    }
        		  }  
        		}
        	}
        	catch
        	{
            // Any index or parse failure while reading the key ends up here.
            lic = "<br>License Key Error"; 
        	}
				} 
      	
      	// Both an expired evaluation and any rejected key leave l at 0, so the banner is appended
      	// to whatever message lic holds.
      	if (l == 0)
      	{
        	lic+="<br><b><a href='http://www.vendor.example/apps/page.asp?Q=5756'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2019 <a href='http://www.vendor.example'>SAMPLE VENDOR</a>)";
        }
        // Assigned per render from the shared counter, so two parts on one page get different
        // Flash ids unless the counter wraps modulo 10.
        ppID = System.Threading.Interlocked.Increment(ref audioPlayerInstanceCounter) % 10;

        // Marks the request as secure so AddPlayer rewrites player URLs to https.
        if (System.Web.HttpContext.Current.Request.IsSecureConnection)
        {
          https = "s";
        }
        
        // check useragent and option override	
        string ua = (System.Web.HttpContext.Current.Request.UserAgent ?? "").ToLower();
    		// A useragent query value replaces the lowercased header value as given.
    		string ua2 = System.Web.HttpContext.Current.Request.QueryString["useragent"];
				if (!string.IsNullOrEmpty(ua2))
				{
					ua = ua2;
				}
    		// Mobile detection only forces HTML5 on; it never turns it off.
    		bool mobile = ua.Contains("iphone") || ua.Contains("ipod") || ua.Contains("ipad");
				if (mobile)
				{
					useHtml5 = true;
				}
				else if (ua.Contains("android") || ua.Contains("iemobile"))
				{
					useHtml5 = true;
				}
				if (trace) dmp += "<li>ua=" + HttpUtility.HtmlEncode(ua) + "|" + useHtml5 + "|" + mobile;
				
				// The player URL depends on the simple-player setting, then googledrive=1 for an
				// external host, then the _layouts/15 path on versions above 14, and otherwise an
				// embedded web resource of this assembly.
				if (_SimplePlayer)
				{
					if (googleDrive)
					{
						player = "https://googledrive.com/host/0B6F02bZW5W9RaXFJMjBhRUxHQlU/player_mp3_mini.swf";
					}
					else if (k > 14)
					{
						player = "/_layouts/15/images/MitaRel/player_mp3_mini.swf";
					}
					else
					//get embedded files			
					{
						player = Page.ClientScript.GetWebResourceUrl(this.GetType(), "MitaRel.player_mp3_mini.swf");
					}

				}
				else if (googleDrive)
				{
					player = "https://googledrive.com/host/0B6F02bZW5W9RaXFJMjBhRUxHQlU/player.swf";
				}
				else if (k > 14)
				{
					player = "/_layouts/15/images/MitaRel/player.swf";
				}
				else
				//get embedded files			
				{
					player = Page.ClientScript.GetWebResourceUrl(this.GetType(), "MitaRel.player.swf");
				}

				// Reset from the property on every render, since AddPlayer clears autoStart after
				// use.
				autoStart = _AutoPlay;
				// Play-once mode, active only when AutoPlay is on and the AEAP_PlayOnce app
				// setting is "1".
				if (_AutoPlay && System.Configuration.ConfigurationSettings.AppSettings["AEAP_PlayOnce"] == "1")
				{
					//play at autostart only one time per session
						string ck = "AEAP_PlayOnce";
						// The cookie name adds up to 16 characters of the part ID from index 2: an
						// ID of length 38 adds characters 2–17, an ID of length 10 adds 8, and an
						// ID of length 2 or less adds nothing.
						if (!string.IsNullOrEmpty(ID))
						{
							string guid = ID;
							if (trace) dmp += "<br>WebPartID=" + guid;
							
							int v = 16;
							if (guid.Length<18) v = guid.Length-2;
							if (v > 0)
							{
								ck += guid.Substring(2, v);
							}
						}
						if (trace) dmp += "<br>Cookie Name=" + ck;

						try
						{
						  //read cookie
						  HttpCookie cookie = HttpContext.Current.Request.Cookies[ck];
						  // A cookie with Autoplay=1 suppresses autostart; a failed Created parse
						  // skips that check, and the error goes into dmp.
						  if (cookie != null)
						  {
							  DateTime createdOn = DateTime.Parse(cookie.Values["Created"]);
							  if (trace) dmp += "<br>Cookie Created on=" + createdOn;
								if (trace) dmp += "<br>Cookie Value=" + cookie.Values["Autoplay"];
									if (cookie.Values["Autoplay"] == "1")
									{
										autoStart = false;
									}
							  }
							}
							catch(Exception ex)
							{
							  dmp += "<br>Cookie Read Error:" + ex.Message;
							}
							
              // The first autostart writes a one-day cookie, so later requests within that day
              // skip autostart.
              if (autoStart)
              {
								//set cookie
                if (trace) dmp += "<br>AutoStart:set Cookie";
                //save cookie
                HttpCookie cookie = new HttpCookie(ck);
                cookie.Values["Autoplay"] = "1";
                cookie.Values["Created"] = DateTime.Now.AddSeconds(5).ToString();
                cookie.Expires = DateTime.Now.AddDays(1d);
                HttpContext.Current.Response.Cookies.Add(cookie);
              }
				
              //autoplay session
              try
              {
                //if set, autoplay = 0
                if (System.Web.HttpContext.Current.Session[ck] != null)
                {
                  // The session flag suppresses autostart on repeat views in the same session; the
                  // flag is written on every render, and a missing session only adds an error
                  // line.
                  if ((int)System.Web.HttpContext.Current.Session[ck] == 1)
                  {
                    autoStart = false;
                    if (trace) dmp += "<br>Session Cookie: already played..";
                  }
                }
                
                //set flag
                System.Web.HttpContext.Current.Session[ck] = 1;
              }
              catch (Exception e)
              {
                dmp += "<br>Session Cookie error:" + e.Message;  
              }

				}

				//webpart connection to other webparts?
				int providerState = 0;
				// providerState: 0 means unconnected, so the list mode below runs; 1 means
				// connected with no row or schema yet, and nothing but the license text renders; 2
				// means the connected row was rendered.
				if (myProvider != null)
				{
					//check provider
				    providerState =1;
					    
					if (trace) dmp += "<br>Webpart is connected..";
				  PropertyDescriptorCollection oProperties = myProvider.Schema;
			      // A row is rendered only when the schema has properties and the provider has
			      // delivered a row.
			      if ((oProperties != null) && (oProperties.Count > 0) && (myDRV != null))
			      {
					if (trace) dmp += "<br>Row selected..";

				    providerState = 2;
					  string soundFile = _AudioName;
					  string caption = "";
					  string descText = "";
					  // i indexes row cells in schema order, so the schema properties and the row
					  // columns must line up.
					  int i = 0;
			        foreach (PropertyDescriptor propName in oProperties)
			        {
								if (trace) dmp += "<hr>Selected row ID=" + i;
								// Null and DBNull cells are skipped, but i still advances at the
								// bottom of the loop.
								if (myDRV.Row[i] != null && !(myDRV.Row[i] is System.DBNull)) //item was empty resulting in null exception
								{
								if (trace) dmp += "<br>" + propName.DisplayName + ";" + propName.Name + "=" + HttpUtility.HtmlEncode(myDRV.Row[i].ToString());
				             // DocUrl and Title are matched by internal name; URL, Description and
				             // Notes are matched by display name, and a later Description or Notes
				             // column overwrites an earlier one.
				             if (propName.Name == "DocUrl")
				             {
				                 soundFile = myDRV.Row[i].ToString();
				             }
				             else if (propName.Name == "Title")
				             {
									caption = "<strong><span class=AEAPtitle>" + HttpUtility.HtmlEncode(myDRV.Row[i].ToString()) + "</span></strong>" + "<br />";
				             }
				             else if (propName.DisplayName == "URL")
				             {
				                 soundFile = myDRV.Row[i].ToString();
				                 
				                 int j = soundFile.IndexOf(",");
											   if (j < 0)
											   {
												   // Incremented here because continue skips the
												   // increment at the end of the loop, and the index
												   // would otherwise go out of step.
												   i++;
												   continue;
											   } 

											   if (string.IsNullOrEmpty(caption))
											   {
													 caption+= "<strong><span class=AEAPtitle>" + HttpUtility.HtmlEncode(soundFile.Substring(j+1))+"</span></strong>" + "<br />";
											   }
											   soundFile = soundFile.Substring(0, j);
				             }
				             else if (propName.DisplayName == "Description")
				             {
				                 descText = myDRV.Row[i].ToString();
				             }
				             else if (propName.DisplayName == "Notes")
				             {
				                 descText = myDRV.Row[i].ToString();
				             }
								}
				            i++;
			        }
			        
			        //remove div
			        if (descText.StartsWith("<div>") && descText.EndsWith("</div>"))
			        {
			        	// Strips one wrapping div: "<div>Hi</div>" loses 5 leading and 6 trailing
			        	// characters and becomes "Hi".
			        	descText = descText.Substring(5);
			        	descText = descText.Substring(0, descText.Length-6);		
			        }

							// The caption is already encoded, and the description is encoded here
							// after the div is stripped.
							lit += "<div class=AEAPcontainer>" + caption + HttpUtility.HtmlEncode(descText);
			        lit += "<p class=AEAPplayer style='margin-top:5px;margin-bottom:0px'>";

						if (trace) dmp += "<br>Selected file=" + soundFile;
						
					// m4a, wav and wma files switch AddPlayer to the embed player, unless HTML5 is
					// in use.
					if (soundFile.ToLower().EndsWith(".m4a") || soundFile.ToLower().EndsWith(".wav") || soundFile.ToLower().EndsWith(".wma"))
					{
						quickTime = true;
					}
					
				    AddPlayer(soundFile, "");
				    lit += "</p></div>";

			      } // oProperties
				}
				
        // List mode, used only when the part is unconnected.
        if (providerState == 0)
        {
				SPSite oSite = SPContext.Current.Site;
    		SPWeb oWeb = null;
			    //Open the web
			    try
			    {
			      // A SiteName is opened relative to the current site collection and disposed in
			      // finally; otherwise the context web is used and not disposed.
			      if (!string.IsNullOrEmpty(_SiteName)) // open target site otherwise current site
			      {
			        oWeb = oSite.OpenWeb(_SiteName);
			      }
			      else
			      {
			        oWeb = SPContext.Current.Web;
			      }
			      
				  if (!string.IsNullOrEmpty(_ListName))
				  {
			      	SPList oList = null;
			      	SPListItemCollection collItems = null;
			      	string sF = "";
			      	string idFile = "";
			      	string titel = "";
			      	string desc = "";
			      	string playWith = "";
			      	string titleWith = "";
			      	string plData = "";
			      	int cntWith = 0;
			      	bool stopped = false;

			      	try
			      	{
                // ListName may be "List/Folder"; the first segment is always the list title.
                string[] sl = _ListName.Split('/');
			      		oList = oWeb.Lists[sl[0]]; // normal list
			      		// look for fields
			      		bool fldDescription = oList.Fields.ContainsField(description);
				        bool fldComments = oList.Fields.ContainsField("Comments");
			      	
				          					// The view is used directly only without a folder; in
				          					// folder mode it is applied through the query instead.
				          					if (!string.IsNullOrEmpty(_ViewName)  && !_ListName.Contains("/"))
				          					{
				          						try
				          						{
					        						// Get a view
					        						SPView oView = oList.Views[_ViewName];
					        						collItems = oList.GetItems(oView);
				          						}
				          						catch
				          						{
				          							lit += "Sharepoint View not found: " + _ViewName;
				          							stopped = true;
				          						}
						            }
						            else if (_ListName.Contains("/") )
						            {
						            	try
						            	{
						            		if (trace) dmp += "<br>Folder=" + _ListName;
					        				SPFolder oFolder = null;
											// With SiteName "/" the folder is found by
											// case-insensitive name among the list's folders;
											// otherwise the full ListName is resolved as a folder
											// URL. With no match, oFolder stays null.
											if (_SiteName == "/")
											{
											    int j = 0;
												bool fe = false;
						            		    foreach (SPListItem folder in oList.Folders)
						            		    {
													if (folder.Name.ToLower() == sl[1].ToLower())
													{
														fe = true;
														break;
													}
													j++;
												}
                                                if (fe)
												{
													oFolder = oList.Folders[j].Folder;
												}
											}
											else
											{
												oFolder= oWeb.GetFolder(_ListName);
											}

					        				SPQuery oQuery = null;
											if (!string.IsNullOrEmpty(_ViewName))
											{
												// Get a view
												SPView oView = oList.Views[_ViewName];
												// Building the query from the view keeps its filter
												// and fields, and the folder is applied next.
												oQuery = new SPQuery(oView);
									    	}
									    	else
		                                    {
                                                oQuery = new SPQuery();
											}
                                            
											oQuery.Folder = oFolder;
											
					        				if (trace) dmp += "<br>List=" + sl[0];
										    collItems = oList.GetItems(oQuery); 
						            	}
						            	catch (Exception e)
						            	{
					        				lit += "<br>Folder " + _ListName + ":" + e.Message;
					        				stopped = true;
										}
						           }
						           else
						           {
						              	// Get all items
						              	collItems = oList.Items;
						           }

						     	   if (!stopped)
						     	   {
						     	   // With no audio name, no playlist and no PlayAll, one item is
						     	   // picked at random below.
						     	   if ((!string.IsNullOrEmpty(_AudioName) || _ShowPlaylist || _PlayAll))
						     	   {
						     	   	string fileName = "";
						     	   	try
						     	   	{
					        			foreach (SPListItem file in collItems)
										{
						                     // Reset for each item because AddPlayer reads it for
						                     // every player.
						                     quickTime = false;

						                     sF = "Name";
						                     fileName = file["FileRef"].ToString();
						                     // remove relative URL
						                     int n = fileName.LastIndexOf("/");
						                     // Keeps only the file name, so "/sites/a/Lib/b.mp3"
						                     // becomes "b.mp3" for the comparison.
						                     if (n > 0) fileName = fileName.Substring(n + 1);

					                   	   // With ShowPlaylist or PlayAll every item matches;
					                   	   // otherwise only the named file does, and idFile is set
					                   	   // even when its extension is not audio.
					                   	   if (fileName.ToLower() == _AudioName.ToLower() || ShowPlaylist || _PlayAll)
					                   	   {                   
						                   	   	sF = "FileRef";
						                       	idFile = file["FileRef"].ToString();
						                       
						                       	if (trace) dmp += "<li>FileRef=" + idFile;
						                       
					    	               		if (idFile.ToLower().EndsWith(".m4a") || idFile.ToLower().EndsWith(".wav") || idFile.ToLower().EndsWith(".wma"))
					                 			{
					                  				quickTime = true;
					                			}
						                       
						                       // Only mp3, m4a, wav and wma files enter the play
						                       // list; in single-file mode the loop breaks after
						                       // the first such file.
						                       if (quickTime || idFile.ToLower().EndsWith(".mp3"))
						                       {
						                       	// Commas are added only between existing entries, so
						                       	// each list reads "a,b,c".
						                       	if (!string.IsNullOrEmpty(playWith))
						                       	{
					                         		playWith += ","; // separator
						                       	}
						                       	
						                       	if (!string.IsNullOrEmpty(titleWith))
						                       	{
					                         		titleWith += ","; // separator
						                         }
					                         playWith += idFile;
					                       	
					                       
						                       sF = "Title";
						                       titel = "";
													  // The Title field is looked up by its built-in ID so
													  // renamed title columns still resolve.
													  string titleColumn = oList.Fields[SPBuiltInFieldId.Title].InternalName;
												      if (oList.Fields.ContainsField(titleColumn))
												      {
														  if (file[titleColumn] != null) 
														  {
															  titel = file[titleColumn].ToString();
														  }
														  titleWith += titel;
												      }
												      
												      	// Show play list
							                            if (_ShowPlaylist)
							                            {
															// With PlayAll, playlist text collects in plData for
															// display under the combined player; without it,
															// each title goes straight into lit before that
															// file's own player.
															if (_PlayAll)
															{
					                                			plData += "<strong>" + HttpUtility.HtmlEncode(titel) + "</strong>" + "<br />";
															}
															else
															{
					                                			lit += "<strong>" + HttpUtility.HtmlEncode(titel) + "</strong>" + "<br />";
					                                		}
														}
					                        
						                       	sF = "Description";
						                       	desc = "";
						                       	// Uses the configured description field when it
						                       	// exists and has a value, otherwise Comments.
						                       	if (fldDescription && file[description] != null)
						                       	{
														  desc = file[description].ToString();
									             }
									             else if (fldComments && file["Comments"] != null)
									             {
									                 desc = file["Comments"].ToString();
									            }
						                       

						                      	// show playlist
						                      	if (_ShowPlaylist)
						                      	{
															if (_PlayAll)
															{
																plData += HttpUtility.HtmlEncode(desc) + "<hr style='height:1px;border:0px;background-color:#999999;color:#999999'>";
															}
															else
															{
						                              	// In playlist mode without PlayAll, every file gets
						                              	// its own player, so only the first one can
						                              	// autostart.
						                              	lit += HttpUtility.HtmlEncode(desc);

						                              	lit += "<p style='margin-top:5px;margin-bottom:0px'>";
						                              	AddPlayer(idFile, "");
						                              	lit += "</p>";
						                              	lit += "<hr style='height:1px;border:0px;background-color:#999999;color:#999999'>";
						                            }
						                        }
						                        else if (!_PlayAll)
						                        {
					                          	// only one text
					                          	break;
					                          }
					                          cntWith++;
						                    	}
						                }
										}
					        		}
					        		catch (Exception e)
					        		{
						        		// sF names the step that failed, for example Title or
						        		// Description, and stopped suppresses the later output.
						        		lit += "<br>Library Field Error: " + sF + "/" + e.Message;
						        		stopped = true;
					        		}

					        		// With no matching item, the message replaces everything built
					        		// so far in lit.
					        		if (!stopped && idFile == "")
					        		{
					          		lit = "The specified Audio file could not be found in the Sharepoint List!";
					        		}
					     		  }
					             // random play
					             else
					             {
									// Seeded with the current millisecond, so the seed ranges over
									// 0–999.
									System.Random r1 = new System.Random(DateTime.Now.Millisecond);//use current millisec as seed
									if (collItems.Count > 0)
									{
										// Next(Count) returns an index from 0 to Count-1, so it is
										// always a valid item.
										int index = r1.Next(collItems.Count);
										SPListItem item = collItems[index];
										idFile = item["FileRef"].ToString();
										string titleColumn = oList.Fields[SPBuiltInFieldId.Title].InternalName;
										if (oList.Fields.ContainsField(titleColumn) && item[titleColumn] != null) 
										{
											titel = item[titleColumn].ToString();
										}

                          				// Random mode reads the literal Description field, not the
                          				// field set by the description option.
                          				if (oList.Fields.ContainsField("Description") && item["Description"] != null) 
										{
											desc = item["Description"].ToString();
										}
									}
									else
									{
					                     // Replaces lit, so the header and footer below are added
					                     // around this message.
					                     lit = "The specified Sharepoint List is empty!";
					                }
					            }
					            }
					            
					            if (!stopped)
					            {
					            // play all mode
					            if (_PlayAll && playWith != "")
					            {
									// One player receives the comma-joined file and title lists,
									// with the collected playlist text placed under it.
									AddPlayer(playWith, titleWith);
                                    lit += "<hr style='height:1px;border:0px;background-color:#999999;color:#999999'>";
					            	lit += plData;
					            }
					            else if (!ShowPlaylist && idFile != "")
								{
									// The single-file or random path shows the title and the
									// encoded description, then one player.
									if (titel != "")
									{
										lit+= "<strong>" + HttpUtility.HtmlEncode(titel) + "</strong>" + "<br />";
									}
					                  
                                  	if (desc != "")
                                  	{
								  		lit+= HttpUtility.HtmlEncode(desc);
									}
			
									lit += "<p style='margin-top:5px'>";
									AddPlayer(idFile, "");
					             }
						
				      if (!string.IsNullOrEmpty(_HeaderText))
				      {
				      		// Header and footer text are added raw, without encoding, around
				      		// whatever lit holds.
				      		lit = _HeaderText + lit;
				      }
				      
				      if (!string.IsNullOrEmpty(_FooterText))
				      {
				      		lit += "<br/>" + _FooterText;
				      }
					            }
							}
							catch
							{
								// Any exception from the list lookup onward replaces the whole
								// output with this message.
								lit = _ListName + ": Sharepoint List not found!";
							}
						}
						else
						{
							lit = "No Sharepoint List defined!";
						}                

					}
					catch
					{
	        		  // A failure while opening the site, or any error not caught inside, ends up
	        		  // here.
	        		  lit = "<br>Site not found:" + _SiteName;
					}
					finally
					{
						// Only a web opened from SiteName is disposed; the context web belongs to
						// SPContext.
						if (oWeb != null && !string.IsNullOrEmpty(_SiteName)) // opened above, not the context's web
						{
							oWeb.Dispose();
						}
					}
				}
				
        // The CSS option is written after the content inside a style element, followed by the
        // trace list and then the license text.
        writer.Write(lit);
        if (!string.IsNullOrEmpty(sCSS))
		{
			writer.Write("<style>" + sCSS + "</style>");
		}
		if (trace) writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "</ul>");

		if (lic != "")
		{
			writer.Write("<br>" + lic);	
		}
      }
      
      /// <summary>
      /// Needs no setup; all defaults come from the field initializers.
      /// </summary>
      public LorroRixPlayer()
      {
      }
    }
}
