using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Box.V2.Models;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Box.Library
{
	public partial class BoxClient
	{
		/// <summary>
		/// Chooses the files of a folder (the root when the id is null) for DownloadFilesAsync. The
		/// wildcards are "|"-separated and ignore case, for example "*.pdf|*.tif". A file that
		/// matches the download wildcards is downloaded, at most file_count_limit of them (0: no
		/// limit), and never deleted unread; another that matches the delete wildcards is deleted.
		/// Files in use are left alone. Returns false when the folder can't be listed.
		/// </summary>
		private bool GetDownloadFilenames(string folder_id, string download_matching_wildcards, string delete_matching_wildcards, int file_count_limit, out List<string> file_ids, out List<string> delete_file_ids)
		{
			file_ids = new List<string>();
			delete_file_ids = new List<string>();

			var children_result = GetFolderChildrenAsync(folder_id).GetAwaiter().GetResult();

			if (!children_result.Success)
			{
				LogMessage(LogLevel.Critical, $"Unable to list Box folder {folder_id ?? "Root"}: {children_result.ErrorMessage}");
				return false;
			}

			var download_patterns = WildcardPatterns(download_matching_wildcards);
			var delete_patterns = WildcardPatterns(delete_matching_wildcards);

			foreach (var file in children_result.Value.Where(x => x is BoxFile))
			{
				if (FileIsInUse(file.Id).GetAwaiter().GetResult())
				{
					LogMessage(LogLevel.Trace, $"Leaving Box file {file.Id}, it appears to have changed recently");
					continue;
				}

				if (download_patterns.Any(x => x.IsMatch(file.Name)))
				{
					if (file_count_limit == 0 || file_ids.Count < file_count_limit)
					{
						file_ids.Add(file.Id);
					}
				}
				else if (delete_patterns.Any(x => x.IsMatch(file.Name)))
				{
					delete_file_ids.Add(file.Id);
				}
			}

			return true;
		}

		private static List<Regex> WildcardPatterns(string wildcards)
		{
			return (wildcards ?? string.Empty).Split('|').Select(x => x.Trim()).Where(x => x.Length > 0)
				.Select(x => new Regex("^" + Regex.Escape(x).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase))
				.ToList();
		}
	}
}
