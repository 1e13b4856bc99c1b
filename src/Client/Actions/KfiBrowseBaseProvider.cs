/*
 * Shared base for the Box browse actions that let a user pick one Box item for a field.
 * SettingDefinitions adds two field settings: a hidden form-position text setting and a read-only
 * root-folder browse setting. It also hooks OnBrowseSetting, so browsing that root-folder setting
 * opens a folder window. At run time ShowBrowseDialog loads those settings, builds a Box client
 * from the connection settings and hands both to the subclass's ShowWindow, which decides what
 * kind of item is browsed and how the choice is written. The root folder is stored as a serialised
 * ItemMoniker and read back by Settings.Load.
 */
using System;
using System.Collections.Generic;

using PriraTor.Connectors.Box.Library;
using PriraTor.Connectors.Box.UI;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.UI.BrowseWindow;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;
using PriraTor.Connectors.Sdk.UI.Shared.Common;

using global::Box.V2.Models;

using Ui = PriraTor.Connectors.Sdk.UI.BrowseWindow;

namespace PriraTor.Connectors.Box.Client.Actions
{
	internal abstract class KfiBrowseBaseProvider
	{
		/// <summary>
		/// Used to build a new IBoxClient for each dialog or browse call; no client is kept between
		/// calls.
		/// </summary>
		internal readonly Connector _connector;

		public KfiBrowseBaseProvider(Connector connector)
		{
			_connector = connector;
		}

		/// <summary>
		/// After this subscription, a browse on any of these settings reaches OnBrowseSetting,
		/// which acts only on ROOT_FOLDER.
		/// </summary>
		public virtual bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
		{
			kfi_field_settings.SettingBrowsing += OnBrowseSetting;

			return Settings.SettingDefinitions(context, kfi_field_settings);
		}

		public ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data)
		{
			returns_hidden_data = false;
			return ActionResult.OK;
		}

		public ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type)
		{
			// Single choice, matching the subclasses, which each put exactly one value into
			// display_values.
			field_type = KfiFieldTypes.SingleChoiceFromList;
			return ActionResult.OK;
		}

		public ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
		{
			try
			{
				var settings = new Settings();
				settings.Load(kfi_field_settings);

				IBoxClient client;
				// If no client can be made, Failed is returned before any window is shown.
				if (!this._connector.CreateClient(context, connection_settings, out client))
				{
					return ActionResult.Failed;
				}

				return ShowWindow(context, settings, client, display_values, hidden_values);
			}
			catch (Exception ex)
			{
				// Any exception from loading settings, creating the client or the subclass window
				// is logged, shown to the user and reported as Failed rather than rethrown.
				context.LogException(LogLevel.Error, ex, false);
				context.LogUserErrorMessage("ShowBrowseDialog Ex: " + ex.Message);
				return ActionResult.Failed;
			}
		}

		protected abstract ActionResult ShowWindow(IContext context, Settings settings, IBoxClient client, List<string> display_values, List<string> hidden_values);



		internal virtual void OnBrowseSetting(object sender, SettingBrowsingEventArgs e)
		{
			try
			{

				var action_settings = new Settings();
				action_settings.Load(e.ActionSettings);

				IBoxClient client;
				if (!this._connector.CreateClient(e.Context, e.ConnectionSettings, out client))
				{
					e.Cancel = true;
					return;
				}

				// Any setting other than the root folder falls through to the Cancel at the end.
				if (e.CurrentSetting.Id == Settings.ROOT_FOLDER)
				{
					// Always browses folders, whichever item type the subclass browses, starting
					// at the previously chosen root folder or, when none is set, with a null start
					// id.
					var presenter = new Ui.Presenters.BrowseWindowPresenter(new BoxBrowseWindowMediator(client, BrowseTypes.FOLDER), action_settings.RootFolder?.Id);

					BoxFolder item;

					e.Context.LogDebugMessage(LogLevel.Debug, "Showing Browse Form");

					var dialog_result = DialogUtil.ShowBrowseWindow(presenter, e.Context, action_settings.FormPosition, out item);

					if (dialog_result == true)
					{
						// Stored as a serialised moniker holding both id and name, the form that
						// Settings.Load deserialises.
						var moniker = new ItemMoniker { Id = item.Id, Name = item.Name };
						e.NewValue = moniker.Serialise();

						e.Context.LogDebugMessage(LogLevel.Debug, "Item returned = " + item.Id);
						return;
					}
				}
			}
			catch (Exception ex)
			{
				e.Context.LogException(LogLevel.Error, ex, false);
				e.Context.LogUserErrorMessage("OnBrowseSetting Ex: " + ex.Message);
			}
			// Reached when the setting is not the root folder, when the dialog result is false or
			// null, or after a caught exception; each of these cancels the browse.
			e.Cancel = true;
		}


		protected class Settings
		{
			public const string FORM_POSITION = "FormPosition";
			public const string ROOT_FOLDER = "RootFolder";

			public ISetting FormPosition { get; private set; }
			public ItemMoniker RootFolder { get; private set; }

			public void Load(ISettings action_settings)
			{
				FormPosition = action_settings[FORM_POSITION];

				var root_folder = action_settings[ROOT_FOLDER].Value;
				// A null or empty stored value means no root folder, so RootFolder?.Id gives the
				// presenter a null start id.
				RootFolder = string.IsNullOrEmpty(root_folder) ? null : ItemMoniker.Deserialise(root_folder);
			}

			public static bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
			{
				kfi_field_settings.AddTextSetting(FORM_POSITION, "Form Position", "", ConnectorTextBoxValidations.None);

				kfi_field_settings.AddBrowseSetting(ROOT_FOLDER, "Start at folder", "Select the folder to start at when browsing for a document", ConnectorBrowseButtons.None, ConnectorEditModes.ReadOnly);

				// Defined as a text setting so it can hold a value, but hidden from the user.
				kfi_field_settings[FORM_POSITION].Visible = false;

				return true;
			}
		}
	}
}
