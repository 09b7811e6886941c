using System;
using System.Collections.Generic;
using UnityEngine;

namespace LorlaVo.Poker.Data
{
    /// <summary>
    /// Display content for house bots in the Player Info popup: each character's name and bio by
    /// characterId, the label of each play style and the score of each skill level the server
    /// sends on a bot seat (PlayerSeatState.playStyle / skillLevel).
    /// </summary>
    [CreateAssetMenu(fileName = "BotProfile", menuName = "LorlaVo/Poker/Bot Profile")]
    public class BotProfileSO : ScriptableObject
    {
        [Serializable]
        public class BotCharacter
        {
            public int characterId;
            public string characterName;
            [TextArea(2, 4)]
            public string bio;
        }

        [Serializable]
        public class PlayStyleLabel
        {
            public string playStyle;
            public string label;
        }

        [Serializable]
        public class SkillScore
        {
            public string skillLevel;
            public float score;
        }

        [Tooltip("Top of the skill scale; the popup shows \"score / skillOutOf\"")]
        public int skillOutOf = 10;

        public List<BotCharacter> characters = new List<BotCharacter>();
        public List<PlayStyleLabel> playStyles = new List<PlayStyleLabel>();
        public List<SkillScore> skillLevels = new List<SkillScore>();

        public int SkillOutOf => skillOutOf;

        /// <summary>
        /// The character's name, or null when no character has this id.
        /// </summary>
        public string GetCharacterName(int characterId)
        {
            return FindCharacter(characterId)?.characterName;
        }

        /// <summary>
        /// The character's bio, or an empty string when no character has this id.
        /// </summary>
        public string GetBio(int characterId)
        {
            return FindCharacter(characterId)?.bio ?? string.Empty;
        }

        /// <summary>
        /// The label of a play style (case-insensitive key); an unknown style shows as sent.
        /// </summary>
        public string GetPlayStyleLabel(string playStyle)
        {
            if (string.IsNullOrEmpty(playStyle))
                return "—";

            foreach (var entry in playStyles)
            {
                if (entry != null && string.Equals(entry.playStyle, playStyle, StringComparison.OrdinalIgnoreCase))
                    return entry.label;
            }
            return playStyle;
        }

        /// <summary>
        /// The score of a skill level (case-insensitive key) out of SkillOutOf; 0 when unknown.
        /// </summary>
        public float GetSkillScore(string skillLevel)
        {
            if (string.IsNullOrEmpty(skillLevel))
                return 0f;

            foreach (var entry in skillLevels)
            {
                if (entry != null && string.Equals(entry.skillLevel, skillLevel, StringComparison.OrdinalIgnoreCase))
                    return entry.score;
            }
            return 0f;
        }

        private BotCharacter FindCharacter(int characterId)
        {
            foreach (var character in characters)
            {
                if (character != null && character.characterId == characterId)
                    return character;
            }
            return null;
        }
    }
}
