/*
 * A Odin-serialized asset that maps each dialogue length to mumble clips for the operator, a
 * default NPC and specific NPC types, and to an integer maximum per length. Each getter starts
 * from null and keeps null unless the matching container sets the clip.
 */
using System;
using System.Collections.Generic;
using DialogueSystem.Runtime.Core;
using Sirenix.OdinInspector;
using UnityEngine;

namespace CallSystem
{
    [CreateAssetMenu(fileName = "SpeakersMumbleData", menuName = "SELROZO/Data/SpeakersMumbleData")]
    public class SpeakersMumbleData : SerializedScriptableObject
    {
        [SerializeField] Dictionary<SpeakerDialogLengthType, int> dialogLengthValues;
        [SerializeField] SpeakerDialogueLineContainer operatorMumbledAnswers;
        [SerializeField] SpeakerDialogueLineContainer.NpcDialogueLineContainer npcDefaultMumble;
        [SerializeField] List<SpeakerDialogueLineContainer.NpcDialogueLineContainer> npcsMumbledAnswers;
        
        public AudioClip GetOperatorDialogueLineData(SpeakerDialogLengthType dialogLength)
        {
            AudioClip dialogClip = null;
            operatorMumbledAnswers.TryGetDialogClip(dialogLength, out dialogClip);
            return dialogClip;
        }

        public AudioClip GetNpcDialogueLineData(string speakerName, SpeakerDialogLengthType dialogLength)
        {
            AudioClip dialogClip = null;
            
            for (var i = 0; i < npcsMumbledAnswers.Count; i++)
            {
                var npcData = npcsMumbledAnswers[i];
                // Matching is a case-insensitive substring test on the enum name. "Old Farmer"
                // matches Farmer, and the first match in list order wins.
                if (speakerName.ToLower().Contains(npcData.NpcSpeakerType.ToString().ToLower()))
                {
                    npcData.TryGetDialogClip(dialogLength, out dialogClip);
                    break;
                }
            }
            // If no NPC entry matches, this stays null and the caller can fall back to
            // GetDefaultNpcClip.
            return dialogClip;
        }
        
        public AudioClip GetDefaultNpcClip(SpeakerDialogLengthType dialogLength)
        {
            AudioClip dialogClip = null;
            npcDefaultMumble.TryGetDialogClip(dialogLength, out dialogClip);
            return dialogClip;
        }

        public int GetDialogueLengthMaxValue(SpeakerDialogLengthType dialogLength)
        {
            // The indexer throws KeyNotFoundException if the asset has no value for this length.
            return dialogLengthValues[dialogLength];
        }
    }
}
