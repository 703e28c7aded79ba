// Stand-in for the Google Mobile Ads SDK and its Vungle mediation adapter, an ad service that can't
// be had here: only the members AdsManager calls. It answers on later frames, never inside LoadAd
// or Show, through a hidden MonoBehaviour run by the engine's frames. A load with a blank ad unit id
// fails; any other loads, and the ad stays loaded until it is shown. One fixed reward stands for
// the ad unit's settings on the ad server. RewardBasedVideoAd.UserClosesBeforeEnd plays the user
// who closes a video before its end. Everything it does is written through Debug.Log.
using System;
using System.Collections.Generic;
using GoogleMobileAds.Api.Mediation.Vungle;
using UnityEngine;

namespace GoogleMobileAds.Api
{
    public class AdRequest
    {
        internal string[] placements = new string[0];

        public class Builder
        {
            readonly AdRequest request = new AdRequest();

            public Builder AddMediationExtras(VungleInterstitialMediationExtras extras)
            {
                request.placements = extras.placements;
                return this;
            }

            public AdRequest Build() => request;
        }
    }

    public class AdSize
    {
        public static readonly AdSize Banner = new AdSize();
    }

    public enum AdPosition
    {
        Bottom
    }

    public class AdFailedToLoadEventArgs : EventArgs
    {
        public string Message;
    }

    public class Reward : EventArgs
    {
        public string Type;
        public double Amount;
    }

    // What the three kinds of ad share: loading, its answer, and the events.
    public abstract class Ad
    {
        public event EventHandler<EventArgs> OnAdLoaded;
        public event EventHandler<AdFailedToLoadEventArgs> OnAdFailedToLoad;
        public event EventHandler<EventArgs> OnAdOpening;
        public event EventHandler<EventArgs> OnAdClosed;
        // Nothing here leaves the application, so this event never comes.
        public event EventHandler<EventArgs> OnAdLeavingApplication { add { } remove { } }
        bool loaded;
        protected bool destroyed;

        protected void Load(AdRequest request, string adUnitId)
        {
            Debug.Log($"[Ads] {GetType().Name}.LoadAd {adUnitId} with placements [{string.Join(", ", request.placements)}]");
            AdServer.Later(() =>
            {
                loaded = !string.IsNullOrWhiteSpace(adUnitId);
                Debug.Log($"[Ads] {GetType().Name} {(loaded ? "loaded" : "failed to load")} {adUnitId}");
                if (loaded)
                {
                    Raise(OnAdLoaded, EventArgs.Empty);
                }
                else
                {
                    Raise(OnAdFailedToLoad, new AdFailedToLoadEventArgs { Message = "Invalid ad unit id" });
                }
            });
        }

        public bool IsLoaded() => loaded;

        // Plays a shown ad: its events, each on a later frame, the opening first and the close last.
        protected void Play(params Action[] middle)
        {
            Debug.Log($"[Ads] {GetType().Name} shown");
            loaded = false;
            var steps = new List<Action> { () => Raise(OnAdOpening, EventArgs.Empty) };
            steps.AddRange(middle);
            steps.Add(() => Raise(OnAdClosed, EventArgs.Empty));
            AdServer.Later(steps.ToArray());
        }

        protected void Raise<T>(EventHandler<T> handler, T args)
        {
            if (!destroyed)
            {
                handler?.Invoke(this, args);
            }
        }
    }

    public class BannerView : Ad
    {
        readonly string adUnitId;
        readonly AdPosition position;

        public BannerView(string adUnitId, AdSize size, AdPosition position)
        {
            this.adUnitId = adUnitId;
            this.position = position;
        }

        public void LoadAd(AdRequest request) => Load(request, adUnitId);

        public void Show() => Debug.Log($"[Ads] BannerView shown at {position}");

        public void Destroy() => destroyed = true;
    }

    public class InterstitialAd : Ad
    {
        readonly string adUnitId;

        public InterstitialAd(string adUnitId)
        {
            this.adUnitId = adUnitId;
        }

        public void LoadAd(AdRequest request) => Load(request, adUnitId);

        public void Show() => Play();

        public void Destroy() => destroyed = true;
    }

    public class RewardBasedVideoAd : Ad
    {
        public event EventHandler<EventArgs> OnAdStarted;
        public event EventHandler<Reward> OnAdRewarded;
        public bool UserClosesBeforeEnd;

        internal RewardBasedVideoAd()
        {
        }

        public static RewardBasedVideoAd Instance => AdServer.Current.rewardBasedVideo;

        public void LoadAd(AdRequest request, string adUnitId) => Load(request, adUnitId);

        public void Show()
        {
            Action started = () => Raise(OnAdStarted, EventArgs.Empty);
            if (UserClosesBeforeEnd)
            {
                Play(started);
            }
            else
            {
                Play(started, () => Raise(OnAdRewarded, new Reward { Type = "coins", Amount = 10 }));
            }
        }
    }

    // The hidden MonoBehaviour that answers: each Update runs the answers due on that frame.
    class AdServer : MonoBehaviour
    {
        static AdServer current;
        readonly Queue<Action> answers = new Queue<Action>();
        internal readonly RewardBasedVideoAd rewardBasedVideo = new RewardBasedVideoAd();

        internal static AdServer Current => current == null ? current = new GameObject("GoogleMobileAds").AddComponent<AdServer>() : current;

        // Runs each step on its own frame, the first on the next frame.
        internal static void Later(params Action[] steps)
        {
            if (steps.Length > 0)
            {
                Current.answers.Enqueue(() =>
                {
                    steps[0]();
                    Later(steps[1..]);
                });
            }
        }

        void Update()
        {
            for (int count = answers.Count; count > 0; count--)
            {
                answers.Dequeue()();
            }
        }
    }
}

namespace GoogleMobileAds.Api.Mediation.Vungle
{
    public class VungleInterstitialMediationExtras
    {
        internal string[] placements = new string[0];

        public void SetAllPlacements(string[] placements) => this.placements = placements;
    }
}
