/*
 * Lists the browse object kinds for Box: root, folder and document. Constructing it with no
 * arguments permits all three, while given definitions permit only those.
 */
using System.Linq;
using PriraTor.Connectors.Sdk.UI.Shared.Common;

namespace PriraTor.Connectors.Box.UI
{
  public class BrowseTypes : BrowseObjectDefinitions
  {
    public static readonly BrowseObjectDefinition ROOT = new BrowseObjectDefinition("Root");
    public static readonly BrowseObjectDefinition FOLDER = new BrowseObjectDefinition("Folder");
    public static readonly BrowseObjectDefinition DOCUMENT = new BrowseObjectDefinition("Document");

    public BrowseTypes(params BrowseObjectDefinition[] args) : base(args)
    {
      // This makes an empty argument list mean "everything is allowed" rather than "nothing is
      // allowed".
      if (!args.Any()) {
        Add(BrowseTypes.ROOT);
        Add(BrowseTypes.FOLDER);
        Add(BrowseTypes.DOCUMENT);
      }
    }
  }
}
