// Stand-in for the host's connector SDK (PriraTor.Connectors.Sdk.Core): logging, action
// registration, settings, document references and upload field sets, with one plain implementation
// of what the host implements, for the example and the tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ClientActionsUpload = PriraTor.Connectors.Sdk.Client.Actions.Upload;
using ServiceActionsUpload = PriraTor.Connectors.Sdk.Service.Actions.Upload;

namespace PriraTor.Connectors.Sdk.Core
{
    public enum LogLevel
    {
        Trace, Verbose, Debug, Info, Session, Client, Workflow, Warning, Error, ERROR = Error, Exception, Critical
    }

    public interface ILogger
    {
        void LogDebugMessage(LogLevel log_level, string message, params object[] args);
        void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false);
        void LogUserErrorMessage(string message);
    }

    /// <summary>Writes every message to standard error.</summary>
    public class Logger : ILogger
    {
        public void LogDebugMessage(LogLevel log_level, string message, params object[] args)
        {
            Console.Error.WriteLine($"[{log_level}] " + (args.Length == 0 ? message : string.Format(message, args)));
        }

        public void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false)
        {
            for (var e = ex; e != null; e = log_inner_exceptions ? e.InnerException : null)
            {
                Console.Error.WriteLine($"[{log_level}] {e.GetType().Name}: {e.Message}");
            }
        }

        public void LogUserErrorMessage(string message)
        {
            Console.Error.WriteLine("error: " + message);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActionDescriptorAttribute : Attribute
    {
        public ActionDescriptorAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string Description { get; set; }
    }

    /// <summary>What every action provider is.</summary>
    public interface IActionProvider { }

    public interface IConnectorActions
    {
        void RegsiterType<TAction, TProvider>(Func<TProvider> factory) where TProvider : TAction;
    }

    /// <summary>The host's registry of a connector's actions, by their ActionDescriptor id.</summary>
    public class ConnectorActions : IConnectorActions
    {
        public List<(ActionDescriptorAttribute Descriptor, Type ActionType, Func<object> Factory)> Actions { get; } =
            new List<(ActionDescriptorAttribute, Type, Func<object>)>();

        public void RegsiterType<TAction, TProvider>(Func<TProvider> factory) where TProvider : TAction
        {
            Actions.Add((typeof(TProvider).GetCustomAttribute<ActionDescriptorAttribute>(), typeof(TAction), () => factory()));
        }

        public TAction Create<TAction>(string id)
        {
            return (TAction)Actions.First(x => x.Descriptor.Id == id).Factory();
        }
    }

    public enum ConnectorEditModes { None, Editable, ReadOnly, RuntimeLocked }

    public enum ConnectorTextBoxValidations { None, NumericOnly, ValidateInteger }

    public enum ConnectorBrowseButtons { None }

    public interface ISetting
    {
        string Id { get; }
        string Value { get; set; }
        bool Checked { get; set; }
        bool Visible { get; set; }
    }

    public interface ISettings
    {
        ISetting this[string setting_id] { get; }

        event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;
        event EventHandler<SettingsInitialisedEventArgs> InitialisedForEdit;
        event EventHandler<SettingChangingEventArgs> SettingChanging;

        void AddListSetting(string settingId, string settingName, string description, ConnectorEditModes editMode, string defaultValue, string[] values);
        void AddTextSetting(string settingId, string settingName, string description = "", ConnectorTextBoxValidations validation = ConnectorTextBoxValidations.None, string defaultValue = "");
        void AddPasswordSetting(string settingId, string settingName, string description, string defaultValue = "");
        void AddBrowseSetting(string settingId, string settingName, string description = "", ConnectorBrowseButtons buttons = ConnectorBrowseButtons.None,
            ConnectorEditModes editMode = ConnectorEditModes.Editable, string defaultValue = "", string displayValue = "", string hint = "");
        void AddCheckBoxSetting(string settingId, string settingName, string description = "", string checkedValue = "true", string uncheckedValue = "false", bool defaultValue = true);
    }

    public class Setting : ISetting
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>text, password, list, browse or checkbox.</summary>
        public string Kind { get; set; }
        public string Value { get; set; }
        public bool Visible { get; set; } = true;
        public string CheckedValue { get; set; } = "true";
        public string UncheckedValue { get; set; } = "false";

        public bool Checked
        {
            get => Value == CheckedValue;
            set => Value = value ? CheckedValue : UncheckedValue;
        }
    }

    /// <summary>
    /// The host's settings: defined by the Add...Setting calls; the host raises the events and
    /// applies a new value unless the handler cancels.
    /// </summary>
    public class Settings : ISettings, IEnumerable<Setting>
    {
        private readonly List<Setting> _settings = new List<Setting>();

        public ISetting this[string setting_id] =>
            _settings.FirstOrDefault(x => x.Id == setting_id) ?? throw new KeyNotFoundException($"No setting '{setting_id}'");

        public event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;
        public event EventHandler<SettingsInitialisedEventArgs> InitialisedForEdit;
        public event EventHandler<SettingChangingEventArgs> SettingChanging;

        private void Add(string id, string name, string kind, string value)
        {
            _settings.RemoveAll(x => x.Id == id);
            _settings.Add(new Setting { Id = id, Name = name, Kind = kind, Value = value });
        }

        public void AddListSetting(string settingId, string settingName, string description, ConnectorEditModes editMode, string defaultValue, string[] values) =>
            Add(settingId, settingName, "list", defaultValue);

        public void AddTextSetting(string settingId, string settingName, string description = "", ConnectorTextBoxValidations validation = ConnectorTextBoxValidations.None, string defaultValue = "") =>
            Add(settingId, settingName, "text", defaultValue);

        public void AddPasswordSetting(string settingId, string settingName, string description, string defaultValue = "") =>
            Add(settingId, settingName, "password", defaultValue);

        public void AddBrowseSetting(string settingId, string settingName, string description = "", ConnectorBrowseButtons buttons = ConnectorBrowseButtons.None,
            ConnectorEditModes editMode = ConnectorEditModes.Editable, string defaultValue = "", string displayValue = "", string hint = "") =>
            Add(settingId, settingName, "browse", defaultValue);

        public void AddCheckBoxSetting(string settingId, string settingName, string description = "", string checkedValue = "true", string uncheckedValue = "false", bool defaultValue = true)
        {
            Add(settingId, settingName, "checkbox", defaultValue ? checkedValue : uncheckedValue);
            _settings.Last().CheckedValue = checkedValue;
            _settings.Last().UncheckedValue = uncheckedValue;
        }

        /// <summary>Raises InitialisedForEdit, as the settings panel does when it opens.</summary>
        public void InitialiseForEdit() => InitialisedForEdit?.Invoke(this, new SettingsInitialisedEventArgs { ActionSettings = this });

        /// <summary>Raises SettingChanging and applies the new value unless a handler cancels.</summary>
        public bool Change(string setting_id, string new_value)
        {
            var e = new SettingChangingEventArgs { ActionSettings = this, CurrentSetting = this[setting_id], NewValue = new_value };
            SettingChanging?.Invoke(this, e);
            if (!e.Cancel)
            {
                e.CurrentSetting.Value = e.NewValue;
            }
            return !e.Cancel;
        }

        /// <summary>Raises SettingBrowsing for the setting's browse button and applies the value it gives.</summary>
        public bool Browse(Client.IContext context, ISettings connection_settings, string setting_id)
        {
            var e = new SettingBrowsingEventArgs { Context = context, ConnectionSettings = connection_settings, ActionSettings = this, CurrentSetting = this[setting_id] };
            SettingBrowsing?.Invoke(this, e);
            if (e.Cancel || e.NewValue == null)
            {
                return false;
            }
            e.CurrentSetting.Value = e.NewValue;
            return true;
        }

        public IEnumerator<Setting> GetEnumerator() => _settings.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SettingBrowsingEventArgs : EventArgs
    {
        public Client.IContext Context { get; set; }
        public ISettings ConnectionSettings { get; set; }
        public ISettings ActionSettings { get; set; }
        public ISetting CurrentSetting { get; set; }
        public string NewValue { get; set; }
        public bool Cancel { get; set; }
    }

    public class SettingChangingEventArgs : EventArgs
    {
        public ISettings ActionSettings { get; set; }
        public ISetting CurrentSetting { get; set; }
        public string NewValue { get; set; }
        public bool Cancel { get; set; }
    }

    public class SettingsInitialisedEventArgs : EventArgs
    {
        public ISettings ActionSettings { get; set; }
    }

    public enum DocumentReferenceTypes { System, Internal }

    public interface IDocumentReferenceCollection
    {
        void Add(string key, string name, string value, string display_value, string link, DocumentReferenceTypes type = DocumentReferenceTypes.System);
    }

    public class DocumentReferenceCollection : List<(string Key, string Name, string Value, string DisplayValue, string Link, DocumentReferenceTypes Type)>, IDocumentReferenceCollection
    {
        public void Add(string key, string name, string value, string display_value, string link, DocumentReferenceTypes type = DocumentReferenceTypes.System) =>
            Add((key, name, value, display_value, link, type));
    }

    /// <summary>What the host knows of the document being output.</summary>
    public interface IDocumentInfo { }

    public class DocumentInfo : IDocumentInfo { }

    public enum ValueRequiredTypes { WarningUserRequired }

    public interface IField
    {
        string Name { get; }
        string Value { get; set; }
        string SelectedType { get; }
    }

    public interface IFieldCollection : IEnumerable<IField>
    {
        /// <summary>Null when there is no such field.</summary>
        IField this[string name] { get; }
    }

    public interface IFieldSetDefinition
    {
        string[] AvailableFieldTypes { get; set; }
        bool AllowArbitraryFieldNameEntry { get; set; }
        IFieldSetDefinition AddField(string name, string default_value, bool is_system, string[] available_types, string selected_type,
            int min_length = 0, int max_length = 0, ValueRequiredTypes value_required = default, bool has_browse_button = false);
    }

    public interface ICustomFields : IFieldSetDefinition
    {
        IFieldSetDefinition AddFieldSet(string name, string[] available_types);
    }

    public class Field : IField
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string SelectedType { get; set; }
    }

    /// <summary>The host's field set: the built-in fields, custom fields, and custom field sets below it.</summary>
    public class FieldSet : ICustomFields, ClientActionsUpload.IFieldSet, ServiceActionsUpload.IFieldSet, IFieldCollection
    {
        private readonly List<Field> _fields = new List<Field>();

        public string Name { get; set; }
        public bool IsIgnored { get; set; }
        public FieldSet Parent { get; set; }
        public List<FieldSet> CustomFieldSets { get; } = new List<FieldSet>();
        public string[] AvailableFieldTypes { get; set; }
        public bool AllowArbitraryFieldNameEntry { get; set; }
        public IFieldCollection Fields => this;

        public IField this[string name] => _fields.FirstOrDefault(x => x.Name == name);

        public IFieldSetDefinition AddField(string name, string default_value, bool is_system, string[] available_types, string selected_type,
            int min_length = 0, int max_length = 0, ValueRequiredTypes value_required = default, bool has_browse_button = false)
        {
            _fields.Add(new Field { Name = name, Value = default_value, SelectedType = selected_type });
            return this;
        }

        public IFieldSetDefinition AddFieldSet(string name, string[] available_types)
        {
            var field_set = new FieldSet { Name = name, Parent = this, AvailableFieldTypes = available_types };
            CustomFieldSets.Add(field_set);
            return field_set;
        }

        ClientActionsUpload.IFieldSet ClientActionsUpload.IFieldSet.Parent => Parent;
        IEnumerable<ClientActionsUpload.IFieldSet> ClientActionsUpload.IFieldSet.CustomFieldSets => CustomFieldSets;
        ServiceActionsUpload.IFieldSet ServiceActionsUpload.IFieldSet.Parent => Parent;

        public IEnumerator<IField> GetEnumerator() => _fields.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
