// Stand-in for the Box service: the account that the replacement SDK works on, kept as plain JSON
// and plain files in the folder named by BOX_ACCOUNT_DIR (box-account in the temp folder when unset).
//   items.json               the last id given, and every folder and file: id, type, name, parent
//                            id, and a file's metadata
//   content/<id>             a file's content; its last-write time is the file's ContentModifiedAt
//   metadata_templates.json  the enterprise's metadata templates, in Box's field names
// The root folder, id "0", is not listed in items.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Box.V2.Exceptions;
using Box.V2.Models;
using Newtonsoft.Json;

namespace Box.V2
{
    internal class BoxAccount
    {
        private const string ROOT_ID = "0";

        private class Entry
        {
            public string Id { get; set; }
            public string Type { get; set; }
            public string Name { get; set; }
            public string Parent { get; set; }
            public Dictionary<string, Dictionary<string, object>> Metadata { get; set; }
        }

        private class Items
        {
            public long LastId { get; set; }
            public List<Entry> Entries { get; set; } = new List<Entry>();
        }

        private readonly string _directory;
        private readonly Items _account;
        private List<Entry> Entries => _account.Entries;

        public BoxAccount()
        {
            _directory = Environment.GetEnvironmentVariable("BOX_ACCOUNT_DIR");
            if (string.IsNullOrEmpty(_directory))
            {
                _directory = Path.Combine(Path.GetTempPath(), "box-account");
            }
            Directory.CreateDirectory(Path.Combine(_directory, "content"));

            var items_path = Path.Combine(_directory, "items.json");
            _account = File.Exists(items_path) ? JsonConvert.DeserializeObject<Items>(File.ReadAllText(items_path)) : new Items();
        }

        private void Save()
        {
            File.WriteAllText(Path.Combine(_directory, "items.json"), JsonConvert.SerializeObject(_account, Formatting.Indented));
        }

        private string ContentPath(string id) => Path.Combine(_directory, "content", id);

        private static BoxException Error(HttpStatusCode status, string message) => new BoxException(status, message);

        private Entry Find(string id, string type)
        {
            return Entries.FirstOrDefault(x => x.Id == id && x.Type == type)
                ?? throw Error(HttpStatusCode.NotFound, $"No {type} with id '{id}'");
        }

        private void CheckFolder(string id)
        {
            if (id != ROOT_ID)
            {
                Find(id, "folder");
            }
        }

        private void CheckNameIsFree(string parent_id, string name, string own_id = null)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw Error(HttpStatusCode.BadRequest, "An item needs a name");
            }
            if (Entries.Any(x => x.Parent == parent_id && x.Id != own_id && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw Error(HttpStatusCode.Conflict, $"An item named '{name}' already exists in this folder");
            }
        }

        private Entry Add(string type, string name, string parent_id)
        {
            CheckFolder(parent_id);
            CheckNameIsFree(parent_id, name);
            var entry = new Entry { Id = (++_account.LastId).ToString(), Type = type, Name = name, Parent = parent_id };
            Entries.Add(entry);
            return entry;
        }

        private BoxItem ToItem(Entry entry)
        {
            var parent = entry.Parent == ROOT_ID ? GetFolder(ROOT_ID) : ToItem(Find(entry.Parent, "folder"));
            if (entry.Type == "folder")
            {
                return new BoxFolder { Id = entry.Id, Name = entry.Name, Parent = (BoxFolder)parent };
            }
            var content = new FileInfo(ContentPath(entry.Id));
            return new BoxFile
            {
                Id = entry.Id, Name = entry.Name, Parent = (BoxFolder)parent,
                Size = content.Exists ? content.Length : 0,
                ContentModifiedAt = content.Exists ? content.LastWriteTime : (DateTime?)null
            };
        }

        public BoxFolder GetFolder(string id)
        {
            return id == ROOT_ID ? new BoxFolder { Id = ROOT_ID, Name = "All Files" } : (BoxFolder)ToItem(Find(id, "folder"));
        }

        public BoxFile GetFile(string id) => (BoxFile)ToItem(Find(id, "file"));

        /// <summary>Folders first, then files, each by name.</summary>
        public List<BoxItem> Children(string folder_id)
        {
            CheckFolder(folder_id);
            return Entries.Where(x => x.Parent == folder_id).OrderBy(x => x.Type == "folder" ? 0 : 1).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(ToItem).ToList();
        }

