// The start: a short host for both connectors, doing the host's part with the stand-in SDK in
// stubs/. Run it without arguments for its usage. Dialogs are answered on standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using PriraTor.Connectors.Box.Library;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.OAuth;
using PriraTor.Connectors.Sdk.Service.Actions.Download;
using PriraTor.Connectors.Sdk.Service.Actions.Lookup;
using PriraTor.Connectors.Sdk.Service.Actions.Upload;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using ServiceContext = PriraTor.Connectors.Sdk.Service.ServiceContext;

/// <summary>
/// Each run builds the client connector and its connection settings, then dispatches on the first
/// argument. At the end it writes every kept settings group back to the settings file, so a run
/// that throws, or one that ends with exit code 2, saves nothing.
/// </summary>
static class Program
{
    const string USAGE = @"Usage: Example.exe COMMAND [Setting=Value ...] [options]
  settings                         connection settings (InitialisedForEdit; a change goes through SettingChanging)
  signin                           the OAuth Sign-In browse; the token is kept
  browse ACTION SETTING            an action setting's browse; the value is kept
  client ACTION [--routing] [--service]
      ImportDocument, ImportDocuments, RouteImportDocuments: --import PATTERNS --delete PATTERNS --target FOLDER
      OutputDocument, RouteOutputDocument, UploadDocument: --document FILE
      BrowseDocuments, BrowseFolders, BrowseMetadataTypes, BrowseMetadataSingleSelect, BrowseMetadataMultiSelect
  server ACTION
      Document --id FILE_ID --output FOLDER; MetadataType, MetadataAttribute, MetadataSingleSelect, MetadataMultiSelect
  UploadDocument (client and server): --field ""Name=Value"" for a built-in or custom field, --browse FIELD (client)
Settings are kept in box-example-settings.json (BOX_EXAMPLE_SETTINGS names another file).";

    /// <summary>
    /// Maps a group key ("connection", "client:ACTION" or "server:ACTION") to that group's setting
    /// ids and values. It is read once in Main, replaced group by group by Keep, and written whole
    /// at the end of a successful run.
    /// </summary>
    static Dictionary<string, Dictionary<string, string>> _kept;

    static int Main(string[] args)
    {
        // With no command there is nothing to dispatch on, so only the usage is printed and no
        // settings file is read or written.
        if (args.Length == 0)
        {
            Console.WriteLine(USAGE);
            return 2;
        }
        var settings_file = Environment.GetEnvironmentVariable("BOX_EXAMPLE_SETTINGS") ?? "box-example-settings.json";
        _kept = File.Exists(settings_file)
            ? JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(settings_file))
            : new Dictionary<string, Dictionary<string, string>>();
        // Gives the argument after the first occurrence of the name, or null when the name is
        // absent or is the last argument. For "client X --target out", Option("--target") gives
        // "out".
        string Option(string name) => args.SkipWhile(x => x != name).Skip(1).FirstOrDefault();
        // Gives the argument after every occurrence of the name, so options may repeat, and drops
        // an occurrence that ends the arguments. For "--import *.pdf --import *.tif" it gives
        // "*.pdf" and "*.tif".
        IEnumerable<string> Options(string name) => args.Select((x, i) => (x, i)).Where(x => x.x == name && x.i + 1 < args.Length).Select(x => args[x.i + 1]);
        // An assignment is an argument with "=" that is not itself an option and is not the value
        // of the option before it. The two flags take no value, so an argument after them still
        // counts. In "client UploadDocument --field Name=x Colour=red", only "Colour=red" is an
        // assignment.
        var assignments = args.Where((x, i) => x.Contains("=") && !x.StartsWith("--") && (i == 0 || !args[i - 1].StartsWith("--") || args[i - 1] == "--routing" || args[i - 1] == "--service")).ToList();

        // The flags are looked for anywhere in the arguments, not just after the action.
        var context = new ClientContext { RoutingMode = args.Contains("--routing"), RunningAsService = args.Contains("--service") };
        var client_connector = new PriraTor.Connectors.Box.Client.Connector();
        var client_actions = new ConnectorActions();
        client_connector.RegisterActions(context, client_actions);
        var connection = new Settings();
        client_connector.SettingDefinitions(context, connection);
        // Passing no assignments applies only the kept values, assigned directly without going
        // through Change.
        Load(connection, "connection", null);

