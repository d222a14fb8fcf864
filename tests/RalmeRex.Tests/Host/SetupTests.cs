/*
 * Tests setup's reading of the files shipped beside the program and its install decisions.
 * InstallPlan is given five made-up root paths and never touches the disk. The payload tests cover
 * the default shipped policy and the parsing of portal-origin and trust-root files in a temp
 * folder. The install theories map scope, machine policy and sealed-build flags to the policy
 * file, its owner and the run command. They also check which executable paths count as installed.
 */
using RalmeRex.Core.Security;
using RalmeRex.Host.Security;
using RalmeRex.Host.Setup;
using RalmeRex.Tests.Core;

namespace RalmeRex.Tests.Host;

public class SetupTests
{
    private static readonly InstallRoots Roots = new("/pf", "/pd", "/la", "/cp", "/up");

    [Fact]
    public void TheProgramShipsItsPolicyBesideItselfAndStaysUnsealed()
    {
        var payload = SetupPayload.Load();

        // The build under test is not sealed, so the program ships its policy as a file rather
        // than built in.
        Assert.False(EmbeddedBaseline.Current.Exists);
        Assert.NotNull(payload.PolicyJson);
        // The shipped policy's mode is Prompt.
        Assert.Equal(TrustMode.Prompt, System.Text.Json.JsonSerializer.Deserialize<TrustPolicy>(payload.PolicyJson, TrustPolicy.SerializerOptions)!.Mode);
    }

    [Fact]
    public void PayloadReadsPolicyOriginsAndCaRootsFromTheFilesBesideTheProgram()
    {
        using var dir = new TempDir();
        using var pki = new TestPki();
        using var site = pki.Site();
        File.WriteAllText(dir.File("policy.json"), "{ \"mode\": \"Strict\" }");
        File.WriteAllText(dir.File("portal-origins.txt"),
            "# the portal\nhttps://Portal.example:443/, https://portal.example; https://x.example/path\nhttp://b.example:8080\n");
        Directory.CreateDirectory(dir.File("trust/roots"));
        File.WriteAllText(dir.File("trust/roots/ca.crt"), TestPki.Pem(pki.Root));
        File.WriteAllText(dir.File("trust/roots/site.pem"), TestPki.Pem(site));
        // Of the three files, only ca.crt is expected as a root. The site certificate in site.pem
        // and the .txt copy of the root are both left out.
        File.WriteAllText(dir.File("trust/roots/readme.txt"), TestPki.Pem(pki.Root));

        var payload = SetupPayload.Load(typeof(SetupPayload).Assembly, dir.Path);

        Assert.True(payload.IsComplete);
        Assert.Equal(["https://portal.example", "http://b.example:8080"], payload.PortalOrigins);
        Assert.Equal("ca.crt", Assert.Single(payload.Roots).FileName);
    }

    /// <summary>
    /// Columns are user scope, machine policy present and sealed build. A user install without
    /// machine policy keeps its own policy under /la, owned by the account, and passes it on the
    /// command line. A sealed build uses the built-in policy and has no policy file.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, "/pd/RalmeRex/policy.json", "Administrator", false)]
    [InlineData(true, false, false, "/la/Programs/RalmeRex/policy.json", "ThisAccount", true)]
    [InlineData(true, true, false, "/pd/RalmeRex/policy.json", "Administrator", false)]
    [InlineData(true, true, true, null, "BuiltIntoProgram", false)]
    public void InstallPlanPicksThePolicyTheInstalledAgentRuns(
        bool user, bool machinePolicy, bool sealedBuild, string? policyFile, string owner, bool passesPolicy)
    {
        var target = InstallPlan.For(user ? InstallScope.User : InstallScope.Machine, Roots, machinePolicy, sealedBuild);

        Assert.Equal(policyFile, target.PolicyFile);
        Assert.Equal(owner, target.Policy.ToString());
        // The command always ends with --tray. Only when the run takes the policy path does
        // --policy with the quoted file follow.
        Assert.EndsWith("--tray" + (passesPolicy ? $" --policy \"{target.PolicyFile}\"" : ""), target.RunCommand);
    }

    /// <summary>
    /// The test expects paths to match case-insensitively and ".." to resolve. A copy in a
    /// subfolder of the install folder, a copy elsewhere, or a null path are all outside.
    /// </summary>
    [Theory]
    [InlineData("/pf/RalmeRex/RalmeRex.exe", true)]
    [InlineData("/LA/programs/ralmerex/RalmeRex.exe", true)]
    [InlineData("/pf/RalmeRex/sub/../RalmeRex.exe", true)]
    [InlineData("/pf/RalmeRex/sub/RalmeRex.exe", false)]
    [InlineData("/home/me/Downloads/RalmeRex.exe", false)]
    [InlineData(null, false)]
    public void SetupOpensOnlyForACopyOutsideTheInstallFolders(string? exe, bool inside)
    {
        Assert.Equal(inside, InstallPlan.IsInsideInstall(exe, Roots));
    }
}
