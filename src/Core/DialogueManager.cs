/*
 * Runs a branching conversation. Play binds a Dialogue to the shared function libraries and
 * pattern replacer, plays its first line and starts the transmission background. PlayLine sends
 * each line to the audio handler and, if the line has answers, to DialoguePanel, which calls
 * LinePlayed back when printing ends; a line without answers goes to LinePlayed at once.
 * LinePlayed runs the line's end action, then follows a lone NPC reply, shows the answer buttons
 * or ends the dialogue, and answer clicks return through the panel's OnLineSelected event.
 * Reminders count toward an auto-complete that answers for the player, and SetAudioHandler must be
 * called before Play because the handler is used without a null check.
 */
using CallSystem.Runtime.Audio;
using DialogueSystem.Runtime.Core.Text.Patterns;
using DialogueSystem.Runtime.Core.UI;
using DialogueSystem.Runtime.Expressions;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DialogueSystem.Runtime.Core
{
    public class DialogueManager
    {
        public event Action<DialogueLine> OnPlayLine;
        public event Action<DialogueLine> OnLinePlayed;
        public event Action<Dialogue> OnDialogueEnded;
        public event Action<DialogueLine> OnPlayLastLine;
        public event Action<DialogueLine> OnDialogueLineSelected;

        public Dialogue CurrentDialogue => _dialogue;
        public IDialogueAudioHandler AudioHandler => _audioHandler;
        /// <summary>
        /// Replaces the [[STARTING_CITY]] placeholder in line text; while it is null or empty the
        /// placeholder is left as written.
        /// </summary>
        public string CityName { get; private set; }

        public readonly DialoguePanel DialoguePanel;

        private readonly ExpressionsRunner _expressionsRunner = new ExpressionsRunner();
        private readonly List<object> _functionsLibraries = new List<object>();
        private readonly List<DialogueLine> _previousAnswers = new List<DialogueLine>();

        private IDialogueAudioHandler _audioHandler;
        private Dialogue _dialogue;
        private DialogueLine _currentPlayingLine;

        public readonly PatternsReplacer PatternsReplacer = new PatternsReplacer();
        private const string BackgroundPostfix = "0";

        private const string _cityPlaceholder = "[[STARTING_CITY]]";

        /// <summary>
        /// Starts false, so SetSpeedMultiplier does nothing until UnblockSpeedChanging is called.
        /// </summary>
        private bool _canChangeSpeed = false;
        /// <summary>
        /// Number of counted reminders after which PlayReminder tries to answer for the player;
        /// with the default 0 the very first reminder already enters the auto-complete check.
        /// </summary>
        private int _autoCompleteMaxRemindersCount = 0;
        /// <summary>
        /// Reminders counted by OnReminderLinePlayed; PlayLine, AutoCompleteWithAnswer and End put
        /// it back to 0.
        /// </summary>
        private int _maxRemindersCounter = 0;

        public DialogueManager(DialoguePanel dialoguePanel)
        {
            DialoguePanel = dialoguePanel;
            // The manager stays subscribed to the panel, so every answer button click arrives in
            // DialogueLineSelected.
            DialoguePanel.OnLineSelected += DialogueLineSelected;
        }

        public void Play(Dialogue dialogue)
        {
            // SetDialogue runs first because LinePlayed and InvokeActionOnEnd read _dialogue.
            SetDialogue(dialogue);
            PlayLine(dialogue.FirstLine);
            _audioHandler.PlayTransmissionBackground(BackgroundPostfix);
        }

        public void SetDialogue(Dialogue dialogue)
        {
            _dialogue = dialogue;
            _dialogue.SetFunctionsLibraries(_functionsLibraries);
            _dialogue.SetPatternReplacer(PatternsReplacer);
        }

        public void SetAutoCompleteMaxReminders(int value)
        {
            _autoCompleteMaxRemindersCount = value;
        }

        private void DialogueLineSelected(DialogueLine dialogueLine)
        {
            // Stops the audio of the line still playing so the chosen answer's audio does not
            // overlap it.
            if (_currentPlayingLine != null)
            {
                _audioHandler.StopCurrentDialogueLine();
            }

            OnDialogueLineSelected?.Invoke(dialogueLine);
            PlayLine(dialogueLine);
        }

        public void Pause()
        {
            DialoguePanel.Pause();
            _audioHandler.PauseTransmission();
        }

        public void Unpause()
        {
            DialoguePanel.Unpause();
            _audioHandler.UnpauseTransmission();
        }

        public void PlayLine(DialogueLine dialogueLine, bool clearDialogOptions = true)
        {
            // Stored first because PlayReminder reads this line's answers and DialogueLineSelected
            // checks it before stopping audio.
            _currentPlayingLine = dialogueLine;
            // The replacement is written into the line's Text, so the line keeps the city name on
            // later plays and the check is then a no-op.
            CheckAndInsertCityName(_currentPlayingLine);
            OnPlayLine?.Invoke(dialogueLine);

            // Collected answers are dropped only by an NPC line that does not ask for them through
            // IncludePreviousAnswers; lines of other speakers leave them alone.
            if (dialogueLine.IncludePreviousAnswers == false
                && dialogueLine.Speaker == SpeakerType.NPC)
            {
                _previousAnswers.Clear();
            }

            // Buttons stay hidden while the line prints; LinePlayed reveals them again once the
            // panel reports the line done.
            DialoguePanel.HideAnswersButtons();
            PlayAudioLine(dialogueLine);

            // A line with answers waits for the panel's print callback; clearDialogOptions decides
            // whether the earlier buttons are destroyed before new ones are built.
            if (dialogueLine.HasAnswer)
            {
                DialoguePanel.Show(dialogueLine, LinePlayed, _previousAnswers, clearDialogOptions,
                    _audioHandler.GetDuration(dialogueLine.ID));
            }
            else
            {
                // A line without answers is not shown on the panel; LinePlayed runs at once,
                // inside this same call.
                OnPlayLastLine?.Invoke(dialogueLine);
                LinePlayed(dialogueLine);
            }

            // Any ordinary line resets the count, so only reminders with no other line between
            // them add up toward the auto-complete limit.
            if (_maxRemindersCounter > 0)
            {
                _maxRemindersCounter = 0;
            }
        }

        private void PlayAudioLine(DialogueLine dialogueLine)
        {
            _audioHandler.PlayDialogueLine(dialogueLine);
        }

        /// <summary>
        /// Completion handler for a shown line: a reminder only updates the reminder count, while
        /// any other line is deactivated, runs its end action and then the conversation moves on.
        /// </summary>
        private void LinePlayed(DialogueLine dialogueLine)
        {
            OnLinePlayed?.Invoke(dialogueLine);

            if (dialogueLine.IsReminder)
            {
                OnReminderLinePlayed();
                return;
            }

            // Inactive lines get no answer button and are not counted as the active NPC reply in
            // TryPlayNextLine.
            dialogueLine.IsActive = false;
            InvokeActionOnEnd(dialogueLine);

            // The end action receives this manager and may have called End, which sets _dialogue
            // to null; then there is nothing left to play.
            if (_dialogue == null)
                return;

            var playedNextLine = TryPlayNextLine(dialogueLine);
            if (playedNextLine)
                return;

            if (dialogueLine.HasAnswer == false)
            {
                End();
                return;
            }

            // The answers are kept so that a later NPC line with IncludePreviousAnswers can offer
            // them again, and the buttons built by Show are revealed.
            _previousAnswers.AddRange(dialogueLine.Answers);
            DialoguePanel.ShowAnswersButtons();
        }

        /// <summary>
        /// Follows on by itself only when every answer is an NPC line; any other speaker among the
        /// answers means the player has to choose, so it returns false. Example: answers [NPC
        /// inactive, NPC active] play the active one, while answers [NPC, Operator] return false.
        /// </summary>
        private bool TryPlayNextLine(DialogueLine dialogueLine)
        {
            if (dialogueLine.Answers.Count == 0)
                return false;

            DialogueLine nextLine = null;
            var activeLines = 0;
            var containsPlayerChoice = true;

            foreach (var line in dialogueLine.Answers)
            {
                if (line.Speaker != SpeakerType.NPC)
                {
                    containsPlayerChoice = false;
                }
                else if (line.IsActive)
                {
                    activeLines++;
                    nextLine = line;
                }
            }

            if (containsPlayerChoice == false)
                return false;

            // With exactly one active NPC reply that reply plays; with none or several an error is
            // logged and the first answer plays, whatever its state.
            if (activeLines == 1)
            {
                PlayLine(nextLine);
            }
            else
            {
                Debug.LogError("More than one active answer, after " + dialogueLine.ID +
                               " line. Playing first line " + dialogueLine.Answers[0].ID);
                PlayLine(dialogueLine.Answers[0]);
            }

            return true;
        }

        private void InvokeActionOnEnd(DialogueLine dialogueLine)
        {
            // The ActionOnEnd expression runs with this manager, the dialogue, its raw lines, the
            // finished line and the function libraries as its context objects.
            _expressionsRunner.Run(
                new object[]
                    {this, _dialogue, _dialogue.RawLines, dialogueLine, _functionsLibraries},
                dialogueLine.ActionOnEnd, true);
        }

        /// <summary>
        /// Plays a reminder or, once the count has reached the limit, answers for the player.
        /// Example with limit 2: after two counted reminders the next call picks the only answer of
        /// the first line, or else the current line's first answer whose end action is
        /// Dialogue.EndAction; if neither exists, the reminder still plays.
        /// </summary>
        public void PlayReminder(DialogueLine reminderLine)
        {
            if (_maxRemindersCounter >= _autoCompleteMaxRemindersCount)
            {
                if (CurrentDialogue.FirstLine.Answers.Count == 1)
                {
                    AutoCompleteWithAnswer(CurrentDialogue.FirstLine.Answers[0]);
                    return;
                }

                var answerIndex = -1;
                for (var i = 0; i < _currentPlayingLine.Answers.Count; i++)
                {
                    if (_currentPlayingLine.Answers[i].ActionOnEnd == Dialogue.EndAction)
                    {
                        answerIndex = i;
                        break;
                    }
                }

                if (answerIndex > -1)
                {
                    AutoCompleteWithAnswer(_currentPlayingLine.Answers[answerIndex]);
                    return;
                }
            }

            OnPlayLine?.Invoke(reminderLine);
            // A null answer list and false for clearing leave the existing buttons as they are and
            // add none; LinePlayed runs when printing ends.
            DialoguePanel.Show(reminderLine, LinePlayed, null, false, _audioHandler.GetDuration(reminderLine.ID));

            PlayAudioLine(reminderLine);
        }

        private void OnReminderLinePlayed()
        {
            // Reminders in a dialogue with the pause property are not counted.
            if (CurrentDialogue.HasPauseProperty)
                return;

            var firstLineAnswersCount = CurrentDialogue.FirstLine.Answers.Count;

            // Counts only when an automatic answer is possible: a single answer on the first line,
            // or several when ContainsEndActionOnly is set.
            if (firstLineAnswersCount == 1
                || (firstLineAnswersCount > 1 && CurrentDialogue.ContainsEndActionOnly))
            {
                _maxRemindersCounter++;
            }
        }

        private void AutoCompleteWithAnswer(DialogueLine answer)
        {
            // Uses the same path as a button click, so the current audio stops and
            // OnDialogueLineSelected fires before the answer plays.
            DialogueLineSelected(answer);
            _maxRemindersCounter = 0;
        }

        [UsedImplicitly]
        public bool End()
        {
            // Listeners receive the dialogue before it is disposed and cleared.
            OnDialogueEnded?.Invoke(_dialogue);
            _currentPlayingLine = null;
            _dialogue.Dispose();
            _dialogue = null;
            DialoguePanel.HideAnswersButtons();
            _maxRemindersCounter = 0;
            return true;
        }

        public void SetSpeedMultiplier(float multiplier)
        {
            if (_canChangeSpeed == false)
            {
                return;
            }

            // A negative value becomes 0 here, and TextPrinter.SetSpeedMultiplier turns 0 into 1,
            // so the text prints at normal speed while the audio handler receives 0.
            if (multiplier < 0)
            {
                multiplier = 0;
            }

            _audioHandler.SetSpeed(multiplier);
            DialoguePanel.TextPrinter.SetSpeedMultiplier(multiplier);
        }

        public void AddFunctionLibrary<T>(T functionLibrary)
        {
            // Null libraries are ignored; each added library reaches dialogues set afterwards and
            // every later end action.
            if (functionLibrary != null)
                _functionsLibraries.Add(functionLibrary);
        }

        public bool ShowAnswersButtons()
        {
            DialoguePanel.ShowAnswersButtons();
            return true;
        }

        public void SetAudioHandler(IDialogueAudioHandler audioHandler)
        {
            _audioHandler = audioHandler;
        }

        public float GetAudioDuration(string dialogueLineID)
        {
            return _audioHandler.GetDuration(dialogueLineID);
        }

        public void StopTransmissionBackground()
        {
            _audioHandler.StopTransmissionBackground();
        }

        public void BlockSpeedChanging()
        {
            _canChangeSpeed = false;
        }

        public void UnblockSpeedChanging()
        {
            _canChangeSpeed = true;
        }

        public void SetPlayedCityName(string cityName)
        {
            CityName = cityName;
        }

        /// <summary>
        /// The city name is substituted only when the text contains the placeholder and a name has
        /// been set.
        /// </summary>
        private void CheckAndInsertCityName(DialogueLine line)
        {
            if (line.Text.Contains(_cityPlaceholder) == false) return;
            if (string.IsNullOrEmpty(CityName)) return;

            line.Text = line.Text.Replace(_cityPlaceholder, CityName);
        }
    }
}
