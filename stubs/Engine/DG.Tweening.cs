// Stand-in for the tween add-on (namespace DG.Tweening): a fade moves the colour's alpha to its end
// value over the duration as frames pass, then calls its callback; DOKill stops a target's fades.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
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
        private static readonly List<KeyValuePair<Graphic, Coroutine>> Fades = new List<KeyValuePair<Graphic, Coroutine>>();

        public static Tween DOFade(this Graphic target, float endValue, float duration)
        {
            var tween = new Tween();
            Fades.RemoveAll(fade => fade.Value.done);
            Fades.Add(new KeyValuePair<Graphic, Coroutine>(target, EngineLoop.Start(tween.Fade(target, endValue, duration), null)));
            return tween;
        }

        /// <summary>
        /// Stops the target's running fades where they are; their callbacks do not run.
        /// </summary>
        public static void DOKill(this Graphic target)
        {
            Fades.Where(fade => fade.Key == target).ToList().ForEach(fade => fade.Value.done = true);
        }
    }
}
