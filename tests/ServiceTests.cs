/*
 * Drives the service connector's registered actions the way the host does. Each test creates an
 * action by id, lets it define its settings, fills those in, then calls it with the Host's
 * connection and authorisation. The download tests check the stream, its name and length, and
 * delete-on-download. The lookup tests check the sorted template keys, fields and options read
 * from the metadata template file, and the errors for unknown or unparseable templates. The upload
 * tests fill the built-in fields, then the custom fields, and check the folders, references and
 * metadata that end up in the account. A last test checks that missing or empty authorisations are
 * refused.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.OAuth;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions.Download;
using PriraTor.Connectors.Sdk.Service.Actions.Lookup;
using PriraTor.Connectors.Sdk.Service.Actions.Upload;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using Xunit;

namespace PriraTor.Connectors.Box.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// The values are setting name and value pairs, handed to Host.ServiceAction for the
        /// "Document" download action.
        /// </summary>
        private static GetContentStreamResult Download(Host host, string id, params string[] values)
        {
            var (download, settings) = host.ServiceAction<IDownload>("Document", values);
            return download.GetContentStreamAsync(host.ServiceContext, host.Connection, host.Authorisation, settings, id, CancellationToken.None).Result;
        }

        [Fact]
        public void Download_gives_the_content_stream_with_its_file_name_and_length()
        {
            using (var host = new Host())
            {
                var id = host.File("a.pdf");

                var result = Download(host, id);
                using (var reader = new StreamReader(result.ContentStream))
                {
                    // The local file holds its own name, so "a.pdf" gives 5 bytes of content that
                    // read back as "a.pdf".
                    Assert.Equal((StatusCodes.Success, "a.pdf", 5L, "a.pdf"), (result.Status, result.FileName, result.ContentLength, reader.ReadToEnd()));
                }
                // Without DeleteOnDownload, the file is still in Box after the download.
                Assert.Equal(new[] { "a.pdf" }, host.Names());
            }
        }

        [Fact]
        public void Download_with_delete_on_download_deletes_the_file_from_box()
        {
            using (var host = new Host())
            {
                var id = host.File("a.pdf");

                // The stream is disposed before the listing is checked, so the download has been
                // fully handled when the test looks for the file.
                Download(host, id, "DeleteOnDownload", "true").ContentStream.Dispose();

                Assert.Empty(host.Names());
            }
        }

        private static LookupValuesResult Lookup(Host host, string action_id, params string[] values)
        {
            var (lookup, settings) = host.ServiceAction<ILookup>(action_id, values);
            return lookup.LookupValuesAsync(host.ServiceContext, host.Connection, host.Authorisation, settings, CancellationToken.None).Result;
        }

        private static void AssertValues(LookupValuesResult result, params string[] values)
        {
            Assert.Equal(StatusCodes.Success, result.Status);
            // Assert.Equal compares the two sequences in order, so these checks also prove that
            // the values come back sorted.
            Assert.Equal(values, result.Values.Select(x => x.Value));
        }

        [Fact]
        public void Lookup_metadata_types_gives_the_template_keys_sorted()
        {
            using (var host = new Host())
            {
                // The file lists invoice first, so a result of contract then invoice shows that
                // the keys were sorted rather than kept in file order.
                AssertValues(Lookup(host, "MetadataType"), "contract", "invoice");
            }
        }

        [Fact]
        public void Lookup_metadata_attributes_gives_the_template_field_keys_sorted()
        {
            using (var host = new Host())
            {
                // In the template the order is supplier, amount, due, status, tags; here the keys
                // come back in alphabetical order.
                AssertValues(Lookup(host, "MetadataAttribute", "MetadataType", "invoice"), "amount", "due", "status", "supplier", "tags");
            }
        }

        [Fact]
        public void Lookup_single_selects_gives_the_enum_options_sorted()
        {
            using (var host = new Host())
            {
                AssertValues(Lookup(host, "MetadataSingleSelect", "MetadataType", "invoice", "AttributeName", "status"), "open", "paid");
            }
        }

        [Fact]
        public void Lookup_multi_selects_gives_the_multi_select_options_sorted()
        {
            using (var host = new Host())
            {
                AssertValues(Lookup(host, "MetadataMultiSelect", "MetadataType", "invoice", "AttributeName", "tags"), "archive", "tax", "urgent");
            }
        }

        [Fact]
        public void Lookups_fail_with_the_error_for_an_unknown_template_or_attribute()
        {
            using (var host = new Host())
            {
                // Each of the three lookups names an unknown template, and each must fail with
                // exactly one error that names it.
                foreach (var unknown_template in new[] { Lookup(host, "MetadataAttribute", "MetadataType", "nope"),
                    Lookup(host, "MetadataSingleSelect", "MetadataType", "nope", "AttributeName", "status"), Lookup(host, "MetadataMultiSelect", "MetadataType", "nope", "AttributeName", "tags") })
                {
                    Assert.Equal((StatusCodes.Error, "No metadata template 'nope'"), (unknown_template.Status, unknown_template.Errors.Single()));
                }
                // tags is a multiSelect field, so a single-select lookup on it fails, just as a
                // multi-select lookup does on an unknown attribute.
                Assert.Equal(StatusCodes.Error, Lookup(host, "MetadataSingleSelect", "MetadataType", "invoice", "AttributeName", "tags").Status);
                Assert.Equal(StatusCodes.Error, Lookup(host, "MetadataMultiSelect", "MetadataType", "invoice", "AttributeName", "nope").Status);
                // The template file is overwritten with unparseable JSON after the earlier
                // lookups, and even the plain template lookup then fails.
                File.WriteAllText(Path.Combine(host.Account, "metadata_templates.json"), "[");
                Assert.Equal(StatusCodes.Error, Lookup(host, "MetadataType").Status);
            }
        }

        /// <summary>The built-in fields, then the template's custom fields, as the host fills them.</summary>
        private static (IUpload Upload, Settings Settings, FieldSet Fields) UploadFields(Host host, string folder, string sub_folder, bool create_missing_folders)
        {
            // ToString gives "True" or "False", and ToLower turns it into the "true" or "false"
            // that is stored as the setting value.
            var (upload, settings) = host.ServiceAction<IUpload>("UploadDocument", "CreateMissingFolders", create_missing_folders.ToString().ToLower());
            var fields = new FieldSet();
            Assert.Equal(StatusCodes.Success, upload.GetBuiltinUploadFieldsAsync(host.ServiceContext, host.Connection, host.Authorisation, settings, fields, CancellationToken.None).Result.Status);
            fields["Folder"].Value = folder;
            fields["Sub Folder Name"].Value = sub_folder;
            fields["Name"].Value = "Scan";
            fields["Metadata Type"].Value = "invoice";
            Assert.Equal(StatusCodes.Success, upload.GetCustomUploadFieldsAsync(host.ServiceContext, host.Connection, host.Authorisation, settings, fields, fields, CancellationToken.None).Result.Status);
            return (upload, settings, fields);
        }

        private static ActionResult Upload(Host host, (IUpload Upload, Settings Settings, FieldSet Fields) upload, DocumentReferenceCollection references = null) =>
            upload.Upload.UploadDocumentAsync(host.ServiceContext, host.Connection, host.Authorisation, upload.Settings, upload.Fields, host.Local("a.pdf"), null,
                references ?? new DocumentReferenceCollection(), CancellationToken.None).Result;

        [Fact]
        public void Upload_document_uploads_into_a_new_sub_folder_with_the_mixin_fields_as_metadata()
        {
            using (var host = new Host())
            {
                var folder = host.Folder("Docs");
                var upload = UploadFields(host, folder, "2026", true);
                // Each custom field is named Mixins:<template>:<field key> and follows the
                // template's field order.
                Assert.Equal(new[] { "Folder", "Sub Folder Name", "Name", "Metadata Type", "Mixins:invoice:supplier", "Mixins:invoice:amount", "Mixins:invoice:due", "Mixins:invoice:status", "Mixins:invoice:tags" },
                    upload.Fields.Select(x => x.Name));
                // The template types map in order: string to String, float to Float, date to
                // DateTime, enum to SingleSelect and multiSelect to MultiSelect.
                Assert.Equal(new[] { "String", "Float", "DateTime", "SingleSelect", "MultiSelect" }, upload.Fields.Skip(4).Select(x => x.SelectedType));
                upload.Fields["Mixins:invoice:supplier"].Value = "ACME";
                upload.Fields["Mixins:invoice:status"].Value = "paid";
                var references = new DocumentReferenceCollection();

                Assert.Equal(StatusCodes.Success, Upload(host, upload, references).Status);
                var sub_folder = host.Box.GetFolderChildrenAsync(folder).Result.Value.Single();
                var file = host.Box.GetFolderChildrenAsync(sub_folder.Id).Result.Value.Single();
                // The name "Scan" gets the local file's .pdf extension.
                Assert.Equal(("2026", "Scan.pdf"), (sub_folder.Name, file.Name));
                // The upload reports the new file's id under the key DOCID.
                Assert.Equal(("DOCID", file.Id), (references.Single().Key, references.Single().Value));
                // Only fields that were given values appear: amount, due and tags were left empty
                // and are missing from the stored metadata.
                Assert.Equal(@"{""supplier"":""ACME"",""status"":""paid""}", host.Metadata(file.Id)["invoice"].ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        [Fact]
        public void Upload_converts_dates_in_each_form_floats_integers_and_multi_selects_and_fails_on_a_value_that_does_not_convert()
        {
            using (var host = new Host())
            {
                var folder = host.Folder("Docs");
                // Each date form maps to a UTC value. For example, "20261201" becomes
                // "2026-12-01T00:00:00Z", and "2026-12-03 10:30" keeps its time as 10:30:00Z.
                var dates = new Dictionary<string, string> { ["20261201"] = "2026-12-01T00:00:00Z", ["2026-12-02"] = "2026-12-02T00:00:00Z", ["2026-12-03 10:30"] = "2026-12-03T10:30:00Z" };
                foreach (var date in dates)
                {
                    var upload = UploadFields(host, folder, date.Key, true);
                    upload.Fields["Mixins:invoice:due"].Value = date.Key;
                    upload.Fields["Mixins:invoice:amount"].Value = "7";
                    ((Field)upload.Fields["Mixins:invoice:amount"]).SelectedType = "Integer";
                    // A multi-select value is split on "||", with the spaces trimmed, into a JSON
                    // array: ["tax","urgent"].
                    upload.Fields["Mixins:invoice:tags"].Value = "tax || urgent";

                    Assert.Equal(StatusCodes.Success, Upload(host, upload).Status);
                    // Each date form uploads into a sub folder named after the raw date text,
                    // which is how the file for that form is found again.
                    var file = host.Box.GetFolderChildrenAsync(host.Box.GetFolderChildrenAsync(folder).Result.Value.Single(x => x.Name == date.Key).Id).Result.Value.Single();
                    Assert.Equal($@"{{""amount"":7,""due"":""{date.Value}"",""tags"":[""tax"",""urgent""]}}", host.Metadata(file.Id)["invoice"].ToString(Newtonsoft.Json.Formatting.None));
                }

                foreach (var (field, value) in new[] { ("Mixins:invoice:amount", "12,5x"), ("Mixins:invoice:due", "someday") })
                {
                    var upload = UploadFields(host, folder, "bad", true);
                    upload.Fields[field].Value = value;
                    // "12,5x" is not a float and "someday" is not a date; each upload fails with
                    // Fatal rather than Error.
                    Assert.Equal(StatusCodes.Fatal, Upload(host, upload).Status);
                }
                var float_upload = UploadFields(host, folder, "float", true);
                float_upload.Fields["Mixins:invoice:amount"].Value = "12.5";
                // "12.5" with a dot converts under the Float type, while the comma form above was
                // refused.
                Assert.Equal(StatusCodes.Success, Upload(host, float_upload).Status);
                // The bad sub folder exists because create-missing-folders was on, but neither
                // failing upload left a file in it.
                Assert.Empty(host.Names(host.Box.GetFolderChildrenAsync(folder).Result.Value.Single(x => x.Name == "bad").Id));
            }
        }

        [Fact]
        public void Upload_refuses_a_missing_sub_folder_unless_create_missing_folders_is_checked_and_uses_one_that_is_there()
        {
            using (var host = new Host())
            {
                var folder = host.Folder("Docs");
                var existing = host.Folder("Scans", folder);

                // With create-missing-folders off, a sub folder that is not there stops the
                // upload, and no folder is made.
                Assert.Equal(StatusCodes.Fatal, Upload(host, UploadFields(host, folder, "New", false)).Status);
                Assert.Equal(new[] { "Scans" }, host.Names(folder));
                // "SCANS" finds the existing "Scans" folder, so sub folder names match regardless
                // of case.
                Assert.Equal(StatusCodes.Success, Upload(host, UploadFields(host, folder, "SCANS", false)).Status);
                Assert.Equal(new[] { "Scan.pdf" }, host.Names(existing));
            }
        }

        [Fact]
        public void The_connector_refuses_to_connect_without_a_usable_authorisation()
        {
            using (var host = new Host())
            {
                var (lookup, settings) = host.ServiceAction<ILookup>("MetadataType");
                // Three authorisations are tried: none at all, a client with no token, and a token
                // whose access token is empty. Each must end with Unauthorised and the error
                // "Error logging on".
                foreach (var authorisation in new[] { null, new ClientAuthorisation(host.Authorisation.Client, null), new ClientAuthorisation(host.Authorisation.Client, new OAuthToken { AccessToken = "" }) })
                {
                    var result = lookup.LookupValuesAsync(host.ServiceContext, host.Connection, authorisation, settings, CancellationToken.None).Result;

                    Assert.Equal(StatusCodes.Unauthorised, result.Status);
                    Assert.Equal("Error logging on", result.Errors.First());
                }
            }
        }
    }
}
