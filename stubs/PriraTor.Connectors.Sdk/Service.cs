// Stand-in for the host's connector SDK, server side (PriraTor.Connectors.Sdk.Service and its
// .Actions.* and .Authorisation namespaces): the contract the service connector implements, its
// results, and a plain context.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.OAuth;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.Sdk.Service
{
    public enum StatusCodes
    {
        Success, Successful = Success, Error, Unauthorized, Unauthorised = Unauthorized, Fatal
    }

    public class ActionResult
    {
        public ActionResult() { }

        public ActionResult(StatusCodes status, IEnumerable<string> errors = null)
        {
            Status = status;
            Errors = errors?.ToList() ?? new List<string>();
        }

        public ActionResult(StatusCodes status, string error) : this(status, new[] { error }) { }

        public StatusCodes Status { get; set; }
        public IEnumerable<string> Errors { get; set; } = new List<string>();
    }

    public interface IContext : ILogger { }

    public class ServiceContext : Logger, IContext { }

    public interface IConnector
    {
        string Id { get; }
        string DisplayName { get; }
        string Description { get; }
        void RegisterActions(IContext context, IConnectorActions actions);
    }
}

namespace PriraTor.Connectors.Sdk.Service.Authorisation
{
    /// <summary>
    /// What the server hands the service connector for the signed-in user: that user's session,
    /// with the token the server stored. The server can't sign in again: Invalidate drops the token.
    /// </summary>
    public class ClientAuthorisation : ISession
    {
        public ClientAuthorisation(OAuthClient client, OAuthToken token)
        {
            Client = client;
            CurrentToken = token;
        }

        public OAuthClient Client { get; }
        public OAuthToken CurrentToken { get; private set; }

        public Task<OAuthToken> GetTokenAsync() => Task.FromResult(CurrentToken);

        public void Invalidate() => CurrentToken = null;

        public void LogOut() => Invalidate();
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Download
{
    public class GetContentStreamResult : ActionResult
    {
        public GetContentStreamResult() { }
        public GetContentStreamResult(StatusCodes status, IEnumerable<string> errors) : base(status, errors) { }
        public GetContentStreamResult(StatusCodes status, string error) : base(status, error) { }

        public string FileName { get; set; }
        public long ContentLength { get; set; }
        public Stream ContentStream { get; set; }
    }

    public interface IDownload : IActionProvider
    {
        bool SettingDefinitions(IContext context, ISettings download_settings);
        Task<GetContentStreamResult> GetContentStreamAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings download_settings, string node_id, CancellationToken cancellation_token);
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Lookup
{
    public class LookupValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class LookupValuesResult : ActionResult
    {
        public LookupValuesResult(StatusCodes status, IEnumerable<string> errors) : base(status, errors) { }
        public LookupValuesResult(StatusCodes status, string error) : base(status, error) { }
        public LookupValuesResult(StatusCodes status, IEnumerable<LookupValue> values) : base(status)
        {
            Values = values.ToList();
        }

        public List<LookupValue> Values { get; } = new List<LookupValue>();
    }

    public interface ILookup : IActionProvider
    {
        bool SettingDefinitions(IContext context, ISettings lookup_settings);
        Task<LookupValuesResult> LookupValuesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings lookup_settings, CancellationToken cancellation_token);
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Upload
{
    public interface IFieldSet
    {
        IFieldSet Parent { get; }
        IFieldCollection Fields { get; }
    }

    public interface IUpload : IActionProvider
    {
        bool SettingDefinitions(IContext context, ISettings upload_settings);
        Task<ActionResult> GetBuiltinUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings upload_settings, IFieldSetDefinition upload_field_set, CancellationToken cancellation_token);
        Task<ActionResult> GetCustomUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields, CancellationToken cancellation_token);
        Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path,
            IDocumentReferenceCollection document_references, CancellationToken cancellation_token);
    }
}
