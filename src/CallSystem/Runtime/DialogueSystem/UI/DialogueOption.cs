/*
 * A clickable dialogue choice whose label is cut to a short preview. Initialize caches the child
 * images, hooks Click to the button and hides the option. Show fades everything in, and clicks
 * start counting only when the text fade ends. Hide drops alpha at once and blocks clicks again.
 */
using System;
using DialogueSystem.Runtime.Core;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CallSystem.Runtime.DialogueSystem.UI
{
    [RequireComponent(typeof(Button))]
    public class DialogueOption : MonoBehaviour
    {
        public event Action<DialogueLine> OnClicked;
        [SerializeField] Button _button;
        [SerializeField] TextMeshProUGUI _text;
        
        /// <summary>
        /// Characters where a shortened label may be cut, so the cut lands at a word or sentence
        /// boundary.
        /// </summary>
        readonly char[] _delims = {' ', ',', '.', '\n'};
        int maxTextLength = 100;
        int substringLastIndex = 70;
        readonly float _fadeDuration = .2f;

        DialogueLine _dialogueLine;
        Image[] _images;
        bool _clickable;

        public void Initialize(DialogueLine dialogueLine = null)
        {
            // The images must be cached before Hide runs, because Hide loops over them and would
            // throw on a null array.
            _images = GetComponentsInChildren<Image>();
            if (dialogueLine != null)
            {
                SetLine(dialogueLine);
            }
            AssignActionToBtn(Click);
            Hide();
        }

        public void SetLine(DialogueLine dialogueLine)
        {
            _dialogueLine = dialogueLine;
            _text.text = dialogueLine.GetDialogOptionText();
            if (_text.text.Length > maxTextLength)
            {
                // The cut is the last delimiter found from index 70 on. For a 120-character line
                // with its last space at 100, the label becomes the first 100 characters plus
                // "[...]". With no delimiter, -1 cuts it to 69 characters, and a late delimiter
                // can keep it longer than 100.
                _text.text = dialogueLine.GetDialogOptionText().Substring(0, dialogueLine.GetDialogOptionText().Substring(substringLastIndex).LastIndexOfAny(_delims) + substringLastIndex) + "[...]";
            }
        }

        void Click()
        {
            // This ignores clicks while the option is hidden or still fading in.
            if (!_clickable) return;
            OnClicked?.Invoke(_dialogueLine);
        }

        void OnValidate()
        {
            _button = GetComponent<Button>();
        }

        public void AssignActionToBtn(UnityEngine.Events.UnityAction action)
        {
            _button.onClick.AddListener(action);
        }

        public void Show()
        {
            foreach (var image in _images)
            {
                image.DOFade(1, _fadeDuration).SetEase(Ease.OutCubic);
            }
            // The option becomes clickable only in this completion callback, so it can't be picked
            // half-faded.
            _text.DOFade(1, _fadeDuration).SetEase(Ease.OutCubic).OnComplete(() => _clickable = true);
        }

        /// <summary>
        /// Stops any fade-in, sets alpha to 0 at once, without a tween, and blocks clicks straight
        /// away.
        /// </summary>
        public void Hide()
        {
            _clickable = false;
            foreach (var image in _images)
            {
                image.DOKill();
                var colorA = image.color;
                colorA.a = 0;
                image.color = colorA;
            }
            _text.DOKill();
            var color = _text.color;
            color.a = 0;
            _text.color = color;
        }
    }
}
