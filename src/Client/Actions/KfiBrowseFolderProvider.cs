/*
 * Browse action for a Box folder, run through the base class's ShowBrowseDialog. ShowWindow opens
 * a folder browse window from the configured root folder. When the user confirms, display_values
 * is replaced with one serialised ItemMoniker.
 */
using System.Collections.Generic;

using PriraTor.Connectors.Box.Library;
using PriraTor.Connectors.Box.UI;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;

using global::Box.V2.Models;

using Ui = PriraTor.Connectors.Sdk.UI.BrowseWindow;


namespace PriraTor.Connectors.Box.Client.Actions
{
	[ActionDescriptor("BrowseFolders", "Browse or search Folders", Description = "Browse or search for a Folder.")]
	internal class KfiBrowseFolderProvider : KfiBrowseBaseProvider, IKfiBrowse, IActionProvider
	{
		public KfiBrowseFolderProvider(Connector connector)
			: base(connector)
		{

		}

		protected override ActionResult ShowWindow(IContext context, Settings settings, IBoxClient client, List<string> display_values, List<string> hidden_values)
		{
			var presenter = new Ui.Presenters.BrowseWindowPresenter(new BoxBrowseWindowMediator(client, BrowseTypes.FOLDER), settings.RootFolder?.Id);

			BoxFolder item;

			context.LogDebugMessage(LogLevel.Debug, "Showing Browse Form");
			var dialog_result = DialogUtil.ShowBrowseWindow(presenter, context, settings.FormPosition, out item);

			if (dialog_result == true)
			{
				// The document action stores a bare id, but this result keeps id and name
				// together, in the same serialised form as the root-folder setting.
				var moniker = new ItemMoniker { Id = item.Id, Name = item.Name };
				display_values.Clear();
				display_values.Add(moniker.Serialise());

				return ActionResult.OK;
			}
			else
			{
				// A false or null dialog result leaves display_values untouched.
				return ActionResult.Cancel;
			}
		}
	}
}
