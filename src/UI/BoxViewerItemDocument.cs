/*
 * Wraps a Box file as a document entry. Initialise casts BaseObject to BoxFile and copies its id
 * and name, plus a formatted Size property when the size is known.
 */
using Box.V2.Models;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.ViewModels;

namespace PriraTor.Connectors.Box.UI
{
  public class BoxViewerItemDocument : ViewerItem
  {
    public BoxViewerItemDocument(object document) : base(document) { }

    public override void Initialise()
    {
      var doc = (BoxFile)BaseObject;
      Id = doc.Id;
      Name = doc.Name;
      // Properties is left unassigned when Box reports no size.
      if (doc.Size != null) {
        Properties = new System.Collections.Generic.Dictionary<string, object> {
          { "Size", CommonFunctions.FormatFileSize((int)doc.Size.Value) },
        };
      }
      Tag = BrowseTypes.DOCUMENT;
    }
  }
}
