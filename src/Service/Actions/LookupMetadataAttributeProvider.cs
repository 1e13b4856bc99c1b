/*
 * Supplies four lookup lists drawn from Box enterprise metadata templates: the available template
 * keys, the field keys of one template, and the option keys of one named multi-select or
 * single-select field in a template. Each provider follows the same path: read its text settings,
 * create a client through the shared Connector, fetch one template or all of them, and project the
 * result into LookupValue items sorted by key. Logon and fetch failures are logged as warnings and
 * returned as error results. Any thrown exception is logged and returned with its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Box.Library;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Lookup;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.Box.Service.Actions
{
  [ActionDescriptor("MetadataAttribute", "Lookup Metadata attributes", Description = "Lookup Metadata attributes.")]
  internal class LookupMetadataAttributeProvider : ILookup
  {
    #region Nested type: Settings

    /// <summary>
    /// Declares the template-key text setting and reads it back. SettingDefinitions and Load must
    /// share the METADATA_TYPE id for the value to round-trip.
    /// </summary>
    public class Settings
    {
      public const string METADATA_TYPE = "MetadataType";


      public string MetadataType { get; private set; }

      public void Load(ISettings action_settings)
      {
        var metadata_type = action_settings[METADATA_TYPE].Value;
        // An empty value is stored as null, so an unset value and an empty one both reach
        // GetEnterpriseMetadataTemplateAsync as null rather than "".
        this.MetadataType = string.IsNullOrEmpty(metadata_type) ? null : metadata_type;
      }

      public static bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
      {
        kfi_field_settings.AddTextSetting(METADATA_TYPE, "Metadata type", "Select the Metadata type");

        return true;
      }
    }

    #endregion

    private readonly Connector _connector;

    public LookupMetadataAttributeProvider(Connector connector)
    {
      _connector = connector;
    }

    public bool SettingDefinitions(IContext context, ISettings lookup_settings)
    {
      return Settings.SettingDefinitions(context, lookup_settings);
    }

    public async Task<LookupValuesResult> LookupValuesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings lookup_settings, CancellationToken cancellation_token)
    {
      IBoxClient client = null;

      try
      {
        // Unlike the download action, settings are loaded before the logon, so a failure reading
        // them ends in the catch block before any client is created.
        var settings = new Settings();
        settings.Load(lookup_settings);

        var action_result = _connector.CreateClient(context, connection_settings, client_authorisation, out client);
        if (action_result.Status != StatusCodes.Successful)
        {
          context.LogDebugMessage(LogLevel.Warning, "Error logging on");

          // The fixed logon message is placed ahead of the connector's own errors, and the
          // connector's status is kept.
          return new LookupValuesResult(action_result.Status, new[] { "Error logging on" }.Concat(action_result.Errors));
        }

        var metadata_result = await client.GetEnterpriseMetadataTemplateAsync(settings.MetadataType).ConfigureAwait(false);
        // A failed template fetch returns StatusCodes.Error carrying only the client's error
        // message, which is also logged as a warning.
        if (!metadata_result.Success)
        {
          context.LogDebugMessage(LogLevel.Warning, metadata_result.ErrorMessage);
          return new LookupValuesResult(StatusCodes.Error, metadata_result.ErrorMessage);
        }

        var metadata_template = metadata_result.Value;

        // Each field becomes one entry whose displayed Name is its DisplayName and whose stored
        // Value is its Key, ordered by Key with the default string comparer. For fields keyed
        // "status" and "amount", "amount" is listed first. The query is deferred and runs when the
        // result is enumerated.
        IEnumerable<LookupValue> lookup_values = metadata_template.Fields.NonNull().OrderBy(x => x.Key).Select(x => new LookupValue { Name = x.DisplayName, Value = x.Key });

        return new LookupValuesResult(StatusCodes.Successful, lookup_values);
      }
      catch (Exception ex)
      {
        context.LogException(LogLevel.Error, ex);
        return new LookupValuesResult(StatusCodes.Error, ex.Message);
      }
    }
  }

  [ActionDescriptor("MetadataMultiSelect", "Lookup Multi selects", Description = "Lookup a Multi select.")]
  internal class LookupMetadataMultiSelectProvider : ILookup
  {
    #region Nested type: Settings

    /// <summary>
    /// Same as the attribute lookup's settings plus AttributeName, which picks the field whose
    /// options are listed. An empty value for either setting is stored as null.
    /// </summary>
    public class Settings
    {
      public const string METADATA_TYPE = "MetadataType";
      public const string ATTRIBUTE_NAME = "AttributeName";


      public string MetadataType { get; private set; }
      public string AttributeName { get; private set; }

      public void Load(ISettings action_settings)
      {
        var metadata_type = action_settings[METADATA_TYPE].Value;
        this.MetadataType = string.IsNullOrEmpty(metadata_type) ? null : metadata_type;

        var attribute_name = action_settings[ATTRIBUTE_NAME].Value;
        this.AttributeName = string.IsNullOrEmpty(attribute_name) ? null : attribute_name;
      }

      public static bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
      {
        kfi_field_settings.AddTextSetting(METADATA_TYPE, "Metadata type", "Select the Metadata type");
        kfi_field_settings.AddTextSetting(ATTRIBUTE_NAME, "Attribute name", "Select the Metadata Attribute name");

        return true;
      }
    }

    #endregion

    private readonly Connector _connector;

    public LookupMetadataMultiSelectProvider(Connector connector)
    {
      _connector = connector;
    }

    public bool SettingDefinitions(IContext context, ISettings lookup_settings)
    {
      return Settings.SettingDefinitions(context, lookup_settings);
    }

    public async Task<LookupValuesResult> LookupValuesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings lookup_settings, CancellationToken cancellation_token)
    {
      IBoxClient client = null;

      try
      {
        var settings = new Settings();
        settings.Load(lookup_settings);

        var action_result = _connector.CreateClient(context, connection_settings, client_authorisation, out client);
        if (action_result.Status != StatusCodes.Successful)
        {
          context.LogDebugMessage(LogLevel.Warning, "Error logging on");

          return new LookupValuesResult(action_result.Status, new[] { "Error logging on" }.Concat(action_result.Errors));
        }

        var metadata_result = await client.GetEnterpriseMetadataTemplateAsync(settings.MetadataType).ConfigureAwait(false);
        if (!metadata_result.Success)
        {
          context.LogDebugMessage(LogLevel.Warning, metadata_result.ErrorMessage);
          return new LookupValuesResult(StatusCodes.Error, metadata_result.ErrorMessage);
        }

        var metadata_template = metadata_result.Value;

        // Only a field with Type "multiSelect" and a Key equal to AttributeName qualifies, and the
        // first match is used. If none matches, for example when AttributeName is null or names an
        // enum field, First throws InvalidOperationException, and the catch below turns it into an
        // error result carrying that message. Each option's Key serves as both Name and Value.
        var items = metadata_template.Fields
                                     .Where(x => x.Type == "multiSelect" && x.Key == settings.AttributeName)
                                     .First().Options
                                     .NonNull().OrderBy(x => x.Key).Select(x => new LookupValue { Name = x.Key, Value = x.Key });

        return new LookupValuesResult(StatusCodes.Successful, items);
      }
      catch (Exception ex)
      {
        // Exceptions from the logon, the fetch or the field selection are logged at error level
        // and returned with the bare exception message, without the prefix the download action
        // adds.
        context.LogException(LogLevel.Error, ex);
        return new LookupValuesResult(StatusCodes.Error, ex.Message);
      }
    }
  }

  [ActionDescriptor("MetadataSingleSelect", "Lookup Single selects", Description = "Lookup a Single select.")]
  internal class LookupMetadataSingleSelectProvider : ILookup
  {
    #region Nested type: Settings

    /// <summary>
    /// Identical in shape to the multi-select settings. LookupValuesAsync reads both ids, one to
    /// choose the template and one to choose the field.
    /// </summary>
    public class Settings
    {
      public const string METADATA_TYPE = "MetadataType";
      public const string ATTRIBUTE_NAME = "AttributeName";


      public string MetadataType { get; private set; }
      public string AttributeName { get; private set; }

      public void Load(ISettings action_settings)
      {
        var metadata_type = action_settings[METADATA_TYPE].Value;
        this.MetadataType = string.IsNullOrEmpty(metadata_type) ? null : metadata_type;

        var attribute_name = action_settings[ATTRIBUTE_NAME].Value;
        this.AttributeName = string.IsNullOrEmpty(attribute_name) ? null : attribute_name;
      }

      public static bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
      {
        kfi_field_settings.AddTextSetting(METADATA_TYPE, "Metadata type", "Select the Metadata type");
        kfi_field_settings.AddTextSetting(ATTRIBUTE_NAME, "Attribute name", "Select the Metadata Attribute name");

        return true;
      }
    }

    #endregion

    private readonly Connector _connector;

    public LookupMetadataSingleSelectProvider(Connector connector)
    {
      _connector = connector;
    }

    public bool SettingDefinitions(IContext context, ISettings lookup_settings)
    {
      return Settings.SettingDefinitions(context, lookup_settings);
    }

    public async Task<LookupValuesResult> LookupValuesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings lookup_settings, CancellationToken cancellation_token)
    {
      IBoxClient client = null;

      try
      {
        var settings = new Settings();
        settings.Load(lookup_settings);

        var action_result = _connector.CreateClient(context, connection_settings, client_authorisation, out client);
        if (action_result.Status != StatusCodes.Successful)
        {
          context.LogDebugMessage(LogLevel.Warning, "Error logging on");

          return new LookupValuesResult(action_result.Status, new[] { "Error logging on" }.Concat(action_result.Errors));
        }

        var metadata_result = await client.GetEnterpriseMetadataTemplateAsync(settings.MetadataType).ConfigureAwait(false);
        if (!metadata_result.Success)
        {
          context.LogDebugMessage(LogLevel.Warning, metadata_result.ErrorMessage);
          return new LookupValuesResult(StatusCodes.Error, metadata_result.ErrorMessage);
        }

        var metadata_template = metadata_result.Value;

        // Matches the multi-select lookup except that the field's Type must be "enum". A
        // multiSelect field with the requested key is skipped, so asking this provider for one
        // ends in the First exception and an error result.
        var items = metadata_template.Fields
                                     .Where(x => x.Type == "enum" && x.Key == settings.AttributeName)
                                     .First().Options
                                     .NonNull().OrderBy(x => x.Key).Select(x => new LookupValue { Name = x.Key, Value = x.Key });


        return new LookupValuesResult(StatusCodes.Successful, items);
      }
      catch (Exception ex)
      {
        context.LogException(LogLevel.Error, ex);
        return new LookupValuesResult(StatusCodes.Error, ex.Message);
      }
    }
  }

  /// <summary>
  /// Lists every enterprise metadata template and needs only the connection, no settings of its
  /// own.
  /// </summary>
  [ActionDescriptor("MetadataType", "Lookup Metadata types", Description = "Lookup Metadata types.")]
  internal class LookupMetadataTypeProvider : ILookup
  {
    private readonly Connector _connector;

    public LookupMetadataTypeProvider(Connector connector)
    {
      _connector = connector;
    }

    public bool SettingDefinitions(IContext context, ISettings lookup_settings)
    {
      // Declares no settings and returns false, whereas the other lookups return true after adding
      // their text settings.
      return false;
    }

    public async Task<LookupValuesResult> LookupValuesAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings lookup_settings, CancellationToken cancellation_token)
    {
      IBoxClient client = null;

      try
      {
        var action_result = _connector.CreateClient(context, connection_settings, client_authorisation, out client);
        if (action_result.Status != StatusCodes.Successful)
        {
          context.LogDebugMessage(LogLevel.Warning, "Error logging on");

          return new LookupValuesResult(action_result.Status, new[] { "Error logging on" }.Concat(action_result.Errors));
        }

        // Fetches all templates rather than one by key, so no MetadataType is read here.
        var metadata_result = await client.GetEnterpriseMetadataTemplatesAsync().ConfigureAwait(false);
        if (!metadata_result.Success)
        {
          context.LogDebugMessage(LogLevel.Warning, metadata_result.ErrorMessage);
          return new LookupValuesResult(StatusCodes.Error, metadata_result.ErrorMessage);
        }

        var metadata_templates = metadata_result.Value;

        // Each template becomes an entry named by its DisplayName and valued by its TemplateKey,
        // sorted by TemplateKey. Like the field lookup, the projection is deferred until
        // enumeration.
        IEnumerable<LookupValue> lookup_values = metadata_templates.NonNull()
                                                            .OrderBy(x => x.TemplateKey)
                                                            .Select(x => new LookupValue { Name = x.DisplayName, Value = x.TemplateKey });

        return new LookupValuesResult(StatusCodes.Successful, lookup_values);
      }
      catch (Exception ex)
      {
        context.LogException(LogLevel.Error, ex);
        return new LookupValuesResult(StatusCodes.Error, ex.Message);
      }
    }
  }
}
