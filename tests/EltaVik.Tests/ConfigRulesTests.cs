/*
 * Tests four configuration rules: how a workspace entry is split into a core URL and a slug, how
 * the command line and a legacy mode choose between a worker and a user session, how an existing
 * connection file is moved into a user profile folder, and how a settings file is read back. The
 * profile tests run in a fresh temp folder. They call PrepareUserProfile with its "User" subfolder
 * as the target, then read the result back through ConnectionSettingsLoader.LoadFrom, so the
 * migration tests also depend on the loader.
 */
using System.Text.Json;
using EltaVik.Config;
using Xunit;

namespace EltaVik.Tests;

public class ConfigRulesTests
{
    [Theory]
    [InlineData("  Acme ", "https://core.fentaza.example", "acme")]
    [InlineData("ftp://host/acme", "https://core.fentaza.example", "ftp://host/acme")]
    [InlineData("https://app.fentaza.example/w/Acme/items", "https://core.fentaza.example", "acme")]
    [InlineData("https://fentaza.corp.example/Acme/x", "https://fentaza.corp.example", "acme")]
    [InlineData("http://localhost:5135/w/dev", "https://localhost:7273", "dev")]
    [InlineData("http://127.0.0.1:5080/w/acme", "http://127.0.0.1:5080", "acme")]
    [InlineData("https://onprem.example", "https://onprem.example", "")]
    public void WorkspaceAddress_ParsesSlugsAndUrls(string entry, string core, string slug)
    {
        Assert.Equal((core, slug), WorkspaceAddress.Parse(entry));
    }

    [Theory]
    [InlineData(new[] { "--worker" }, null, true, true)]
    [InlineData(new[] { "--headless-bundle", "b.json" }, null, true, true)]
    [InlineData(new[] { "--user" }, AuthenticationMode.ApiKey, false, false)]
    [InlineData(new[] { "fentaza://open?storedFileId=1" }, AuthenticationMode.ApiKey, false, false)]
    [InlineData(new string[0], AuthenticationMode.User, false, false)]
    [InlineData(new string[0], null, false, false)]
    [InlineData(new string[0], AuthenticationMode.ApiKey, false, true)]
    [InlineData(new string[0], AuthenticationMode.ApiKey, true, false)]
    public void SelectWorker_FollowsFlagsThenTheLegacyMode(string[] args, AuthenticationMode? legacy, bool userConfigured, bool worker)
    {
        Assert.Equal(worker, ConnectSessionProfile.SelectWorker(args, legacy, userConfigured));
    }

    [Fact]
    public void PrepareUserProfile_MigratesAUserModeFileOnceWithItsTokens()
    {
        // The temp root stands in for the old profile folder. Its "User" subfolder is not created
        // here, so the call has to create it.
        var root = Directory.CreateTempSubdirectory().FullName;
        var user = Path.Combine(root, "User");
        File.WriteAllText(Path.Combine(root, "tokens.protected"), "t");
        File.WriteAllText(Path.Combine(root, "credentials.protected"), "c");
        ConnectSessionProfile.PrepareUserProfile(new ConnectionSettings { RememberMe = true, WorkspaceSlug = "acme" }, user);
        var saved = ConnectionSettingsLoader.LoadFrom(Path.Combine(user, "connection.json"))!;
        Assert.True(saved.RememberMe);
        Assert.Equal("acme", saved.WorkspaceSlug);
        Assert.True(File.Exists(Path.Combine(user, "tokens.protected")));
        Assert.True(File.Exists(Path.Combine(user, "credentials.protected")));

        // A second migration never overwrites the user profile.
        ConnectSessionProfile.PrepareUserProfile(new ConnectionSettings { WorkspaceSlug = "other" }, user);
        Assert.Equal("acme", ConnectionSettingsLoader.LoadFrom(Path.Combine(user, "connection.json"))!.WorkspaceSlug);
    }

    [Fact]
    public void PrepareUserProfile_TurnsAnApiKeyFileIntoAUserProfileWithoutSecrets()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var user = Path.Combine(root, "User");
        File.WriteAllText(Path.Combine(root, "tokens.protected"), "t");
        // API key settings are expected to become User mode with RememberMe cleared. The tokens
        // file in the root is expected not to be copied into the user profile.
        ConnectSessionProfile.PrepareUserProfile(
            new ConnectionSettings { AuthenticationMode = AuthenticationMode.ApiKey, RememberMe = true }, user);
        var saved = ConnectionSettingsLoader.LoadFrom(Path.Combine(user, "connection.json"))!;
        Assert.Equal(AuthenticationMode.User, saved.AuthenticationMode);
        Assert.False(saved.RememberMe);
        Assert.False(File.Exists(Path.Combine(user, "tokens.protected")));
    }

    [Fact]
    public void LoadFrom_TreatsBadFilesAsUnsavedAndHealsTheOldOrigin()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string Write(string name, string text) { var p = Path.Combine(dir, name); File.WriteAllText(p, text); return p; }
        // Four bad inputs are each expected to load as null: a missing file, whitespace only,
        // malformed JSON and a JSON null.
        Assert.Null(ConnectionSettingsLoader.LoadFrom(Path.Combine(dir, "missing.json")));
        Assert.Null(ConnectionSettingsLoader.LoadFrom(Write("empty.json", "  ")));
        Assert.Null(ConnectionSettingsLoader.LoadFrom(Write("bad.json", "{ not json")));
        Assert.Null(ConnectionSettingsLoader.LoadFrom(Write("null.json", "null")));
        var old = ConnectionSettingsLoader.LoadFrom(Write("old.json",
            JsonSerializer.Serialize(new ConnectionSettings { CoreBaseUrl = "https://API.fentaza.example/", WorkspaceId = 7 })))!;
        // The uppercase "API" host with a trailing slash is expected to be rewritten to the core
        // host without the slash. Other fields, such as WorkspaceId, are expected to keep their
        // values.
        Assert.Equal("https://core.fentaza.example", old.CoreBaseUrl);
        Assert.Equal(7, old.WorkspaceId);
        // A file holding only a custom CoreBaseUrl keeps that origin unchanged, and
        // AuthenticationMode defaults to User.
        var own = ConnectionSettingsLoader.LoadFrom(Write("own.json", "{\"CoreBaseUrl\":\"http://127.0.0.1:5080\"}"))!;
        Assert.Equal("http://127.0.0.1:5080", own.CoreBaseUrl);
        Assert.Equal(AuthenticationMode.User, own.AuthenticationMode);
    }
}
