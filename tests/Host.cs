/*
 * Sets up a fresh Box account for each test, each in its own temporary folder, along with the host
 * side of both connectors, and removes it all on dispose. The constructor first builds the account
 * and output folders and points BOX_ACCOUNT_DIR at the account. It then writes two metadata
 * templates, redirects the console, registers the actions and the client settings, and connects a
 * BoxClient. The helpers use that client to lay out folders and files. They read results back from
 * folder listings, the output folder and the account's items.json. Actions are put together the
 * way the host does it: created from the registry, given their setting definitions, then filled
 * with name and value pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Box.V2.Models;
using Newtonsoft.Json.Linq;
using PriraTor.Connectors.Box.Library;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.OAuth;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using Xunit;

// The tests share BOX_ACCOUNT_DIR and the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriraTor.Connectors.Box.Tests
{
    /// <summary>
    /// A new Box account for each test, and the host's part for both connectors: their settings and
    /// registered actions, the console that dialogs are answered on, and a library client to lay out
    /// and look at the account.
    /// </summary>
    public class Host : IDisposable
    {
        /// <summary>
        /// The real console streams are kept so that Dispose can put them back after the test has
        /// replaced them.
        /// </summary>
        private readonly TextWriter _out = Console.Out, _error = Console.Error;
        private readonly TextReader _in = Console.In;

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each Host gets its own directory
        /// under box-tests and tests never see each other's files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "box-tests", Guid.NewGuid().ToString("N"));
        public string Account => Path.Combine(Root, "account");
        public string Output => Path.Combine(Root, "output");
        public readonly StringWriter Out = new StringWriter(), Error = new StringWriter();

        public readonly ClientContext Context = new ClientContext();
        public readonly Settings Connection = new Settings();
        public readonly ConnectorActions ClientActions = new ConnectorActions();
        public readonly ServiceContext ServiceContext = new ServiceContext();
        public readonly ConnectorActions ServiceActions = new ConnectorActions();
        /// <summary>
        /// The token expires one hour after the Host is built, so it stays valid for the whole of
        /// any test.
        /// </summary>
        public readonly ClientAuthorisation Authorisation = new ClientAuthorisation(new OAuthClient { ClientId = "tests", RedirectUri = new Uri("http://localhost") },
            new OAuthToken { AccessToken = "token", ExpiresAt = DateTime.Now.AddHours(1) });
        public readonly BoxClient Box;

        public Host()
        {
            Directory.CreateDirectory(Account);
            Directory.CreateDirectory(Output);
            // This is set before any connector or client is built below, so all of them are
            // created after the variable points at this test's account.
            Environment.SetEnvironmentVariable("BOX_ACCOUNT_DIR", Account);
            // The service tests depend on this content. The invoice template has one field of each
            // type the tests use (string, float, date, enum, multiSelect), and the contract
            // template has a single string field.
            System.IO.File.WriteAllText(Path.Combine(Account, "metadata_templates.json"), @"[
  { ""templateKey"": ""invoice"", ""displayName"": ""Invoice"", ""fields"": [
    { ""key"": ""supplier"", ""displayName"": ""Supplier"", ""type"": ""string"" },
    { ""key"": ""amount"", ""displayName"": ""Amount"", ""type"": ""float"" },
    { ""key"": ""due"", ""displayName"": ""Due"", ""type"": ""date"" },
    { ""key"": ""status"", ""displayName"": ""Status"", ""type"": ""enum"", ""options"": [ { ""key"": ""paid"" }, { ""key"": ""open"" } ] },
    { ""key"": ""tags"", ""displayName"": ""Tags"", ""type"": ""multiSelect"", ""options"": [ { ""key"": ""urgent"" }, { ""key"": ""tax"" }, { ""key"": ""archive"" } ] } ] },
  { ""templateKey"": ""contract"", ""displayName"": ""Contract"", ""fields"": [ { ""key"": ""party"", ""displayName"": ""Party"", ""type"": ""string"" } ] }
]");
            // The console is redirected before the connectors are built, so anything they write is
            // captured in Out and Error rather than shown.
            Console.SetOut(Out);
            Console.SetError(Error);

            var client_connector = new Client.Connector();
            client_connector.RegisterActions(Context, ClientActions);
            client_connector.SettingDefinitions(Context, Connection);
            new Service.Connector().RegisterActions(ServiceContext, ServiceActions);

            // The session starts with empty session data in a memory token store and uses an
            // implicit grant against a localhost server.
            var session = new ClientSession(Context, new OAuthClient(), new MemoryTokenStore(Context, new SessionData(null, null)),
                AuthorizationProviderFactory.Create(GrantTypes.Implicit, new AuthorizationServer(new Uri("http://localhost"), new Uri("http://localhost"))), null, null);
            Box = new BoxClient(Context, session, true);
            // Wait blocks until the connect finishes; a failure surfaces here as an
            // AggregateException and the Host cannot be built.
            Box.ConnectAsync().Wait();
        }

        /// <summary>The dialogs' answers, one a line.</summary>
        public void Answer(params string[] lines) => Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));

        /// <summary>
        /// Unlike File, this does not check Success, so a failed create throws when Value or Id is
        /// read.
        /// </summary>
        public string Folder(string name, string parent_id = null) => Box.CreateFolderAsync(name, parent_id).Result.Value.Id;

        /// <summary>Uploads a file; unless it is new, its content is made five minutes old.</summary>
        public string File(string name, string folder_id = null, bool is_new = false, string box_name = null)
        {
            var path = Local(name);
            // A null box_name keeps the local name. Otherwise the file is stored in Box under
            // box_name, which may differ from the local file.
            var file = Box.UploadFileAsync(path, box_name == null ? null : new BoxFileRequest { Name = box_name }, folder_id).Result;
            Assert.True(file.Success, file.ErrorMessage);
            if (!is_new)
            {
                // Fresh content counts as in use in the library tests. Backdating it by five
                // minutes lets deletes and delete-on-download go ahead, while is_new leaves it
                // fresh.
                System.IO.File.SetLastWriteTime(Path.Combine(Account, "content", file.Value.Id), DateTime.Now.AddMinutes(-5));
            }
            return file.Value.Id;
        }

        /// <summary>A local file whose content is its name.</summary>
        public string Local(string name)
        {
            // Files go under Root/local, apart from the account and output folders, so they never
            // show up in listings or downloads.
            var path = Path.Combine(Root, "local", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, name);
            return path;
        }

        /// <summary>
        /// A null folder_id is passed through unchanged, the same way File and Folder pass it, so
        /// this lists the place that uploads with no folder went to.
        /// </summary>
        public List<string> Names(string folder_id = null) => Box.GetFolderChildrenAsync(folder_id).Result.Value.Select(x => x.Name).ToList();

        /// <summary>The metadata that the account keeps with a file, by template.</summary>
        public JToken Metadata(string file_id) =>
            JObject.Parse(System.IO.File.ReadAllText(Path.Combine(Account, "items.json")))["Entries"].Single(x => (string)x["Id"] == file_id)["Metadata"];

        /// <summary>
        /// An ordinal sort puts capitals first. For example, 'B' (0x42) sorts before 'a' (0x61), so
        /// the result is B.TIF, then a.pdf.
        /// </summary>
        public List<string> Downloaded() => Directory.GetFiles(Output).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToList();

        /// <summary>An action as the host joins it: the registered factory, then its SettingDefinitions, then the values.</summary>
        public (T Action, Settings Settings) ClientAction<T>(string id, params string[] values) => Action<T>(ClientActions, id, Context, values);

        public (T Action, Settings Settings) ServiceAction<T>(string id, params string[] values) => Action<T>(ServiceActions, id, ServiceContext, values);

        private static (T, Settings) Action<T>(ConnectorActions actions, string id, object context, string[] values)
        {
            var action = actions.Create<T>(id);
            var settings = new Settings();
            // The method is looked up on T by reflection, so T must declare a public
            // SettingDefinitions that takes the context and the settings.
            typeof(T).GetMethod("SettingDefinitions").Invoke(action, new[] { context, settings });
            // Values come in name and value pairs. For example, ("DeleteOnDownload", "true") sets
            // that setting's Value to "true". An odd count reads past the end of the array.
            for (var i = 0; i < values.Length; i += 2)
            {
                settings[values[i]].Value = values[i + 1];
            }
            return (action, settings);
        }

        public void Dispose()
        {
            Console.SetOut(_out);
            Console.SetError(_error);
            Console.SetIn(_in);
            // The recursive delete removes the account, the local files and the downloads
            // together.
            Directory.Delete(Root, true);
        }
    }
}
