/*
 * Tests how the trust policy is loaded from a JSON file and how a baseline policy is merged with a
 * candidate. Loading must accept comments, trailing commas, mixed key casing and a mode given by
 * name. A missing file or one holding JSON null gives defaults, while malformed JSON throws. The
 * merge tests pin how each kind of field takes the stricter side: booleans, lists checked against
 * the baseline, numeric limits, and a rate limit where a non-positive value means no limit.
 */
using System.Text.Json;
using RalmeRex.Core.Security;

namespace RalmeRex.Tests.Core;

public class PolicyTests
{
    [Fact]
    public void LoadReadsLenientCamelCaseJsonWithModeByName()
    {
        using var dir = new TempDir();
        // The JSON has a line comment, trailing commas in both the array and the object, and both
        // PascalCase and camelCase keys, so the load must tolerate all of these before any assert
        // runs.
        File.WriteAllText(dir.File("policy.json"), """
            {
              // hand-edited
              "mode": "Strict",
              "AllowedUnsignedOrigins": ["https://*.shop.example"],
              "maxRequestsPerMinute": 30,
              "rawTcpAllowedPorts": [9100,],
            }
            """);

        var policy = TrustPolicy.Load(dir.File("policy.json"));

        Assert.Equal(TrustMode.Strict, policy.Mode);
        Assert.Equal(["https://*.shop.example"], policy.AllowedUnsignedOrigins);
        Assert.Equal(30, policy.MaxRequestsPerMinute);
        Assert.Equal([9100], policy.RawTcpAllowedPorts);
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData("null", true)]
    [InlineData("{ \"mode\": ", false)]
    public void LoadGivesDefaultsForAMissingOrNullFileAndThrowsOnMalformedJson(string? content, bool loads)
    {
        using var dir = new TempDir();
        var path = dir.File("policy.json");
        // A null content leaves the file absent, which covers the missing-file case; the string
        // "null" writes a JSON null literal instead.
        if (content is not null) File.WriteAllText(path, content);

        if (!loads)
        {
            // ThrowsAny passes for JsonException or any type derived from it, so the test does not
            // depend on which exact subtype the parser raises for truncated input.
            Assert.ThrowsAny<JsonException>(() => TrustPolicy.Load(path));
            return;
        }
        var policy = TrustPolicy.Load(path);
        // Both loading cases must end on the same defaults: Prompt mode, URL fetching off and a
        // byte cap of zero.
        Assert.Equal(TrustMode.Prompt, policy.Mode);
        Assert.False(policy.AllowUrlFetch);
        Assert.Equal(0, policy.UrlFetchMaxBytes);
    }

    [Fact]
    public void StricterOfKeepsEveryBaselineRestrictionAndEveryCandidateTightening()
    {
        var baseline = new TrustPolicy
        {
            Mode = TrustMode.Strict,
            AllowUrlFetch = true,
            AllowRawTcp = true,
            RequireOriginBinding = true,
            AllowedUnsignedOrigins = ["https://*.shop.example"],
            UrlFetchAllowedHosts = ["*.cdn.example"],
            RawTcpAllowedPorts = [9100, 6101],
            BlockedOrigins = ["https://bad.example"],
            ClockSkewSeconds = 60,
            MaxGrantMinutes = 30,
        };
        var candidate = new TrustPolicy
        {
            Mode = TrustMode.Prompt,
            AllowUrlFetch = true,
            AllowRawTcp = false,
            AllowPrintToFile = true,
            RequireSigningEku = true,
            AllowedUnsignedOrigins = ["https://a.shop.example", "https://evil.example", "https://*.shop.example", "*"],
            UrlFetchAllowedHosts = ["img.cdn.example", "*.cdn.example", "*.x.cdn.example", "other.example"],
            RawTcpAllowedPorts = [9100, 515],
            BlockedOrigins = ["HTTPS://BAD.EXAMPLE", "https://worse.example"],
            ClockSkewSeconds = 90,
            MaxGrantMinutes = 5,
        };

        var merged = PolicyFloor.StricterOf(baseline, candidate);

        // Strict from the baseline beats the candidate's Prompt. Flags that grant something
        // (fetch, raw TCP, print to file) stay on only when both sides allow them, while
        // requirement flags stay on when either side sets them.
        Assert.Equal(TrustMode.Strict, merged.Mode);
        Assert.True(merged.AllowUrlFetch);
        Assert.False(merged.AllowRawTcp);
        Assert.False(merged.AllowPrintToFile);
        Assert.True(merged.RequireOriginBinding);
        Assert.True(merged.RequireSigningEku);
        // An entry survives only when a baseline entry covers it outright.
        Assert.Equal(["https://a.shop.example", "https://*.shop.example"], merged.AllowedUnsignedOrigins);
        // img.cdn.example and *.cdn.example fall under the baseline's *.cdn.example. Names such as
        // a.x.cdn.example sit two labels below cdn.example, where a single wildcard does not
        // reach, so *.x.cdn.example is dropped. other.example matches nothing.
        Assert.Equal(["img.cdn.example", "*.cdn.example"], merged.UrlFetchAllowedHosts);
        // Ports are intersected: 515 is missing from the baseline and 6101 from the candidate, so
        // only 9100 remains.
        Assert.Equal([9100], merged.RawTcpAllowedPorts);
        Assert.Equal(["https://bad.example", "https://worse.example"], merged.BlockedOrigins);
        // Clock skew takes the smaller tolerance (60 rather than 90), and grant length takes the
        // shorter limit (5 rather than 30 minutes).
        Assert.Equal(60, merged.ClockSkewSeconds);
        Assert.Equal(5, merged.MaxGrantMinutes);
        // The candidate loosens the mode and adds entries the baseline lacks, so it is not at
        // least as strict as the baseline even though the merge still produces a result.
        Assert.False(PolicyFloor.IsAtLeastAsStrict(baseline, candidate));
    }

    [Theory]
    [InlineData(0, 20, 20)]
    [InlineData(30, 0, 30)]
    [InlineData(30, 20, 20)]
    public void StricterOfTreatsANonPositiveRateLimitAsNoLimit(int baseline, int candidate, int expected)
    {
        // A non-positive value on one side yields the other side's limit, and two positive limits
        // give the lower one, for example 30 and 20 give 20.
        var merged = PolicyFloor.StricterOf(new TrustPolicy { MaxRequestsPerMinute = baseline }, new TrustPolicy { MaxRequestsPerMinute = candidate });
        Assert.Equal(expected, merged.MaxRequestsPerMinute);
    }
}
