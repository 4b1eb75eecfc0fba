<%@ Page Language="C#" ValidateRequest="false" %>
<%@ Register TagPrefix="WebPartPages" Namespace="System.Web.UI.WebControls.WebParts" Assembly="MitaRel" %>
<%@ Register TagPrefix="MitaRel" Namespace="MitaRel" Assembly="MitaRel" %>
<%@ Import Namespace="System.ComponentModel" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<script runat="server">
  // SharePoint's part of the page: the tool pane's settings (query-string values of the player's [WebBrowsable]
  // properties), the tool pane (?edit=1) and a list view web part as row provider (?provider=LIST&row=N).
  class RowProvider : IWebPartRow
  {
    public PropertyDescriptorCollection Schema { get; set; }
    public DataRowView Row;
    public void GetRowData(RowCallback callback) { callback(Row); }
  }

  void Page_Load(object sender, EventArgs e)
  {
    foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(g_player))
    {
      string value = Request.QueryString[property.Name];
      if (value != null && ((WebBrowsableAttribute)property.Attributes[typeof(WebBrowsableAttribute)]).Browsable)
      {
        property.SetValue(g_player, property.Converter.ConvertFromString(value));
      }
    }
    if (Request.QueryString["provider"] != null)
    {
      SPList list = SPContext.Current.Web.Lists[Request.QueryString["provider"]];
      DataTable table = new DataTable();
      foreach (SPField field in list.Fields)
      {
        table.Columns.Add(field.InternalName == "FileRef" ? "DocUrl" : field.InternalName);
      }
      RowProvider provider = new RowProvider { Schema = ((ITypedList)table.DefaultView).GetItemProperties(null) };
      if (Request.QueryString["row"] != null)
      {
        SPListItem item = list.Items[int.Parse(Request.QueryString["row"])];
        DataRow row = table.Rows.Add();
        int i = 0;
        foreach (SPField field in list.Fields)
        {
          row[i++] = item[field.InternalName] ?? DBNull.Value;
        }
        provider.Row = table.DefaultView[0];
      }
      g_player.SetConnectionInterface(provider);
    }
  }
</script>
<html>
<head><title>MitaRel example</title></head>
<body>
<WebPartPages:WebPartManager runat="server" />
<MitaRel:LorroRixPlayer ID="g_player" runat="server" Title="Audio Player" />
<% if (Request.QueryString["edit"] == "1") foreach (Control editor in g_player.CreateEditorParts()) editor.RenderControl(new HtmlTextWriter(Response.Output)); %>
</body>
</html>
