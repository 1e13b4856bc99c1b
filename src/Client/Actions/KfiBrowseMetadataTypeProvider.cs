/*
 * Lists the enterprise metadata templates and lets the user pick one by display name, returning
 * its template key. Keys and display names are projected from the same result in the same order,
 * so the chosen index maps straight back to a key. No settings or browse handlers are registered
 * for this action.
 */
using PriraTor.Connectors.Box.Library;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using System.Collections.Generic;
using System.Linq;

namespace PriraTor.Connectors.Box.Client.Actions
{
    [ActionDescriptor("BrowseMetadataTypes", "Browse Metadata types", Description = "Browse for a Metadata type.")]
    class KfiBrowseMetadataTypeProvider : KfiBrowseMetadataBaseProvider, IKfiBrowse
    {
        public KfiBrowseMetadataTypeProvider(Connector connector) : base(connector)
        {
        }

        public override bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
        {
            // Adds no settings and attaches no browse handler.
            return false;
        }

        protected override ActionResult ShowWindow(IContext context, ISettings kfi_field_settings, IBoxClient client, List<string> display_values, List<string> hidden_values)
        {

            // Blocks on the asynchronous call so ShowWindow can return synchronously.
            var templates = client.GetEnterpriseMetadataTemplatesAsync().GetAwaiter().GetResult();
            if (!templates.Success)
            {
                context.LogDebugMessage(LogLevel.Error, templates.ErrorMessage);
                // Unlike the select providers, a failure here is logged only to debug, not to the
                // user.
                return ActionResult.Error;
            }

            var keys = templates.Value.Select(x => x.TemplateKey).ToArray();
            var values = templates.Value.Select(x => x.DisplayName).ToList();

            if (context.FormTools.ShowChooseFromListForm(
                    "Choose Metadata Type", string.Empty, values, null, false, out var selected, null, context.OwnerWindow) == ActionResult.Ok)
            {
                // Only the first selected index counts, e.g. display names ["Invoice","Contract"]
                // with selected {1} yields the second template's key.
                var key = keys[selected.First()];
                display_values.Clear();
                display_values.Add(key);

                context.LogDebugMessage(LogLevel.Trace, "Item returned = " + key);
                return ActionResult.Ok;
            }
            // Any non-Ok form result becomes Cancel with the display values untouched.
            return ActionResult.Cancel;
        }
    }

}