        public static BoxCollection<BoxItem> Page(IEnumerable<BoxItem> items, int limit, int offset)
        {
            // Only Entries is filled here. The Box API also returns total_count, offset and limit
            // for a page of items.
            return new BoxCollection<BoxItem> { Entries = items.Skip(offset).Take(limit).ToList() };
        }

        public BoxFolder CreateFolder(string name, string parent_id)
        {
            var entry = Add("folder", name, parent_id ?? ROOT_ID);
            Save();
            return GetFolder(entry.Id);
        }

        public BoxFile Upload(string name, string parent_id, Stream stream)
        {
            var entry = Add("file", name, parent_id ?? ROOT_ID);
            using (var content = File.Create(ContentPath(entry.Id)))
            {
                stream.CopyTo(content);
            }
            Save();
            return GetFile(entry.Id);
        }

        public Stream Download(string id)
        {
            Find(id, "file");
            return new MemoryStream(File.ReadAllBytes(ContentPath(id)));
        }

        public BoxItem Rename(string id, string type, string name)
        {
            var entry = Find(id, type);
            CheckNameIsFree(entry.Parent, name, id);
            entry.Name = name;
            Save();
            return ToItem(entry);
        }

        /// <summary>A folder that isn't empty is deleted only when recursive is set.</summary>
        public bool Delete(string id, string type, bool recursive)
        {
            var removed = new List<Entry> { Find(id, type) };
            for (var i = 0; i < removed.Count; i++)
            {
                removed.AddRange(Entries.Where(x => x.Parent == removed[i].Id));
            }
            if (removed.Count > 1 && !recursive)
            {
                throw Error(HttpStatusCode.BadRequest, $"Folder '{id}' is not empty");
            }
            // Items are removed for good. Box moves a deleted file or folder to the trash.
            foreach (var entry in removed)
            {
                Entries.Remove(entry);
                File.Delete(ContentPath(entry.Id));
            }
            Save();
            return true;
        }

        /// <summary>Names holding the query, whatever the case; under the ancestors at any depth when given.</summary>
        public IEnumerable<BoxItem> Search(string query, IEnumerable<string> ancestor_folder_ids, string type)
        {
            bool IsUnder(Entry entry) =>
                entry.Parent != null && (ancestor_folder_ids.Contains(entry.Parent) || (entry.Parent != ROOT_ID && IsUnder(Find(entry.Parent, "folder"))));

            // Only item names are matched, as substrings. Box search also looks at file content
            // and descriptions.
            return Entries.Where(x => x.Name.IndexOf(query ?? "", StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(x => type == null || x.Type == type)
                .Where(x => ancestor_folder_ids == null || IsUnder(x))
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(ToItem).ToList();
        }

        public List<BoxMetadataTemplate> Templates()
        {
            var path = Path.Combine(_directory, "metadata_templates.json");
            return File.Exists(path) ? JsonConvert.DeserializeObject<List<BoxMetadataTemplate>>(File.ReadAllText(path)) : new List<BoxMetadataTemplate>();
        }

        public BoxMetadataTemplate Template(string template_key)
        {
            return Templates().FirstOrDefault(x => x.TemplateKey == template_key)
                ?? throw Error(HttpStatusCode.NotFound, $"No metadata template '{template_key}'");
        }

        /// <summary>Keeps the values with the file; each key must be a field of the template.</summary>
        public Dictionary<string, object> SetMetadata(string file_id, string template_key, Dictionary<string, object> values)
        {
            var entry = Find(file_id, "file");
            var template = Template(template_key);
            // Only the keys are checked against the template. Box also refuses a value that
            // doesn't match its field's type, or an enum value outside the field's options.
            var unknown = values.Keys.FirstOrDefault(key => template.Fields.All(field => field.Key != key));
            if (unknown != null)
            {
                throw Error(HttpStatusCode.BadRequest, $"'{unknown}' is not a field of metadata template '{template_key}'");
            }
            entry.Metadata = entry.Metadata ?? new Dictionary<string, Dictionary<string, object>>();
            entry.Metadata[template_key] = values;
            Save();
            return values;
        }
    }
}
