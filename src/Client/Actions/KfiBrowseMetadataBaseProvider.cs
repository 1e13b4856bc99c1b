/*
 * Shared base for Box actions that use a metadata template chosen per field. SettingDefinitions
 * adds a hidden form-position setting and a read-only metadata-type browse setting, and hooks
 * OnBrowseBaseSetting. That handler fetches the enterprise metadata templates, lets the user pick
 * one by display name and stores its template key. ShowBrowseDialog only creates a Box client and
 * passes the raw field settings to the subclass's ShowWindow, so the subclass must load
 * BaseSettings itself; its Load is virtual so it can be extended.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PriraTor.Connectors.Box.Library;
using PriraTor.Connectors.Box.UI;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.UI.BrowseWindow;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;
using PriraTor.Connectors.Sdk.UI.Shared.Common;

using global::Box.V2.Models;

using Ui = PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;

namespace PriraTor.Connectors.Box.Client.Actions
{
	internal abstract class KfiBrowseMetadataBaseProvider
	{
		internal readonly Connector _connector;

		public KfiBrowseMetadataBaseProvider(Connector connector)
		{
			_connector = connector;
		}

		/// <summary>
		/// An override that skips this base call loses the metadata-type setting and its browse
		/// handler.
		/// </summary>
		public virtual bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
		{
			kfi_field_settings.SettingBrowsing += OnBrowseBaseSetting;

			return BaseSettings.BaseSettingDefinitions(context, kfi_field_settings);
		}

		public ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data)
		{
			returns_hidden_data = false;
			return ActionResult.OK;
		}

		public ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type)
		{
			field_type = KfiFieldTypes.SingleChoiceFromList;
			return ActionResult.OK;
		}

		public ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
		{
			try
			{
				IBoxClient client;
				if (!this._connector.CreateClient(context, connection_settings, out client))
				{
					return ActionResult.Failed;
				}

				// Unlike the folder and document base, no settings are loaded here; ShowWindow
				// receives kfi_field_settings unchanged.
				return ShowWindow(context, kfi_field_settings, client, display_values, hidden_values);
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Error, ex, false);
				context.LogUserErrorMessage("ShowBrowseDialog Ex: " + ex.Message);
				return ActionResult.Failed;
			}
		}

		protected abstract ActionResult ShowWindow(IContext context, ISettings kfi_field_settings, IBoxClient client, List<string> display_values, List<string> hidden_values);



		internal virtual void OnBrowseBaseSetting(object sender, SettingBrowsingEventArgs e)
		{
			try
			{

				IBoxClient client;
				if (!this._connector.CreateClient(e.Context, e.ConnectionSettings, out client))
				{
					e.Cancel = true;
					return;
				}

				if (e.CurrentSetting.Id == BaseSettings.METADATA_TYPE)
				{
					// Blocks until the template list arrives. GetAwaiter().GetResult() rethrows
					// any exception unwrapped, so it reaches the catch below.
					var templates_result = client.GetEnterpriseMetadataTemplatesAsync().GetAwaiter().GetResult();
					
					// A failed result is logged only at warning level through the debug log and
					// cancels the browse; the user sees no error message.
					if (!templates_result.Success)
					{
						e.Context.LogDebugMessage(LogLevel.Warning, templates_result.ErrorMessage);
						e.Cancel = true;
						return;
					}

					// Keys and labels come from the same sequence in the same order, so the chosen
					// label's index picks the matching key; for example, choosing the second label
					// stores the second template's key.
					var metadata_type_values = templates_result.Value.Select(x => x.TemplateKey).ToArray();
					var metadata_type_labels = templates_result.Value.Select(x => x.DisplayName).ToList();

					e.Context.LogDebugMessage(LogLevel.Debug, "Showing Browse Form");

					IEnumerable<int> selectedIndices;
					// Single selection only; any result other than OK leaves the if without
					// setting NewValue or Cancel.
					if (e.Context.FormTools.ShowChooseFromListForm("Choose Metadata Type", "", metadata_type_labels, null, false, out selectedIndices, null, e.Context.OwnerWindow) == ActionResult.OK)
					{
						// If OK comes back with no index, First throws InvalidOperationException,
						// and the catch turns that into a cancelled browse.
						var new_value = metadata_type_values[selectedIndices.First()];
						e.NewValue = new_value;
						e.Context.LogDebugMessage(LogLevel.Debug, "Item returned = " + new_value);
						return;
					}
				}
			}
			catch (Exception ex)
			{
				e.Context.LogException(LogLevel.Error, ex, false);
				e.Context.LogUserErrorMessage("OnBrowseBaseSetting Ex: " + ex.Message);
				e.Cancel = true;
			}
		}
		/// <summary>
		/// Loaded by subclasses, not by this class; its names must match those added in
		/// BaseSettingDefinitions.
		/// </summary>
		protected class BaseSettings
		{
			public const string FORM_POSITION = "FormPosition";
			public const string METADATA_TYPE = "MetadataType";

			public ISetting FormPosition { get; private set; }
			public string MetadataType { get; private set; }

			public virtual void Load(ISettings action_settings)
			{
				FormPosition = action_settings[FORM_POSITION];

				var metadata_type = action_settings[METADATA_TYPE].Value;
				// A null or empty stored value becomes null, so callers only need to test for
				// null.
				MetadataType = string.IsNullOrEmpty(metadata_type) ? null : metadata_type;
			}

			public static bool BaseSettingDefinitions(IContext context, ISettings kfi_field_settings)
			{
				kfi_field_settings.AddTextSetting(FORM_POSITION, "Form Position", "", ConnectorTextBoxValidations.None);

				kfi_field_settings.AddBrowseSetting(METADATA_TYPE, "Metadata type", "Select the Metadata type", ConnectorBrowseButtons.None, ConnectorEditModes.ReadOnly);

				kfi_field_settings[FORM_POSITION].Visible = false;

				return true;
			}
		}
	}
}
