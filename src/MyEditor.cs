/*
 * An editor pane that edits no settings and only renders fixed attribution and version HTML,
 * adding the player's license text from the static LorroRixPlayer.licenseInfo field when that
 * field is not empty.
 */
using System;
using System.Security;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace MitaRel
{
    public class MyEditor : EditorPart
    {

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("Audio Player Web Part<br>&copy; 2019 <a href='http://www.example-engineering.example/sharepoint' title='Example Engineering Sharepoint Homepage'>EXAMPLE ENGINEERING AG</a>");
            writer.Write("<br><span style='color:gray'>Version 1.0.25</span>");
            writer.Write("&nbsp;<a href='http://www.example-engineering.example/apps/page.asp?Q=5756' target=_blank>(Details..)</a>");
            // A null licenseInfo also passes this check, and the concatenation then writes an
            // empty green element.
            if (LorroRixPlayer.licenseInfo != "")
            {
                writer.Write("<br/><font color=green>" + LorroRixPlayer.licenseInfo + "</font>");
            }

        }

        /// <summary>
        /// Left empty because the pane has no input controls to refill from the web part.
        /// </summary>
        public override void SyncChanges()
        {
        }

        public override bool ApplyChanges()
        {
            // Reports success to the editor framework, though nothing is copied back to the web
            // part.
            return true;
        }

    }
}
