// Stand-ins for the ASP.NET WebParts pieces that Mono's System.Web lacks or leaves unfinished: WebPart (no
// CreateEditorParts, a SetPersonalizationDirty that throws), WebPartManager and ConnectionConsumerAttribute.
// Compiled into MitaRel.dll off Windows only; SharePoint on Windows has the real ones.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace System.Web.UI.WebControls.WebParts
{
  public class WebPart : Panel
  {
    // edited in the tool pane's Appearance section
    [Personalizable, WebBrowsable]
    public string Title { get; set; } = "";

    public virtual EditorPartCollection CreateEditorParts()
    {
      return EditorPartCollection.Empty;
    }

    protected void SetPersonalizationDirty()
    {
      WebPartManager.GetCurrentWebPartManager(Page).SetPersonalizationDirty(this);
    }
  }

  [AttributeUsage(AttributeTargets.Method)]
  public class ConnectionConsumerAttribute : Attribute
  {
    public ConnectionConsumerAttribute(string displayName)
    {
    }
  }

  // Keeps the personalization of its page's web parts as a real one does: the [Personalizable] values that a part
  // changed during a request and marked dirty are stored, per page and part ID, in the site's App_Data, and are
  // applied to the part at the start of the next request. Values set in the markup or by the page are not stored.
  public class WebPartManager : Control
  {
    private readonly Dictionary<WebPart, Dictionary<string, string>> pageValues = new Dictionary<WebPart, Dictionary<string, string>>();
    private readonly List<WebPart> dirty = new List<WebPart>();

    public static WebPartManager GetCurrentWebPartManager(Page page)
    {
      return (WebPartManager)page.Items[typeof(WebPartManager)];
    }

    protected override void OnInit(EventArgs e)
    {
      base.OnInit(e);
      Page.Items[typeof(WebPartManager)] = this;
      foreach (WebPart part in Parts(Page))
      {
        foreach (KeyValuePair<string, string> stored in Stored(part))
        {
          PropertyDescriptor property = TypeDescriptor.GetProperties(part)[stored.Key];
          property.SetValue(part, property.Converter.ConvertFromInvariantString(stored.Value));
        }
      }
      // the page's own settings are in place once it has loaded
      Page.LoadComplete += delegate { foreach (WebPart part in Parts(Page)) pageValues[part] = Values(part); };
      Page.PreRenderComplete += delegate { dirty.ForEach(Save); };
    }

    internal void SetPersonalizationDirty(WebPart part)
    {
      if (!dirty.Contains(part)) dirty.Add(part);
    }

    private static IEnumerable<WebPart> Parts(Control control)
    {
      return control.Controls.Cast<Control>().SelectMany(c => c is WebPart ? new[] { (WebPart)c } : Parts(c));
    }

    private static Dictionary<string, string> Values(WebPart part)
    {
      return TypeDescriptor.GetProperties(part).Cast<PropertyDescriptor>()
        .Where(p => ((PersonalizableAttribute)p.Attributes[typeof(PersonalizableAttribute)]).IsPersonalizable)
        .ToDictionary(p => p.Name, p => p.Converter.ConvertToInvariantString(p.GetValue(part)));
    }

    private string FileName(WebPart part)
    {
      return Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", Page.AppRelativeVirtualPath.Substring(2).Replace('/', '_') + "." + part.ID + ".personalization");
    }

    // one "Name=Value" line a property
    private Dictionary<string, string> Stored(WebPart part)
    {
      string file = FileName(part);
      return !File.Exists(file) ? new Dictionary<string, string>()
        : File.ReadAllLines(file).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(l => l[0], l => l[1]);
    }

    private void Save(WebPart part)
    {
      Dictionary<string, string> values = Stored(part);
      foreach (KeyValuePair<string, string> value in Values(part).Except(pageValues[part]))
      {
        values[value.Key] = value.Value;
      }
      File.WriteAllLines(FileName(part), values.Select(v => v.Key + "=" + v.Value));
    }
  }
}
