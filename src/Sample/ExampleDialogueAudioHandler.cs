/*
 * An audio handler that loads a dialogue's clips from the Resources folder "<id>/sounds" into a
 * dictionary keyed by line ID. It plays a line's clip on the attached AudioSource and turns speed
 * into pitch. Load must run before PlayDialogueLine or GetDuration can find a clip. Unload clears
 * every loaded clip, whatever id it is given.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using CallSystem.Runtime.Audio;
using DialogueSystem.Runtime.Core;
using UnityEngine;

namespace DialogueSystem.Runtime.Sample
{
    [RequireComponent(typeof(AudioSource))]
    public class ExampleDialogueAudioHandler : MonoBehaviour, IDialogueAudioHandler
    {
        [SerializeField] private AudioSource _audioSource;

        /// <summary>
        /// Keys are clip names with the dialogue id and one following character removed.
        /// </summary>
        private readonly Dictionary<string, AudioClip> _audioClips = new Dictionary<string, AudioClip>();

        private void Awake()
        {
            _audioSource = GetComponent<AudioSource>();
        }

        public void Unload(string id)
        {
            Debug.Log("Unloaded dummy audio " + id);
            
            _audioClips.Clear();
        }
        
        IEnumerator IDialogueAudioHandler.Load(string id, List<string> dialogueLines)
        {
            Debug.Log("Loaded dummy audio " + id);

            var clips = Resources.LoadAll<AudioClip>(Path.Combine(id, "sounds"));
            
            foreach (var audioClip in clips)
            {
                // For id "intro", a clip named "intro_L01" is stored under "L01". A name shorter
                // than the id plus one character throws, and two clips giving the same key make
                // Add throw.
                _audioClips.Add(audioClip.name.Remove(0, id.Length + 1), audioClip);
            }
            
            yield return null;
        }
        
        public void PlayDialogueLine(DialogueLine dialogueLine)
        {
            var code = dialogueLine.ID;
            
            Debug.Log("Playing audio " + code);
            
            if (_audioClips.ContainsKey(code))
            {
                _audioSource.clip = _audioClips[code];
                _audioSource.Play();
            }
            else
            {
                Debug.LogWarning("Don't found audio with id " + code);
            }
        }

        public void SetSpeed(float multiplier)
        {
            // Pitch changes playback speed and tone together, so a multiplier of 2 plays twice as
            // fast and higher.
            _audioSource.pitch = multiplier;
        }

        public void PlayTransmissionBackground(string id)
        {

        }

        public void StopTransmissionBackground()
        {

        }
        
        public void PauseTransmission()
        {
        }
        
        public void UnpauseTransmission()
        {
        }

        public float GetDuration(string id)
        {
            if (_audioClips.ContainsKey(id))
            {
                return _audioClips[id].length;
            }

            // Returns 0 for an ID with no loaded clip, including before Load or after Unload.
            return 0;
        }

        public void StopCurrentDialogueLine()
        {
        }
    }
}
