/*
 * Feeds a browse window with Box content through IBoxClient. The presenter attaches itself, then
 * asks for the path to a root folder, folder children, search results, context menus, and create,
 * rename and delete actions. FromObject wraps Box items as viewer items and sets CanSelect from
 * PermittedSelection. Every operation catches its exceptions, logs them and shows a message box,
 * then returns null, an empty or partial list, or false instead of throwing. Mutating actions call
 * Parent.NavigateRefresh, so AttachParent must run before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PriraTor.Connectors.Box.Library;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.UI.BrowseWindow;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.ViewModels;
using PriraTor.Connectors.Sdk.UI.Shared.Common;
using PriraTor.Connectors.Sdk.UI.TextInputWindow;
using PriraTor.Connectors.Sdk.UI.TextInputWindow.ViewModels;
using PriraTor.UI.Wpf.Framework;

namespace PriraTor.Connectors.Box.UI
{
  public partial class BoxBrowseWindowMediator : IBrowseWindowBaseMediator, IBrowseWindowSearchMediator
  {
    internal IBoxClient Client { get; }

    public IBrowseWindowPresenter Parent { get; private set; }

    public string WindowTitle { get; } = "Box Browse Window";

    public BrowseObjectDefinitions PermittedSelection { get; }

    public BoxBrowseWindowMediator(IBoxClient client, params BrowseObjectDefinition[] args)
    {
      Client = client;
      // Passing no definitions lets BrowseTypes permit root, folders and documents.
      PermittedSelection = new BrowseTypes(args);
    }

    public void AttachParent(IBrowseWindowPresenter parent)
    {
      Parent = parent;
    }

    public async Task<List<IViewerItem>> GotoRootFolderAsync(string root_folder_id)
    {
      // The path is ordered from the top of the tree down to the requested folder. If an exception
      // occurs part way up, the partial path collected so far is still returned.
      var path = new List<IViewerItem>();
      try {
        // Fetch folders
        var folderResult = await Client.GetFolderAsync(root_folder_id).ConfigureAwait(false);
        // Loop through root and all parents adding each item at the start of the list until we reach the top of the tree
        // where parents are null
        var folder = folderResult.Value;
        // For example, if folder C is inside B, B is inside A, and A has no parent, the result is
        // [Root(A), Folder(B), Folder(C)]. A null result value also ends the loop and produces a
        // root item named "Root".
        while (folder?.Parent != null) {
          path.Insert(0, new BoxViewerItemFolder(folder));
          var parentFolderResult = await Client.GetFolderAsync(folder?.Parent?.Id).ConfigureAwait(false);
          folder = parentFolderResult.Value;
        }
        path.Insert(0, new BoxViewerItemRoot(folder));
      }
      catch (Exception ex) {
        LogException(ex);
      }
      return path;
    }

    public async Task<List<IViewerItem>> GetDataAsync(IViewerItem browse_item)
    {
      // Stays null for items that are not containers and for failed fetches.
      List<IViewerItem> items = null;
      try {
        if (browse_item is BoxViewerItemRoot || browse_item is BoxViewerItemFolder) {
          var children = await Client.GetFolderChildrenAsync(browse_item.Id).ConfigureAwait(false);
          ThrowIfFailed(children);
          items = children.Value.Select(x => FromObject(x)).ToList();
        }
      }
      catch (Exception ex) {
        LogException(ex);
      }
      return items;
    }

    private void ThrowIfFailed(ClientResult result)
    {
      if (!result.Success) {
        throw new Exception(result.ErrorMessage);
      }
    }

    private void ThrowIfFailed<T>(ClientResult<T> result)
    {
      if (!result.Success) {
        throw new Exception(result.ErrorMessage);
      }
    }

    public void LogException(Exception ex)
    {
      if (ex is AggregateException agg) {
        // Flatten and then InnerException takes the first underlying exception, so the user sees
        // its message instead of the aggregate wrapper's.
        ex = agg.Flatten().InnerException;
      }
      Client.LogException(LogLevel.ERROR, ex, false);
      MessageBox.Show(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public IViewerItem FromObject(object obj)
    {
      // The global:: prefix is needed because the enclosing PriraTor.Connectors.Box namespace
      // would otherwise shadow the Box SDK namespace.
      if (obj is global::Box.V2.Models.BoxItem item) {
        if (BoxClient.IsDirectory(item)) {
          return new BoxViewerItemFolder(item) {
            CanSelect = PermittedSelection.Contains(BrowseTypes.FOLDER)
          };
        }
        else {
          return new BoxViewerItemDocument(item) {
            CanSelect = PermittedSelection.Contains(BrowseTypes.DOCUMENT)
          };
        }
      }
      // Any object that is not a BoxItem maps to null, and that null then appears as an entry in
      // the caller's list.
      return null;
    }

    private List<ViewerContextMenuViewModel> MakeViewerContextMenu()
    {
      return MakeViewerContextMenu(_backPermitted, _forwardPermitted);
    }

    private List<ViewerContextMenuViewModel> _viewerContextItems;

    private List<ViewerContextMenuViewModel> ViewerContextItems
    {
      get
      {
        // The base menu is built lazily on first use. After that it is rebuilt only when the back
        // or forward permission changes.
        if (_viewerContextItems == null) {
          _viewerContextItems = MakeViewerContextMenu();
        }
        return _viewerContextItems;
      }
    }

    private bool _backPermitted;

    private bool _forwardPermitted;

    public List<ViewerContextMenuViewModel> GetViewerContextMenu(IViewerItem browse_item)
    {
      // The cached list is copied so that adding the per-item "Create new folder" entry never
      // changes the shared cache.
      var context_items = new List<ViewerContextMenuViewModel>(ViewerContextItems);
      if (browse_item.ContainerType == ContainerTypes.DIRECTORY || browse_item.ContainerType == ContainerTypes.ROOT) {
        context_items.Add(
          new ViewerContextMenuViewModel {
            Name = "Create new folder",
            ItemCommand = new AsyncDelegateCommand(async () => {
              // The command captures browse_item, so the new folder is created in the container
              // the menu was opened on.
              await CreateFolderAsync(browse_item).ConfigureAwait(false);
            }, null)
          });
      }
      return context_items;
    }

    public List<ViewerContextMenuViewModel> GetViewerItemContextMenu(IViewerItem browse_item)
    {
      // We prefer an item selection, so return an empty list of context objects.
      return new List<ViewerContextMenuViewModel>();
    }

    public void UpdateBackPermitted(bool permitted)
    {
      _backPermitted = permitted;
      // The menu is rebuilt at once so that the next request reflects the new back state. The same
      // applies to the forward flag below.
      _viewerContextItems = MakeViewerContextMenu();
    }

    public void UpdateForwardPermitted(bool permitted)
    {
      _forwardPermitted = permitted;
      _viewerContextItems = MakeViewerContextMenu();
    }

    private async Task<bool> CreateFolderAsync(IViewerItem parent_item)
    {
      try {
        var window = new TextInputWindow();
        window.DataContext = new TextInputWindowViewModel(window, "New folder name", "Enter a folder name");
        // ShowDialog returns bool?, so only an explicit true proceeds. Closing or cancelling the
        // dialog returns false without calling Box.
        if (window.ShowDialog() == true) {
          var folderName = ((TextInputWindowViewModel)window.DataContext).InputTerm;
          var result = await Client.CreateFolderAsync(folderName, parent_item.Id).ConfigureAwait(false);
          ThrowIfFailed(result);
          Parent.NavigateRefresh();
          return true;
        }
      }
      catch (Exception ex) {
        LogException(ex);
      }
      return false;
    }

    public async Task<bool> DeleteObjectAsync(IViewerItem item)
    {
      try {
        // The cast requires a ViewerItemViewModel<object>; any other item throws
        // InvalidCastException, which is logged and returns false.
        string name = ((ViewerItemViewModel<object>)item).Name;
        // Only Yes continues; both No and Cancel fall through and return false.
        if (MessageBox.Show($"Are you sure you want to delete {name}?", "Deletion confirmation", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) == MessageBoxResult.Yes) {
          ClientResult result = null;
          // Tag is compared against the shared static definitions to choose between the file and
          // folder delete calls.
          if (item.Tag == BrowseTypes.DOCUMENT) {
            result = await Client.DeleteFileAsync(item.Id).ConfigureAwait(false);
          }
          else if (item.Tag == BrowseTypes.FOLDER) {
            result = await Client.DeleteFolderAsync(item.Id).ConfigureAwait(false);
          }
          ThrowIfFailed(result);
          Parent.NavigateRefresh();
          return true;
        }
      }
      catch (Exception ex) {
        LogException(ex);
      }
      return false;
    }

    public async Task<bool> RenameObjectAsync(IViewerItem item)
    {
      try {
        var name = ((ViewerItemViewModel<object>)item).Name;
        var window = new TextInputWindow();
        // The dialog is prefilled with the current name so the user can edit it rather than retype
        // it.
        window.DataContext = new TextInputWindowViewModel(window, "New name", "Enter a new name") {
          InputTerm = name
        };
        if (window.ShowDialog() == true) {
          name = ((TextInputWindowViewModel)window.DataContext).InputTerm;
          ClientResult ret = null;
          if (item.Tag == BrowseTypes.DOCUMENT) {
            ret = await Client.RenameFileAsync(name, item.Id).ConfigureAwait(false);
          }
          else if (item.Tag == BrowseTypes.FOLDER) {
            ret = await Client.RenameFolderAsync(name, item.Id).ConfigureAwait(false);
          }
          ThrowIfFailed(ret);
          Parent.NavigateRefresh();
          return true;
        }
      }
      catch (Exception ex) {
        LogException(ex);
      }
      return false;
    }

    public async Task<List<IViewerItem>> SearchAsync(IViewerItem browse_item)
    {
      List<IViewerItem> items = null;
      try {
        // Items that are not search items return null.
        if (browse_item is ViewerItemSearch search) {
          var search_obj = search.BaseObject;
          SearchContext context;
          // When no folder context exists, context stays null and a null context id is passed to
          // every search call.
          search_obj.SearchContexts.TryGetValue(BrowseTypes.FOLDER, out context);
          var context_id = context?.ContextId;
          // A scope holding both folders and documents uses the combined search. Otherwise folders
          // take priority over documents, and a scope with neither leaves the result null.
          if (search_obj.Scope.IsSupersetOf(new BrowseObjectDefinitions(BrowseTypes.FOLDER, BrowseTypes.DOCUMENT))) {
            var found = await Client.SearchAsync(search_obj.SearchTerm, context_id).ConfigureAwait(false);
            ThrowIfFailed(found);
            items = found.Value.Select(x => FromObject(x)).ToList();
          }
          else if (search_obj.Scope.Contains(BrowseTypes.FOLDER)) {
            var folder = await Client.SearchFoldersAsync(search_obj.SearchTerm, context_id).ConfigureAwait(false);
            ThrowIfFailed(folder);
            items = folder.Value.Select(x => FromObject(x)).ToList();
          }
          else if (search_obj.Scope.Contains(BrowseTypes.DOCUMENT)) {
            var document = await Client.SearchDocumentsAsync(search_obj.SearchTerm, context_id).ConfigureAwait(false);
            ThrowIfFailed(document);
            items = document.Value.Select(x => FromObject(x)).ToList();
          }
        }
      }
      catch (Exception ex) {
        LogException(ex);
      }
      return items;
    }

    public async Task<BrowseObjectDefinitions> GetSearchScopeAsync(SearchContext context_item)
    {
      // The same permitted selection is returned whatever the context item is.
      return PermittedSelection;
    }
  }
}
