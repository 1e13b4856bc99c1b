// Stand-in for the Box SDK's managers (Box.V2.Managers): each request goes through
// BoxClient.RequestAsync to the account kept on this machine.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Box.V2.Models;

namespace Box.V2.Managers
{
    public class BoxFilesManager
    {
        private readonly BoxClient _client;

        internal BoxFilesManager(BoxClient client) { _client = client; }

        public Task<BoxFile> GetInformationAsync(string id) => _client.RequestAsync(a => a.GetFile(id));

        public Task<BoxFile> UploadAsync(BoxFileRequest file_request, Stream stream) =>
            _client.RequestAsync(a => a.Upload(file_request.Name, file_request.Parent?.Id, stream));

        public Task<Stream> DownloadAsync(string id) => _client.RequestAsync(a => a.Download(id));

        public Task<bool> DeleteAsync(string id) => _client.RequestAsync(a => a.Delete(id, "file", false));

        /// <summary>
        /// Only the new name is applied in this stub; the Box SDK's update also sends the request's
        /// other fields, such as a new parent.
        /// </summary>
        public Task<BoxFile> UpdateInformationAsync(BoxFileRequest file_request) =>
            _client.RequestAsync(a => (BoxFile)a.Rename(file_request.Id, "file", file_request.Name));
    }

    public class BoxFoldersManager
    {
        private readonly BoxClient _client;

        internal BoxFoldersManager(BoxClient client) { _client = client; }

        public Task<BoxFolder> GetInformationAsync(string id) => _client.RequestAsync(a => a.GetFolder(id));

        /// <summary>With auto_paginate every item is returned, whatever the limit.</summary>
        public Task<BoxCollection<BoxItem>> GetFolderItemsAsync(string id, int limit, int offset = 0, IEnumerable<string> fields = null, bool auto_paginate = false) =>
            _client.RequestAsync(a => BoxAccount.Page(a.Children(id), auto_paginate ? int.MaxValue : limit, offset));

        public Task<BoxFolder> CreateAsync(BoxFolderRequest folder_request) =>
            _client.RequestAsync(a => a.CreateFolder(folder_request.Name, folder_request.Parent?.Id));

        public Task<bool> DeleteAsync(string id, bool recursive = false) => _client.RequestAsync(a => a.Delete(id, "folder", recursive));

        public Task<BoxFolder> UpdateInformationAsync(BoxFolderRequest folder_request) =>
            _client.RequestAsync(a => (BoxFolder)a.Rename(folder_request.Id, "folder", folder_request.Name));
    }

    public class BoxSearchManager
    {
        private readonly BoxClient _client;

        internal BoxSearchManager(BoxClient client) { _client = client; }

        /// <summary>
        /// Items whose names contain the query, under the ancestor folders when given, of the type
        /// when given. The filters that src/ leaves null are not used here.
        /// </summary>
        public Task<BoxCollection<BoxItem>> SearchAsync(string query, int limit, int offset = 0, IEnumerable<string> fields = null,
            object filter_1 = null, object filter_2 = null, object filter_3 = null, object filter_4 = null, object filter_5 = null,
            object filter_6 = null, object filter_7 = null, object filter_8 = null, object filter_9 = null,
            IEnumerable<string> ancestor_folder_ids = null, object filter_10 = null, string type = null) =>
            _client.RequestAsync(a => BoxAccount.Page(a.Search(query, ancestor_folder_ids, type), limit, offset));
    }

    public class BoxMetadataManager
    {
        private readonly BoxClient _client;

        internal BoxMetadataManager(BoxClient client) { _client = client; }

        /// <summary>
        /// The scope is ignored in this stub, here and in the two calls below, and all templates of
        /// the account come back; the Box SDK asks for the templates of the given scope.
        /// </summary>
        public Task<BoxCollection<BoxMetadataTemplate>> GetEnterpriseMetadataAsync(string scope) =>
            _client.RequestAsync(a => new BoxCollection<BoxMetadataTemplate> { Entries = a.Templates() });

        public Task<BoxMetadataTemplate> GetMetadataTemplate(string scope, string template_key) => _client.RequestAsync(a => a.Template(template_key));

        public Task<Dictionary<string, object>> CreateFileMetadataAsync(string file_id, Dictionary<string, object> metadata, string scope, string template_key) =>
            _client.RequestAsync(a => a.SetMetadata(file_id, template_key, metadata));
    }
}
