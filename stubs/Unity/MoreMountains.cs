// Stand-in for the MoreMountains feedbacks player (MoreMountains.Feedbacks): a list of timed feedbacks; a canvas-group feedback fades its group's alpha.
using System.Collections.Generic;
using System.Linq;
using MoreMountains.Tools;
using UnityEngine;

namespace MoreMountains.Tools
{
    public enum TimescaleModes { Scaled, Unscaled }
}

namespace MoreMountains.Feedbacks
{
    public class MMFeedbackTiming
    {
        public bool RepeatForever;
        public int NumberOfRepeats;
        public float InitialDelay;
        public TimescaleModes TimescaleMode = TimescaleModes.Scaled;
    }

    public class MMFeedbacks : MonoBehaviour
    {
        public enum Directions { TopToBottom, BottomToTop }
        public Directions Direction = Directions.TopToBottom;
        public bool IsPlaying { get; protected set; }
    }

    public class MMF_Feedback
    {
        public bool Active = true;
        public string Label = "";
        public MMFeedbackTiming Timing = new MMFeedbackTiming();
        public bool ScriptDrivenPause, LooperPause, LooperStart;
        public MMF_Player Owner { get; internal set; }
        public bool NormalPlayDirection => Owner == null || Owner.Direction == MMFeedbacks.Directions.TopToBottom;
        public bool IsPlaying { get; protected set; }
        public virtual float FeedbackDuration { get; set; }
        internal float started;
        private float Now => Timing.TimescaleMode == TimescaleModes.Scaled ? Time.time : Time.unscaledTime;
        /// <summary>Starts the feedback; it plays for FeedbackDuration seconds of its timescale.</summary>
        public virtual void Play(Vector3 position)
        {
            if (!Active) return;
            started = Now;
            IsPlaying = true;
            Apply(FeedbackDuration <= 0f ? 1f : 0f);
            if (FeedbackDuration <= 0f) IsPlaying = false;
        }
        public virtual void Stop() => IsPlaying = false;
        internal void Advance()
        {
            if (!IsPlaying) return;
            float t = FeedbackDuration <= 0f ? 1f : Mathf.Clamp01((Now - started) / FeedbackDuration);
            Apply(t);
            if (t >= 1f) IsPlaying = false;
        }
        protected virtual void Apply(float normalizedTime) { }
    }

    public class MMF_FeedbackBase : MMF_Feedback
    {
        public enum Modes { OverTime, Instant }
        public Modes Mode = Modes.OverTime;
        public bool RelativeValues;
        public float RemapZero, RemapOne = 1f;
        public float Duration = 0.2f;
        public override float FeedbackDuration { get => Mode == Modes.Instant ? 0f : Duration; set => Duration = value; }
    }

    public class MMF_CanvasGroup : MMF_FeedbackBase
    {
        public CanvasGroup TargetCanvasGroup;
        private float initial;
        public override void Play(Vector3 position)
        {
            if (TargetCanvasGroup != null) initial = TargetCanvasGroup.alpha;
            base.Play(position);
        }
        /// <summary>Alpha goes from RemapZero to RemapOne (added to the start alpha when RelativeValues).</summary>
        protected override void Apply(float normalizedTime)
        {
            if (TargetCanvasGroup == null) return;
            float a = Mathf.LerpUnclamped(RemapZero, RemapOne, normalizedTime);
            TargetCanvasGroup.alpha = RelativeValues ? initial + a : a;
        }
    }

    public class MMF_Player : MMFeedbacks
    {
        public List<MMF_Feedback> FeedbacksList = new List<MMF_Feedback>();
        public bool InScriptDrivenPause { get; protected set; }
        public int PlayCount { get; protected set; }
        public bool ContainsLoop => FeedbacksList.Any(f => f != null && f.Active && (f.LooperPause || f.LooperStart));
        public float TotalDuration => FeedbacksList.Where(f => f != null && f.Active).Sum(f => f.Timing.InitialDelay + f.FeedbackDuration);
        public void AddFeedback(MMF_Feedback feedback) { feedback.Owner = this; FeedbacksList.Add(feedback); }
        public void PlayFeedbacks() => PlayFeedbacks(transform.position);
        public void PlayFeedbacks(Vector3 position)
        {
            PlayCount++;
            IsPlaying = true;
            IEnumerable<MMF_Feedback> order = Direction == Directions.TopToBottom ? FeedbacksList : Enumerable.Reverse(FeedbacksList);
            // Every non-null feedback starts at once here: Timing.InitialDelay, NumberOfRepeats,
            // RepeatForever and the pause and loop flags are ignored. MMF_Player in Feel waits out
            // each feedback's initial delay, repeats feedbacks as their timing asks and stops at
            // pauses and loops.
            foreach (MMF_Feedback f in order.Where(f => f != null).ToList()) { f.Owner = this; f.Play(position); }
            IsPlaying = FeedbacksList.Any(f => f != null && f.IsPlaying);
        }
        private void Update()
        {
            if (!IsPlaying) return;
            foreach (MMF_Feedback f in FeedbacksList.Where(f => f != null).ToList()) f.Advance();
            IsPlaying = FeedbacksList.Any(f => f != null && f.IsPlaying);
        }
    }
}
