/*
 * Holds the records that carry publishing source, file and response data, and the worker's
 * settings object. PublisherSettings is loaded from a per-user JSON file, and on the first load a
 * generated source-instance GUID is written back to that file. Each load then refreshes the worker
 * machine and the Connect executable path from the environment and the registry. Several
 * properties are pinned to fixed values by setters that discard input. Before publishing, callers
 * check the Vault identity and then read the Connect connection file, whose login mode and
 * endpoints must pass the checks below.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using EltaVik.Config;

namespace FentaZa.Vault.PublishingCore;

public sealed record PublishingSource(
    string Server, string Vault, long MasterId, long IterationId, int Version, string Revision, string ExecutingUserEmail)
{
    /// <summary>
    /// Settable only during object initialization, and null unless an initializer assigns it.
    /// </summary>
    public PublishingModelSource? Model { get; init; }
}

public sealed record PublishingModelSource(long MasterId, long IterationId, int Version, string Revision);

public sealed record PublishingFiles(string PdfPath, string BomPath, string MetadataPath, string PartsListPath, string PdfSHA256);

public sealed record PublicationResponse(
    bool Success, PublishingResult? Result, string? ErrorType, bool Validation, int? HttpStatus, string? Message);

/// <summary>
/// Thrown by the settings code below for rejected configuration, connection or endpoint values.
/// </summary>
public sealed class PublishingValidationException : Exception
{
    public PublishingValidationException(string message) : base(message) { }
}

public sealed class PublisherSettings
{
    [Category("iLogic")]
    [Description("Absolute path to the external drawing rule tested on the laptop. Sibling iLogic rules are copied into each isolated job directory.")]
    public string ExternalRulePath { get; set; } = "";

    [Category("Model publishing")]
    [Description("Absolute path to the shared model iLogic rule tested in desktop Inventor. Publishes metadata and optional latest thumbnail/GLB previews; never reads an assembly BOM.")]
    public string ModelRulePath { get; set; } = "";

    [Category("Model publishing")]
    [Description("Metadata Import Profile for models. Use the same profile as MetadataProfile to share lookups, mappings and automations. A separate profile remains optional.")]
    [JsonIgnore]
    public string ModelMetadataProfile { get; set; } = "";

    /// <summary>
    /// Hidden from the property grid but still written to and read from the settings JSON.
    /// </summary>
    [Browsable(false)]
    public string ModelAdoptionKeys { get; set; } = "";

    [Category("iLogic")]
    [Description("Absolute path to EltaVik.exe. Jobs are sent to the running Connect app and use its active workspace and API key.")]
    public string ConnectExecutablePath { get; set; } = "";

    [Browsable(false)]
    public string ConnectSettingsFile { get; set; } = "";

    /// <summary>
    /// The getter always returns true and the setter discards its value, so the grid shows a
    /// setting that cannot change, and JsonIgnore keeps it out of the file.
    /// </summary>
    [Category("Publishing")]
    [Description("Allow attributed manual publishing of checked-in drawings before release. Release-triggered jobs still require a released, consumable iteration. Publishing does not release FentaZa items or project demand.")]
    [JsonIgnore]
    public bool AllowManualUnreleasedDrawings { get => true; set { } }

    [JsonIgnore]
    public bool Enabled { get => true; set { } }

    public bool AllowRememberedUserSession { get; set; }
    [Browsable(false)]
    public bool AdoptExistingItems { get; set; }

    [Category("iLogic")]
    [Description("Publishing always uses the shared external iLogic rules. Legacy engine selections are ignored.")]
    [JsonIgnore]
    public PublishingEngine Engine { get => PublishingEngine.ILogic; set { } }

    [Category("iLogic")]
    [Description("Export the drawing through iLogic and check the executing user and profiles, without publishing to FentaZa. Applies to the iLogic engine only.")]
    [JsonIgnore]
    public bool ValidateRuleOnly { get => false; set { } }

    [Category("Model publishing")]
    [Description("Allow attributed manual model publishing before release. Automatic model jobs still require a released, consumable iteration.")]
    [JsonIgnore]
    public bool AllowManualUnreleasedModels { get => true; set { } }

    /// <summary>
    /// Load overwrites this with the current machine name, so a value saved on another machine
    /// never survives loading.
    /// </summary>
    public string WorkerMachine { get; set; } = Environment.MachineName;
    public string VaultServer { get; set; } = "";
    public string VaultName { get; set; } = "";
    public string SourceInstanceId { get; set; } = "";
    [JsonIgnore]
    public string MetadataProfile { get; set; } = "";
    [JsonIgnore]
    public string BomProfile { get; set; } = "";
    /// <summary>
    /// Under machine-wide application data, while the settings file is per user, so all users on
    /// the machine share one state directory.
    /// </summary>
    public string StateDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FentaZa", "VaultPublishing", "state");

    public static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FentaZa", "VaultPublishing", "settings.json");

    public static PublisherSettings Load()
    {
        // A missing file yields defaults, and a file holding JSON null is rejected; malformed JSON
        // surfaces as the serializer's own exception.
        var settings = File.Exists(SettingsFile)
            ? JsonSerializer.Deserialize<PublisherSettings>(File.ReadAllText(SettingsFile))
                ?? throw new PublishingValidationException("Publisher configuration is invalid.")
            : new PublisherSettings();
        // The new GUID is saved at once so later loads reuse it; an empty or non-GUID value is
        // replaced.
        if (!Guid.TryParse(settings.SourceInstanceId, out _)) { settings.SourceInstanceId = Guid.NewGuid().ToString(); settings.Save(); }
        settings.WorkerMachine = Environment.MachineName;
        // The registry path wins only when it is a non-blank string naming an existing file;
        // otherwise the saved path is kept for the check below.
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\FentaZa\EltaVik");
        if (key?.GetValue("ExecutablePath") is string connectPath && !string.IsNullOrWhiteSpace(connectPath)
            && File.Exists(connectPath))
            settings.ConnectExecutablePath = connectPath;
        // Fall back to the conventional per-user installation location when the saved path does not exist.
        if (!File.Exists(settings.ConnectExecutablePath))
            settings.ConnectExecutablePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "FentaZa Connect", "EltaVik.exe");
        // The machine name and Connect path set after the save above stay in memory unless the
        // caller saves again.
        return settings;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        // The settings are written to a sibling file that then replaces the real one, so an
        // interrupted write leaves the previous settings intact.
        var temp = SettingsFile + ".new";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, SettingsFile, true);
    }

    /// <summary>
    /// All failures share one message. Because Load resets WorkerMachine, the machine check fails
    /// only if the value was changed after loading; the comparison ignores case.
    /// </summary>
    public void ValidateConfiguration(bool modelOnly = false)
    {
        if (!Enabled
            || !string.Equals(WorkerMachine, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            || !Guid.TryParse(SourceInstanceId, out _) || string.IsNullOrWhiteSpace(VaultName) || string.IsNullOrWhiteSpace(VaultServer))
            throw new PublishingValidationException("The publishing job's Vault identity or worker state is invalid.");
    }

    public ConnectionSettings ReadConnection(bool modelOnly = false)
    {
        ValidateConfiguration(modelOnly);
        // A missing connection file raises File.ReadAllText's exception rather than a validation
        // exception.
        var json = File.ReadAllText(ConnectSettingsFile);
        var connection = JsonSerializer.Deserialize<ConnectionSettings>(json)
            ?? throw new PublishingValidationException("Connect configuration is missing.");
        // Both a remembered login and API-key mode are required; an API key that is not remembered
        // is also rejected.
        if (!connection.RememberMe || connection.AuthenticationMode != AuthenticationMode.ApiKey)
            throw new PublishingValidationException(
                "Configure a remembered integration API key in Connect. Vault publishing must authorize the releasing user and cannot use a remembered interactive session.");
        ValidateUrl(connection.CoreBaseUrl);
        ValidateUrl(connection.TenantApiBaseUrl);
        if (connection.WorkspaceId <= 0 || string.IsNullOrWhiteSpace(connection.WorkspaceSlug))
            throw new PublishingValidationException("Choose a FentaZa workspace.");
        return connection;
    }

    /// <summary>
    /// Unlike ReadConnection, this skips the worker checks and the RememberMe requirement, checking
    /// only the login mode, endpoints and workspace of a connection already in use.
    /// </summary>
    public static void ValidateActiveConnection(ConnectionSettings connection)
    {
        if (connection.AuthenticationMode != AuthenticationMode.ApiKey)
            throw new PublishingValidationException(
                "Sign into FentaZa Connect using its API key login tab before running Vault publishing jobs.");
        ValidateUrl(connection.CoreBaseUrl);
        ValidateUrl(connection.TenantApiBaseUrl);
        if (connection.WorkspaceId <= 0 || string.IsNullOrWhiteSpace(connection.WorkspaceSlug))
            throw new PublishingValidationException("Choose a workspace in FentaZa Connect before publishing.");
    }

    private static void ValidateUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback))
            || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "")
            throw new PublishingValidationException("FentaZa endpoints must use HTTPS (localhost HTTP is allowed).");
    }
}
