using System.Collections.Generic;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.ViewModels;
using PriraTor.UI.Wpf.Framework;

namespace PriraTor.Connectors.Box.UI
{
  public partial class BoxBrowseWindowMediator
  {
    /// <summary>
    /// Back and Forward move the browse window through the folders it has shown; each can run
    /// only while it is permitted.
    /// </summary>
    private List<ViewerContextMenuViewModel> MakeViewerContextMenu(bool back_permitted, bool forward_permitted)
    {
      return new List<ViewerContextMenuViewModel> {
        new ViewerContextMenuViewModel {
          Name = "Back",
          ItemCommand = new AsyncDelegateCommand(() => {
            Parent.NavigateBack();
            return Task.CompletedTask;
          }, () => back_permitted)
        },
        new ViewerContextMenuViewModel {
          Name = "Forward",
          ItemCommand = new AsyncDelegateCommand(() => {
            Parent.NavigateForward();
            return Task.CompletedTask;
          }, () => forward_permitted)
        }
      };
    }
  }
}