        switch (args[0])
        {
            case "settings":
                // Edit initialisation runs first. Load then applies the kept values again and
                // passes the assignments through Change, in that order.
                connection.InitialiseForEdit();
                Load(connection, "connection", assignments);
                foreach (var setting in connection)
                {
                    // Settings of kind "password" are masked, and every other value is printed as
                    // it stands.
                    Console.WriteLine($"{setting.Id} ({setting.Name}): {(setting.Visible ? "visible" : "hidden")} = {(setting.Kind == "password" ? "***" : setting.Value)}");
                }
                break;

            case "signin":
                // The token is kept because the connection group is saved at the end of the run,
                // whether or not the sign-in succeeds.
                Console.WriteLine(connection.Browse(context, connection, "AuthorisationToken") ? "Signed in; the token is kept." : "Sign-in cancelled.");
                break;

            case "browse":
            {
                // args[1] is the action id and args[2] the id of the setting to browse. The
                // action's settings come from its kept "client:ACTION" group and the assignments.
                var action_settings = ClientActionSettings(context, client_actions, args[1], assignments);
                Console.WriteLine(action_settings.Browse(context, connection, args[2]) ? $"{args[2]} = {action_settings[args[2]].Value}" : "Browse cancelled.");
                // The group is kept even when the browse is cancelled.
                Keep(action_settings, "client:" + args[1]);
                break;
            }

            case "client":
            {
                var action_settings = ClientActionSettings(context, client_actions, args[1], assignments);
                // The provider is matched against the cases in order, so a provider that
                // implements several of these interfaces takes the first matching case.
                var provider = client_actions.Create<IActionProvider>(args[1]);
                var references = new DocumentReferenceCollection();
                object result;
                // Only the three import cases set this, through their out parameter; for any other
                // action it stays null and nothing is printed for it.
                string document_path = null;
                switch (provider)
                {
                    case IJobImportDocument import:
                        result = import.ImportDocument(context, connection, action_settings, Options("--import"), Options("--delete"), Option("--target"), out document_path, references);
                        break;
                    case IJobImportDocuments import:
                        result = import.ImportDocuments(context, connection, action_settings, Options("--import"), Options("--delete"), Option("--target"), out document_path, references);
                        break;
                    case IRoutingImportDocuments import:
                        result = import.ImportDocuments(context, connection, action_settings, Options("--import"), Options("--delete"), Option("--target"), out document_path, references);
                        break;
                    case IJobOutputDocument output:
                        result = output.OutputDocument(context, connection, action_settings, Option("--document"), references, new DocumentInfo());
                        break;
                    case IRoutingOutputDocument output:
                        result = output.OutputDocument(context, connection, action_settings, Option("--document"), references, new DocumentInfo());
                        break;
                    case IKfiBrowse browse:
                        var display_values = new List<string>();
                        // Only the display values are printed; the second list is passed in and
                        // not read afterwards.
                        result = browse.ShowBrowseDialog(context, connection, action_settings, display_values, new List<string>());
                        Console.WriteLine("Value: " + string.Join(", ", display_values));
                        break;
                    case IUploadDocument upload:
                        var fields = new FieldSet();
                        upload.GetBuiltinUploadFields(context, connection, action_settings, fields);
                        // The browse callback reads the field's current value and passes it by
                        // ref, then stores whatever value the action returns.
                        FillFields(fields, Options("--field"), Options("--browse"), (field_set, name) =>
                        {
                            var value = field_set[name].Value;
                            Console.WriteLine($"Browse {name}: {upload.BrowseStaticFieldValue(context, connection, action_settings, field_set, name, ref value)}");
                            field_set[name].Value = value;
                        }, () => Console.WriteLine("Custom fields: " + upload.GetCustomUploadFields(context, connection, action_settings, fields, fields)));
                        result = upload.UploadDocument(context, connection, action_settings, fields, Option("--document"), null, references, new DocumentInfo());
                        break;
                    default:
                        throw new ArgumentException("No client action " + args[1]);
                }
                Console.WriteLine("Result: " + result);
                if (document_path != null)
                {
                    Console.WriteLine("Document: " + document_path);
                }
                PrintReferences(references);
                Keep(action_settings, "client:" + args[1]);
                break;
            }

            case "server":
            {
                var server_context = new ServiceContext();
                var server_connector = new PriraTor.Connectors.Box.Service.Connector();
                var server_actions = new ConnectorActions();
                server_connector.RegisterActions(server_context, server_actions);
                var provider = server_actions.Create<IActionProvider>(args[1]);
                var action_settings = new Settings();
                // Define is reached through reflection, so the same helper serves both the client
                // and server providers.
                Define(provider, server_context, action_settings);
                Load(action_settings, "server:" + args[1], assignments);
                // The server hands in the signed-in user's stored token.
                var authorisation = new ClientAuthorisation(
                    new OAuthClient { ClientId = BoxConstants.CLIENT_ID, ClientSecret = BoxConstants.CLIENT_SECRET, RedirectUri = new Uri(BoxConstants.REDIRECT_URL) },
                    TokenSerializer.Deserialize(connection["AuthorisationToken"].Value));
                var references = new DocumentReferenceCollection();
                PriraTor.Connectors.Sdk.Service.ActionResult result;
                switch (provider)
                {
                    case IDownload download:
                        // Result blocks until the task finishes, and a failure inside the task
                        // surfaces as an AggregateException.
                        var content = download.GetContentStreamAsync(server_context, connection, authorisation, action_settings, Option("--id"), CancellationToken.None).Result;
                        // When no stream comes back, nothing is saved, but the result's status is
                        // still printed below.
                        if (content.ContentStream != null)
                        {
                            // GetFileName drops any folder part of the returned name, so the copy
                            // lands directly in the output folder, which defaults to the current
                            // directory. For example, "a/b.pdf" is saved as "b.pdf".
                            var saved = Path.Combine(Option("--output") ?? ".", Path.GetFileName(content.FileName));
                            // Both the new file and the returned stream are disposed once the copy
                            // finishes.
                            using (var file = File.Create(saved))
                            using (content.ContentStream)
                            {
                                content.ContentStream.CopyTo(file);
                            }
                            Console.WriteLine($"File name: {content.FileName}, length: {content.ContentLength}, saved as {saved}");
                        }
                        result = content;
                        break;
                    case ILookup lookup:
                        var values = lookup.LookupValuesAsync(server_context, connection, authorisation, action_settings, CancellationToken.None).Result;
                        values.Values.ForEach(x => Console.WriteLine($"{x.Value} ({x.Name})"));
                        result = values;
                        break;
                    case IUpload upload:
                        var fields = new FieldSet();
                        upload.GetBuiltinUploadFieldsAsync(server_context, connection, authorisation, action_settings, fields, CancellationToken.None).Wait();
                        // No browses are given, so FillFields never calls the null callback.
                        FillFields(fields, Options("--field"), Enumerable.Empty<string>(), null, () =>
                        {
                            var custom = upload.GetCustomUploadFieldsAsync(server_context, connection, authorisation, action_settings, fields, fields, CancellationToken.None).Result;
                            Console.WriteLine($"Custom fields: {custom.Status} {string.Join("; ", custom.Errors)}");
                        });
                        result = upload.UploadDocumentAsync(server_context, connection, authorisation, action_settings, fields, Option("--document"), null, references, CancellationToken.None).Result;
                        break;
                    default:
                        throw new ArgumentException("No server action " + args[1]);
                }
                Console.WriteLine($"Result: {result.Status}" + (result.Errors.Any() ? " - " + string.Join("; ", result.Errors) : ""));
                PrintReferences(references);
                Keep(action_settings, "server:" + args[1]);
                break;
            }

            // An unknown command prints the usage and returns before anything is saved.
            default:
                Console.WriteLine(USAGE);
                return 2;
        }

