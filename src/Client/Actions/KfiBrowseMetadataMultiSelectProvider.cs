/*
 * Lets a user pick one or more option keys of a multi-select metadata field and stores them as one
 * joined display value. SettingDefinitions attaches two handlers to the settings' browse event.
 * The handler here serves the attribute-name setting: it fetches the enterprise metadata template
 * named by the metadata-type setting and offers that template's multiSelect fields by display
 * name. At run time ShowWindow loads the same settings, fetches the template again and finds the
 * field whose key matches the stored attribute name. It lists that field's option keys and joins
 * the chosen ones into a single display value.
 */
using Box.V2.Models;
using PriraTor.Connectors.Box.Library;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriraTor.Connectors.Box.Client.Actions
{
    [ActionDescriptor("BrowseMetadataMultiSelect", "Browse Multi selects", Description = "Browse for a Multi select.")]
    class KfiBrowseMetadataMultiSelectProvider : KfiBrowseMetadataBaseProvider, IKfiBrowse
    {
        public KfiBrowseMetadataMultiSelectProvider(Connector connector) : base(connector)
        {
        }


        public override bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
        {
            // Delegates run in subscription order, so the base handler sees every browse event
            // before OnBrowseSetting does.
            kfi_field_settings.SettingBrowsing += this.OnBrowseBaseSetting;
            kfi_field_settings.SettingBrowsing += this.OnBrowseSetting;


            // Settings here is the nested class below, which hides the base one, so the
            // attribute-name setting is added too.
            return Settings.SettingDefinitions(context, kfi_field_settings);
        }

        protected override ActionResult ShowWindow(IContext context, ISettings kfi_field_settings, IBoxClient client, List<string> display_values, List<string> hidden_values)
        {

            var settings = new Settings();
            settings.Load(kfi_field_settings);

            // GetAwaiter().GetResult() blocks until the template arrives and rethrows any
            // exception unwrapped rather than as an AggregateException.
            var template = client.GetEnterpriseMetadataTemplateAsync(settings.MetadataType).GetAwaiter().GetResult();
            if (template.Success)
            {
                // Takes the first field whose key equals the stored attribute name; no match falls
                // through to Cancel.
                var attr = template.Value.Fields.Where(x => x.Key == settings.AttributeName).FirstOrDefault();
                if (attr != null)
                {
                    // A null or empty Options list also ends in Cancel instead of showing an empty
                    // form.
                    if (attr.Options?.Any() == true)
                    {
                        var options = attr.Options.Select(x => x.Key).ToArray();

                        if (context.FormTools.ShowChooseFromListForm("Choose Multi value", "", options, null, true, out var selected, null, context.OwnerWindow) == ActionResult.Ok)
                        {
                            // selected holds indexes into options, e.g. options
                            // ["red","green","blue"] with selected {0,2} yields "red","blue",
                            // joined with the upload delimiter.
                            var values = selected.Select(x => options[x]);
                            var text = string.Join(BoxConstants.UPLOAD_MULTI_FIELD_DELIMITER, values);
                            // Clearing first leaves exactly one display entry holding all choices;
                            // hidden_values is left untouched.
                            display_values.Clear();
                            display_values.Add(text);

                            context.LogDebugMessage(LogLevel.Trace, $"Item returned = {text}");
                            return ActionResult.Ok;
                        }
                    }
                }
                // Reached when the field is missing, has no options, or the form returns anything
                // but Ok.
                return ActionResult.Cancel;
            }

            // Only a failed template fetch gives Error, logged both to debug and to the user.
            context.LogDebugMessage(LogLevel.Error, template.ErrorMessage);
            context.LogUserErrorMessage($"ShowWindow Ex: {template.ErrorMessage}");
            return ActionResult.Error;
        }

        /// <summary>
        /// Runs for every browse event on these settings, but only fills a value for the
        /// attribute-name setting; any exception is logged and cancels the browse.
        /// </summary>
        internal virtual void OnBrowseSetting(object sender, SettingBrowsingEventArgs e)
        {
            try
            {
                var settings = new Settings();
                settings.Load(e.ActionSettings);

                // The client is created before the setting id is checked, so a failed connection
                // cancels the browse of any setting.
                if (!_connector.CreateClient(e.Context, e.ConnectionSettings, out var client))
                {
                    e.Cancel = true;
                    return;
                }

                if (e.CurrentSetting.Id == Settings.ATTRIBUTE_NAME)
                {
                    var templateResp = client.GetEnterpriseMetadataTemplateAsync(settings.MetadataType).GetAwaiter().GetResult();
                    if (!templateResp.Success)
                    {
                        e.Context.LogDebugMessage(LogLevel.Error, templateResp.ErrorMessage);
                        e.Cancel = true;
                        return;
                    }
                    // keys and values come from the same filtered list, so index i in the display
                    // names maps to key i.
                    var select_types = templateResp.Value.Fields.Where(x => x.Type == "multiSelect").ToList();
                    var keys = select_types.Select(x => x.Key).ToList();
                    var values = select_types.Select(x => x.DisplayName).ToList();

                    e.Context.LogDebugMessage(LogLevel.Trace, "Showing Browse Form");
                    if (e.Context.FormTools.ShowChooseFromListForm(
                            "Choose Metadata Type", string.Empty, values, null, false, out var selected, null, e.Context.OwnerWindow) == ActionResult.Ok)
                    {
                        // Maps the first chosen display-name index back to its field key; if the
                        // form is not Ok, NewValue stays unchanged.
                        var key = keys[selected.First()];
                        e.NewValue = key;
                        e.Context.LogDebugMessage(LogLevel.Trace, "Item returned = " + key);
                    }
                }

            }
            catch (Exception ex)
            {
                e.Context.LogException(LogLevel.Workflow, ex);
                e.Context.LogUserErrorMessage("OnBrowseSetting Ex: " + ex.Message);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Hides the base Settings with new, adding the attribute name to what BaseSettings loads.
        /// </summary>
        protected new class Settings : BaseSettings
        {
            public const string ATTRIBUTE_NAME = "AttributeName";

            public string AttributeName { get; private set; }

            public void Load(ISettings action_settings)
            {
                base.Load(action_settings);

                var attribute_name = action_settings[ATTRIBUTE_NAME].Value;

                // A null or empty stored value is normalised to null.
                AttributeName = string.IsNullOrEmpty(attribute_name) ? null : attribute_name;
            }

            public static new bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
            {
                // The returned status comes only from the base definitions; adding the attribute
                // setting does not change it.
                var status = BaseSettings.BaseSettingDefinitions(context, kfi_field_settings);

                // add the attribute name setting
                kfi_field_settings.AddBrowseSetting(ATTRIBUTE_NAME, "Attribute name", "Select the Metadata Attribute name",
                    ConnectorBrowseButtons.None, ConnectorEditModes.None, "", "", "");

                return status;
            }
        }
    }

}
