/*
 * Tests the ads manager against the ad SDK and engine classes defined alongside it, by running
 * frames and counting lines of the captured log. Each test builds the manager on a reset scene and
 * calls InitAds. It then advances frames so the SDK's deferred answers arrive, and checks
 * readiness, the return values of the show methods, and what the log or the game's listeners
 * received. Tests that rewrite the config file get the shipped text put back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GoogleMobileAds.Api;
using UnityEngine;
using Xunit;

// The engine stand-in is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AdsManagerTests : IDisposable
{
    readonly string config = Path.Combine(AppContext.BaseDirectory, "Resources", "adConfig.txt");
    readonly string shippedConfig;
    readonly StringWriter log = new StringWriter();
    readonly TextWriter console = Console.Out;

    // Each test starts on an empty scene, so it hears no earlier test's manager or ads.
    public AdsManagerTests()
    {
        // Reset destroys the previous test's objects, so Instance builds a new manager; the static
        // action queue outlives that and is emptied on the next line.
        Engine.Reset();
        AdsManager.ExecuteOnMainThread.Clear();
        shippedConfig = File.ReadAllText(config);
        // Debug.Log writes to Console, so every log line lands in log, where Count searches it.
        Console.SetOut(log);
    }

    public void Dispose()
    {
        Console.SetOut(console);
        // Restores the shipped config that WriteConfig may have overwritten, so later tests read
        // it unchanged.
        File.WriteAllText(config, shippedConfig);
    }

    /// <summary>
    /// Counts log lines that contain the text, not how many times it occurs.
    /// </summary>
    int Count(string text) => log.ToString().Split('\n').Count(line => line.Contains(text));

    /// <summary>
    /// Truncates to whole frames: 20 seconds at one sixtieth of a second each is about 1200 frames.
    /// </summary>
    void RunSeconds(float seconds) => Engine.RunFrames((int)(seconds / Engine.FrameTime));

    void WriteConfig(string banner, string intersial)
    {
        // With three dollar signs only triple braces interpolate, so the JSON's own braces stay
        // literal; the file holds Base64 of the UTF-8 JSON.
        var json = $$$"""{"Android":{"admob":{"banner":"{{{banner}}}","intersial":"{{{intersial}}}","rewards":"rewards-id"}},"vungleAllPlacements":["placement"]}""";
        File.WriteAllText(config, Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
    }

    [Fact]
    public void InitAdsShowsTheBannerAndLoadsTheOthersWithThePlacements()
    {
        var ads = AdsManager.Instance;
        ads.InitAds();
        // The SDK answers a load on a later frame, never inside LoadAd.
        Engine.RunFrames(2);

        Assert.Equal(1, Count("BannerView shown at Bottom"));
        Assert.True(ads.IsIntersialReady());
        Assert.True(ads.IsRewardsVideoReady());
        Assert.Equal(2, Count("with placements [INTERSTITIAL-0000001, REWARDED-0000002]"));
    }

    [Fact]
    public void DisabledTypesRequestNothingAndDoNotShow()
    {
        var ads = AdsManager.Instance;
        ads.InitAds(false, false, false);
        Engine.RunFrames(2);

        Assert.Equal(0, Count("[Ads]"));
        Assert.False(ads.ShowIntersialAds());
        Assert.False(ads.ShowRewardAds());
    }

    [Fact]
    public void FailedBannerLoadsStopAfterEight()
    {
        WriteConfig(banner: "", intersial: "intersial-id");
        var ads = AdsManager.Instance;
        ads.InitAds();
        RunSeconds(20);

        // A blank id makes every banner load fail; eight attempts are expected within the run, and
        // no more.
        Assert.Equal(8, Count("BannerView.LoadAd"));
        Assert.Equal(0, Count("BannerView shown"));
        Assert.True(ads.IsIntersialReady());
        Assert.True(ads.IsRewardsVideoReady());
    }

    [Fact]
    public void InterstitialShowsOnceLoadedAndTheNextLoadsAfterClose()
    {
        var ads = AdsManager.Instance;
        ads.InitAds();
        // No frame has run yet, so nothing is loaded.
        Assert.False(ads.ShowIntersialAds());
        Engine.RunFrames(1);

        Assert.True(ads.ShowIntersialAds());
        // With no middle steps, an interstitial opens on the first frame and closes on the second;
        // the reload issued on close answers on the third.
        Engine.RunFrames(3);

        Assert.Equal(1, Count("HandleOnIntersialAdClosed"));
        Assert.Equal(2, Count("InterstitialAd.LoadAd"));
        Assert.True(ads.IsIntersialReady());
    }

    [Fact]
    public void FailedInterstitialLoadsGoOnAndShowStartsALoad()
    {
        // A whitespace id also fails, since the SDK checks IsNullOrWhiteSpace.
        WriteConfig(banner: "banner-id", intersial: " ");
        var ads = AdsManager.Instance;
        ads.InitAds();
        Engine.RunFrames(1);

        Assert.False(ads.ShowIntersialAds());
        // One load comes from InitAds and one is started by the failed show.
        Assert.Equal(2, Count("InterstitialAd.LoadAd"));
        RunSeconds(12);
        Assert.True(Count("InterstitialAd.LoadAd") > 8);
    }

    [Fact]
    public void RewardReachesListenersAfterTheSdkEventAndTheNextVideoLoadsOnce()
    {
        var ads = AdsManager.Instance;
        var rewards = new List<string>();
        var carried = new List<string>();
        ads.onRewardAds += (type, amount) => rewards.Add($"{amount} {type}");
        ads.InitAds();
        RewardBasedVideoAd.Instance.OnAdRewarded += (sender, reward) =>
        {
            // This handler was added after InitAds, so it runs after the manager's; an empty list
            // shows the manager hands the reward on later, not inside the SDK event.
            Assert.Empty(rewards);
            carried.Add($"{reward.Amount} {reward.Type}");
        };
        Engine.RunFrames(1);

        Assert.True(ads.ShowRewardAds());
        // Opening, started, rewarded and closed take one frame each.
        Engine.RunFrames(4);
        Assert.Single(carried);
        Assert.Equal(carried, rewards);

        Assert.False(ads.ShowRewardAds());
        Assert.Equal(2, Count("RewardBasedVideoAd.LoadAd"));
        Engine.RunFrames(1);
        Assert.True(ads.IsRewardsVideoReady());
    }

    [Fact]
    public void OnlyAVideoClosedBeforeItsEndIsSkipped()
    {
        var ads = AdsManager.Instance;
        var heard = new List<string>();
        ads.onRewardAds += (type, amount) => heard.Add($"reward {amount} {type}");
        ads.onAdsSkipped += (type, amount) => heard.Add($"skip {amount} '{type}'");
        ads.InitAds();
        Engine.RunFrames(1);

        ads.ShowRewardAds();
        Engine.RunFrames(6);
        RewardBasedVideoAd.Instance.UserClosesBeforeEnd = true;
        ads.ShowRewardAds();
        Engine.RunFrames(6);

        // The video closed early gives no reward, and the skip carries zero and an empty type.
        Assert.Equal(new[] { "reward 10 coins", "skip 0 ''" }, heard);
    }

    [Fact]
    public void ActionsEnqueuedOffTheMainThreadAllRunInUpdate()
    {
        AdsManager.Instance.InitAds(false, false, false);
        var ran = 0;
        Action count = () => ran++;
        var callbacks = new Thread(() =>
        {
            for (var i = 0; i < 5000000; i++)
                AdsManager.ExecuteOnMainThread.Enqueue(count);
        });
        callbacks.Start();
        while (callbacks.IsAlive)
            Engine.RunFrames(1);
        // One more frame runs the actions enqueued after the last loop frame's Update.
        Engine.RunFrames(1);

        Assert.Equal(5000000, ran);
    }
}
