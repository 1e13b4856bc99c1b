/*
 * Provides a Box upload action: it declares a "Create Missing Folders" setting, four built-in
 * fields and custom fields taken from an enterprise metadata template, then uploads a file.
 * `UploadDocumentAsync` drives the flow. It creates a client through the connector, loads
 * `Settings` and `Fields`, and resolves the target folder, finding or creating a named subfolder.
 * It then builds the file request, converts custom field values by their selected type and uploads
 * them with the file. Custom fields are named "Mixins:{template key}:{field key}" when they are
 * defined, and `ReadActionFields` relies on that shape to pick them out. Failures come back as
 * Fatal results, and exceptions inside the try blocks are logged and converted the same way.
 */
using PriraTor.Connectors.Box.Library;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Upload;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Box.V2.Models;

namespace PriraTor.Connectors.Box.Service.Actions
{
    [ActionDescriptor("UploadDocument", "Upload Document", Description = "Upload a new document or revision.")]
    internal class UploadDocumentProvider : IUpload, IActionProvider
    {
		/// <summary>
		/// Wraps the one action setting. `Load` must run before `CreateMissingFolders` is read, or
		/// the property stays false.
		/// </summary>
		public class Settings
		{
			private const string CREATE_MISSING_FOLDERS = "CreateMissingFolders";

			public bool CreateMissingFolders { get; private set; }

			public void Load(ISettings action_settings)
			{
				CreateMissingFolders = action_settings[CREATE_MISSING_FOLDERS].Checked;
			}

			/// <summary>
			/// Registers the checkbox on the action's settings and always reports success.
			/// </summary>
			public static bool SettingDefinitions(IContext context, ISettings upload_settings)
			{
				upload_settings
					.AddCheckBoxSetting(CREATE_MISSING_FOLDERS, "Create Missing Folders", "Check this option to automatically create missing sub folders, or leave unchecked to force the upload to fail when a sub folder is missing", "true", "false", false);

				return true;
			}
		}

		/// <summary>
		/// Holds the built-in field values for one upload, plus the helpers that declare the fields
		/// and convert custom field values.
		/// </summary>
		private class Fields
		{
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

			/// <summary>
			/// A name with exactly two colons after "Mixins" matches. For example
			/// "Mixins:tmpl:amount" gives mixin_key "tmpl" and field_name "amount". Names with
			/// extra colons, and the built-in names, do not match.
			/// </summary>
			internal static Regex CUSTOM_FIELD_PATTERN = new Regex(@"^Mixins:(?<mixin_key>[^:]*):(?<field_name>[^:]*)$");
			internal static readonly string[] FIELD_TYPES = new string[]
			{
				FIELD_TYPE_STRING
				, FIELD_TYPE_DATETIME
				, FIELD_TYPE_FLOAT
				, FIELD_TYPE_INTEGER
				, FIELD_TYPE_SINGLE_SELECT
				, FIELD_TYPE_MULTI_SELECT
			};
			/// <summary>
			/// Sub Folder Name is limited to String, while the other built-in fields accept every
			/// type in FIELD_TYPES.
			/// </summary>
			internal static readonly string[] SYSTEM_FIELD_TYPES = new string[] { FIELD_TYPE_STRING };


			public string Folder { get; private set; }
			public string SubFolderName { get; private set; }
			public string Name { get; private set; }
			public string MetadataType { get; private set; }

			/// <summary>
			/// Reads the built-in values from the topmost parent field set, so passing a nested set
			/// still finds them.
			/// </summary>
			public void Load(IFieldSet action_field_set)
			{
				var root_field_set = action_field_set;
				// The local function captures the root_field_set variable itself, so it sees the
				// root reached by the loop below. An empty or null value yields the default.
				string GetFieldValue(string field_name, string default_value)
				{
					var field_value = root_field_set.Fields[field_name].Value;
					if (string.IsNullOrEmpty(field_value)) field_value = default_value;
					return field_value;
				}
				while (root_field_set.Parent != null)
				{
					root_field_set = root_field_set.Parent;
				}
				// Trimming happens after the null check, so a whitespace-only value becomes ""
				// rather than null.
				Folder = GetFieldValue(FIELD_NAME_FOLDER, null)?.Trim();
				Name = GetFieldValue(FIELD_NAME_NAME, null)?.Trim();
				SubFolderName = GetFieldValue(FIELD_NAME_SUB_FOLDER_NAME, null)?.Trim();
				MetadataType = GetFieldValue(FIELD_NAME_METADATA_TYPE, null)?.Trim();
			}

