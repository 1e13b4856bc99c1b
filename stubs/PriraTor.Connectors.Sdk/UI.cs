// Stand-in for the host's connector SDK windows (PriraTor.Connectors.Sdk.UI.* and
// PriraTor.UI.Wpf.Framework). The windows are console dialogs: they print their choices to
// standard output and read the answer from standard input, one line an answer; an empty line
// cancels.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.UI.BrowseWindow;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.ViewModels;
using PriraTor.Connectors.Sdk.UI.Shared.Common;
using PriraTor.UI.Wpf.Framework;

namespace PriraTor.UI.Wpf.Framework
{
    public class AsyncDelegateCommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool> _can_execute;

        /// <summary>With no can_execute the command can always run.</summary>
        public AsyncDelegateCommand(Func<Task> execute, Func<bool> can_execute)
        {
            _execute = execute;
            _can_execute = can_execute;
        }

        public bool CanExecute(object parameter) => _can_execute?.Invoke() ?? true;

        public Task ExecuteAsync() => _execute();
    }
}

namespace PriraTor.Connectors.Sdk.UI.Shared.Common
{
    public class BrowseObjectDefinition
    {
        public BrowseObjectDefinition(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class BrowseObjectDefinitions : HashSet<BrowseObjectDefinition>
    {
        public BrowseObjectDefinitions(params BrowseObjectDefinition[] definitions) : base(definitions) { }
    }

    public enum ContainerTypes { NONE, DIRECTORY, ROOT }
}

namespace PriraTor.Connectors.Sdk.UI.BrowseWindow.ViewModels
{
    public interface IViewerItem
    {
        string Id { get; }
        string Name { get; }
        BrowseObjectDefinition Tag { get; }
        ContainerTypes ContainerType { get; }
        bool CanSelect { get; }
        object BaseObject { get; }
        Dictionary<string, object> Properties { get; }
    }

    public class ViewerItemViewModel<T> : IViewerItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public BrowseObjectDefinition Tag { get; set; }
        public ContainerTypes ContainerType { get; set; }
        public bool CanSelect { get; set; }
        public Dictionary<string, object> Properties { get; set; }
        public T BaseObject { get; protected set; }
        object IViewerItem.BaseObject => BaseObject;
    }

    /// <summary>An item over a connector's object, which Initialise reads.</summary>
    public abstract class ViewerItem : ViewerItemViewModel<object>
    {
        protected ViewerItem(object base_object)
        {
            BaseObject = base_object;
            Initialise();
        }

        public abstract void Initialise();
    }

    public class SearchObject
    {
        public string SearchTerm { get; set; }
        public BrowseObjectDefinitions Scope { get; set; }
        /// <summary>Where the search was started, by the kind of that item.</summary>
        public Dictionary<BrowseObjectDefinition, SearchContext> SearchContexts { get; } = new Dictionary<BrowseObjectDefinition, SearchContext>();
    }

    public class ViewerItemSearch : ViewerItemViewModel<SearchObject>
    {
        public ViewerItemSearch(SearchObject search)
        {
            BaseObject = search;
            Name = search.SearchTerm;
        }
    }

    public class ViewerContextMenuViewModel
    {
        public string Name { get; set; }
        public AsyncDelegateCommand ItemCommand { get; set; }
    }
}

namespace PriraTor.Connectors.Sdk.UI.BrowseWindow
{
    public class SearchContext
    {
        public string ContextId { get; set; }
    }

    public interface IBrowseWindowBaseMediator
    {
        string WindowTitle { get; }
        void AttachParent(IBrowseWindowPresenter parent);
        /// <summary>The path from the root to the start folder.</summary>
        Task<List<IViewerItem>> GotoRootFolderAsync(string root_folder_id);
        Task<List<IViewerItem>> GetDataAsync(IViewerItem browse_item);
        List<ViewerContextMenuViewModel> GetViewerContextMenu(IViewerItem browse_item);
        void UpdateBackPermitted(bool permitted);
        void UpdateForwardPermitted(bool permitted);
        Task<bool> RenameObjectAsync(IViewerItem item);
        Task<bool> DeleteObjectAsync(IViewerItem item);
    }

    public interface IBrowseWindowSearchMediator
    {
        Task<List<IViewerItem>> SearchAsync(IViewerItem browse_item);
        Task<BrowseObjectDefinitions> GetSearchScopeAsync(SearchContext context_item);
    }
}

namespace PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters
{
    public interface IBrowseWindowPresenter
    {
        void NavigateRefresh();
        void NavigateBack();
        void NavigateForward();
    }

    /// <summary>
    /// The browse window over a connector's mediator: starts at the start folder, lists the current
    /// folder, and takes one command a line.
    /// </summary>
    public class BrowseWindowPresenter : IBrowseWindowPresenter
    {
        private readonly IBrowseWindowBaseMediator _mediator;
        private readonly string _start_folder_id;
        private readonly List<IViewerItem> _history = new List<IViewerItem>();
        private int _position = -1;
        private List<IViewerItem> _items;

        public BrowseWindowPresenter(IBrowseWindowBaseMediator mediator, string start_folder_id)
        {
            _mediator = mediator;
            _start_folder_id = start_folder_id;
            mediator.AttachParent(this);
        }

