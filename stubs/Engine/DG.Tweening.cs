// Stand-in for the tween add-on (namespace DG.Tweening): a fade moves the colour's alpha to its end
// value over the duration as frames pass, then calls its callback.
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public enum Ease
    {
        Linear,
        OutCubic
    }

    public class Tween
    {
        private Ease _ease = Ease.Linear;
        private Action _onComplete;

        public Tween SetEase(Ease ease)
        {
            _ease = ease;
            return this;
        }

        public Tween OnComplete(Action action)
        {
            _onComplete = action;
            return this;
        }

        internal IEnumerator Fade(Graphic target, float endAlpha, float duration)
        {
            var startAlpha = target.color.a;
            for (var elapsed = 0f; elapsed < duration;)
            {
                yield return null;
                elapsed += Time.deltaTime;
                var t = Math.Min(elapsed / duration, 1f);
                var color = target.color;
                color.a = Mathf.Lerp(startAlpha, endAlpha, _ease == Ease.OutCubic ? 1f - (1f - t) * (1f - t) * (1f - t) : t);
                target.color = color;
            }

            _onComplete?.Invoke();
        }
    }

    public static class ShortcutExtensions
    {
        public static Tween DOFade(this Graphic target, float endValue, float duration)
        {
            var tween = new Tween();
            EngineLoop.Start(tween.Fade(target, endValue, duration), null);
            return tween;
        }
    }
}
