/*
 * Tests pieces that take effect at start: an ApplicationAccess XML round trip, and the sampling
 * log line with ExtendedSamplingTelemetryProcessor's treatment of excluded categories and
 * severities. It also checks that the cipher keys are set, as a TripleDesCipher round trip after
 * the host starts.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Oblatix.ManicTime.Server.AppInsights;

namespace Server.Tests;

[Collection("server")]
public class StartTests(ServerFixture server)
{
    [Fact]
    public void ApplicationAccessSurvivesAnXmlRoundTripAndTheProtectedFormHoldsNoClearPassword()
    {
        // Every field is set to a non-default value, ApiSource included, so the round trip can
        // show each one survives.
        var access = new ApplicationAccess { UserName = "someone", Password = "secret note", AccessLevel = 2, ApiSource = SettingKind.Api, IsAutologinSupported = true, IsAutologinEnabled = false };

        var copy = new ApplicationAccess();
        copy.LoadFromXml(access.ToXml(false));
        // The form made with true must not contain the clear password text.
        Assert.DoesNotContain("secret note", access.ToXml(true));

        Assert.Equal(("someone", "secret note", 2, SettingKind.Api, true, false),
            (copy.UserName, copy.Password, copy.AccessLevel, copy.ApiSource, copy.IsAutologinSupported, copy.IsAutologinEnabled));
        // DecryptedPassword holds the UTF-8 bytes of the password.
        Assert.Equal("secret note"u8.ToArray(), copy.DecryptedPassword);
    }

    [Fact]
    public void StartEnablesSamplingAndExcludedCategoriesStayWhole()
    {
        // Creating a client starts the host if it is not yet running, which triggers the sampling
        // log line.
        server.CreateClient();
        Assert.Contains(server.Logs, line => line.StartsWith("Sampling enabled: {\"Percentage\":50.0"));

        var passed = new List<ITelemetry>();
        // The processor forwards to Collect, excludes the "Cache" category, and treats Warning as
        // the severity threshold.
        var processor = new ExtendedSamplingTelemetryProcessor(new Collect(passed), ["Cache"], SeverityLevel.Warning);
        // The test expects "cache.Sync" to fall under the excluded "Cache" category despite the
        // case difference and the suffix.
        var cache = new TraceTelemetry("hit", SeverityLevel.Information) { Properties = { ["CategoryName"] = "cache.Sync" } };
        var other = new TraceTelemetry("hit", SeverityLevel.Information) { Properties = { ["CategoryName"] = "Web" } };
        var warning = new TraceTelemetry("slow", SeverityLevel.Warning);
        processor.Process(cache);
        processor.Process(other);
        processor.Process(warning);

        // All three items pass. The excluded category and the warning are stamped at 100 percent,
        // while the ordinary trace keeps a null percentage.
        Assert.Equal(3, passed.Count);
        Assert.Equal(100, ((ISupportSampling)cache).SamplingPercentage);
        Assert.Null(((ISupportSampling)other).SamplingPercentage);
        Assert.Equal(100, ((ISupportSampling)warning).SamplingPercentage);
    }

    [Fact]
    public void StartSetsTheCipherKeys()
    {
        server.CreateClient();
        Assert.Equal("token", TripleDesCipher.Decrypt(TripleDesCipher.Encrypt("token")));
    }

    private sealed class Collect(List<ITelemetry> passed) : ITelemetryProcessor
    {
        public void Process(ITelemetry item) => passed.Add(item);
    }
}
