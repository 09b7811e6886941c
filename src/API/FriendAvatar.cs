using System.Collections.Generic;
using Newtonsoft.Json;
using LorlaVo.Utilities;

namespace LorlaVo.API
{
    /// <summary>
    /// Turns another player's avatar_data JSON (friends, search results, table invites) into the
    /// slot → item dictionary that AvatarDisplayNode.UpdateAvatar draws.
    /// </summary>
    public static class FriendAvatar
    {
        /// <summary>
        /// Null, empty or unreadable JSON gives an empty dictionary, which UpdateAvatar shows as a
        /// cleared avatar.
        /// </summary>
        public static Dictionary<string, string> Parse(string avatarDataJson)
        {
            if (string.IsNullOrEmpty(avatarDataJson))
            {
                return new Dictionary<string, string>();
            }

            try
            {
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(avatarDataJson)
                    ?? new Dictionary<string, string>();
            }
            catch (JsonException ex)
            {
                Log.W($"[FriendAvatar] Avatar data parse error: {ex.Message}");
                return new Dictionary<string, string>();
            }
        }
    }
}
