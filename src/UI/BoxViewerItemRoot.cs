/*
 * Wraps the top folder of a Box path as the browse root. A null folder gives a null id and the
 * fallback name "Root".
 */
using PriraTor.Connectors.Sdk.UI.BrowseWindow.ViewModels;

namespace PriraTor.Connectors.Box.UI
{
  public class BoxViewerItemRoot : ViewerItem
  {
    public BoxViewerItemRoot(object root_folder) : base(root_folder) { }

    public override void Initialise()
    {
      var folder = (global::Box.V2.Models.BoxFolder)BaseObject;
      Id = folder?.Id;
      Name = folder?.Name ?? "Root";
      Tag = BrowseTypes.ROOT;
      ContainerType = Sdk.UI.Shared.Common.ContainerTypes.ROOT;
    }
  }
}
