/*
 * Exercises the connector's client actions against a disposable Host. Each test creates folders
 * and files through the Host, queues with Answer the lines that the console dialogs will read, and
 * runs one action obtained from ClientAction. It then checks the ActionResult, the printed Out or
 * Error text, and what the folders hold. Answers are read in order, one line per prompt, so each
 * test's Answer list has to match exactly the prompts its calls raise.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.OAuth;
using Xunit;

namespace PriraTor.Connectors.Box.Tests
{
    public class ClientTests
    {
        [Fact]
        public void Connection_settings_show_the_custom_registration_only_and_sign_in_stores_a_token()
        {
            using (var host = new Host())
            {
                // The three fields of a custom OAuth registration, which are expected to be
                // visible only while OAuthRegistration is Custom.
                var registration = new[] { "ClientId", "ClientSecret", "RedirectUri" };
                // The connection's settings come in this order, and FormPosition is kept but never
                // shown.
                Assert.Equal(new[] { "OAuthRegistration", "ClientId", "ClientSecret", "RedirectUri", "AuthorisationToken", "FormPosition" }, host.Connection.Select(x => x.Id));
                Assert.False(host.Connection["FormPosition"].Visible);

                // Visibility is checked only after InitialiseForEdit. After that, each Change of
                // OAuthRegistration between Custom and Inbuilt shows or hides the three
                // registration fields together.
                host.Connection.InitialiseForEdit();
                Assert.All(registration, x => Assert.False(host.Connection[x].Visible));
                host.Connection.Change("OAuthRegistration", "Custom");
                Assert.All(registration, x => Assert.True(host.Connection[x].Visible));
                host.Connection.Change("OAuthRegistration", "Inbuilt");
                Assert.All(registration, x => Assert.False(host.Connection[x].Visible));

                // Browsing AuthorisationToken signs in with no answer queued and stores the
                // serialized token in the setting, so deserializing the stored value must give a
                // non-empty access token.
                Assert.True(host.Connection.Browse(host.Context, host.Connection, "AuthorisationToken"));
                Assert.NotEmpty(TokenSerializer.Deserialize(host.Connection["AuthorisationToken"].Value).AccessToken);
            }
        }

        [Fact]
        public void Connect_keeps_a_new_sign_in_in_memory_and_uses_the_stored_token_when_routing()
        {
            using (var host = new Host())
            {
                // With one file at the root, each browse dialog below is answered by a single
                // choose 1. Three answers are queued because ShowBrowseDialog runs three times and
                // each run asks once.
                host.File("a.pdf");
                // A custom registration makes the sign-in use this client id, which the sign-in
                // prints to Out.
                host.Connection["OAuthRegistration"].Value = "Custom";
                host.Connection["ClientId"].Value = "custom-app";
                var (browse, settings) = host.ClientAction<IKfiBrowse>("BrowseDocuments");
                host.Answer("choose 1", "choose 1", "choose 1");

                // Outside routing mode the new token is kept only in memory, so the
                // AuthorisationToken setting is still empty after a successful browse.
                Assert.Equal(ActionResult.OK, browse.ShowBrowseDialog(host.Context, host.Connection, settings, new List<string>(), new List<string>()));
                Assert.Equal("", host.Connection["AuthorisationToken"].Value);
                Assert.Contains("as OAuth client 'custom-app'", host.Out.ToString());

                // In routing mode the token is written to the setting. The next routed browse must
                // leave exactly the same value there, which shows that it reused the stored token
                // and stored no new sign-in.
                host.Context.RoutingMode = true;
                Assert.Equal(ActionResult.OK, browse.ShowBrowseDialog(host.Context, host.Connection, settings, new List<string>(), new List<string>()));
                var stored = host.Connection["AuthorisationToken"].Value;
                Assert.NotEmpty(stored);
                Assert.Equal(ActionResult.OK, browse.ShowBrowseDialog(host.Context, host.Connection, settings, new List<string>(), new List<string>()));
                Assert.Equal(stored, host.Connection["AuthorisationToken"].Value);
            }
        }

        [Fact]
        public void Connect_in_service_mode_without_a_stored_token_refuses()
        {
            using (var host = new Host())
            {
                // When running as a service with no stored token, the action must not sign in. It
                // returns Error and logs a message telling the user to sign in from the connection
                // settings, so no answers are queued.
                host.Context.RunningAsService = true;
                var (import, settings) = host.ClientAction<IJobImportDocuments>("ImportDocuments");

                Assert.Equal(ActionResult.Error, import.ImportDocuments(host.Context, host.Connection, settings, new[] { "*" }, null, host.Output, out _, new DocumentReferenceCollection()));
                Assert.Contains("No authorisation token found. OAuth Sign-In must be performed in the connection settings panel", host.Error.ToString());
            }
        }

        [Fact]
        public void Import_document_downloads_the_file_chosen_in_the_import_folder_and_deletes_it()
        {
            using (var host = new Host())
            {
                // Folder In lists a.pdf before b.pdf, so the choose 2 below picks b.pdf.
                var folder = host.Folder("In");
                host.File("a.pdf", folder);
                var b = host.File("b.pdf", folder);
                var (import, settings) = host.ClientAction<IJobImportDocument>("ImportDocument", "DeleteOnImport", "true");
                var references = new DocumentReferenceCollection();

                // Browsing for ImportFolder starts at the root, where In is the only item. The
                // choice is stored as a moniker of the form name || id.
                host.Answer("choose 1");
                Assert.True(settings.Browse(host.Context, host.Connection, "ImportFolder"));
                Assert.Equal("In || " + folder, settings["ImportFolder"].Value);

                // With DeleteOnImport true, the chosen b.pdf is downloaded to Output under its own
                // name and its id is recorded under the key DOCID. It is then deleted from In,
                // leaving only a.pdf.
                host.Answer("choose 2");
                Assert.Equal(ActionResult.OK, import.ImportDocument(host.Context, host.Connection, settings, null, null, host.Output, out var path, references));
                Assert.Equal(Path.Combine(host.Output, "b.pdf"), path);
                Assert.Equal(("DOCID", b), (references[0].Key, references[0].Value));
                Assert.Equal(new[] { "a.pdf" }, host.Names(folder));

                // An empty answer closes the dialog, and the action reports this as NoMapping
                // rather than as an error.
                host.Answer("");
                Assert.Equal(ActionResult.NoMapping, import.ImportDocument(host.Context, host.Connection, settings, null, null, host.Output, out path, references));
            }
        }

        [Fact]
        public void Import_documents_downloads_the_matches_up_to_the_limit_and_deletes_the_delete_matches()
        {
            using (var host = new Host())
            {
                // Worked case: the include patterns *.pdf and *.tif match a.pdf and b.tif, and
                // FileCountLimit 1 keeps only a.pdf, which DeleteOnImport then removes. c.xml
                // matches the delete pattern *.xml and is removed without being downloaded. b.tif
                // stays because it is over the limit, and d.doc stays because it matches nothing.
                var folder = host.Folder("In");
                host.File("a.pdf", folder);
                host.File("b.tif", folder);
                host.File("c.xml", folder);
                host.File("d.doc", folder);
                var (import, settings) = host.ClientAction<IJobImportDocuments>("ImportDocuments", "ImportFolder", "In || " + folder, "FileCountLimit", "1", "DeleteOnImport", "true");

                Assert.Equal(ActionResult.OK, import.ImportDocuments(host.Context, host.Connection, settings, new[] { "*.pdf", "*.tif" }, new[] { "*.xml" }, host.Output, out _, new DocumentReferenceCollection()));
                Assert.Equal(new[] { "a.pdf" }, host.Downloaded());
                Assert.Equal(new[] { "b.tif", "d.doc" }, host.Names(folder));
            }
        }

        [Fact]
        public void Output_document_uploads_into_the_output_folder_and_a_refused_upload_is_an_error()
        {
            using (var host = new Host())
            {
                // Out is the only item at the root, so choose 1 makes it the output folder.
                var folder = host.Folder("Out");
                var (output, settings) = host.ClientAction<IJobOutputDocument>("OutputDocument");
                host.Answer("choose 1");
                Assert.True(settings.Browse(host.Context, host.Connection, "OutputFolder"));

                Assert.Equal(ActionResult.OK, output.OutputDocument(host.Context, host.Connection, settings, host.Local("scan.pdf"), new DocumentReferenceCollection(), new DocumentInfo()));
                Assert.Equal(new[] { "scan.pdf" }, host.Names(folder));
                // A second upload of the same file name into Out is refused, and the job action
                // reports this as Error.
                Assert.Equal(ActionResult.Error, output.OutputDocument(host.Context, host.Connection, settings, host.Local("scan.pdf"), new DocumentReferenceCollection(), new DocumentInfo()));
            }
        }

        [Fact]
        public void Route_import_documents_downloads_the_matches_and_deletes_them_on_download()
        {
            using (var host = new Host())
            {
                host.Context.RoutingMode = true;
                var folder = host.Folder("In");
                host.File("a.pdf", folder);
                host.File("b.txt", folder);
                // DeleteOnDownload removes each match once it is downloaded: a.pdf is fetched and
                // deleted, while b.txt does not match *.pdf and stays.
                var (import, settings) = host.ClientAction<IRoutingImportDocuments>("RouteImportDocuments", "ImportFolder", "In || " + folder, "DeleteOnDownload", "true");

                // Routing actions report Success and Failed, where the job actions in the tests
                // above report OK and Error.
                Assert.Equal(ActionResult.Success, import.ImportDocuments(host.Context, host.Connection, settings, new[] { "*.pdf" }, null, host.Output, out _, new DocumentReferenceCollection()));
                Assert.Equal(new[] { "a.pdf" }, host.Downloaded());
                Assert.Equal(new[] { "b.txt" }, host.Names(folder));
            }
        }

        [Fact]
        public void Route_output_document_uploads_into_the_output_folder_and_a_refused_upload_fails()
        {
            using (var host = new Host())
            {
                host.Context.RoutingMode = true;
                var folder = host.Folder("Out");
                var (output, settings) = host.ClientAction<IRoutingOutputDocument>("RouteOutputDocument", "OutputFolder", "Out || " + folder);

                // Uploading scan.pdf again into the same folder is refused and gives Failed.
                Assert.Equal(ActionResult.Success, output.OutputDocument(host.Context, host.Connection, settings, host.Local("scan.pdf"), new DocumentReferenceCollection(), new DocumentInfo()));
                Assert.Equal(new[] { "scan.pdf" }, host.Names(folder));
                Assert.Equal(ActionResult.Failed, output.OutputDocument(host.Context, host.Connection, settings, host.Local("scan.pdf"), new DocumentReferenceCollection(), new DocumentInfo()));
            }
        }

        /// <summary>The built-in fields, then the chosen template's custom fields, as the host fills them.</summary>
        private static (IUploadDocument Upload, Settings Settings, FieldSet Fields) UploadFields(Host host, string folder, string sub_folder, bool create_missing_folders)
        {
            // CreateMissingFolders is passed as the text true or false. The folder moniker below
            // always uses the name Docs, which matches the folders the callers create. The same
            // FieldSet is passed twice to GetCustomUploadFields, and the tests expect it to gain
            // exactly one custom field set, from the invoice template.
            var (upload, settings) = host.ClientAction<IUploadDocument>("UploadDocument", "CreateMissingFolders", create_missing_folders.ToString().ToLower());
            var fields = new FieldSet();
            Assert.Equal(ActionResult.OK, upload.GetBuiltinUploadFields(host.Context, host.Connection, settings, fields));
            fields["Folder"].Value = "Docs || " + folder;
            fields["Sub Folder Name"].Value = sub_folder;
            fields["Name"].Value = "Scan";
            fields["Metadata Type"].Value = "invoice";
            Assert.Equal(ActionResult.OK, upload.GetCustomUploadFields(host.Context, host.Connection, settings, fields, fields));
            return (upload, settings, fields);
        }

        /// <summary>
        /// Uploads the local a.pdf with no index file. The stored name is the Name field plus the
        /// local file's extension, so the Name Scan gives Scan.pdf.
        /// </summary>
        private static ActionResult Upload(Host host, (IUploadDocument Upload, Settings Settings, FieldSet Fields) upload, DocumentReferenceCollection references = null) =>
            upload.Upload.UploadDocument(host.Context, host.Connection, upload.Settings, upload.Fields, host.Local("a.pdf"), null, references ?? new DocumentReferenceCollection(), new DocumentInfo());

        [Fact]
        public void Upload_document_uploads_into_a_new_sub_folder_with_the_custom_fields_as_metadata()
        {
            using (var host = new Host())
            {
                var folder = host.Folder("Docs");
                var (upload, settings) = host.ClientAction<IUploadDocument>("UploadDocument");
                var fields = new FieldSet();
                upload.GetBuiltinUploadFields(host.Context, host.Connection, settings, fields);
                // These are the built-in upload fields, in the order the action defines them.
                Assert.Equal(new[] { "Folder", "Sub Folder Name", "Name", "Metadata Type" }, fields.Select(x => x.Name));
                // Runs the field's browse dialog, writes the returned value into the field as the
                // host would, and returns that value for the asserts.
                string Browse(FieldSet field_set, string name)
                {
                    string value = null;
                    Assert.Equal(ActionResult.OK, upload.BrowseStaticFieldValue(host.Context, host.Connection, settings, field_set, name, ref value));
                    return field_set[name].Value = value;
                }

                // The answers are used in order: choose 1 picks Docs for Folder and 1 picks
                // invoice as the metadata type. Then 2 picks open for status, and 1 2 picks the
                // first two tags options, which are joined with ' || '.
                host.Answer("choose 1", "1", "2", "1 2");
                Browse(fields, "Folder");
                Assert.Equal("invoice", Browse(fields, "Metadata Type"));
                Assert.Equal(ActionResult.OK, upload.GetCustomUploadFields(host.Context, host.Connection, settings, fields, fields));
                var custom = fields.CustomFieldSets.Single();
                Assert.Equal("invoice", custom.Name);
                // Each custom field carries the type of its template field. Because amount is a
                // Float, 12.5 is written below as a JSON number.
                Assert.Equal(new[] { "String", "Float", "DateTime", "SingleSelect", "MultiSelect" }, custom.Select(x => x.SelectedType));
                Assert.Equal("open", Browse(custom, "status"));
                Assert.Equal("urgent || tax", Browse(custom, "tags"));
                custom["supplier"].Value = "ACME";
                custom["amount"].Value = "12.5";
                fields["Name"].Value = "Scan";
                // Sub folder 2026 does not exist yet. Under the action's default settings the
                // upload creates it and puts Scan.pdf inside.
                fields["Sub Folder Name"].Value = "2026";
                var references = new DocumentReferenceCollection();

                Assert.Equal(ActionResult.OK, Upload(host, (upload, settings, fields), references));
                var sub_folder = host.Box.GetFolderChildrenAsync(folder).Result.Value.Single();
                var file = host.Box.GetFolderChildrenAsync(sub_folder.Id).Result.Value.Single();
                Assert.Equal(("2026", "Scan.pdf"), (sub_folder.Name, file.Name));
                Assert.Equal(file.Id, references.Single().Value);
                // Only the filled custom fields are written: due was left empty and is absent,
                // amount is a number, and tags is an array.
                Assert.Equal(@"{""supplier"":""ACME"",""amount"":12.5,""status"":""open"",""tags"":[""urgent"",""tax""]}",
                    host.Metadata(file.Id)["invoice"].ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        [Fact]
        public void Upload_converts_dates_in_each_form_floats_integers_and_multi_selects_and_fails_on_a_value_that_does_not_convert()
        {
            using (var host = new Host())
            {
                var folder = host.Folder("Docs");
                // Each accepted date form becomes a UTC timestamp with a Z suffix; for example,
                // 20261201 becomes 2026-12-01T00:00:00Z, and 2026-12-03 10:30 keeps its time. Each
                // date also names its own new sub folder, so the three uploads never meet.
                var dates = new Dictionary<string, string> { ["20261201"] = "2026-12-01T00:00:00Z", ["2026-12-02"] = "2026-12-02T00:00:00Z", ["2026-12-03 10:30"] = "2026-12-03T10:30:00Z" };
                foreach (var date in dates)
                {
                    var upload = UploadFields(host, folder, date.Key, true);
                    var custom = upload.Fields.CustomFieldSets.Single();
                    custom["due"].Value = date.Key;
                    // Switching amount to Integer checks the integer conversion, and the single
                    // tag tax still becomes a one-element array.
                    custom["amount"].Value = "7";
                    ((Field)custom["amount"]).SelectedType = "Integer";
                    custom["tags"].Value = "tax";

                    Assert.Equal(ActionResult.OK, Upload(host, upload));
                    var file = host.Box.GetFolderChildrenAsync(host.Box.GetFolderChildrenAsync(folder).Result.Value.Single(x => x.Name == date.Key).Id).Result.Value.Single();
                    // supplier and status are unset, so they are absent from the metadata.
                    Assert.Equal($@"{{""amount"":7,""due"":""{date.Value}"",""tags"":[""tax""]}}", host.Metadata(file.Id)["invoice"].ToString(Newtonsoft.Json.Formatting.None));
                }

                // 12,5x is not a float and someday is not a date, so each upload fails.
                foreach (var (field, value) in new[] { ("amount", "12,5x"), ("due", "someday") })
                {
                    var upload = UploadFields(host, folder, "bad", true);
                    upload.Fields.CustomFieldSets.Single()[field].Value = value;
                    Assert.Equal(ActionResult.Fail, Upload(host, upload));
                }
                // Both failed uploads use the sub folder bad. Single shows that it was made only
                // once and reused, and it holds no file.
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

                // With CreateMissingFolders false, a sub folder that does not exist fails the
                // upload and nothing is created. SCANS matches the existing Scans regardless of
                // case, so that upload goes into Scans.
                Assert.Equal(ActionResult.Fail, Upload(host, UploadFields(host, folder, "New", false)));
                Assert.Equal(new[] { "Scans" }, host.Names(folder));
                Assert.Equal(ActionResult.OK, Upload(host, UploadFields(host, folder, "SCANS", false)));
                Assert.Equal(new[] { "Scan.pdf" }, host.Names(existing));
            }
        }

        /// <summary>
        /// Runs a browse action with the given setting id and value pairs, and returns the display
        /// values that the action fills in.
        /// </summary>
        private static List<string> Browse(Host host, string action_id, params string[] values)
        {
            var (browse, settings) = host.ClientAction<IKfiBrowse>(action_id, values);
            var display_values = new List<string>();
            Assert.Equal(ActionResult.OK, browse.ShowBrowseDialog(host.Context, host.Connection, settings, display_values, new List<string>()));
            return display_values;
        }

        [Fact]
        public void Browse_documents_starts_at_the_chosen_folder_and_returns_the_chosen_file_id()
        {
            using (var host = new Host())
            {
                var folder = host.Folder("Docs");
                var id = host.File("a.pdf", folder);
                var (browse, settings) = host.ClientAction<IKfiBrowse>("BrowseDocuments");
                // The first choose 1 sets RootFolder to Docs from the root. The second picks a.pdf
                // inside Docs, where the dialog now starts, and the display value is that file's
                // id.
                host.Answer("choose 1", "choose 1");

                Assert.True(settings.Browse(host.Context, host.Connection, "RootFolder"));
                var display_values = new List<string>();
                Assert.Equal(ActionResult.OK, browse.ShowBrowseDialog(host.Context, host.Connection, settings, display_values, new List<string>()));
                Assert.Equal(new[] { id }, display_values);
            }
        }

        [Fact]
        public void Browse_folders_returns_the_chosen_folder_as_a_moniker()
        {
            using (var host = new Host())
            {
                var folder = host.Folder("Docs");
                host.Answer("choose 1");

                // A chosen folder comes back as the moniker name || id.
                Assert.Equal(new[] { "Docs || " + folder }, Browse(host, "BrowseFolders"));
            }
        }

        [Fact]
        public void Browse_metadata_types_returns_the_chosen_template_key()
        {
            using (var host = new Host())
            {
                // Metadata templates are listed as invoice then contract, so the answer 2 returns
                // the key contract.
                host.Answer("2");

                Assert.Equal(new[] { "contract" }, Browse(host, "BrowseMetadataTypes"));
            }
        }

        [Fact]
        public void Browse_single_selects_offers_the_enum_fields_and_returns_the_chosen_option()
        {
            using (var host = new Host())
            {
                var (browse, settings) = host.ClientAction<IKfiBrowse>("BrowseMetadataSingleSelect");
                // 1 picks invoice, 1 picks status as the first field offered, and 2 picks its
                // option open. Only single-select fields are offered for AttributeName, so the
                // multi-select Tags is never printed.
                host.Answer("1", "1", "2");

                Assert.True(settings.Browse(host.Context, host.Connection, "MetadataType"));
                Assert.True(settings.Browse(host.Context, host.Connection, "AttributeName"));
                Assert.Equal(("invoice", "status"), (settings["MetadataType"].Value, settings["AttributeName"].Value));
                Assert.DoesNotContain("Tags", host.Out.ToString());
                var display_values = new List<string>();
                Assert.Equal(ActionResult.OK, browse.ShowBrowseDialog(host.Context, host.Connection, settings, display_values, new List<string>()));
                Assert.Equal(new[] { "open" }, display_values);
            }
        }

        [Fact]
        public void Browse_multi_selects_offers_the_multi_select_fields_and_joins_the_chosen_options()
        {
            using (var host = new Host())
            {
                var (browse, settings) = host.ClientAction<IKfiBrowse>("BrowseMetadataMultiSelect");
                // Here only multi-select fields are offered, so 1 picks tags and Status is never
                // printed. The answer 1 3 picks options urgent and archive, which are joined with
                // ' || '.
                host.Answer("1", "1", "1 3");

                Assert.True(settings.Browse(host.Context, host.Connection, "MetadataType"));
                Assert.True(settings.Browse(host.Context, host.Connection, "AttributeName"));
                Assert.Equal(("invoice", "tags"), (settings["MetadataType"].Value, settings["AttributeName"].Value));
                Assert.DoesNotContain("Status", host.Out.ToString());
                var display_values = new List<string>();
                Assert.Equal(ActionResult.OK, browse.ShowBrowseDialog(host.Context, host.Connection, settings, display_values, new List<string>()));
                Assert.Equal(new[] { "urgent || archive" }, display_values);
            }
        }

        [Fact]
        public void Browse_window_shows_the_path_lists_searches_creates_renames_and_goes_back_and_forward()
        {
            using (var host = new Host())
            {
                // The tree is A and top.pdf at the root, B inside A, and deep.pdf of 8 bytes
                // inside B. The dialog starts at B and prints the path from the root.
                var a = host.Folder("A");
                var b = host.Folder("B", a);
                var deep = host.File("deep.pdf", b);
                host.File("top.pdf");
                // Expected run: search pdf from B finds only deep.pdf, so top.pdf at the root is
                // not found. m3 is answered with the name C, and open 1 enters C, which is listed
                // first. m1 goes back to B, m2 goes forward to C, and m1 returns to B. rename 2
                // renames deep.pdf to deep2.pdf, and choose 2 returns it.
                host.Answer("search pdf", "m3", "C", "open 1", "m1", "m2", "m1", "rename 2", "deep2.pdf", "choose 2");

                Assert.Equal(new[] { deep }, Browse(host, "BrowseDocuments", "RootFolder", "B || " + b));
                var shown = host.Out.ToString();
                Assert.Contains("Path: All Files / A / B", shown);
                Assert.Contains("1. Document deep.pdf (8 bytes) *", shown);
                Assert.Matches(@"Found for 'pdf':\s+1\. Document deep\.pdf \(8 bytes\) \*\s+Menu", shown);
                // Entering C by open 1 and again by m2 is what makes In C: appear exactly twice.
                Assert.Equal(2, Regex.Matches(shown, "In C:").Count);
                // After the run, B holds the new folder C and the renamed file, while the chosen
                // item's id is still the id of deep.
                Assert.Equal(new[] { "C", "deep2.pdf" }, host.Names(b));
            }
        }

        [Fact]
        public void Browse_window_lets_only_permitted_kinds_be_chosen_or_searched_for()
        {
            using (var host = new Host())
            {
                var folder = host.Folder("Alpha");
                host.File("alpha.pdf");
                // Alpha is listed before alpha.pdf. choose 2 on the file is refused, because
                // browsing for folders lets only folders be chosen. search alpha then lists only
                // the folder, and choose 1 picks it from the results.
                host.Answer("choose 2", "search alpha", "choose 1");

                Assert.Equal(new[] { "Alpha || " + folder }, Browse(host, "BrowseFolders"));
                Assert.Contains("Can't choose alpha.pdf", host.Out.ToString());
                Assert.Matches(@"Found for 'alpha':\s+1\. Folder Alpha \*\s+Menu", host.Out.ToString());
            }
        }
    }
}
