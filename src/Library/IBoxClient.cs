/*
 * Declares the contract for a client that works with Box storage: connecting, reading, searching,
 * uploading, downloading, deleting and renaming items, and handling enterprise metadata templates.
 * Every asynchronous operation returns a ClientResult, and the generic form also carries a value.
 * Two delegate types let the caller supply the logging targets.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Box.V2.Models;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.OAuth;

namespace PriraTor.Connectors.Box.Library
{
    /// <summary>
    /// Callback signature for logging an exception at a given level, with a flag about inner
    /// exceptions that defaults to false.
    /// </summary>
    public delegate void BoxClientExceptionLogger(LogLevel log_level, Exception ex, bool log_inner_exceptions = false);
    /// <summary>
    /// Callback signature for logging a message at a given level, with a params array of extra
    /// arguments.
    /// </summary>
    public delegate void BoxClientLogger(LogLevel log_level, string message, params object[] args);

    public interface IBoxClient
    {
        /// <summary>
        /// Both logging callbacks have setters, so a caller can swap the logging target after the
        /// client exists.
        /// </summary>
        BoxClientLogger LoggerCallback { get; set; }
        BoxClientExceptionLogger ExceptionLoggerCallback { get; set; }

        ISession Session { get; }
        bool IsConnected { get; }

        void LogMessage(LogLevel log_level, string message);
        void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false);

        /// <summary>
        /// Uses the non-generic ClientResult, so it reports an outcome without returning a value.
        /// </summary>
        Task<ClientResult> ConnectAsync();
        Task<ClientResult<BoxFile>> GetFileAsync(string file_id = null);
        Task<ClientResult<BoxFolder>> GetFolderAsync(string folder_id = null);
        Task<ClientResult<IList<BoxItem>>> SearchAsync(string search_term, string parent_folder_id = null);
        Task<ClientResult<IList<BoxFolder>>> SearchFoldersAsync(string search_term, string parent_folder_id = null);
        Task<ClientResult<IList<BoxFile>>> SearchDocumentsAsync(string search_term, string parent_folder_id = null);
        Task<ClientResult<IList<BoxItem>>> GetFolderChildrenAsync(string folder_id = null);

        /// <summary>
        /// This overload also takes a BoxFileRequest, plus an optional template name and metadata
        /// values.
        /// </summary>
        Task<ClientResult<BoxFile>> UploadFileAsync(string file_path, BoxFileRequest upload_request,
            string upload_folder_id = null, string template_name = null, Dictionary<string, object> metadata_values = null);
        Task<ClientResult<BoxFile>> UploadFileAsync(string file_path, string upload_folder_id = null);

        Task<ClientResult<BoxFolder>> CreateFolderAsync(string name, string parent_folder_id = null);
        /// <summary>
        /// Two overloads take either an identifier string or a BoxItem.
        /// </summary>
        Task<ClientResult<bool>> DirectoryExistsAsync(string directory_id);
        Task<ClientResult<bool>> DirectoryExistsAsync(BoxItem folder);

        Task<ClientResult<string>> DownloadFileAsync(string file_id, string output_directory, bool delete_server_file);
        /// <summary>
        /// Takes separate wildcard strings for downloading and for deleting, and a limit on the
        /// file count; the result is a list of strings.
        /// </summary>
        Task<ClientResult<IList<string>>> DownloadFilesAsync(string folder_id, string download_matching_wildcards, string delete_matching_wildcards, string output_directory,
            bool delete_server_file, int file_count_limit);
        Task<ClientResult> DeleteFileAsync(string file_id);
        Task<ClientResult> DeleteFolderAsync(string folder_id);
        Task<ClientResult<BoxFile>> RenameFileAsync(string new_name, string file_id);
        Task<ClientResult<BoxFolder>> RenameFolderAsync(string new_name, string folder_id);

        Task<ClientResult<List<BoxMetadataTemplate>>> GetEnterpriseMetadataTemplatesAsync();
        Task<ClientResult<BoxMetadataTemplate>> GetEnterpriseMetadataTemplateAsync(string key);
        Task<ClientResult> AddFileMetadataAsync(string file_id, string template_name, Dictionary<string, object> metadata_values);

    }

    /// <summary>
    /// Signatures for parameterless asynchronous operations; the generic form yields a ClientResult
    /// that carries a value of type T.
    /// </summary>
    public delegate Task<ClientResult> ParamsAction();
    public delegate Task<ClientResult<T>> ParamsAction<T>();
}
