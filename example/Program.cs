// Does Unity's part (runs frames) and a game's: starts the ads, shows an interstitial and two
// rewarded videos, the second closed by the user before its end, and prints what the game is handed.
using GoogleMobileAds.Api;
using UnityEngine;

var ads = AdsManager.Instance;
ads.onRewardAds += (type, amount) => Debug.Log($"Game: rewarded {amount} {type}");
ads.onAdsSkipped += (type, amount) => Debug.Log($"Game: video skipped, rewarded {amount} \"{type}\"");
ads.InitAds();
while (!ads.IsIntersialReady() || !ads.IsRewardsVideoReady())
{
    Engine.RunFrames();
}
Debug.Log($"Game: ShowIntersialAds() = {ads.ShowIntersialAds()}");
Engine.RunFrames(5);
Debug.Log($"Game: ShowRewardAds() = {ads.ShowRewardAds()}");
Engine.RunFrames(10);
RewardBasedVideoAd.Instance.UserClosesBeforeEnd = true;
Debug.Log($"Game: ShowRewardAds() = {ads.ShowRewardAds()}");
Engine.RunFrames(10);