        Keep(connection, "connection");
        // The whole file is rewritten with every group, including groups this run did not touch.
        File.WriteAllText(settings_file, JsonConvert.SerializeObject(_kept, Formatting.Indented));
        return 0;
    }

    /// <summary>Kept values first, then the given ones through SettingChanging, as the settings panel does.</summary>
    static void Load(Settings settings, string key, IEnumerable<string> assignments)
    {
        // Only settings that are defined now take a kept value, and kept ids with no matching
        // setting are ignored. These values are assigned directly, while the assignments go
        // through Change.
        if (_kept.TryGetValue(key, out var kept))
        {
            foreach (var setting in settings.Where(x => kept.ContainsKey(x.Id)))
            {
                setting.Value = kept[setting.Id];
            }
        }
        foreach (var assignment in assignments ?? Enumerable.Empty<string>())
        {
            // The split is at the first "=" only, so "A=b=c" sets A to "b=c". Every assignment
            // holds an "=", so parts[1] exists.
            var parts = assignment.Split(new[] { '=' }, 2);
            settings.Change(parts[0], parts[1]);
        }
    }

    /// <summary>
    /// The group is replaced with the current value of every defined setting, not merged with what
    /// was kept before.
    /// </summary>
    static void Keep(Settings settings, string key) => _kept[key] = settings.ToDictionary(x => x.Id, x => x.Value);

    static Settings ClientActionSettings(ClientContext context, ConnectorActions actions, string action_id, IEnumerable<string> assignments)
    {
        var settings = new Settings();
        Define(actions.Create<IActionProvider>(action_id), context, settings);
        Load(settings, "client:" + action_id, assignments);
        return settings;
    }

    /// <summary>The action's SettingDefinitions, whichever kind of action it is.</summary>
    static void Define(object provider, object context, Settings settings) =>
        provider.GetType().GetMethod("SettingDefinitions").Invoke(provider, new[] { context, settings });

    /// <summary>Built-in field values and browses, then the custom fields, then their values and browses.</summary>
    static void FillFields(FieldSet fields, IEnumerable<string> values, IEnumerable<string> browses, Action<FieldSet, string> browse, Action add_custom_fields)
    {
        var field_values = values.Select(x => x.Split(new[] { '=' }, 2)).ToList();
        // Two passes let values and browses name custom fields, which exist only after the
        // Metadata Type is set. With --field "Metadata Type=invoice" --field "Amount=10", Amount
        // matches nothing in pass 0 and stays queued. The custom fields are then added, and pass 1
        // sets Amount. Values that match no field in either pass are dropped without notice.
        for (var pass = 0; pass < 2; pass++)
        {
            // The list is rebuilt in each pass because adding custom fields can add custom field
            // sets.
            var sets = new[] { fields }.Concat(fields.CustomFieldSets).ToList();
            // The first set that holds the name wins, and the built-in set is searched first.
            FieldSet SetOf(string name) => sets.FirstOrDefault(x => x[name] != null);
            foreach (var value in field_values.Where(x => SetOf(x[0]) != null))
            {
                // Values are applied before browses, so a browse starts from the value given on
                // the command line.
                SetOf(value[0])[value[0]].Value = value[1];
            }
            foreach (var name in browses.Where(x => SetOf(x) != null))
            {
                browse(SetOf(name), name);
            }
            // Handled values and browses are removed so that pass 1 does not apply them again;
            // ToList fixes the browses still left.
            field_values.RemoveAll(x => SetOf(x[0]) != null);
            browses = browses.Where(x => SetOf(x) == null).ToList();
            // The custom fields are added only once, after pass 0's values and browses. That way a
            // browse of Metadata Type can supply the value that this check looks for.
            if (pass == 0 && !string.IsNullOrEmpty(fields["Metadata Type"]?.Value))
            {
                add_custom_fields();
            }
        }
    }

    static void PrintReferences(DocumentReferenceCollection references)
    {
        foreach (var reference in references)
        {
            Console.WriteLine($"Reference: {reference.Key} ({reference.Name}) = {reference.Value}");
        }
    }
}
