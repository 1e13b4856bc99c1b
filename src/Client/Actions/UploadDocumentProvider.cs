/*
 * Uploads a document into a Box folder, with optional enterprise metadata. The host calls
 * SettingDefinitions and GetBuiltinUploadFields to declare the action's settings and built-in
 * fields. It calls GetCustomUploadFields to add one field per property of the chosen metadata
 * template, BrowseStaticFieldValue to let the user pick folder, template or option values, and
 * UploadDocument to perform the upload. The three methods that talk to Box each build a client
 * through the shared connector and read values through the nested Settings and Fields helpers.
 * Multi-select values travel as one delimited string and are split back into a list before upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.Box.Library;
using PriraTor.Connectors.Box.UI;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.UI;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;
using PriraTor.Connectors.Sdk.UI.Shared.Common;
using IFieldSet = PriraTor.Connectors.Sdk.Client.Actions.Upload.IFieldSet;

namespace PriraTor.Connectors.Box.Client.Actions {
	/// <summary>
	/// Registers the provider under the action key UploadDocument; the connector passed to the
	/// constructor is its only field and is shared by every call.
	/// </summary>
	[ActionDescriptor("UploadDocument", "Upload Document", Description = "Upload a New Document or Revised Document.")]
	internal class UploadDocumentProvider : IUploadDocument {
		private readonly Connector _connector;

		public UploadDocumentProvider(Connector connector) {
			_connector = connector;
		}

		/// <summary>
		/// Delegates to Settings so the setting keys are declared beside the Load method that reads
		/// them back.
		/// </summary>
		public bool SettingDefinitions(IContext context, ISettings upload_settings) {
			return Settings.SettingDefinitions(context, upload_settings);
		}

		/// <summary>
		/// Delegates to Fields, which declares the folder, sub folder name, name and metadata type
		/// fields.
		/// </summary>
		public ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set) {
			return Fields.GetBuiltinUploadFields(context, connection_settings, upload_settings, upload_field_set);
		}

		/// <summary>
		/// Adds a custom field set named after the key of the metadata template chosen in the
		/// Metadata Type field, with one field per template property. Returns Cancel when the
		/// template lookup reports failure, and Fail when no client can be created or an exception
		/// is thrown.
		/// </summary>
		public ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields) {
			// Maps a Box template field type, ignoring case, to one of this connector's field
			// types; any other type falls back to String, and Integer is never produced here.
			string GetType(global::Box.V2.Models.BoxMetadataTemplateField prop) {
				switch (prop.Type.ToLower()) {
					case "date":
						return Fields.FIELD_TYPE_DATETIME;
					case "enum":
						return Fields.FIELD_TYPE_SINGLE_SELECT;
					case "float":
						return Fields.FIELD_TYPE_FLOAT;
					case "multiselect":
						return Fields.FIELD_TYPE_MULTI_SELECT;
					case "string":
						return Fields.FIELD_TYPE_STRING;
				}

				return Fields.FIELD_TYPE_STRING;
			}

			// Reads the metadata type straight from the current field set by name; a null value
			// becomes an empty string before the template lookup.
			string metadata_type = current_field_set.Fields.Where(x => x.Name == Fields.FIELD_NAME_METADATA_TYPE).First()?.Value ?? "";
			try {
				context.LogDebugMessage(LogLevel.Trace, "Loading output settings");

				if (!_connector.CreateClient(context, connection_settings, out var client))
					return ActionResult.Fail;

				// The async client call is blocked on because this interface is synchronous;
				// GetAwaiter().GetResult() rethrows the inner exception, which the catch below
				// logs.
				var template = client.GetEnterpriseMetadataTemplateAsync(metadata_type).GetAwaiter().GetResult();
				if (template.Success) {
					// The new set takes the template key as its name; ReadActionFields later picks
					// the custom set whose name equals the Metadata Type value, so the two must
					// agree.
					var metadata_type_field_set = custom_fields.AddFieldSet(template.Value.TemplateKey, Fields.FIELD_TYPES);
					metadata_type_field_set.AvailableFieldTypes = Fields.FIELD_TYPES;
					foreach (var prop in template.Value.Fields) {
						var type = GetType(prop);
						// Select types pass true as the last AddField argument and other types
						// pass false; for example a template field of type "enum" maps to
						// SingleSelect, giving true.
						var is_multi = type == Fields.FIELD_TYPE_SINGLE_SELECT || type == Fields.FIELD_TYPE_MULTI_SELECT;
						metadata_type_field_set.AddField(prop.Key, "", false, Fields.FIELD_TYPES, type, 0, 0, ValueRequiredTypes.WarningUserRequired, is_multi);
						context.LogDebugMessage(LogLevel.Trace, "Added custom field: " + prop.DisplayName);
					}

					return ActionResult.Success;
				}

				return ActionResult.Cancel;
			} catch (Exception ex) {
				context.LogException(LogLevel.Error, ex);
				context.LogUserErrorMessage("GetCustomUploadFields Ex: " + ex.Message);
				return ActionResult.Fail;
			}
		}

		/// <summary>
		/// Lets the user pick a field value: a folder through the browse window, a template key
		/// from the enterprise template list, or option keys for a select-type metadata field. On a
		/// choice the text goes into field_value and Success is returned; closing a dialog without
		/// choosing yields Cancel.
		/// </summary>
		public ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value) {
			try {
				var settings = new Settings();
				settings.Load(upload_settings);

				var fieldset = new Fields();
				fieldset.Load(current_field_set);

				if (!_connector.CreateClient(context, connection_settings, out var client))
					return ActionResult.Fail;

				BoxBrowseWindowMediator mediator;
				switch (field_name) {
					case Fields.FIELD_NAME_FOLDER:
						mediator = new BoxBrowseWindowMediator(client, new BrowseObjectDefinition[] { BrowseTypes.FOLDER });
						// The browse window starts at the currently stored folder, or with null
						// when none is set yet.
						var presenter = new BrowseWindowPresenter(mediator, fieldset.Folder?.Id);
						if (DialogUtil.ShowBrowseWindow(presenter, context, settings.FormPosition, out global::Box.V2.Models.BoxFolder folder) == true) {
							var selected_folder = new ItemMoniker { Id = folder.Id, Name = folder.Name };
							// The folder is stored as a serialised moniker holding both id and
							// name, which Fields.Load deserialises again.
							field_value = selected_folder.Serialise();
							context.LogDebugMessage(LogLevel.Trace, $"Item returned = {field_value}");
							return ActionResult.Success;
						}
						break;
					case Fields.FIELD_NAME_METADATA_TYPE: {
						var result_meta = client.GetEnterpriseMetadataTemplatesAsync().GetAwaiter().GetResult();
						if (result_meta.Success) {
							// Keys and display names come from the same sequence in the same
							// order, so the index chosen among names maps to the matching key. For
							// example, choosing the second display name stores the second template
							// key.
							var meta_types = result_meta.Value.Select(x => x.TemplateKey).ToArray();
							var meta_type_names = result_meta.Value.Select(x => x.DisplayName).ToList();
							var title = "Choose Metadata Type";
							if (context.FormTools.ShowChooseFromListForm(title, "", meta_type_names, null, false, out IEnumerable<int> indexes, null, context.OwnerWindow) == ActionResult.Success) {
								field_value = meta_types[indexes.First()];
								context.LogDebugMessage(LogLevel.Trace, $"Item returned = {field_value}");
								return ActionResult.Success;
							}
							break;
						}

						// Reached only when the template list call fails; this logs a warning and
						// returns Fail rather than Cancel.
						context.LogDebugMessage(LogLevel.Warning, result_meta.ErrorMessage);
						return ActionResult.Fail;
					}
					default:
						// Any other field name is treated as a metadata field; its selected type
						// decides whether an option list is offered, and other types fall through
						// to Cancel.
						switch (current_field_set.Fields[field_name].SelectedType) {
							case Fields.FIELD_TYPE_SINGLE_SELECT: {
								// Options come from the template named by the Metadata Type value
								// that Fields loaded from the root field set.
								var result = client.GetEnterpriseMetadataTemplateAsync(fieldset.MetadataType).GetAwaiter().GetResult();
								if (result.Success) {
									var field = result.Value.Fields.Where(x => x.Key == field_name).FirstOrDefault();
									if (field?.Options != null && field.Options.Any()) {
										var options = field.Options.Select(x => x.Key).ToArray();
										var title = "Choose Enum value";
										if (context.FormTools.ShowChooseFromListForm(title, "", options, null, false, out IEnumerable<int> indexes, null, context.OwnerWindow) == ActionResult.Success) {
											field_value = options[indexes.First()];
											context.LogDebugMessage(LogLevel.Trace, $"Item returned = {field_value}");
											return ActionResult.Success;
										}
									}
								}

								break;
							}
							case Fields.FIELD_TYPE_MULTI_SELECT: {
								var result = client.GetEnterpriseMetadataTemplateAsync(fieldset.MetadataType).GetAwaiter().GetResult();
								if (result.Success) {
									var field = result.Value.Fields.Where(x => x.Key == field_name).FirstOrDefault();
									if (field?.Options != null && field.Options.Any()) {
										var options = field.Options.Select(x => x.Key).ToArray();
										var title = "Choose Multi Select value";
										// Passing true here allows several choices, unlike the
										// single-select branch.
										if (context.FormTools.ShowChooseFromListForm(title, "", options, null, true, out IEnumerable<int> indexes, null, context.OwnerWindow) == ActionResult.Success) {
											var texts = indexes.Select(x => options[x]);
											// Chosen option keys are joined in index order with
											// the shared delimiter, which ReadActionFields splits
											// on; picking options a and b gives a, the delimiter,
											// then b.
											field_value = string.Join(BoxConstants.UPLOAD_MULTI_FIELD_DELIMITER, texts);
											context.LogDebugMessage(LogLevel.Trace, $"Item returned = {field_value}");
											return ActionResult.Success;
										}
									}
								}

								break;
							}
						}

						break;
				}

				return ActionResult.Cancel;
			} catch (Exception ex) {
				context.LogException(LogLevel.Error, ex);
				context.LogUserErrorMessage("BrowseStaticFieldValue Ex: " + ex.Message);
				return ActionResult.Fail;
			}
		}

		/// <summary>
		/// Resolves the target folder, creating a named sub folder when needed and allowed, uploads
		/// the file with its name and metadata, and records the new file id as a document
		/// reference. Box failures are logged for the user and return Fail; exceptions, including a
		/// FormatException from metadata conversion, are caught and return Fail.
		/// </summary>
		public ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set/*This contains the populated field values, if any*/, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info) {
			try {
				if (!_connector.CreateClient(context, connection_settings, out var client))
					return ActionResult.Fail;

				ClientResult<global::Box.V2.Models.BoxFile> result = null;
				// Sizes the progress item that wraps the upload.
				var number_of_steps = 2;
				var settings = new Settings();
				settings.Load(upload_settings);
				var fieldset = new Fields();
				fieldset.Load(upload_field_set);

				// Folder must hold a value here; a missing one throws and ends in the catch block
				// with Fail.
				var target_folder_id = fieldset.Folder.Id;
				// Load turns an empty sub folder name into null, so a blank value uploads straight
				// into the chosen folder.
				if (fieldset.SubFolderName != null) {
					//check if subfolder exists
					var folders = client.GetFolderChildrenAsync(fieldset.Folder.Id).GetAwaiter().GetResult();
					if (!folders.Success) {
						context.LogUserErrorMessage(folders?.ErrorMessage);
						return ActionResult.Fail;
					}

					// Only folders among the children are compared, by name ignoring case, so
					// "Invoices" matches an existing "invoices" folder.
					var target_subfolder = folders.Value.Where(x => x is global::Box.V2.Models.BoxFolder).FirstOrDefault(x => string.Equals(x.Name, fieldset.SubFolderName, StringComparison.InvariantCultureIgnoreCase));
					if (target_subfolder == null) {
						// With Create Missing Folders unchecked, a missing sub folder fails the
						// upload instead of being created.
						if (settings.CreateMissingFolders) {
							var result_folder = client.CreateFolderAsync(fieldset.SubFolderName, fieldset.Folder.Id).GetAwaiter().GetResult();
							if (!result_folder.Success) {
								context.LogUserErrorMessage(result_folder?.ErrorMessage);
								return ActionResult.Fail;
							}

							target_folder_id = result_folder.Value.Id;
						} else {
							context.LogUserErrorMessage("Unable to create the missing subfolder as 'Create Missing Folders' setting is not checked");
							return ActionResult.Fail;
						}
					} else {
						target_folder_id = target_subfolder.Id;
					}
				}

				using (var progress = context.ProgressItems.CreateItem("Uploading file to Box ... Please wait", "", number_of_steps, 0, context.OwnerWindow)) {
					progress.StatusMessage = "Uploading document to Box";
					// The request carries the Name field as file name and the resolved target
					// folder as parent.
					var document_properties = fieldset.LoadDocument(target_folder_id);
					// Converts the populated metadata fields to typed values; the result is null
					// when no custom field set matches the metadata type.
					var options = fieldset.ReadActionFields(upload_field_set/*This contains the populated field values, if any*/);
					result = client.UploadFileAsync(document_path, document_properties, fieldset.Folder?.Id, fieldset.MetadataType, options).GetAwaiter().GetResult();
					if (result?.Success == true) {
						progress.Complete("Uploading document completed");
						context.LogDebugMessage(LogLevel.Debug, "Adding document reference: DocumentId=" + result.Value.Id);
						// The Box file id is stored as a system reference under the key DOCID and
						// used for all three value arguments.
						document_references.Add("DOCID", "Document ID", result.Value.Id, result.Value.Id, result.Value.Id, DocumentReferenceTypes.System);
					} else {
						context.LogUserErrorMessage(result?.ErrorMessage);
						return ActionResult.Fail;
					}
				}

				return result?.Success == true ? ActionResult.Success : ActionResult.Cancel;
			} catch (Exception ex) {
				context.LogException(LogLevel.Error, ex);
				context.LogUserErrorMessage("UploadDocument Ex: " + ex.Message);
				return ActionResult.Fail;
			}
		}

		/// <summary>
		/// Holds the upload settings: the Create Missing Folders checkbox and a hidden Form
		/// Position text setting, declared and read through the same key constants.
		/// </summary>
		private class Settings {
			const string FORM_POSITION = "FormPosition";
			const string CREATE_MISSING_FOLDERS = "CreateMissingFolders";
			public bool CreateMissingFolders { get; private set; }
			public ISetting FormPosition { get; private set; }

			public void Load(ISettings action_settings) {
				CreateMissingFolders = action_settings[CREATE_MISSING_FOLDERS].Checked;
				FormPosition = action_settings[FORM_POSITION];
			}

			public static bool SettingDefinitions(IContext context, ISettings upload_settings) {
				upload_settings.AddCheckBoxSetting(CREATE_MISSING_FOLDERS, "Create Missing Folders", "Check this option to automatically create missing sub folders, or leave unchecked to force the upload to fail when a sub folder is missing", "true", "false");
				upload_settings.AddTextSetting(FORM_POSITION, "Form Position", "");
				upload_settings[FORM_POSITION].Visible = false;
				return true;
			}
		}

		/// <summary>
		/// Declares the built-in upload fields and their types, loads their values at browse and
		/// upload time, and converts metadata values for the upload request.
		/// </summary>
		private class Fields {
			internal static readonly string[] FIELD_TYPES = {Fields.FIELD_TYPE_STRING, Fields.FIELD_TYPE_DATETIME, Fields.FIELD_TYPE_FLOAT, Fields.FIELD_TYPE_INTEGER, Fields.FIELD_TYPE_SINGLE_SELECT, Fields.FIELD_TYPE_MULTI_SELECT};
			/// <summary>
			/// Sub Folder Name offers only String as its type, unlike the other built-in fields.
			/// </summary>
			internal static readonly string[] SYSTEM_FIELD_TYPES = { Fields.FIELD_TYPE_STRING};
			internal const string FIELD_NAME_FOLDER = "Folder";
			internal const string FIELD_NAME_SUB_FOLDER_NAME = "Sub Folder Name";
			internal const string FIELD_NAME_NAME = "Name";
			internal const string FIELD_NAME_METADATA_TYPE = "Metadata Type";


			internal const string FIELD_TYPE_STRING = "String";
			internal const string FIELD_TYPE_DATETIME = "DateTime";
			internal const string FIELD_TYPE_FLOAT = "Float";
			internal const string FIELD_TYPE_INTEGER = "Integer";
			internal const string FIELD_TYPE_SINGLE_SELECT = "SingleSelect";
			internal const string FIELD_TYPE_MULTI_SELECT = "MultiSelect";

			public ItemMoniker Folder { get; private set; }

			public string SubFolderName { get; private set; }

			public string Name { get; private set; }

			public string MetadataType { get; private set; }

			public void Load(IFieldSet action_field_set) {
				var root_field_set = action_field_set;
				// Walks up the Parent links so values are read from the top-level set whichever
				// nested set the caller passes.
				while (root_field_set.Parent != null) {
					root_field_set = root_field_set.Parent;
				}

				string GetFieldValue(string field_name, string default_value) {
					var ret = root_field_set.Fields[field_name].Value;
					// Empty values become the default, which is null for every field here, so
					// callers test for null.
					if (string.IsNullOrEmpty(ret)) {
						ret = default_value;
					}

					return ret;
				}

				// Trimming follows the empty check, so whitespace-only text yields an empty string
				// rather than null.
				var value = GetFieldValue(FIELD_NAME_FOLDER, null)?.Trim();
				Folder = ItemMoniker.DeserialiseOrNull(value);
				SubFolderName = GetFieldValue(FIELD_NAME_SUB_FOLDER_NAME, null)?.Trim();
				Name = GetFieldValue(FIELD_NAME_NAME, null)?.Trim();
				MetadataType = GetFieldValue(FIELD_NAME_METADATA_TYPE, null)?.Trim();
			}

			public static ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set) {
				upload_field_set.AvailableFieldTypes = FIELD_TYPES;
				upload_field_set.AllowArbitraryFieldNameEntry = true;

				upload_field_set.AddField(FIELD_NAME_FOLDER, "", true, FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.WarningUserRequired, true);
				upload_field_set.AddField(FIELD_NAME_SUB_FOLDER_NAME, null, true, SYSTEM_FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.WarningUserRequired, false);
				upload_field_set.AddField(FIELD_NAME_NAME, "", true, FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.WarningUserRequired, true);
				upload_field_set.AddField(FIELD_NAME_METADATA_TYPE, "", true, FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.WarningUserRequired, true);
				return ActionResult.Success;
			}

			public global::Box.V2.Models.BoxFileRequest LoadDocument(string parent_folder_id) {
				var document_properties = new global::Box.V2.Models.BoxFileRequest();
				document_properties.Name = this.Name;
				document_properties.Parent = new global::Box.V2.Models.BoxRequestEntity() { Id = parent_folder_id };
				return document_properties;
			}

			/// <summary>
			/// Builds the metadata dictionary from the non-ignored custom field set whose name
			/// equals the Metadata Type value, skipping fields with empty values. Returns null when
			/// no set matches; when several match, the last one wins because ret is replaced each
			/// time.
			/// </summary>
			public Dictionary<string, object> ReadActionFields(IFieldSet field_set) {
				Dictionary<string, object> ret = null;
				foreach (var child in field_set.CustomFieldSets) {
					if (!child.IsIgnored && child.Name == this.MetadataType) {
						ret = new Dictionary<string, object>();
						foreach (var field in child.Fields) {
							if (!string.IsNullOrEmpty(field.Value)) {
								switch (field.SelectedType) {
									case Fields.FIELD_TYPE_DATETIME:
										if (TryConvertToDate(field.Value, out var date_value)) {
											// Every accepted date form is rewritten with this one
											// format string, so compact and dashed input reach Box
											// the same way.
											ret.Add(field.Name, date_value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssZ"));
										} else {
											throw new FormatException($"{field.Value} is not in the valid format of yyyy-MM-dd'T'HH:mm:ssZ");
										}

										break;
									case Fields.FIELD_TYPE_MULTI_SELECT:
										// Splits on the delimiter BrowseStaticFieldValue joins
										// with; StringSplitOptions.None keeps empty entries, so a
										// trailing delimiter adds an empty last item.
										var values = field.Value.Split(new [] {BoxConstants.UPLOAD_MULTI_FIELD_DELIMITER}, StringSplitOptions.None).ToList();
										ret.Add(field.Name, values);
										break;
									case Fields.FIELD_TYPE_FLOAT:
										// Float values are parsed as decimal with the current
										// culture, so the accepted decimal separator depends on
										// the machine's settings.
										if (decimal.TryParse(field.Value, out var floatvalue)) {
											ret.Add(field.Name, floatvalue);
										} else {
											throw new FormatException($"{field.Value} is not readable as a floating point number");
										}

										break;
									case Fields.FIELD_TYPE_INTEGER:
										if (long.TryParse(field.Value, out var integervalue)) {
											ret.Add(field.Name, integervalue);
										} else {
											throw new FormatException($"{field.Value} is not readable as an integer number");
										}

										break;
									// String and single-select values go as raw text.
									default: //String
										ret.Add(field.Name, field.Value);
										break;
								}
							}
						}
					}
				}

				return ret;
			}

			/// <summary>
			/// Tries compact yyyyMMdd, then dashed yyyy-MM-dd, both with the invariant culture and
			/// taken as local time, before falling back to the culture-dependent general parse.
			/// </summary>
			private bool TryConvertToDate(string input_value, out DateTime date) {
				//Try Date Format No dashes
				if (DateTime.TryParseExact(input_value, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out date)) {
					return true;
				} 
				
				if (DateTime.TryParseExact(input_value, "yyyy'-'MM'-'dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out date)) {
					return true;
				}

				return DateTime.TryParse(input_value, out date);
			}
		}
	}
}
