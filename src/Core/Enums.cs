/*
 * Enums for speaker roles, dialogue length buckets and NPC kinds.
 */
namespace DialogueSystem.Runtime.Core
{
    public enum SpeakerType
    {
        Operator,
        NPC
    }
    
    public enum SpeakerDialogLengthType
    {
        Short,
        Mid,
        Long
    }
    
    /// <summary>
    /// SpeakersMumbleData matches these names, lowercased, against speaker names, so renaming one
    /// changes which speakers match.
    /// </summary>
    public enum NpcSpeakerType
    {
        Bandit,
        Caller,
        Chief,
        Citizen,
        Farmer,
        Major,
        Nomad,
        Priest,
        Psycho,
        Purifier,
        Scientist,
        Squad
    }
}