        private IViewerItem Current => _history[_position];

        private static T Run<T>(Func<Task<T>> call)
        {
            try
            {
                return call().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message);
                return default;
            }
        }

        private void Show(string heading, List<IViewerItem> items)
        {
            _items = (items ?? new List<IViewerItem>()).Where(x => x != null).ToList();
            Console.WriteLine(heading);
            for (var i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                var size = item.Properties != null && item.Properties.TryGetValue("Size", out var value) ? $" ({value})" : "";
                Console.WriteLine($"  {i + 1}. {item.Tag?.Name} {item.Name}{size}{(item.CanSelect ? " *" : "")}");
            }
        }

        private void Open(IViewerItem folder)
        {
            _history.RemoveRange(_position + 1, _history.Count - _position - 1);
            _history.Add(folder);
            Move(_history.Count - 1);
        }

        private void Move(int position)
        {
            _position = position;
            _items = null;
            _mediator.UpdateBackPermitted(_position > 0);
            _mediator.UpdateForwardPermitted(_position < _history.Count - 1);
        }

        public void NavigateRefresh() => _items = null;

        public void NavigateBack() => Move(Math.Max(_position - 1, 0));

        public void NavigateForward() => Move(Math.Min(_position + 1, _history.Count - 1));

        /// <summary>The chosen item's object, or null when the window is closed.</summary>
        public object ShowDialog()
        {
            Console.WriteLine(_mediator.WindowTitle);
            var path = Run(() => _mediator.GotoRootFolderAsync(_start_folder_id));
            if (path == null || path.Count == 0)
            {
                return null;
            }
            Console.WriteLine("Path: " + string.Join(" / ", path.Select(x => x.Name)));
            Open(path.Last());

            while (true)
            {
                if (_items == null)
                {
                    Show($"In {Current.Name}:", Run(() => _mediator.GetDataAsync(Current)));
                }
                var menu = _mediator.GetViewerContextMenu(Current);
                Console.WriteLine("Menu: " + string.Join(", ", menu.Select((x, i) => $"m{i + 1} {x.Name}{(x.ItemCommand.CanExecute(null) ? "" : " (not now)")}")));
                Console.WriteLine("open N, choose N (* can be chosen), rename N, delete N, search TERM, mN (empty line closes):");
                var line = Console.ReadLine()?.Trim();
                if (string.IsNullOrEmpty(line))
                {
                    return null;
                }
                var words = line.Split(new[] { ' ' }, 2);
                var argument = words.Length > 1 ? words[1].Trim() : "";
                var item = int.TryParse(argument, out var number) && number > 0 && number <= _items.Count ? _items[number - 1] : null;

                if (words[0].StartsWith("m") && int.TryParse(words[0].Substring(1), out var entry) && entry > 0 && entry <= menu.Count)
                {
                    if (menu[entry - 1].ItemCommand.CanExecute(null))
                    {
                        Run(async () => { await menu[entry - 1].ItemCommand.ExecuteAsync().ConfigureAwait(false); return true; });
                    }
                    else
                    {
                        Console.WriteLine("Not now.");
                    }
                }
                else if (words[0] == "search" && _mediator is IBrowseWindowSearchMediator search_mediator)
                {
                    var search = new SearchObject { SearchTerm = argument };
                    search.SearchContexts[Current.Tag] = new SearchContext { ContextId = Current.Id };
                    search.Scope = Run(() => search_mediator.GetSearchScopeAsync(search.SearchContexts[Current.Tag]));
                    Show($"Found for '{argument}':", Run(() => search_mediator.SearchAsync(new ViewerItemSearch(search))));
                }
                else if (item == null)
                {
                    Console.WriteLine("Not a command.");
                }
                else if (words[0] == "open" && item.ContainerType != ContainerTypes.NONE)
                {
                    Open(item);
                }
                else if (words[0] == "choose" && item.CanSelect)
                {
                    return item.BaseObject;
                }
                else if (words[0] == "rename")
                {
                    Run(() => _mediator.RenameObjectAsync(item));
                }
                else if (words[0] == "delete")
                {
                    Run(() => _mediator.DeleteObjectAsync(item));
                }
                else
                {
                    Console.WriteLine($"Can't {words[0]} {item.Name}.");
                }
            }
        }
    }
}

namespace PriraTor.Connectors.Sdk.UI.TextInputWindow.ViewModels
{
    public class TextInputWindowViewModel
    {
        public TextInputWindowViewModel(object window, string title, string prompt)
        {
            Title = title;
            Prompt = prompt;
        }

        public string Title { get; }
        public string Prompt { get; }
        public string InputTerm { get; set; }
    }
}

namespace PriraTor.Connectors.Sdk.UI.TextInputWindow
{
    public class TextInputWindow
    {
        public object DataContext { get; set; }

        /// <summary>Prints the title and prompt and reads the text; an empty line cancels.</summary>
        public bool? ShowDialog()
        {
            var model = (ViewModels.TextInputWindowViewModel)DataContext;
            Console.WriteLine($"{model.Title}: {model.Prompt}" + (string.IsNullOrEmpty(model.InputTerm) ? "" : $" (now '{model.InputTerm}')"));
            var line = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }
            model.InputTerm = line.Trim();
            return true;
        }
    }
}
