/*
 * Declares the audio side of dialogue playback: loading clips for an id, playing or stopping
 * lines, reading a clip's duration, changing speed, and looping, pausing or stopping a
 * transmission background.
 */
using System.Collections;
using System.Collections.Generic;
using DialogueSystem.Runtime.Core;

namespace CallSystem.Runtime.Audio
{
    public interface IDialogueAudioHandler
    {
        IEnumerator Load(string id, List<string> dialogueLines);
        void Unload(string id);
        void PlayDialogueLine(DialogueLine dialogueLine);
        void StopCurrentDialogueLine();
        float GetDuration(string id);
        void SetSpeed(float multiplier);
        void PlayTransmissionBackground(string id);
        void StopTransmissionBackground();
        void PauseTransmission();
        void UnpauseTransmission();
    }
}
