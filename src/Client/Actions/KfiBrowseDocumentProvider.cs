/*
 * Browse action for a single Box file. The base class's ShowBrowseDialog calls ShowWindow with a
 * ready client and loaded settings, and ShowWindow opens a document browse window at the
 * configured root folder. On confirmation, display_values is replaced by the chosen file's bare
 * id, and hidden_values is never written.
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
	[ActionDescriptor("BrowseDocuments", "Browse or search Documents", Description = "Browse for a Document")]
	internal class KfiBrowseDocumentProvider : KfiBrowseBaseProvider, IKfiBrowse, IActionProvider
	{
		public KfiBrowseDocumentProvider(Connector connector)
			: base(connector)
		{

		}

		protected override ActionResult ShowWindow(IContext context, Settings settings, IBoxClient client, List<string> display_values, List<string> hidden_values)
		{
			var presenter = new Ui.Presenters.BrowseWindowPresenter(new BoxBrowseWindowMediator(client, BrowseTypes.DOCUMENT), settings.RootFolder?.Id);

			BoxFile item;

			context.LogDebugMessage(LogLevel.Debug, "Showing Browse Form");
			var dialog_result = DialogUtil.ShowBrowseWindow(presenter, context, settings.FormPosition, out item);

			if (dialog_result == true)
			{
				display_values.Clear();
				display_values.Add(item.Id);

				return ActionResult.OK;
			}
			else
			{
				// A false or null dialog result leaves display_values as it was.
				return ActionResult.Cancel;
			}
		}
	}
}
