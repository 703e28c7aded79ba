/*
 * Loads AdMob banner, interstitial and rewarded-video ads using ad unit ids from an encoded config
 * resource, and reloads each kind on its own after it fails or is closed. InitAds must run first:
 * it reads the config, wires the rewarded-video callbacks and issues the first request for each
 * enabled kind. Ad callbacks only change flags and push work onto a static queue, which Update
 * drains so that coroutines start from Unity's main loop. A finished rewarded video raises
 * onRewardAds, and one closed without a reward raises onAdsSkipped; Show* methods report whether
 * an ad was actually shown.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections;
using System.Collections.Generic;
using GoogleMobileAds.Api;
using System.Linq;
using GoogleMobileAds.Api.Mediation.Vungle;
using System.Text;

public class AdsManager : Singleton<AdsManager>
{
/// <summary>
/// Shared by every instance; callbacks enqueue actions here, and Update runs them in order because
/// StartCoroutine is called from inside the dequeued action.
/// </summary>
static readonly public System.Collections.Concurrent.ConcurrentQueue<System.Action> ExecuteOnMainThread = new System.Collections.Concurrent.ConcurrentQueue<System.Action>();
    public delegate void OnAdsSkipped(string type, double amount);
    public delegate void OnRewardAds(string type, double amount);

    private BannerView bannerView;
    /// <summary>
    /// Enable flags are set by InitAds and checked by every Request and Show method, so a disabled
    /// kind never loads or shows.
    /// </summary>
    private bool bannerEnable;
    private InterstitialAd interstitial;
    private bool intersialEnable;
    private RewardBasedVideoAd rewardBasedVideo;
    private bool videoAdsEnable;
    /// <summary>
    /// Vungle mediation extras, filled with placements in InitAds and attached to interstitial and
    /// rewarded requests but not to banner requests.
    /// </summary>
    VungleInterstitialMediationExtras extras = new VungleInterstitialMediationExtras();
    private JSONObject adConfigs;

    /// <summary>
    /// Once true, RequestBanner does nothing, so a successfully loaded banner is never replaced.
    /// </summary>
    private bool hasLoadBannerSuccess;
    /// <summary>
    /// Counts banner load failures across the object's lifetime; it is never reset, so retries stop
    /// for good after the eighth failure.
    /// </summary>
    private int retryLoadBannerTime;
    /// <summary>
    /// The isWaiting flags block a second request while one is in flight; any callback for that ad
    /// kind clears them.
    /// </summary>
    private bool isWaitingLoadIntersial;
    private bool isWaitingLoadBanner;
    private bool isWaitingLoadRewardsVideo;
    /// <summary>
    /// Cleared when a rewarded video opens and set when it grants a reward, so on close it tells
    /// whether the user earned the reward.
    /// </summary>
    private bool hasRewardedVideo;

    public event OnRewardAds onRewardAds;
    public event OnAdsSkipped onAdsSkipped;

    public bool BannerEnable
    {
        get
        {
            return bannerEnable;
        }

        set
        {
            bannerEnable = value;
        }
    }

    public bool IntersialEnable
    {
        get
        {
            return intersialEnable;
        }

        set
        {
            intersialEnable = value;
        }
    }

    public bool VideoAdsEnable
    {
        get
        {
            return videoAdsEnable;
        }

        set
        {
            videoAdsEnable = value;
        }
    }

    void Start()
    {
    }

    /// <summary>
    /// Each parameter is stored before any request, and each Request method returns at once when
    /// its flag is false.
    /// </summary>
    public void InitAds(bool enableBanner = true, bool enableIntersial = true, bool enableVideoAds = true)
    {
        // Must come before the requests below, since each of them reads its ad unit id from
        // adConfigs.
        LoadConfig();

        BannerEnable = enableBanner;
        IntersialEnable = enableIntersial;
        VideoAdsEnable = enableVideoAds;
        if (VideoAdsEnable)
        {
            // Only assigned when video ads are enabled; otherwise rewardBasedVideo stays null and
            // the video paths return early on VideoAdsEnable.
            rewardBasedVideo = RewardBasedVideoAd.Instance;
            rewardBasedVideo.OnAdLoaded += HandleRewardBasedVideoLoaded;
            rewardBasedVideo.OnAdFailedToLoad += HandleRewardBasedVideoFailedToLoad;
            rewardBasedVideo.OnAdOpening += HandleRewardBasedVideoOpened;
            rewardBasedVideo.OnAdStarted += HandleRewardBasedVideoStarted;
            rewardBasedVideo.OnAdRewarded += HandleRewardBasedVideoRewarded;
            rewardBasedVideo.OnAdClosed += HandleRewardBasedVideoClosed;
            rewardBasedVideo.OnAdLeavingApplication += HandleRewardBasedVideoLeftApplication;
            List<string> placements = new List<string>();
            // Every entry of the vungleAllPlacements array is taken as a string and handed to the
            // mediation extras in one call.
            foreach(var json in adConfigs["vungleAllPlacements"].list) {
                placements.Add(json.str);
            }
            extras.SetAllPlacements(placements.ToArray());
        }
        RequestBanner();
        RequestInterstitial();
        RequestRewardedVideo();
    }
    /// <summary>
    /// The adConfig text resource holds base64; it is decoded to bytes, read as UTF-8 and parsed as
    /// JSON, and a missing resource or bad base64 throws here.
    /// </summary>
    void LoadConfig()
    {
        TextAsset ds = Resources.Load("adConfig", typeof(TextAsset)) as TextAsset;
        byte[] decode = System.Convert.FromBase64String(ds.text);
        var content = Encoding.UTF8.GetString(decode);
        adConfigs = new JSONObject(content);
    }
    /// <summary>
    /// Runs every queued action per frame until the queue is empty, including actions enqueued from
    /// other threads in the meantime.
    /// </summary>
    private void Update()
    {
        System.Action action;
        while (ExecuteOnMainThread.TryDequeue(out action))
        {
            action.Invoke();
        }
    }
    #region Banner

    private void RequestBanner()
    {
        if (!BannerEnable)
        {
            return;
        }
        if(hasLoadBannerSuccess) {
            return;
        }

        if(isWaitingLoadBanner) {
            return;
        }

        // Ad unit ids are always read from the Android branch of the config, whatever the
        // platform.
        string banner_id = adConfigs["Android"]["admob"]["banner"].str;

        // Any earlier banner view is destroyed before a new one is created at the bottom of the
        // screen.
        if(bannerView != null) {
            bannerView.Destroy();
        }

        bannerView = new BannerView(banner_id, AdSize.Banner, AdPosition.Bottom);
        AdRequest request = new AdRequest.Builder()
            .Build();
        bannerView.LoadAd(request);
        isWaitingLoadBanner = true;
        bannerView.OnAdLoaded += HandleOnBannerAdLoaded;
        bannerView.OnAdFailedToLoad += HandleOnAdBannerFailedToLoad;
        bannerView.OnAdOpening += HandleOnBannerAdOpened;
        bannerView.OnAdClosed += HandleOnBannerAdClosed;
        bannerView.OnAdLeavingApplication += HandleOnBannerAdLeavingApplication;
    }

    private void HandleOnBannerAdLeavingApplication(object sender, System.EventArgs e)
    {
        Debug.Log("HandleOnBannerAdLeavingApplication event received");
        isWaitingLoadBanner = false;
    }

    private void HandleOnBannerAdClosed(object sender, System.EventArgs e)
    {
        Debug.Log("HandleOnBannerAdClosed event received");
        isWaitingLoadBanner = false;
    }

    private void HandleOnBannerAdOpened(object sender, System.EventArgs e)
    {
        Debug.Log("HandleOnBannerAdOpened event received");
        isWaitingLoadBanner = false;
    }

    /// <summary>
    /// Failure clears both flags so the next RequestBanner can proceed, then queues a retry one
    /// second later.
    /// </summary>
    private void HandleOnAdBannerFailedToLoad(object sender, AdFailedToLoadEventArgs e)
    {
        Debug.Log("HandleOnAdBannerFailedToLoad event received with message: " + e.Message);
        retryLoadBannerTime++;
        hasLoadBannerSuccess = false;
        isWaitingLoadBanner = false;
        // With retryLoadBannerTime now at 8, the eighth failure schedules nothing, so at most
        // seven retries follow the first request.
        if (retryLoadBannerTime < 8)
        {
            ExecuteOnMainThread.Enqueue(() =>
            {
                StartCoroutine(ShowBannerAgain(1f));
            });
        }
    }

    /// <summary>
    /// The banner is shown as soon as it loads; the success flag then makes later RequestBanner
    /// calls no-ops.
    /// </summary>
    private void HandleOnBannerAdLoaded(object sender, System.EventArgs e)
    {
        hasLoadBannerSuccess = true;
        isWaitingLoadBanner = false;
        bannerView.Show();
        Debug.Log("HandleOnBannerAdLoaded event received");
    }

    IEnumerator ShowBannerAgain(float waitTime)
    {
        yield return new WaitForSeconds(waitTime);
        RequestBanner();
    }
    #endregion

    #region Intersial

    /// <summary>
    /// Unlike the banner, a fresh InterstitialAd is built for each load, since an interstitial is
    /// shown once and then reloaded on close.
    /// </summary>
    private void RequestInterstitial()
    {
        if (!IntersialEnable)
        {
            return;
        }
        if(isWaitingLoadIntersial) {
            return;
        }
        
        string intersial_id = adConfigs["Android"]["admob"]["intersial"].str;

        if(interstitial != null) {
            interstitial.Destroy();
        }
        interstitial = new InterstitialAd(intersial_id);
        interstitial.OnAdLoaded += HandleOnIntersialAdLoaded;
        interstitial.OnAdFailedToLoad += HandleOnIntersialAdFailedToLoad;
        interstitial.OnAdOpening += HandleOnIntersialAdOpened;
        interstitial.OnAdClosed += HandleOnIntersialAdClosed;
        interstitial.OnAdLeavingApplication += HandleOnIntersialAdLeavingApplication;
        AdRequest request = new AdRequest.Builder().AddMediationExtras(extras).Build();
        interstitial.LoadAd(request);
        isWaitingLoadIntersial = true;
    }

    private void HandleOnIntersialAdLeavingApplication(object sender, System.EventArgs e)
    {
        Debug.Log("HandleOnIntersialAdLeavingApplication event received");
        isWaitingLoadIntersial = false;
    }

    /// <summary>
    /// Closing the shown interstitial clears the waiting flag first so the immediate reload is not
    /// blocked.
    /// </summary>
    private void HandleOnIntersialAdClosed(object sender, System.EventArgs e)
    {
        Debug.Log("HandleOnIntersialAdClosed event received");
        isWaitingLoadIntersial = false;
        RequestInterstitial();
    }

    private void HandleOnIntersialAdOpened(object sender, System.EventArgs e)
    {
        Debug.Log("HandleOnIntersialAdOpened event received");
        isWaitingLoadIntersial = false;
    }

    /// <summary>
    /// Retries after one second with no cap, so a lasting failure keeps requesting once per second.
    /// </summary>
    private void HandleOnIntersialAdFailedToLoad(object sender, AdFailedToLoadEventArgs e)
    {
        Debug.Log("HandleOnIntersialAdFailedToLoad event received with message: " + e.Message);
        isWaitingLoadIntersial = false;
        ExecuteOnMainThread.Enqueue(() =>
        {
            StartCoroutine(RetryLoadIntersial(1f));
        });
    }

    private void HandleOnIntersialAdLoaded(object sender, System.EventArgs e)
    {
        Debug.Log("HandleOnIntersialAdLoaded event received");
        isWaitingLoadIntersial = false;
    }

    IEnumerator RetryLoadIntersial(float waitTime)
    {
        yield return new WaitForSeconds(waitTime);
        RequestInterstitial();
    }
    #endregion

    #region Reward
    /// <summary>
    /// Uses the single RewardBasedVideoAd instance wired in InitAds; the ad unit id is passed with
    /// each load rather than at creation.
    /// </summary>
    private void RequestRewardedVideo()
    {
        if (!VideoAdsEnable)
        {
            return;
        }
        if(isWaitingLoadRewardsVideo) {
            return;
        }
        
        string ad_unit_id = adConfigs["Android"]["admob"]["rewards"].str;

        AdRequest request = new AdRequest.Builder().AddMediationExtras(extras).Build();
        rewardBasedVideo.LoadAd(request, ad_unit_id);
        isWaitingLoadRewardsVideo = true;
    }

    private void HandleRewardBasedVideoLeftApplication(object sender, System.EventArgs e)
    {
        Debug.Log("HandleRewardBasedVideoLeftApplication event received");
        isWaitingLoadRewardsVideo = false;
    }

    /// <summary>
    /// Example: opened (hasRewardedVideo false), closed before the reward callback, so onAdsSkipped
    /// fires with an empty type and 0; either way the next video is requested.
    /// </summary>
    private void HandleRewardBasedVideoClosed(object sender, System.EventArgs e)
    {
        Debug.Log("HandleRewardBasedVideoClosed event received");
        isWaitingLoadRewardsVideo = false;
        if (!hasRewardedVideo)
        {
            ExecuteOnMainThread.Enqueue(() =>
            {
                StartCoroutine(SkippedReward("", 0));
            });
        }
        RequestRewardedVideo();
    }

    /// <summary>
    /// The reward is queued for the main thread, then hasRewardedVideo is set so the later close
    /// event does not also report a skip.
    /// </summary>
    private void HandleRewardBasedVideoRewarded(object sender, Reward e)
    {
        string type = e.Type;
        double amount = e.Amount;
        Debug.Log(
            "HandleRewardBasedVideoRewarded event received for "
                        + amount.ToString() + " " + type);
        ExecuteOnMainThread.Enqueue(() =>
        {
            StartCoroutine(GiveReward(type, amount));
        });
        hasRewardedVideo = true;
        isWaitingLoadRewardsVideo = false;

    }

    private void HandleRewardBasedVideoStarted(object sender, System.EventArgs e)
    {
        Debug.Log("HandleRewardBasedVideoStarted event received");
        isWaitingLoadRewardsVideo = false;
    }

    /// <summary>
    /// Resetting here makes each showing start as not rewarded, whatever the previous video did.
    /// </summary>
    private void HandleRewardBasedVideoOpened(object sender, System.EventArgs e)
    {
        Debug.Log("HandleRewardBasedVideoOpened event received");
        hasRewardedVideo = false;
        isWaitingLoadRewardsVideo = false;
    }

    private void HandleRewardBasedVideoFailedToLoad(object sender, AdFailedToLoadEventArgs e)
    {
        Debug.Log("HandleRewardBasedVideoFailedToLoad event received with message: "
                            + e.Message);
        ExecuteOnMainThread.Enqueue(() =>
        {
            StartCoroutine(RetryLoadRewardVideos(1f));
        });
        isWaitingLoadRewardsVideo = false;
    }

    private void HandleRewardBasedVideoLoaded(object sender, System.EventArgs e)
    {
        Debug.Log("HandleRewardBasedVideoLoaded event received");
        isWaitingLoadRewardsVideo = false;
    }
    IEnumerator RetryLoadRewardVideos(float waitTime)
    {
        yield return new WaitForSeconds(waitTime);
        RequestRewardedVideo();
    }
    /// <summary>
    /// Waits until the end of the frame before raising onRewardAds; with no subscribers the reward
    /// is dropped.
    /// </summary>
    IEnumerator GiveReward(string type, double amount)
    {
        yield return new WaitForEndOfFrame();
        if (onRewardAds != null)
        {
            onRewardAds(type, amount);
        }
    }

    IEnumerator SkippedReward(string type, double amount)
    {
        yield return new WaitForEndOfFrame();
        if (onAdsSkipped != null)
        {
            onAdsSkipped(type, amount);
        }
    }

    IEnumerator ResumeGame()
    {
        yield return new WaitForEndOfFrame();
    }

    public void TestShowIntersial()
    {
        ShowIntersialAds();
    }
    public void TestShowReward()
    {
        ShowRewardAds();
    }
    #endregion


    /// <summary>
    /// Both readiness checks ask the ad objects directly, so InitAds must have created them first.
    /// </summary>
    public bool IsIntersialReady()
    {
        return interstitial.IsLoaded();
    }
    public bool IsRewardsVideoReady()
    {
        return rewardBasedVideo.IsLoaded();
    }

    /// <summary>
    /// Returns true only when a loaded interstitial was shown; otherwise it starts a load, which
    /// the waiting flag keeps from duplicating, and returns false.
    /// </summary>
    public bool ShowIntersialAds()
    {
        if (!IntersialEnable)
        {
            return false;
        }
        if (interstitial.IsLoaded())
        {
            interstitial.Show();
            return true;
        }
        else
        {
            RequestInterstitial();
            Debug.Log("Intersial not ready!! Any replacement ads??");
            return false;
        }
    }

    /// <summary>
    /// Same pattern as ShowIntersialAds: shows a loaded video and returns true, or requests one and
    /// returns false; rewards arrive later through onRewardAds.
    /// </summary>
    public bool ShowRewardAds()
    {
        if (!VideoAdsEnable)
        {
            return false;
        }
        if (rewardBasedVideo.IsLoaded())
        {
            rewardBasedVideo.Show();
            return true;
        }
        else
        {

            Debug.Log("Rewards not ready!! Any replacement ads??");
            RequestRewardedVideo();
            return false;
        }
    }
}
