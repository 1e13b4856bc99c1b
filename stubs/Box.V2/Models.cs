// Stand-in for the Box SDK's models (Box.V2.Models): the items, requests and metadata templates
// that src/ reads and writes.
using System;
using System.Collections.Generic;

namespace Box.V2.Models
{
    /// <summary>
    /// Plain property holders with only a few of the Box SDK's members and no JSON property
    /// mapping, unlike the SDK models, which Newtonsoft.Json fills from API responses.
    /// </summary>
    public class BoxItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>Null at the root.</summary>
        public BoxFolder Parent { get; set; }
    }

    public class BoxFolder : BoxItem { }

    public class BoxFile : BoxItem
    {
        public long? Size { get; set; }
        /// <summary>When the content was last written.</summary>
        public DateTime? ContentModifiedAt { get; set; }
    }

    public class BoxRequestEntity
    {
        public string Id { get; set; }
    }

    public class BoxFileRequest
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public BoxRequestEntity Parent { get; set; }
    }

    public class BoxFolderRequest
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public BoxRequestEntity Parent { get; set; }
    }

    public class BoxCollection<T>
    {
        public List<T> Entries { get; set; } = new List<T>();
    }

    public class BoxMetadataTemplate
    {
        public string TemplateKey { get; set; }
        public string DisplayName { get; set; }
        public List<BoxMetadataTemplateField> Fields { get; set; } = new List<BoxMetadataTemplateField>();
    }

    public class BoxMetadataTemplateField
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
        /// <summary>string, float, date, enum or multiSelect.</summary>
        public string Type { get; set; }
        public List<BoxMetadataTemplateFieldOption> Options { get; set; }
    }

    public class BoxMetadataTemplateFieldOption
    {
        public string Key { get; set; }
    }
}
