// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll), which exists only on a SharePoint
// server: the members that MitaRel and the example page call, working on one content file, the running site's
// App_Data/SharePoint.xml. There a Farm (BuildVersion) holds Webs by server-relative Url; a Web holds Lists by
// Title; a List holds Views (Name, and the Field that must equal Value), Folders (Name) and Items, whose
// attributes are the item's fields (FileRef, Title, Description, URL, Notes, ...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint.WebControls
{
  // Loads the farm's content from the running ASP.NET application (and gives MitaRel's editor part the namespace it names).
  internal static class SiteContent
  {
    internal static readonly XElement Farm = XElement.Load(Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "SharePoint.xml"));

    internal static XElement Find(IEnumerable<XElement> elements, string attribute, string value, string what)
    {
      XElement found = elements.FirstOrDefault(e => string.Equals((string)e.Attribute(attribute), value, StringComparison.OrdinalIgnoreCase));
      if (found == null) throw new ArgumentException(what + " not found: " + value);
      return found;
    }
  }
}

namespace Microsoft.SharePoint.Administration
{
  public class SPFarm
  {
    public static SPFarm Local { get { return new SPFarm(); } }
    public Version BuildVersion { get { return new Version((string)SiteContent.Farm.Attribute("BuildVersion")); } }
  }
}

namespace Microsoft.SharePoint
{
  public class SPContext
  {
    public static SPContext Current { get { return new SPContext(); } }
    public SPSite Site { get { return new SPSite(); } }
    public SPWeb Web { get { return Site.OpenWeb("/"); } }
  }

  public class SPSite
  {
    public SPWeb OpenWeb(string url)
    {
      return new SPWeb(SiteContent.Find(SiteContent.Farm.Elements("Web"), "Url", url, "Web"));
    }
  }

  public class SPWeb : IDisposable
  {
    private readonly XElement x;
    internal SPWeb(XElement x) { this.x = x; }

    // Nothing is held open here: the content is the farm's loaded XML.
    public void Dispose() { }

    public SPListCollection Lists { get { return new SPListCollection(x); } }

    // url: "List/Folder/..."
    public SPFolder GetFolder(string url)
    {
      string[] names = url.Split('/');
      XElement folder = Lists[names[0]].x;
      foreach (string name in names.Skip(1))
      {
        folder = SiteContent.Find(folder.Elements("Folder"), "Name", name, "Folder");
      }
      return new SPFolder(folder);
    }
  }

  public class SPListCollection
  {
    private readonly XElement web;
    internal SPListCollection(XElement web) { this.web = web; }
    public SPList this[string title] { get { return new SPList(SiteContent.Find(web.Elements("List"), "Title", title, "List")); } }
  }

  public class SPList
  {
    internal readonly XElement x;
    internal SPList(XElement x) { this.x = x; }

    public SPFieldCollection Fields
    {
      get { return new SPFieldCollection(x.Descendants("Item").Attributes().Select(a => a.Name.LocalName).Distinct()); }
    }
    public SPViewCollection Views { get { return new SPViewCollection(x); } }
    // the list's files, in all its folders
    public SPListItemCollection Items { get { return new SPListItemCollection(x.Descendants("Item")); } }
    public SPListItemCollection Folders { get { return new SPListItemCollection(x.Descendants("Folder")); } }

    public SPListItemCollection GetItems(SPView view) { return new SPListItemCollection(view.Filter(x.Descendants("Item"))); }

    // the files directly in the query's folder (the list's top when none), through its view when it has one
    public SPListItemCollection GetItems(SPQuery query)
    {
      IEnumerable<XElement> items = (query.Folder == null ? x : query.Folder.x).Elements("Item");
      return new SPListItemCollection(query.view == null ? items : query.view.Filter(items));
    }
  }

  public static class SPBuiltInFieldId
  {
    public static readonly Guid Title = new Guid("9a1e6a3c-52d4-4c71-8a0e-3e5b2f7d6c10");
  }

  public class SPField
  {
    public string InternalName { get; internal set; }
  }

  public class SPFieldCollection : IEnumerable
  {
    private readonly List<string> names;
    internal SPFieldCollection(IEnumerable<string> names) { this.names = names.ToList(); }

    public bool ContainsField(string name) { return names.Contains(name, StringComparer.OrdinalIgnoreCase); }

    public SPField this[Guid id]
    {
      get
      {
        if (id != SPBuiltInFieldId.Title) throw new ArgumentException("Field not found: " + id);
        return new SPField { InternalName = "Title" };
      }
    }

    public IEnumerator GetEnumerator() { return names.Select(n => new SPField { InternalName = n }).GetEnumerator(); }
  }

  public class SPViewCollection
  {
    private readonly XElement list;
    internal SPViewCollection(XElement list) { this.list = list; }
    public SPView this[string name] { get { return new SPView(SiteContent.Find(list.Elements("View"), "Name", name, "View")); } }
  }

  public class SPView
  {
    private readonly XElement x;
    internal SPView(XElement x) { this.x = x; }
    internal IEnumerable<XElement> Filter(IEnumerable<XElement> items)
    {
      return items.Where(i => (string)i.Attribute((string)x.Attribute("Field")) == (string)x.Attribute("Value"));
    }
  }

  public class SPQuery
  {
    internal readonly SPView view;
    public SPQuery() { }
    public SPQuery(SPView view) { this.view = view; }
    public SPFolder Folder { get; set; }
  }

  public class SPFolder
  {
    internal readonly XElement x;
    internal SPFolder(XElement x) { this.x = x; }
  }

  public class SPListItemCollection : IEnumerable
  {
    private readonly List<SPListItem> items;
    internal SPListItemCollection(IEnumerable<XElement> items) { this.items = items.Select(i => new SPListItem(i)).ToList(); }
    public int Count { get { return items.Count; } }
    public SPListItem this[int index] { get { return items[index]; } }
    public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
  }

  public class SPListItem
  {
    private readonly XElement x;
    internal SPListItem(XElement x) { this.x = x; }
    // null when the item has no such field
    public object this[string field] { get { return (string)x.Attribute(field); } }
    public string Name { get { return (string)x.Attribute("Name") ?? Path.GetFileName((string)x.Attribute("FileRef")); } }
    public SPFolder Folder { get { return new SPFolder(x); } }
  }
}