			/// <summary>
			/// Arbitrary names are allowed so that custom "Mixins:…" fields can sit beside the
			/// built-in ones.
			/// </summary>
			public static ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
			{
				upload_field_set.AvailableFieldTypes = FIELD_TYPES;
				upload_field_set.AllowArbitraryFieldNameEntry = true;

				upload_field_set
					.AddField(FIELD_NAME_FOLDER, "", true, FIELD_TYPES, FIELD_TYPE_STRING)
					.AddField(FIELD_NAME_SUB_FOLDER_NAME, null, true, SYSTEM_FIELD_TYPES, FIELD_TYPE_STRING)
					.AddField(FIELD_NAME_NAME, "", true, FIELD_TYPES, FIELD_TYPE_STRING)
					.AddField(FIELD_NAME_METADATA_TYPE, "", true, FIELD_TYPES, FIELD_TYPE_STRING);

				return new ActionResult(StatusCodes.Success);
			}

			/// <summary>
			/// Name stays null when the Name field was empty.
			/// </summary>
			public BoxFileRequest LoadDocument(string parent_folder_id)
			{
				var ret_val = new BoxFileRequest();
				ret_val.Name = Name;
				ret_val.Parent = new BoxRequestEntity()
				{
					Id = parent_folder_id
				};
				return ret_val;
			}

