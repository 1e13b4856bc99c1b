// Stand-in for the host's connector SDK, desktop side (PriraTor.Connectors.Sdk.Client and
// .Client.Actions): the contract the client connector implements, and a plain console context.
// Dialogs print their choices to standard output and read the answer from standard input, one
// line an answer; an empty line cancels.
using System;
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;

namespace PriraTor.Connectors.Sdk.Client
{
    public enum ActionResult
    {
        OK, Ok = OK, Success = OK, SuccessNoResults, Error, Failed, Fail = Failed, NoMapping, Cancel, Disabled
    }

    public interface IContext : ILogger
    {
        object OwnerWindow { get; }
        bool RunningAsService { get; }
        bool RoutingMode { get; }
        IFormTools FormTools { get; }
        IProgressItems ProgressItems { get; }
    }

    public interface IConnector
    {
        string Id { get; }
        string DisplayName { get; }
        string Description { get; }
        string DocumentationPath { get; }
        void RegisterActions(IContext context, IConnectorActions actions);
        bool SettingDefinitions(IContext context, ISettings setting_definitions);
        ActionResult Heartbeat(IContext context);
        ActionResult Load(IContext context);
        ActionResult Unload(IContext context);
    }

    public interface IFormTools
    {
        ActionResult ShowChooseFromListForm(string title, string prompt, IEnumerable<string> items, IEnumerable<int> preselected_indices,
            bool multiple_choice, out IEnumerable<int> selected_indices, ISetting form_position, object owner_window);
    }

    public interface IProgressItems
    {
        IProgressItem CreateItem(string title, string message, int steps, int position, object owner_window);
    }

    public interface IProgressItem : IDisposable
    {
        string StatusMessage { set; }
        void Complete(string message);
    }

    public class SafeWindowHandle
    {
        public static SafeWindowHandle FromWindow(object window) => new SafeWindowHandle();
    }

    /// <summary>The desktop client's context: no owner window, the modes as set.</summary>
    public class ClientContext : Logger, IContext, IFormTools, IProgressItems, IProgressItem
    {
        public object OwnerWindow { get; set; }
        public bool RunningAsService { get; set; }
        public bool RoutingMode { get; set; }
        public IFormTools FormTools => this;
        public IProgressItems ProgressItems => this;

        /// <summary>A numbered list; one number, or several for a multiple choice.</summary>
        public ActionResult ShowChooseFromListForm(string title, string prompt, IEnumerable<string> items, IEnumerable<int> preselected_indices,
            bool multiple_choice, out IEnumerable<int> selected_indices, ISetting form_position, object owner_window)
        {
            var list = items.ToList();
            Console.WriteLine(title + (string.IsNullOrEmpty(prompt) ? "" : ": " + prompt));
            for (var i = 0; i < list.Count; i++)
            {
                Console.WriteLine($"  {i + 1}. {list[i]}");
            }
            while (true)
            {
                Console.WriteLine(multiple_choice ? "Choose numbers (empty line cancels):" : "Choose a number (empty line cancels):");
                var line = Console.ReadLine();
                selected_indices = Enumerable.Empty<int>();
                if (string.IsNullOrWhiteSpace(line))
                {
                    return ActionResult.Cancel;
                }
                var words = line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                var numbers = words.Select(x => int.TryParse(x, out var n) ? n - 1 : -1).ToList();
                if ((multiple_choice || numbers.Count == 1) && numbers.All(n => n >= 0 && n < list.Count))
                {
                    selected_indices = numbers;
                    return ActionResult.OK;
                }
                Console.WriteLine("Not a choice.");
            }
        }

        public IProgressItem CreateItem(string title, string message, int steps, int position, object owner_window)
        {
            Console.WriteLine(title);
            return this;
        }

        public string StatusMessage { set => Console.WriteLine(value); }

        public void Complete(string message) => Console.WriteLine(message);

        public void Dispose() { }
    }

    public static class DialogUtil
    {
        /// <summary>Shows the browse window; true with the chosen item when one is chosen.</summary>
        public static bool? ShowBrowseWindow<T>(BrowseWindowPresenter presenter, IContext context, ISetting form_position, out T item)
        {
            var chosen = presenter.ShowDialog();
            item = chosen == null ? default : (T)chosen;
            return chosen != null;
        }
    }
}

namespace PriraTor.Connectors.Sdk.Client.Actions
{
    public enum KfiFieldTypes { SingleChoiceFromList }

    public interface IJobImportDocument : IActionProvider
    {
        bool SettingDefinitions(IContext context, ISettings import_document_settings);
        ActionResult ImportDocument(IContext context, ISettings connection_settings, ISettings import_document_settings,
            IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder,
            out string returned_document_path, IDocumentReferenceCollection document_references);
    }

    public interface IJobImportDocuments : IActionProvider
    {
        bool SettingDefinitions(IContext context, ISettings import_documents_settings);
        ActionResult ImportDocuments(IContext context, ISettings connection_settings, ISettings import_documents_settings,
            IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder,
            out string returned_document_path, IDocumentReferenceCollection document_references);
    }

    public interface IRoutingImportDocuments : IActionProvider
    {
        bool SettingDefinitions(IContext context, ISettings import_documents_settings);
        ActionResult ImportDocuments(IContext context, ISettings connection_settings, ISettings import_documents_settings,
            IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder,
            out string returned_document_path, IDocumentReferenceCollection document_references);
    }

    public interface IJobOutputDocument : IActionProvider
    {
        bool SettingDefinitions(IContext context, ISettings output_settings);
        ActionResult OutputDocument(IContext context, ISettings connection_settings, ISettings output_settings, string document_path,
            IDocumentReferenceCollection document_references, IDocumentInfo document_info);
    }

    public interface IRoutingOutputDocument : IActionProvider
    {
        bool SettingDefinitions(IContext context, ISettings output_settings);
        ActionResult OutputDocument(IContext context, ISettings connection_settings, ISettings output_settings, string document_path,
            IDocumentReferenceCollection document_references, IDocumentInfo document_info);
    }

    public interface IKfiBrowse : IActionProvider
    {
        bool SettingDefinitions(IContext context, ISettings kfi_field_settings);
        ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data);
        ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type);
        ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values);
    }

    public interface IUploadDocument : IActionProvider
    {
        bool SettingDefinitions(IContext context, ISettings upload_settings);
        ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set);
        ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, Upload.IFieldSet current_field_set, ICustomFields custom_fields);
        ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, Upload.IFieldSet current_field_set, string field_name, ref string field_value);
        ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, Upload.IFieldSet upload_field_set,
            string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info);
    }
}

namespace PriraTor.Connectors.Sdk.Client.Actions.Upload
{
    public interface IFieldSet
    {
        string Name { get; }
        bool IsIgnored { get; }
        IFieldSet Parent { get; }
        IFieldCollection Fields { get; }
        IEnumerable<IFieldSet> CustomFieldSets { get; }
    }
}
