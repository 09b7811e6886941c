using System;

namespace LorlaVo.API
{
    /// <summary>
    /// Generic API response wrapper
    /// </summary>
    [Serializable]
    public class APIResponse<T>
    {
        public bool success;
        public T data;
        public string message;
        /// <summary>
        /// HTTP status of the reply. Callers branch on it (428, 409, 400) separately from success.
        /// </summary>
        public int statusCode;
    }

    /// <summary>
    /// Error response structure
    /// </summary>
    [Serializable]
    public class ErrorResponse
    {
        public string message;
        public string error;
        public string error_code;
    }

    /// <summary>
    /// Authentication response structure
    /// </summary>
    [Serializable]
    public class AuthResponse
    {
        public string token;
        public string refreshToken;
        public UserData user;
    }

    /// <summary>
    /// Converter: server delivers avatar_data and owned_avatar_parts as JSON objects (or NULL),
    /// but our C# model stores them as strings (we re-serialize on read via the getters).
    /// Without this converter, Newtonsoft throws on object/string mismatch and the entire
    /// GetUserData response gets dropped.
    /// </summary>
    public class JsonObjectToStringConverter : Newtonsoft.Json.JsonConverter<string>
    {
        /// <summary>
        /// Null gives null and a JSON string gives its raw text. Any other token (object, array,
        /// number, bool) is loaded whole and rewritten compactly, so { "a": 1 } becomes the text
        /// {"a":1} and 5 becomes "5".
        /// </summary>
        public override string ReadJson(
            Newtonsoft.Json.JsonReader reader,
            Type objectType,
            string existingValue,
            bool hasExistingValue,
            Newtonsoft.Json.JsonSerializer serializer)
        {
            if (reader.TokenType == Newtonsoft.Json.JsonToken.Null) return null;
            if (reader.TokenType == Newtonsoft.Json.JsonToken.String) return (string)reader.Value;
            // JToken.Load consumes the entire token, so the reader is left positioned for the next
            // property.
            return Newtonsoft.Json.Linq.JToken.Load(reader).ToString(Newtonsoft.Json.Formatting.None);
        }

        public override void WriteJson(
            Newtonsoft.Json.JsonWriter writer,
            string value,
            Newtonsoft.Json.JsonSerializer serializer)
        {
            // Null stays JSON null rather than becoming an empty string.
            if (value == null) { writer.WriteNull(); return; }
            // Text that parses as JSON goes out as that JSON value, so an object read in comes
            // back out as an object. Text that fails to parse is written as a plain string.
            try { Newtonsoft.Json.Linq.JToken.Parse(value).WriteTo(writer); }
            catch { writer.WriteValue(value); }
        }
    }

    /// <summary>
    /// Server-driven client update notice attached to /auth/user responses.
    /// </summary>
    [Serializable]
    public class ClientUpdateInfo
    {
        public string status;
        public string latest;
        public string url;
    }

    /// <summary>
    /// User data structure
    /// </summary>
    [Serializable]
    public class UserData
    {
        public int id;
        public string email;
        public string display_name;
        public string first_name;
        public string surname;
        public string nickname;
        /// <summary>
        /// Chip balance, held as a long.
        /// </summary>
        public long balance;
        public long gems;
        public int action_points;
        public bool welcome_completed;
        public bool has_composite_avatar;

        /// <summary>"en", "tr", or null. Persisted server-side so it follows the account across devices.</summary>
        public string language_preference;
        public long last_free_chips_claim; // Unix timestamp in milliseconds (for cooldown)
        public string auth_provider; // 'local', 'google', 'apple', etc.
        public bool login_streak_completed;
        public bool welcome_bundle_purchased;
        public bool welcome_bundle_4999_purchased;
        public bool comeback_bundle_purchased;
        public int friend_count;

        /// <summary>Server-side version check, recorded for the launch update gate.</summary>
        public ClientUpdateInfo client_update;

        // Server delivers these as JSON objects, but the C# model treats them as strings
        // and re-serializes on read. Accept both shapes so the GetUserData response never
        // fails to parse.
        [Newtonsoft.Json.JsonConverter(typeof(JsonObjectToStringConverter))]
        public string avatar_data; // JSON string (world positions)
        [Newtonsoft.Json.JsonConverter(typeof(JsonObjectToStringConverter))]
        public string owned_avatar_parts; // JSON string (composite avatar parts: part_id → current balance)

        /// <summary>
        /// Parse avatar_data JSON string into dictionary
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> GetAvatarDataDictionary()
        {
            // Null or empty text yields a fresh empty dictionary, and so does any parse failure
            // below.
            if (string.IsNullOrEmpty(avatar_data))
                return new System.Collections.Generic.Dictionary<string, string>();

            try
            {
                // A nested object or array as a value makes the whole parse fail, which yields an
                // empty dictionary.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(avatar_data);
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                LorlaVo.Utilities.Log.E($"[UserData] Avatar data parse error: {ex.Message}");
                return new System.Collections.Generic.Dictionary<string, string>();
            }
            catch (System.Exception ex)
            {
                LorlaVo.Utilities.Log.E($"[UserData] Failed to parse avatar_data: {ex.Message}");
                return new System.Collections.Generic.Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Parse owned_avatar_parts JSON string into dictionary
        /// Values are item counts — how many copies the player owns of each shop item
        /// </summary>
        public System.Collections.Generic.Dictionary<string, int> GetOwnedAvatarPartsDictionary()
        {
            if (string.IsNullOrEmpty(owned_avatar_parts))
                return new System.Collections.Generic.Dictionary<string, int>();

            try
            {
                // One non-integer value fails the whole parse. The result is then an empty
                // dictionary, never a partly filled one.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, int>>(owned_avatar_parts);
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                LorlaVo.Utilities.Log.E($"[UserData] Owned avatar parts parse error: {ex.Message}");
                return new System.Collections.Generic.Dictionary<string, int>();
            }
            catch (System.Exception ex)
            {
                LorlaVo.Utilities.Log.E($"[UserData] Failed to parse owned_avatar_parts: {ex.Message}");
                return new System.Collections.Generic.Dictionary<string, int>();
            }
        }
    }

    /// <summary>
    /// Avatar data structure
    /// </summary>
    [Serializable]
    public class AvatarData
    {
        /// <summary>
        /// Values stay untyped objects, so nested JSON keeps whatever shape the deserializer gives
        /// it.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> config;
    }
}
