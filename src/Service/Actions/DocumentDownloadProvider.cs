/*
 * Streams a Box document to the host. A client is built through the shared Connector, the file is
 * downloaded into the system temp folder, and the local copy is handed back as a stream that
 * deletes itself when closed. A single checkbox setting, read on each call through the nested
 * Settings class, is forwarded to the download call to decide whether the remote file is removed.
 * Logon failures, download failures and thrown exceptions all come back as a
 * GetContentStreamResult with an error status rather than propagating.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Box.Library;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Download;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.Box.Service.Actions
{
  [ActionDescriptor("Document", "Download a Document", Description = "Download a document.")]
  internal class DocumentDownloadProvider : IDownload
  {
    #region Nested type: Settings

    /// <summary>
    /// Holds the action's one option. SettingDefinitions declares it to the host and Load reads the
    /// user's choice back by the same id constant, so both must use DELETE_ON_DOWNLOAD_PARAM_ID.
    /// </summary>
    private class Settings
    {
      public const string DELETE_ON_DOWNLOAD_PARAM_ID = "DeleteOnDownload";
      public bool DeleteOnDownload { get; private set; }

      public void Load(ISettings action_settings)
      {
        this.DeleteOnDownload = action_settings[DELETE_ON_DOWNLOAD_PARAM_ID].Checked;
      }

      public static bool SettingDefinitions(IContext context, ISettings download_settings)
      {
        download_settings.AddCheckBoxSetting(DELETE_ON_DOWNLOAD_PARAM_ID, "Delete on Download", "Delete the downloaded file from Box, after download.", "true", "false", false);

        return true;
      }
    }

    #endregion

    private readonly Connector _connector;

    public DocumentDownloadProvider(Connector connector)
    {
      _connector = connector;
    }

    public bool SettingDefinitions(IContext context, ISettings download_settings)
    {
      return Settings.SettingDefinitions(context, download_settings);
    }

    public async Task<GetContentStreamResult> GetContentStreamAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings download_settings, string node_id, CancellationToken cancellation_token)
    {
      IBoxClient client = null;

      try
      {
        var action_result = _connector.CreateClient(context, connection_settings, client_authorisation, out client);

        if (action_result.Status != StatusCodes.Successful)
        {
          context.LogDebugMessage(LogLevel.Warning, "Error logging on");

          // The fixed "Error logging on" message comes first, followed by any errors the connector
          // reported, and the connector's status is passed through unchanged.
          return new GetContentStreamResult(action_result.Status, new[] { "Error logging on" }.Concat(action_result.Errors));
        }

        // Settings are read only after the logon has succeeded, so a failed logon never touches
        // download_settings.
        var settings = new Settings();
        settings.Load(download_settings);

        context.LogDebugMessage(LogLevel.Verbose, "Getting document by id '" + node_id + "'");

        // download the file to temporary location
        var temp_path = Path.GetTempPath();
        // The temp folder is passed as the destination and the call returns the downloaded path,
        // whose file name goes to the host; the full path is rebuilt from the same temp_path
        // below. The flag is forwarded here, so any remote delete is decided inside this call,
        // before the local file has been opened.
        var download_result = await client.DownloadFileAsync(node_id, temp_path, settings.DeleteOnDownload).ConfigureAwait(false);

        if (!download_result.Success)
          return new GetContentStreamResult(StatusCodes.Error, download_result.ErrorMessage);
        
        var file_name = Path.GetFileName(download_result.Value);
        var full_path = Path.Combine(temp_path, file_name);

        context.LogDebugMessage(LogLevel.Verbose, "Downloaded file from Box: " + node_id);

        context.LogDebugMessage(LogLevel.Verbose, "Opening file stream with DeleteOnClose option '" + full_path + "'");

        // With OpenOrCreate, a missing file at full_path yields a new empty file with Length 0
        // instead of an exception. DeleteOnClose removes the temp copy as soon as the caller
        // disposes the returned stream, so whoever owns the stream controls the file's lifetime.
        var fileStream = new FileStream(full_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose);

        // ContentLength is taken from the stream at the moment it is opened. The stream is not
        // disposed here because it is the content handed to the host.
        return new GetContentStreamResult
        {
          Status = StatusCodes.Successful,
          FileName = FileSystemUtil.GenerateVersionedFilePath(file_name), 
          ContentLength = fileStream.Length,
          ContentStream = fileStream
        };
      }
      catch (Exception ex)
      {
        // Any exception, including one from opening the file, is logged and turned into an error
        // result whose message is prefixed with the method name.
        context.LogException(LogLevel.Error, ex);
        return new GetContentStreamResult(StatusCodes.Error, "GetContentStreamAsync Ex: " + ex.Message);
      }
    }
  }
}
