/*
 * Uploads the job's finished document to a Box folder chosen in the action's settings.
 * SettingDefinitions subscribes OnBrowseSetting and registers a hidden form-position setting plus
 * the Output Folder browse setting. The handler lets the user pick that folder in a Box folder
 * dialog and stores it as a serialised moniker. OutputDocument loads the stored folder, creates a
 * client through the shared Connector and uploads the file at document_path, mapping the upload
 * outcome onto ActionResult.
 */
using System;
using PriraTor.Connectors.Box.Library;
using PriraTor.Connectors.Box.UI;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;
using IContext = PriraTor.Connectors.Sdk.Client.IContext;
using PriraTor.Connectors.Sdk.Extensions;

namespace PriraTor.Connectors.Box.Client.Actions
{
    [ActionDescriptor("OutputDocument", "Output Document", Description = "Output a Document without Upload mapping.")]
    internal class JobOutputDocumentProvider : IJobOutputDocument
    {
        private readonly Connector _connector;

        public JobOutputDocumentProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings output_settings)
        {
            // Subscribing here is what makes browsing the Output Folder setting open the Box
            // folder picker in OnBrowseSetting.
            output_settings.SettingBrowsing += OnBrowseSetting;

            return Settings.SettingDefinitions(context, output_settings);
        }

        /// <summary>
        /// OK on upload success. A failed upload, a client creation failure or an exception yields
        /// Error.
        /// </summary>
        public ActionResult OutputDocument(IContext context, ISettings connection_settings, ISettings output_settings, string document_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            try
            {
                // load settings
                var settings = new Settings();
                settings.Load(output_settings);

                // Create a client
                if (!_connector.CreateClient(context, connection_settings, out IBoxClient client))
                {
                    return ActionResult.Error;
                }
                
                // The folder id is null when no output folder is stored, and that null is passed
                // straight to the upload. The async call is waited on synchronously, so an upload
                // exception lands in the catch below.
                var result = client.UploadFileAsync(document_path, settings.OutputFolder?.Id).GetAwaiter().GetResult();

                if (result.Success)
                {
                    return ActionResult.OK;
                }

                // A failed upload is an error; BoxClient has logged its cause.
                return ActionResult.Error;
            }
            catch (Exception ex)
            {
                // The exception is logged in full and its message shown to the user, so the action
                // reports Error instead of throwing.
                context.LogException(LogLevel.Error, ex, false);
                context.LogUserErrorMessage($"OutputDocument Ex: {ex.Message}");
                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Runs for any browsed setting but only acts on Output Folder; a confirmed folder choice
        /// returns early with a new value, and every other path sets e.Cancel to true.
        /// </summary>
        protected void OnBrowseSetting(object sender, SettingBrowsingEventArgs e)
        {
            try
            {
                // load settings
                var settings = new Settings();
                settings.Load(e.ActionSettings);

                // Create a client
                if (!_connector.CreateClient(e.Context, e.ConnectionSettings, out IBoxClient client))
                {
                    // A client that cannot be created cancels the browse without opening any
                    // dialog.
                    e.Cancel = true;
                    return;
                }

                if (e.CurrentSetting.Id == Settings.OUTPUT_FOLDER_PARAM_ID)
                {
                    // The picker shows folders only and starts at the stored output folder, or at
                    // a null id when none is stored.
                    var form = new BrowseWindowPresenter(new BoxBrowseWindowMediator(client, BrowseTypes.FOLDER), settings.OutputFolder?.Id);

                    global::Box.V2.Models.BoxFolder selected_folder = null;

                    e.Context.LogDebugMessage(LogLevel.Verbose, "Showing Browse Form");

                    var result = DialogUtil.ShowBrowseWindow(form, e.Context, settings.FormPosition, out selected_folder);

                    if (result == true)
                    {
                        // The moniker holds the folder's id and name; Load deserialises it back
                        // into OutputFolder, whose id becomes the upload target.
                        var moniker = new ItemMoniker() { Id = selected_folder.Id, Name = selected_folder.Name };
                        e.NewValue = moniker.Serialise();
                        e.Context.LogDebugMessage(LogLevel.Verbose, "Item returned = " + selected_folder.Id);
                        return;
                    }
                }


            }
            catch (Exception ex)
            {
                e.Context.LogException(LogLevel.Error, ex, false);
                e.Context.LogUserErrorMessage($"OnBrowseSetting Ex: {ex.Message}");
            }

            // Reached when another setting was browsed, the dialog was not confirmed, or an
            // exception was caught.
            e.Cancel = true;
        }

        /// <summary>
        /// Action settings definition.
        /// </summary>
        private class Settings
        {
            public const string FORM_POSITION = "FormPosition";
            public const string OUTPUT_FOLDER_PARAM_ID = "OutputFolder";

            #region Settings properties

            public ISetting FormPosition { get; private set; }

            public ItemMoniker OutputFolder { get; private set; }


            #endregion

            public void Load(ISettings action_settings)
            {
                FormPosition = action_settings[FORM_POSITION];
                var output_folder_json = action_settings[OUTPUT_FOLDER_PARAM_ID].Value;
                // An empty or missing stored value gives a null OutputFolder without attempting
                // deserialisation.
                OutputFolder = string.IsNullOrEmpty(output_folder_json) ? null : ItemMoniker.Deserialise(output_folder_json);
            }

            /// <summary>
            /// Gets the setting definitions.
            /// </summary>
            public static bool SettingDefinitions(IContext context, ISettings output_settings)
            {
                output_settings.AddTextSetting(FORM_POSITION, "Form Position", "");
                output_settings.AddBrowseSetting(OUTPUT_FOLDER_PARAM_ID, "Output Folder", "Enter the target folder on Box");

                // mark as hidden.
                output_settings[FORM_POSITION].Visible = false;

                // Returns true unconditionally; no definition step reports failure.
                return true;
            }
        }
    }
}