			/// <summary>
			/// Only non-empty fields whose names match CUSTOM_FIELD_PATTERN are returned, keyed by
			/// the field key alone. The template key is dropped, so the same key from two templates
			/// makes Dictionary.Add throw ArgumentException.
			/// </summary>
			public Dictionary<string, object> ReadActionFields(IFieldSet field_set)
			{
				var ret_val = new Dictionary<string, object>();

				foreach (var f in field_set.Fields)
				{
					if (string.IsNullOrEmpty(f.Value)) continue;
					var field_name = f.Name;
					var match = CUSTOM_FIELD_PATTERN.Match(field_name);
					if (match.Success)
					{
						field_name = match.Groups["field_name"].Value;
						// String, SingleSelect and any other type fall to the default branch and
						// pass the raw string through.
						switch (f.SelectedType)
						{
							case FIELD_TYPE_DATETIME:
								DateTime date;
								if (TryConvertToDate(f.Value, out date))
								{
									// The date is not converted to UTC. The literal Z is appended
									// to the parsed clock time, so an eight-digit input gives
									// midnight followed by Z.
									ret_val.Add(field_name, date.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssZ"));
								}
								else
								{
									throw new FormatException($"{f.Value} is not in the valid format of yyyy-MM-dd'T'HH:mm:ssZ");
								}
								break;
							case FIELD_TYPE_MULTI_SELECT:
								// StringSplitOptions.None keeps empty entries, so two adjacent
								// delimiters produce an empty string in the list.
								var multiselect_values = f.Value
									.Split(new string[] { BoxConstants.UPLOAD_MULTI_FIELD_DELIMITER }, StringSplitOptions.None).ToList();
								ret_val.Add(field_name, multiselect_values);
								break;
							case FIELD_TYPE_FLOAT:
								decimal real_number;
								// decimal.TryParse uses the current culture, so whether "1,5" or
								// "1.5" parses depends on the machine's settings.
								if (decimal.TryParse(f.Value, out real_number))
								{
									ret_val.Add(field_name, real_number);
								}
								else
								{
									throw new FormatException($"{f.Value} is not readable as a floating point number");
								}
								break;
							case FIELD_TYPE_INTEGER:
								long whole_number;
								// Decimal text such as "3.0" fails here and throws, which the
								// upload's catch turns into a Fatal result.
								if (long.TryParse(f.Value, out whole_number))
								{
									ret_val.Add(field_name, whole_number);
								}
								else
								{
									throw new FormatException($"{f.Value} is not readable as an integer number");
								}
								break;
							default:
								ret_val.Add(field_name, f.Value);
								break;
						}
					}
				}

				return ret_val;
			}

			/// <summary>
			/// Tries the compact yyyyMMdd form first, then yyyy-MM-dd, both culture-invariant and
			/// taken as local time. Anything else goes to a general current-culture parse. On
			/// failure the date is set to DateTime.MinValue and the method returns false.
			/// </summary>
			private bool TryConvertToDate(string input_value, out DateTime date)
			{
				if (DateTime.TryParseExact(input_value, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out date))
				{
					return true;
				}
				else if (DateTime.TryParseExact(input_value, "yyyy'-'MM'-'dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out date))
				{
					return true;
				}
				else if (DateTime.TryParse(input_value, out date))
				{
					return true;
				}
				else
				{
					date = DateTime.MinValue;
					return false;
				}
			}
		}

		/// <summary>
		/// Each action call uses this connector to build a fresh Box client.
		/// </summary>
		private readonly Connector _connector;

		public UploadDocumentProvider(Connector connector)
		{
			_connector = connector;
		}

		public bool SettingDefinitions(IContext context, ISettings lookup_settings) => Settings.SettingDefinitions(context, lookup_settings);

		public async Task<ActionResult> GetBuiltinUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSetDefinition upload_field_set, CancellationToken cancellation_token)
		{
			return Fields.GetBuiltinUploadFields(context, connection_settings, upload_settings, upload_field_set);
		}

		/// <summary>
		/// The Metadata Type lookup runs before the try block. If no field has that name, First()
		/// throws to the caller instead of producing a Fatal result.
		/// </summary>
		public async Task<ActionResult> GetCustomUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields, CancellationToken cancellation_token)
		{
			var metadata_type = current_field_set.Fields.Where(x => x.Name == Fields.FIELD_NAME_METADATA_TYPE).First()?.Value ?? "";

			try
			{
				context.LogDebugMessage(LogLevel.Verbose, "Loading output settings");

				var result = _connector.CreateClient(context, connection_settings, client_authorisation, out var box_client);
				if (result.Status != StatusCodes.Success)
				{
					context.LogDebugMessage(LogLevel.Error, "Error logging on");
					return new ActionResult(result.Status, errors: (new string[] { "Error logging on" }).Concat(result.Errors));
				}
				// The Metadata Type value is used directly as the template identifier. An empty
				// value is still sent.
				var metadata_result = await box_client.GetEnterpriseMetadataTemplateAsync(metadata_type).ConfigureAwait(false);
				if (metadata_result.Success)
				{
					var template_key = metadata_result.Value.TemplateKey;
					foreach (var prop in metadata_result.Value.Fields)
					{
						var type = MapMetadataType(prop);
						// Naming the field in the "Mixins:{template key}:{field key}" shape lets
						// ReadActionFields later recognise it and strip it back to the key.
						var custom_field_name = $@"Mixins:{template_key}:{prop.Key}";
						custom_fields.AddField(custom_field_name, "", false, Fields.FIELD_TYPES, type);
						context.LogDebugMessage(LogLevel.Verbose, $@"Added custom field: {prop.DisplayName}");
					}
					return new ActionResult(StatusCodes.Success);
				}
				else
				{
					context.LogDebugMessage(LogLevel.Error, metadata_result.ErrorMessage);
					return new ActionResult(StatusCodes.Fatal, metadata_result.ErrorMessage);
				}
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Exception, ex);
				return new ActionResult(StatusCodes.Fatal, new string[] { nameof(GetCustomUploadFieldsAsync), ex.Message });
			}
		}

