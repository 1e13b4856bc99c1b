/*
 * Wraps a Box folder as a directory entry, copying its id and name and tagging it FOLDER so that
 * it opens as a container.
 */
using PriraTor.Connectors.Sdk.UI.BrowseWindow.ViewModels;

namespace PriraTor.Connectors.Box.UI
{
  public class BoxViewerItemFolder : ViewerItem
  {
    public BoxViewerItemFolder(object folder) : base(folder) { }

    public override void Initialise()
    {
      var folder = (global::Box.V2.Models.BoxFolder)BaseObject;
      Id = folder.Id;
      Name = folder.Name;
      Tag = BrowseTypes.FOLDER;
      ContainerType = Sdk.UI.Shared.Common.ContainerTypes.DIRECTORY;
    }
  }
}
