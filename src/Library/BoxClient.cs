/*
 * Wraps the Box SDK client behind a result-returning API for connecting, browsing, searching,
 * uploading, downloading, deleting, renaming and tagging files and folders with enterprise
 * metadata. Each public operation passes its work as a lambda to ClientCall, which turns any
 * thrown exception into a ClientResult and, when RetryRequestOnAuthenticationError is set,
 * invalidates the Session and runs the lambda once more on an authorisation failure. The SDK
 * client in _service is created only by ConnectAsync, so ConnectAsync must run first; otherwise
 * the dereference throws and ClientCall returns it as an Error. Several operations build on
 * others, such as upload checking the folder first and download deleting through DeleteFileAsync,
 * and nested calls return results rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using Box.V2;
using Box.V2.Auth;
using Box.V2.Config;
using Box.V2.Exceptions;
using Box.V2.Managers;
using Box.V2.Models;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.OAuth;
using PriraTor.Connectors.Sdk.Service;
using ILogger = PriraTor.Connectors.Sdk.Core.ILogger;
using LogLevel = PriraTor.Connectors.Sdk.Core.LogLevel;

namespace PriraTor.Connectors.Box.Library
{
	public partial class BoxClient : IBoxClient
	{
        /// <summary>
        /// Field list passed to searches and folder listings so Box returns only these attributes
        /// on each item rather than full objects.
        /// </summary>
        private static readonly string[] DEFAULT_FIELDS = new string[] { "type", "id", "name", "size" };
        private BoxClientLogger _loggerCallback;
        private BoxClientExceptionLogger _exceptionLoggerCallback;
        /// <summary>
        /// Stays null until ConnectAsync succeeds; IsConnected reports exactly this.
        /// </summary>
        private global::Box.V2.BoxClient _service = null;
        public ISession Session { get; private set; }
        public BoxClientLogger LoggerCallback { get => _loggerCallback; set => _loggerCallback = value; }
        public BoxClientExceptionLogger ExceptionLoggerCallback { get => _exceptionLoggerCallback; set => _exceptionLoggerCallback = value; }
        public bool IsConnected => (_service != null);
        /// <summary>
        /// Getter-only, so it is false unless the session-based constructor sets it.
        /// </summary>
        public bool RetryRequestOnAuthenticationError { get; }
		private ILogger _logger;

        /// <summary>
        /// Routes both logging callbacks to the supplied logger and keeps the session that
        /// ConnectAsync reads credentials from and that the retry path invalidates.
        /// </summary>
        public BoxClient(ILogger logger, ISession session, bool retry_request_on_authentication_error)
        {
            _logger = logger;
			_loggerCallback = logger.LogDebugMessage;
			_exceptionLoggerCallback = logger.LogException;
			Session = session;
			RetryRequestOnAuthenticationError = retry_request_on_authentication_error;
        }

        /// <summary>
        /// Leaves Session null and the retry flag false, so authorisation failures are returned
        /// as-is and never retried.
        /// </summary>
        public BoxClient(BoxClientLogger logger_callback = null, BoxClientExceptionLogger exception_logger_callback = null)
        {
            _loggerCallback = logger_callback;
            _exceptionLoggerCallback = exception_logger_callback;
        }

		public void LogMessage(LogLevel log_level, string message)
        {
			_loggerCallback?.Invoke(log_level, message);
        }

		public void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false)
        {
			_exceptionLoggerCallback?.Invoke(log_level, ex, log_inner_exceptions);
        }

		/// <summary>
		/// Maps an exception to a failed result: a Box session-invalidated exception or a Box HTTP
		/// 401 becomes Unauthorised without logging, and anything else is logged at Critical with
		/// inner exceptions and returned as a plain Error carrying the exception message.
		/// </summary>
		private ClientResult<TResult> ProcessException<TResult>(Exception ex)
		{
			switch (ex)
			{
				case BoxSessionInvalidatedException bs_ex:
					return ClientResult<TResult>.Unauthorised(bs_ex.Message);

				case BoxException b_ex when b_ex.StatusCode == HttpStatusCode.Unauthorized:
					return ClientResult<TResult>.Unauthorised(b_ex.Message);

				default:
                    {
                        LogException(LogLevel.Critical, ex, true);
                        break;
                    }
			}

			return ClientResult<TResult>.Error(ex.Message);
		}

		/// <summary>
		/// Runs the work and converts exceptions into results; an Unauthorised mapping triggers a
		/// single retry only when the retry flag is set, otherwise the mapped error is returned.
		/// </summary>
		private async Task<ClientResult<TResult>> ClientCall<TResult>(ParamsAction<TResult> func)
		{
			try
			{
				return await func().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				var error = ProcessException<TResult>(ex);

				if ((error.StatusCode == StatusCodes.Unauthorised) && RetryRequestOnAuthenticationError)
				{
					return await InvalidateSessionAndRetryClientCallAsync(func).ConfigureAwait(false);
				}

				return error;
			}
		}

		/// <summary>
		/// The retry runs the same lambda after Session.Invalidate and does not loop: a second
		/// failure of any kind, including another 401, is mapped and returned directly.
		/// </summary>
		private async Task<ClientResult<TResult>> InvalidateSessionAndRetryClientCallAsync<TResult>(ParamsAction<TResult> func)
		{
			LoggerCallback(LogLevel.Trace, "Invalidating session and retrying request");
			Session.Invalidate();

			try
			{
				return await func().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				return ProcessException<TResult>(ex);
			}
		}

		/// <summary>
		/// Non-generic twin of the generic ClientCall for operations that return no value; the
		/// error is built with Object as the type argument.
		/// </summary>
		private async Task<ClientResult> ClientCall(ParamsAction func)
		{
			try
			{
				return await func().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				var error = ProcessException<Object>(ex);

				if ((error.StatusCode == StatusCodes.Unauthorised) && RetryRequestOnAuthenticationError)
				{
					return await InvalidateSessionAndRetryClientCallAsync(func).ConfigureAwait(false);
				}

				return error;
			}
		}

		private async Task<ClientResult> InvalidateSessionAndRetryClientCallAsync(ParamsAction func)
		{
			LoggerCallback(LogLevel.Trace, "Invalidating session and retrying request");
			Session.Invalidate();

			try
			{
				return await func().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				return ProcessException<Object>(ex);
			}
		}

		/// <summary>
		/// Builds the SDK configuration from the session's client id, secret and redirect URI and
		/// an auth repository from the session, then stores the new client in _service for every
		/// later call.
		/// </summary>
		public Task<ClientResult> ConnectAsync()
        {
            return ClientCall(async () =>
            {
                var config = new BoxConfig(Session.Client.ClientId, Session.Client.ClientSecret, Session.Client.RedirectUri);

                var repository = await AuthRepository.CreateSessionAsync(Session).ConfigureAwait(false);

                _service = new global::Box.V2.BoxClient(config, repository);

                LogMessage(LogLevel.Trace, "Attempting to connect to Box");

                return (_service == null) ? ClientResult.Error("Not connected") : ClientResult.Ok();
            });
        }

		/// <summary>
		/// Fetches metadata for one file; unlike the folder lookup there is no root fallback, so
		/// the id is passed on as given.
		/// </summary>
		public Task<ClientResult<BoxFile>> GetFileAsync(string file_id = null)
		{
			return ClientCall(async () =>
			{
				var item = await _service.FilesManager.GetInformationAsync(file_id).ConfigureAwait(false);
				return ClientResult<BoxFile>.Ok(item);
			});
		}

		/// <summary>
		/// A null folder id means the account root, via BoxConstants.ROOT_ID.
		/// </summary>
		public Task<ClientResult<BoxFolder>> GetFolderAsync(string folder_id = null)
		{
			return ClientCall(async () =>
			{
				var item = await _service.FoldersManager.GetInformationAsync(folder_id ?? BoxConstants.ROOT_ID).ConfigureAwait(false);
				return ClientResult<BoxFolder>.Ok(item);
			});
		}

		/// <summary>
		/// Returns at most the first 30 matches (limit 30, offset 0) of files and folders; there is
		/// no paging beyond that.
		/// </summary>
		public Task<ClientResult<IList<BoxItem>>> SearchAsync(string search_term, string parent_folder_id = null)
		{
			return ClientCall(async () =>
			{
				if (parent_folder_id == null)
				{
					LogMessage(LogLevel.Trace, $"Searching Box root for documents and folders with names matching '{search_term}'");
				}
				else
				{
                    LogMessage(LogLevel.Trace, $"Searching Box folder '{parent_folder_id}' for documents and folders with names matching '{search_term}'");
				}

				// The ancestor filter is sent only when a parent folder was given; an empty
				// sequence is replaced by null so the search covers the whole account.
				IEnumerable<string> ancestor_folder_ids = new List<string>();

				if (parent_folder_id != null)
				{
					ancestor_folder_ids = ancestor_folder_ids.Append(parent_folder_id);
				}

				var results = await _service.SearchManager.SearchAsync(search_term, 30, 0, null, null, null, null, null, null, null, null, null, null, ancestor_folder_ids.Any() ? ancestor_folder_ids : null).ConfigureAwait(false);

                return ClientResult<IList<BoxItem>>.Ok(results.Entries);
			});
		}

		/// <summary>
		/// Same search as SearchAsync with "folder" passed as a further search argument to narrow
		/// the results.
		/// </summary>
		public Task<ClientResult<IList<BoxFolder>>> SearchFoldersAsync(string search_term, string parent_folder_id = null)
		{
			return ClientCall(async () =>
			{
				if (parent_folder_id == null)
				{
					LogMessage(LogLevel.Trace, $"Searching Box root for folders with names matching '{search_term}'");
				}
				else
				{
					LogMessage(LogLevel.Trace, $"Searching Box folder '{parent_folder_id}' for folders with names matching '{search_term}'");
				}

				IEnumerable<string> ancestor_folder_ids = new List<string>();

				if (parent_folder_id != null)
				{
					ancestor_folder_ids = ancestor_folder_ids.Append(parent_folder_id);
				}

				var results_raw = await _service.SearchManager.SearchAsync(search_term, 30, 0, null, null, null, null, null, null, null, null, null, null, ancestor_folder_ids.Any() ? ancestor_folder_ids : null, null, "folder").ConfigureAwait(false);

                // Every entry is cast to BoxFolder; an entry of any other type throws
                // InvalidCastException, which ClientCall returns as an Error.
                var results = results_raw.Entries.Cast<BoxFolder>().ToList();

                return ClientResult<IList<BoxFolder>>.Ok(results);
			});
		}

		/// <summary>
		/// Unlike the other two searches this one requests only DEFAULT_FIELDS and passes "file",
		/// casting every entry to BoxFile.
		/// </summary>
		public Task<ClientResult<IList<BoxFile>>> SearchDocumentsAsync(string search_term, string parent_folder_id = null)
		{
			return ClientCall(async () =>
			{
				if (parent_folder_id == null)
				{
					LogMessage(LogLevel.Trace, $"Searching Box root for documents with names matching '{search_term}'");
				}
				else
				{
                    LogMessage(LogLevel.Trace, $"Searching Box folder '{parent_folder_id}' for documents with names matching '{search_term}'");
				}

				IEnumerable<string> ancestor_folder_ids = new List<string>();

				if (parent_folder_id != null)
				{
					ancestor_folder_ids = ancestor_folder_ids.Append(parent_folder_id);
				}

				var results_raw = await _service.SearchManager.SearchAsync(search_term, 30, 0, DEFAULT_FIELDS, null, null, null, null, null, null, null, null, null, ancestor_folder_ids.Any() ? ancestor_folder_ids : null, null, "file").ConfigureAwait(false);

                var results = results_raw.Entries.Cast<BoxFile>().ToList();

				return ClientResult<IList<BoxFile>>.Ok(results);
			});
		}

		/// <summary>
		/// Lists the direct children of a folder, or the root when the id is null, requesting 100
		/// items per call and only DEFAULT_FIELDS.
		/// </summary>
		public Task<ClientResult<IList<BoxItem>>> GetFolderChildrenAsync(string folder_id = null)
		{
			return ClientCall(async () =>
			{
				LogMessage(LogLevel.Trace, $"Querying Box files and directories");

                var results = await _service.FoldersManager.GetFolderItemsAsync(folder_id ?? BoxConstants.ROOT_ID, 100, 0, DEFAULT_FIELDS, true).ConfigureAwait(false);

                return ClientResult<IList<BoxItem>>.Ok(results.Entries);
			});
		}

        /// <summary>
        /// Uploads a local file into a folder, then optionally applies an enterprise metadata
        /// template; the result is Ok only if both the upload and any metadata step succeed.
        /// </summary>
        public Task<ClientResult<BoxFile>> UploadFileAsync(string file_path, BoxFileRequest upload_request, string upload_folder_id = null, string template_name = null, Dictionary<string, object> metadata_values = null)
        {
			return ClientCall(async () =>
			{
				// A null folder id skips the outcome of this check and uploads to the root; a
				// non-null id must resolve to a folder.
				var directory_exists_result = await DirectoryExistsAsync(upload_folder_id).ConfigureAwait(false);

				if (directory_exists_result.Value || upload_folder_id == null)
				{
					LogMessage(LogLevel.Trace, $"Attempting to upload document to folder {upload_folder_id ?? "Root"}");

					// The local file's extension drives both the MIME lookup and the uploaded
					// name.
					var clean_filename = Path.GetFileNameWithoutExtension(file_path);
					var extension = Path.GetExtension(file_path);
					var mimeType = MimeUtil.GetMimeTypeFromExtension(extension);

					if (upload_request == null)
					{
						upload_request = new BoxFileRequest()
						{
							Name = clean_filename + extension,
							Parent = new BoxRequestEntity() { Id = upload_folder_id ?? BoxConstants.ROOT_ID }
						};
					}
					else
					{
						// A caller-supplied name is treated as having no extension: for a name
						// "report" and a path "c:\\in\\a.pdf" the uploaded name becomes
						// "report.pdf"; an existing Parent is kept, otherwise the folder id or
						// root is used.
						upload_request.Name = upload_request.Name + extension;
						upload_request.Parent = upload_request.Parent ?? new BoxRequestEntity { Id = upload_folder_id ?? BoxConstants.ROOT_ID };
					}

					bool upload_object_existed = false;
					BoxFile uploaded_file;

					// The local file is opened read-only and closed as soon as the upload call
					// returns.
					using (var stream = new FileStream(file_path, FileMode.Open, FileAccess.Read))
					{
						uploaded_file = await _service.FilesManager.UploadAsync(upload_request, stream).ConfigureAwait(false);

						// Set only once UploadAsync has returned without throwing; a thrown upload
						// error leaves through ClientCall instead.
						upload_object_existed = true;
					}

					if (upload_object_existed)
					{
						LogMessage(LogLevel.Trace, "Upload file completed");

						// Metadata is applied only when both a template name and values are given;
						// if it fails, the file remains uploaded but the result is an Error with
						// the metadata message.
						if (template_name != null && metadata_values != null)
						{
							var result = await AddFileMetadataAsync(uploaded_file.Id, template_name, metadata_values).ConfigureAwait(false);

							if (result.Success)
							{
								return ClientResult<BoxFile>.Ok(uploaded_file);
							}

							return ClientResult<BoxFile>.Error(result.ErrorMessage);
						}

						return ClientResult<BoxFile>.Ok(uploaded_file);
					}
                    
					LogMessage(LogLevel.Critical, "Upload file failed");
					return ClientResult<BoxFile>.Error("Upload file failed");
				}
                
				LogMessage(LogLevel.Critical, $"Upload folder id ({upload_folder_id}) is not valid");
				return ClientResult<BoxFile>.Error($"Upload folder id ({upload_folder_id}) is not valid");
			});
        }

		/// <summary>
		/// Convenience overload: no request object, so the name comes from the local file path and
		/// no metadata is applied.
		/// </summary>
		public Task<ClientResult<BoxFile>> UploadFileAsync(string file_path, string upload_folder_id = null)
		{
			return UploadFileAsync(file_path, null, upload_folder_id);
		}

		/// <summary>
		/// Creates a folder under a parent, or the root when the parent id is null, after
		/// confirming the parent resolves to a folder.
		/// </summary>
		public Task<ClientResult<BoxFolder>> CreateFolderAsync(string name, string parent_folder_id = null)
		{
			return ClientCall(async () =>
			{
				// GetFolderAsync maps a null id to the root, so the null case still fetches a real
				// folder that is used for logging.
				var parent_folder_result = await GetFolderAsync(parent_folder_id).ConfigureAwait(false);

				if (parent_folder_result.Success || parent_folder_id == null)
				{
					var folder = parent_folder_result.Value;

                    var directory_exists_result = await DirectoryExistsAsync(parent_folder_result.Value).ConfigureAwait(false);

					if (directory_exists_result.Value || parent_folder_id == null)
					{
						LogMessage(LogLevel.Trace, $"Attempting to create folder in folder {folder?.Id ?? "Root"}");

						var request = new BoxFolderRequest()
						{
							Name = name,
							Parent = new BoxRequestEntity() { Id = parent_folder_id ?? BoxConstants.ROOT_ID }
						};

						var new_folder = await _service.FoldersManager.CreateAsync(request).ConfigureAwait(false);

						if (new_folder != null)
						{
							LogMessage(LogLevel.Trace, $"Create folder completed");
							return ClientResult<BoxFolder>.Ok(new_folder);
						}

                        LogMessage(LogLevel.Critical, $"Create folder failed");
                        return ClientResult<BoxFolder>.Error($"Create folder failed");
					}

                    LogMessage(LogLevel.Critical, $"Parent folder id ({parent_folder_id}) is not valid");
                    return ClientResult<BoxFolder>.Error($"Parent folder id ({parent_folder_id}) is not valid");
				}

                LogMessage(LogLevel.Critical, $"Parent folder is not found");
                return ClientResult<BoxFolder>.Error($"Parent folder is not found");
			});
		}

		/// <summary>
		/// Treats a file as in use when its content was modified within the last 30 seconds;
		/// non-file items are never in use.
		/// </summary>
		private async Task<bool> FileIsInUse(string file_id)
		{
            var file = await _service.FilesManager.GetInformationAsync(file_id).ConfigureAwait(false);

            return FileIsInUse(file);
		}

		private bool FileIsInUse(BoxItem file)
		{
			return (file is BoxFile && FileIsInUse(file as BoxFile));
		}

		private bool FileIsInUse(BoxFile file)
		{
			// Example: ContentModifiedAt 10 seconds before DateTime.Now is later than now minus 30
			// seconds, so the file counts as in use; one modified 60 seconds ago does not.
			return (file.ContentModifiedAt != null && file.ContentModifiedAt > DateTime.Now.AddSeconds(-30));
		}

		/// <summary>
		/// Looks the id up as a folder and reports whether the returned item is a folder; lookup
		/// failures come back as an Error result rather than false.
		/// </summary>
		public Task<ClientResult<bool>> DirectoryExistsAsync(string directory_id)
		{
            return ClientCall(async () =>
            {
                var folder = await _service.FoldersManager.GetInformationAsync(directory_id).ConfigureAwait(false);

                return await DirectoryExistsAsync(folder).ConfigureAwait(false);
			});
		}

		/// <summary>
		/// A null item yields Ok(false) instead of an error.
		/// </summary>
		public Task<ClientResult<bool>> DirectoryExistsAsync(BoxItem folder)
		{
            return ClientCall(async () =>
			{
				if (folder != null)
				{
					return ClientResult<bool>.Ok(IsDirectory(folder));
				}

				return ClientResult<bool>.Ok(false);
			});
		}

		/// <summary>
		/// Only a BoxFolder counts as a directory; files and other item types return false.
		/// </summary>
		public static bool IsDirectory(BoxItem item)
		{
			if (item is BoxFolder)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Downloads one file into output_directory, or the system temp path when null, under the
		/// file's server-side name, and returns the local path.
		/// </summary>
		public Task<ClientResult<string>> DownloadFileAsync(string file_id, string output_directory, bool delete_server_file)
		{
			return ClientCall(async () =>
			{
				LogMessage(LogLevel.Trace, $"Attempting to download file {file_id}");

				using var stream = await _service.FilesManager.DownloadAsync(file_id).ConfigureAwait(false);

				LogMessage(LogLevel.Trace, $"Download file completed");

                // A second call is needed because the download stream carries no name; the name
                // decides the local path.
                var file = await _service.FilesManager.GetInformationAsync(file_id).ConfigureAwait(false);

                string output_base_directory = output_directory ?? Path.GetTempPath();
                string output_file_path = Path.Combine(output_base_directory, file.Name);

                // Rejects server names that would escape the output directory, such as names
                // containing ".." segments or rooted paths, before anything is written.
                if (!IsInsideDirectory(output_base_directory, output_file_path))
                {
                    LogMessage(LogLevel.Critical, $"Box file {file_id} has a name that does not resolve inside the output directory");
                    return ClientResult<string>.Error($"Box file {file_id} has a name that does not resolve inside the output directory");
                }

                PathUtil.CreateDirectoryIfNotExists(output_file_path);

                // FileMode.Create overwrites an existing local file of the same name.
                using (var file_stream = new FileStream(output_file_path, FileMode.Create, FileAccess.Write))
				{
					stream.CopyTo(file_stream);
				}

				if (delete_server_file)
				{
					// The delete result is ignored, so a refused delete, for example of a recently
					// modified file, does not fail the download.
					await DeleteFileAsync(file_id).ConfigureAwait(false);
				}

				return ClientResult<string>.Ok(output_file_path);
			});
		}

		/// <summary>
		/// Resolves both paths to absolute form and requires the file path to start with the base
		/// plus a separator, compared case-insensitively; an empty base means the current
		/// directory.
		/// </summary>
		private static bool IsInsideDirectory(string directory, string path)
		{
			var base_path = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);

			// The trailing separator stops sibling prefixes from matching: base "/data/out"
			// becomes "/data/out/", so "/data/outer/x" is rejected while "/data/out/x" passes.
			if (!base_path.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				base_path += Path.DirectorySeparatorChar;
			}

			var full_path = Path.GetFullPath(path);

			return full_path.StartsWith(base_path, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Downloads each id that GetDownloadFilenames selects, then deletes its separate delete
		/// list; a false return from GetDownloadFilenames aborts before any transfer.
		/// </summary>
		public Task<ClientResult<IList<string>>> DownloadFilesAsync(string folder_id, string download_matching_wildcards, string delete_matching_wildcards, string output_directory, bool delete_server_file, int file_count_limit)
		{
            return ClientCall(async () =>
			{
                var get_filenames_result = GetDownloadFilenames(folder_id, download_matching_wildcards, delete_matching_wildcards, file_count_limit, out List<string> file_ids, out List<string> delete_file_ids);

				if (!get_filenames_result)
				{
					return ClientResult<IList<string>>.Error("Unable to get filenames from Box directory");
				}

				var output_file_paths = new List<string>();

				// Stops at the first failed download; files already written stay on disk and the
				// delete list is not processed.
				foreach (var file_id in file_ids)
				{
					var download_result = await DownloadFileAsync(file_id, output_directory, delete_server_file).ConfigureAwait(false);

					if (!download_result.Success)
					{
						return ClientResult<IList<string>>.Error(download_result.ErrorMessage);
					}

					output_file_paths.Add(download_result.Value);
				}

				// Deletes run only after all downloads succeeded and stop at the first failure,
				// reporting that file id.
				foreach (var file_id in delete_file_ids)
				{
					var delete_result = await DeleteFileAsync(file_id).ConfigureAwait(false);

					if (!delete_result.Success)
					{
						return ClientResult<IList<string>>.Error("Unable to delete Box file " + file_id);
					}
				}

				return ClientResult<IList<string>>.Ok(output_file_paths);
			});
		}

		/// <summary>
		/// Deletion is refused with an Error when FileIsInUse finds a content change within the
		/// last 30 seconds, so files still being written are left alone.
		/// </summary>
		public Task<ClientResult> DeleteFileAsync(string file_id)
		{
			return ClientCall(async () =>
			{
				var file = await _service.FilesManager.GetInformationAsync(file_id).ConfigureAwait(false);
                
                if (!FileIsInUse(file))
				{
					LogMessage(LogLevel.Trace, $"Deleting Box file {file_id}");

					// The id returned by the lookup is used, so an unknown id fails in the lookup
					// before any delete is sent.
					bool deletion_result = await _service.FilesManager.DeleteAsync(file.Id).ConfigureAwait(false);

					return (deletion_result ? ClientResult.Ok() : ClientResult.Error("Deletion unsuccessful"));
				}

				LogMessage(LogLevel.Trace, $"Not deleting Box file {file_id}, it appears to have changed recently");

				return ClientResult.Error($"Not deleting Box file {file_id}, it appears to have changed recently");
			});
		}

		/// <summary>
		/// The folder is fetched first so an unknown id fails before deletion; the delete is sent
		/// with true, removing the folder together with its contents.
		/// </summary>
		public Task<ClientResult> DeleteFolderAsync(string folder_id)
		{
			return ClientCall(async () =>
			{
                var folder = await _service.FoldersManager.GetInformationAsync(folder_id).ConfigureAwait(false);

				LogMessage(LogLevel.Trace, $"Deleting Box folder {folder_id}");
                
				bool deletion_result = await _service.FoldersManager.DeleteAsync(folder.Id, true).ConfigureAwait(false);

				return (deletion_result ? ClientResult.Ok() : ClientResult.Error("Deletion unsuccessful"));
			});
		}

		/// <summary>
		/// Renames by sending an update request containing only the id and the new name; the
		/// argument order is name first, then id.
		/// </summary>
		public Task<ClientResult<BoxFile>> RenameFileAsync(string new_name, string file_id)
		{
			return ClientCall(async () =>
			{
				var request = new BoxFileRequest() { Id = file_id, Name = new_name };
				
				var result = await _service.FilesManager.UpdateInformationAsync(request).ConfigureAwait(false);

				LogMessage(LogLevel.Verbose, $"Renaming object of id {file_id}, with name {result.Name} to {new_name}");

                if (result != null)
				{
					LogMessage(LogLevel.Trace, $"Rename object completed");
					return ClientResult<BoxFile>.Ok(result);
				}

				LogMessage(LogLevel.Critical, $"Rename object failed");
				return ClientResult<BoxFile>.Error("Rename object failed");
			});
		}

		/// <summary>
		/// Folder counterpart of RenameFileAsync using the folders manager.
		/// </summary>
		public Task<ClientResult<BoxFolder>> RenameFolderAsync(string new_name, string folder_id)
		{
			return ClientCall(async () =>
			{
				var request = new BoxFolderRequest() { Id = folder_id, Name = new_name };
				
				var result = await _service.FoldersManager.UpdateInformationAsync(request).ConfigureAwait(false);

				LogMessage(LogLevel.Verbose, $"Renaming object of id {folder_id}, with name {result.Name} to {new_name}");

                if (result != null)
				{
					LogMessage(LogLevel.Trace, $"Rename object completed");
					return ClientResult<BoxFolder>.Ok(result);
				}

				LogMessage(LogLevel.Critical, $"Rename object failed");
				return ClientResult<BoxFolder>.Error("Rename object failed");
			});
		}

		/// <summary>
		/// Lists the metadata templates in the "enterprise" scope.
		/// </summary>
		public Task<ClientResult<List<BoxMetadataTemplate>>> GetEnterpriseMetadataTemplatesAsync()
		{
			return ClientCall(async () =>
			{
				var result = await _service.MetadataManager.GetEnterpriseMetadataAsync("enterprise").ConfigureAwait(false);

				return ClientResult<List<BoxMetadataTemplate>>.Ok(result.Entries);
			});
		}

		/// <summary>
		/// Fetches a single template by key from the "enterprise" scope.
		/// </summary>
		public Task<ClientResult<BoxMetadataTemplate>> GetEnterpriseMetadataTemplateAsync(string key)
		{
			return ClientCall(async () =>
			{
				var result = await _service.MetadataManager.GetMetadataTemplate("enterprise", key).ConfigureAwait(false);

				return ClientResult<BoxMetadataTemplate>.Ok(result);
			});
		}

		/// <summary>
		/// Attaches the given key/value pairs to a file as an instance of the named enterprise
		/// template; an SDK error is returned through ClientCall rather than thrown.
		/// </summary>
		public Task<ClientResult> AddFileMetadataAsync(string file_id, string template_name, Dictionary<string, object> metadata_values)
		{
			return ClientCall(async () =>
			{
				await _service.MetadataManager.CreateFileMetadataAsync(file_id, metadata_values, "enterprise", template_name).ConfigureAwait(false);

				return ClientResult.Ok();
			});
		}
    }
}