		/// <summary>
		/// Matching is case-insensitive through ToLower, and unknown template types become String.
		/// No template type maps to Integer, so a user must pick Integer by hand.
		/// </summary>
		static internal string MapMetadataType(BoxMetadataTemplateField prop) => prop.Type.ToLower() switch
		{
			"date" => Fields.FIELD_TYPE_DATETIME,
			"enum" => Fields.FIELD_TYPE_SINGLE_SELECT,
			"float" => Fields.FIELD_TYPE_FLOAT,
			"multiselect" => Fields.FIELD_TYPE_MULTI_SELECT,
			"string" => Fields.FIELD_TYPE_STRING,
			_ => Fields.FIELD_TYPE_STRING,
		};

		public async Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, CancellationToken cancellation_token)
		{
			IBoxClient client = null;
			try
			{
				var result = _connector.CreateClient(context, connection_settings, client_authorisation, out client);
				if (result.Status != StatusCodes.Success)
				{
					context.LogDebugMessage(LogLevel.Error, "Error logging on");
					return new ActionResult(result.Status, errors: (new string[] { "Error logging on" }).Concat(result.Errors));
				}

				var settings = new Settings();
				settings.Load(upload_settings);
				var field_values = new Fields();
				field_values.Load(upload_field_set);

				// This starts as the Folder field value and changes only when a subfolder is
				// resolved.
				var folder = field_values.Folder;

				// A whitespace-only Sub Folder Name trims to "" and still enters this branch.
				if (field_values.SubFolderName != null)
				{
					var children = await client.GetFolderChildrenAsync(field_values.Folder).ConfigureAwait(false);
					if (!children.Success)
					{
						return new ActionResult(StatusCodes.Fatal, children?.ErrorMessage);
					}
					// Only folder entries count, compared case-insensitively. The first match wins
					// if several differ only by case.
					var subfolder = children.Value.Where(x => x is BoxFolder).Where(x => string.Equals(x.Name, field_values.SubFolderName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
					if (subfolder == null)
					{
						if (settings.CreateMissingFolders)
						{
							var create_result = await client.CreateFolderAsync(field_values.SubFolderName, field_values.Folder).ConfigureAwait(false);
							if (!create_result.Success)
							{
								return new ActionResult(StatusCodes.Fatal, create_result?.ErrorMessage);
							}
							// The new folder's id becomes the upload target.
							folder = create_result.Value.Id;
						}
						else
						{
							return new ActionResult(StatusCodes.Fatal, "Unable to create the missing subfolder as 'Create Missing Folders' setting is not checked");
						}
					}
					else
					{
						folder = subfolder.Id;
					}
				}

				context.LogDebugMessage(LogLevel.Verbose, "Uploading document to Box");

				// The request's parent is the resolved folder. The original Folder value and the
				// metadata type are still passed separately to UploadFileAsync.
				var document = field_values.LoadDocument(folder);
				var custom_fields = field_values.ReadActionFields(upload_field_set);
				var upload_result = await client.UploadFileAsync(document_path, document, field_values.Folder, field_values.MetadataType, custom_fields)
					.ConfigureAwait(false);

				if (upload_result?.Success == true)
				{
					context.LogDebugMessage(LogLevel.Verbose, "Uploading document completed");
					context.LogDebugMessage(LogLevel.Info, "Adding document reference: DocumentId=" + upload_result.Value.Id);
					// The Box file id fills all three value slots of the "DOCID" reference.
					document_references.Add("DOCID", "Document ID", upload_result.Value.Id, upload_result.Value.Id, upload_result.Value.Id, DocumentReferenceTypes.Internal);
					return new ActionResult(StatusCodes.Success);
				}
				else
				{
					return new ActionResult(StatusCodes.Fatal, "Document Upload failed - " + upload_result.ErrorMessage);
				}
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Exception, ex);
				return new ActionResult(StatusCodes.Fatal, ex.Message);
			}
		}
	}
}
