/*
 * Serialized, per-speaker set of audio clips keyed by dialog length type and edited in the Unity
 * inspector. TryGetDialogClip looks up the first entry with the requested length and succeeds only
 * if that entry has a clip assigned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DialogueSystem.Runtime.Core
{
    [Serializable]
    public class SpeakerDialogueLineContainer
    {
        public SpeakerType SpeakerType => speakerType;
        
        [SerializeField] protected SpeakerType speakerType;
        [SerializeField] private List<SpeakerClip> clips;
        
        protected bool IsNPC => speakerType == SpeakerType.NPC;

        public bool TryGetDialogClip(SpeakerDialogLengthType dialogLength, out AudioClip clip)
        {
            clip = null;

            // Find returns the first matching entry, so a later entry with the same length is
            // never used, even when the first one has no clip.
            var clipFromType = clips.Find(ac => ac.DialogLength == dialogLength);
            if (clipFromType != null && clipFromType.Clip != null)
            {
                clip = clipFromType.Clip;
                return true;
            }

            return false;
        }

        /// <summary>
        /// NPC variant that also records which NPC speaker type its clips belong to.
        /// </summary>
        [Serializable]
        public class NpcDialogueLineContainer : SpeakerDialogueLineContainer
        {
            public NpcSpeakerType NpcSpeakerType => npcSpeakerType;
            
            [SerializeField] private NpcSpeakerType npcSpeakerType;
        }

        [Serializable]
        public class SpeakerClip
        {
            public SpeakerDialogLengthType DialogLength => speakerDialogLengthType;
            public AudioClip Clip => audioClip;
            
            [SerializeField] private SpeakerDialogLengthType speakerDialogLengthType;
            [SerializeField] private AudioClip audioClip;
        }
    }
}
