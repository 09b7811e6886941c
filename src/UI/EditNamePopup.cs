/*
 * Runs the name entry in two stages. For each dice press, a coroutine listens for the
 * AvatarAPIClient random-name events and writes local picks into the field every rollStepInterval.
 * It keeps going until rollDuration has passed and an answer or failure has come, then settles on
 * the server name or a last local pick. A confirm press trims and checks the three names, keeps
 * them as pending values and calls UpdateProfile. It then waits for one of four API events:
 * success copies the pending values into PlayerDataManager, raises OnNameUpdateConfirmed and
 * destroys the popup, while any refusal shows its message. IsAnimating and isSaving are the shared
 * gates: new rolls and confirms are ignored while either is set, and cancel is ignored while
 * saving.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Storage;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Name entry with first name, nickname and surname fields and a "random" (dice) button for
    /// each. A dice press asks the server for a suggestion (a local pick if that fails) and rolls
    /// the field through names before landing on it.
    /// With a confirm button (the profile popup) the popup validates and saves the name itself,
    /// raises OnNameUpdateConfirmed and closes; without one (the welcome scene) its owner does.
    /// </summary>
    public class EditNamePopup : MonoBehaviour
    {
        /// <summary>
        /// Listeners receive four strings. OnProfileUpdateSuccess passes surname second and
        /// nickname third, which differs from the on-screen field order.
        /// </summary>
        [System.Serializable]
        public class NameUpdateEvent : UnityEvent<string, string, string, string> { }

        [Header("Input Fields")]
        [SerializeField] private TMP_InputField firstNameInput;
        [SerializeField] private TMP_InputField nicknameInput;
        [SerializeField] private TMP_InputField surnameInput;

        [Header("Random Name Buttons")]
        [SerializeField] private Button randomFirstNameButton;
        [SerializeField] private Button randomNicknameButton;
        [SerializeField] private Button randomSurnameButton;

        /// <summary>
        /// Every one of these may be left empty, since each use checks for null. Without
        /// confirmButton, nothing in this class saves the name. Without errorText, non-empty errors
        /// go to the warning log instead of the screen.
        /// </summary>
        [Header("Popup Buttons (optional)")]
        [SerializeField] private Button confirmButton;
        [SerializeField] private Button cancelButton;
        [SerializeField] private TextMeshProUGUI errorText;

        /// <summary>
        /// Gives the minimum roll time and the wait between shown names, both in seconds. With 0.6
        /// and 0.05, elapsed steps 0, 0.05 … 0.55 before the loop can stop, so the field changes
        /// about 12 times when the server answers in time, and more when it is slower.
        /// </summary>
        [Header("Random Name Animation")]
        [SerializeField] private float rollDuration = 0.6f;
        [SerializeField] private float rollStepInterval = 0.05f;

        [Header("API Configuration")]
        [SerializeField] private APIConfig apiConfig;

        /// <summary>(firstName, surname, nickname, displayName) once the name is saved.</summary>
        public NameUpdateEvent OnNameUpdateConfirmed = new NameUpdateEvent();
        /// <summary>
        /// Raised only by the cancel button, just before the popup destroys itself.
        /// </summary>
        public UnityEvent OnNameUpdateCancelled = new UnityEvent();

        /// <summary>True while a random name is being fetched and rolled into a field.</summary>
        public bool IsAnimating { get; private set; }

        /// <summary>
        /// Set on the dice press for that field and never cleared in this class, so they stay true
        /// even if the player then types over the rolled name.
        /// </summary>
        public bool UsedRandomFirstName { get; private set; }
        public bool UsedRandomNickname { get; private set; }
        public bool UsedRandomSurname { get; private set; }
        public bool UsedAnyRandomName => UsedRandomFirstName || UsedRandomNickname || UsedRandomSurname;
        /// <summary>
        /// Counts every accepted press, so three presses on one field count as 3. Presses ignored
        /// during a roll or a save, or on a field with no input, are not counted.
        /// </summary>
        public int RandomNameButtonsUsedCount { get; private set; }

        /// <summary>
        /// Null when no APIConfig was found. Rolls then use only local names, and confirm stops
        /// with the "can't save" error.
        /// </summary>
        private AvatarAPIClient avatarAPI;
        /// <summary>
        /// True from the UpdateProfile call until a success or refusal event clears it.
        /// </summary>
        private bool isSaving;
        /// <summary>
        /// These hold exactly what was sent with UpdateProfile. The success handler reports and
        /// stores these values, not the arguments the server echoes back.
        /// </summary>
        private string pendingFirstName;
        private string pendingSurname;
        private string pendingNickname;
        private string pendingDisplayName;

        private enum NameField { FirstName, Nickname, Surname }

        private void Awake()
        {
            if (apiConfig == null)
            {
                // Resources.Load gives null when no APIConfig asset exists under a Resources
                // folder, which leads to the else branch below.
                apiConfig = Resources.Load<APIConfig>("APIConfig");
            }

            if (apiConfig != null)
            {
                avatarAPI = new AvatarAPIClient(apiConfig);
                // Only the first of the three stored auth values is used, as the user token. The
                // other two are discarded.
                var (userToken, _, _) = SecureStorage.LoadAuthTokens();
                avatarAPI.UserToken = userToken;
            }
            else
            {
                Log.W("[EditNamePopup] APIConfig not found - random names are local and names are not saved to the server");
            }
        }

        private void Start()
        {
            // The profile popup opens on the player's current names; empty fields stay empty.
            UserData data = PlayerDataManager.Instance?.CurrentPlayerData;
            if (data != null)
            {
                // Each field is filled only when it is still empty, so text set before Start (in
                // the Inspector or by the owner) is kept.
                Prefill(firstNameInput, data.first_name);
                Prefill(nicknameInput, data.nickname);
                Prefill(surnameInput, data.surname);
            }

            if (errorText != null)
            {
                errorText.text = "";
            }
        }

        private void OnEnable()
        {
            if (randomFirstNameButton != null) randomFirstNameButton.onClick.AddListener(OnRandomFirstNamePressed);
            if (randomNicknameButton != null) randomNicknameButton.onClick.AddListener(OnRandomNicknamePressed);
            if (randomSurnameButton != null) randomSurnameButton.onClick.AddListener(OnRandomSurnamePressed);
            if (confirmButton != null) confirmButton.onClick.AddListener(OnConfirmPressed);
            if (cancelButton != null) cancelButton.onClick.AddListener(OnCancelPressed);

            // Awake runs before the first OnEnable, so avatarAPI already exists here whenever a
            // config was found. Adding the listeners here and removing them in OnDisable keeps
            // repeated enables from stacking duplicates.
            if (avatarAPI != null)
            {
                avatarAPI.OnUpdateProfileSuccess.AddListener(OnProfileUpdateSuccess);
                // A failed update, a taken display name and a rejected name all go to one handler,
                // which clears isSaving and shows the server's message.
                avatarAPI.OnUpdateProfileFailed.AddListener(OnSaveRefused);
                avatarAPI.OnDisplayNameTaken.AddListener(OnSaveRefused);
                avatarAPI.OnNameRejected.AddListener(OnSaveRefused);
            }
        }

        private void OnDisable()
        {
            if (randomFirstNameButton != null) randomFirstNameButton.onClick.RemoveListener(OnRandomFirstNamePressed);
            if (randomNicknameButton != null) randomNicknameButton.onClick.RemoveListener(OnRandomNicknamePressed);
            if (randomSurnameButton != null) randomSurnameButton.onClick.RemoveListener(OnRandomSurnamePressed);
            if (confirmButton != null) confirmButton.onClick.RemoveListener(OnConfirmPressed);
            if (cancelButton != null) cancelButton.onClick.RemoveListener(OnCancelPressed);

            if (avatarAPI != null)
            {
                avatarAPI.OnUpdateProfileSuccess.RemoveListener(OnProfileUpdateSuccess);
                avatarAPI.OnUpdateProfileFailed.RemoveListener(OnSaveRefused);
                avatarAPI.OnDisplayNameTaken.RemoveListener(OnSaveRefused);
                avatarAPI.OnNameRejected.RemoveListener(OnSaveRefused);
            }

            // A roll cut short by disabling never finishes, so the flag is cleared here.
            IsAnimating = false;
        }

        /// <summary>
        /// Writes only into an assigned, empty field and only a non-empty value, so a null or empty
        /// stored name leaves the field blank.
        /// </summary>
        private static void Prefill(TMP_InputField field, string value)
        {
            if (field != null && string.IsNullOrEmpty(field.text) && !string.IsNullOrEmpty(value))
            {
                field.text = value;
            }
        }

        // ============================================================
        // RANDOM NAMES
        // ============================================================

        private void OnRandomFirstNamePressed() => RollRandomName(NameField.FirstName);
        private void OnRandomNicknamePressed() => RollRandomName(NameField.Nickname);
        private void OnRandomSurnamePressed() => RollRandomName(NameField.Surname);

        private void RollRandomName(NameField field)
        {
            // One roll at a time: the server answer does not say which field it was for.
            if (IsAnimating || isSaving)
            {
                return;
            }

            TMP_InputField input = GetInput(field);
            if (input == null)
            {
                return;
            }

            // Counted before the roll starts, so a press whose server request fails and ends on a
            // local name still counts as a random-name use.
            RandomNameButtonsUsedCount++;
            switch (field)
            {
                case NameField.FirstName: UsedRandomFirstName = true; break;
                case NameField.Nickname: UsedRandomNickname = true; break;
                case NameField.Surname: UsedRandomSurname = true; break;
            }

            // The coroutine runs on this MonoBehaviour, so it stops when the popup is destroyed by
            // Close.
            StartCoroutine(RollRandomNameRoutine(field, input));
        }

        private IEnumerator RollRandomNameRoutine(NameField field, TMP_InputField input)
        {
            IsAnimating = true;

            string result = null;
            bool answered = false;
            // Both lambdas capture the coroutine's locals, and the loop below reads them on every
            // step. A failure sets only answered, which ends the wait and leaves result null for
            // the local fallback.
            UnityAction<string> onReceived = name => { result = name; answered = true; };
            UnityAction<string> onFailed = message => { answered = true; };

            if (avatarAPI != null)
            {
                avatarAPI.OnRandomNameReceived.AddListener(onReceived);
                avatarAPI.OnRandomNameFailed.AddListener(onFailed);
                // Asks with the server's type key. The answer arrives through OnRandomNameReceived
                // or OnRandomNameFailed, subscribed just above.
                avatarAPI.GetRandomName(GetServerNameType(field));
            }
            else
            {
                // With no client there is nothing to wait for, so only rollDuration decides how
                // long the roll lasts.
                answered = true;
            }

            // Roll for at least rollDuration and until the server has answered.
            float elapsed = 0f;
            // Example: if the server answers after 1.0 s, elapsed passes 0.6 first, but the loop
            // keeps picking local names until the step after the answer. Only then does it land on
            // the server name.
            while (elapsed < rollDuration || !answered)
            {
                input.text = PickLocalName(field);
                yield return new WaitForSeconds(rollStepInterval);
                elapsed += rollStepInterval;
            }

            // The listeners are removed before the final write, so a later answer meant for
            // another roll cannot change result here.
            if (avatarAPI != null)
            {
                avatarAPI.OnRandomNameReceived.RemoveListener(onReceived);
                avatarAPI.OnRandomNameFailed.RemoveListener(onFailed);
            }

            // A null or empty server name, a failure, or no client at all each end on one more
            // local pick.
            input.text = string.IsNullOrEmpty(result) ? PickLocalName(field) : result;
            IsAnimating = false;
        }

        /// <summary>
        /// Maps each field to the type key sent to the server. Surname is reached through default.
        /// </summary>
        private static string GetServerNameType(NameField field)
        {
            switch (field)
            {
                case NameField.FirstName: return "first_name";
                case NameField.Nickname: return "nickname";
                default: return "surname";
            }
        }

        private static string PickLocalName(NameField field)
        {
            switch (field)
            {
                case NameField.FirstName: return RandomNameGenerator.GetRandomFirstName();
                case NameField.Nickname: return RandomNameGenerator.GetRandomNickname();
                default: return RandomNameGenerator.GetRandomSurname();
            }
        }

        /// <summary>
        /// Surname is the default case, matching the other two switches.
        /// </summary>
        private TMP_InputField GetInput(NameField field)
        {
            switch (field)
            {
                case NameField.FirstName: return firstNameInput;
                case NameField.Nickname: return nicknameInput;
                default: return surnameInput;
            }
        }

        // ============================================================
        // CONFIRM / CANCEL (profile popup)
        // ============================================================

        private void OnConfirmPressed()
        {
            // Ignored while a roll is still writing into a field or while a save is in flight, so
            // the saved names are the ones the player sees.
            if (IsAnimating || isSaving)
            {
                return;
            }

            // An unassigned input counts as an empty name, so the check below rejects the confirm.
            string firstName = firstNameInput != null ? firstNameInput.text.Trim() : "";
            string nickname = nicknameInput != null ? nicknameInput.text.Trim() : "";
            string surname = surnameInput != null ? surnameInput.text.Trim() : "";

            if (string.IsNullOrEmpty(firstName) || string.IsNullOrEmpty(nickname) || string.IsNullOrEmpty(surname))
            {
                ShowError("Please fill in all three names.");
                return;
            }

            // The checks short-circuit, so error holds the message for the first name that fails.
            // Every name is non-empty by this point, so it will be the profanity message.
            if (!ProfanityFilter.ValidateName(firstName, out string error) ||
                !ProfanityFilter.ValidateName(nickname, out error) ||
                !ProfanityFilter.ValidateName(surname, out error))
            {
                ShowError(error);
                return;
            }

            // Checking the three names joined also catches a blocked stem split across two fields.
            // ContainsProfanity also matches against the text with its spaces removed.
            if (ProfanityFilter.ContainsProfanity($"{firstName} {nickname} {surname}"))
            {
                ShowError("That name isn't allowed. Please choose another.");
                return;
            }

            // The pending values are set before the client check, but without a client nothing is
            // sent and they are only overwritten by the next confirm.
            pendingFirstName = firstName;
            pendingNickname = nickname;
            pendingSurname = surname;
            // For example, Frankie, Lucky and Romano give Frankie "Lucky" Romano.
            pendingDisplayName = RandomNameGenerator.FormatDisplayName(firstName, nickname, surname);

            if (avatarAPI == null)
            {
                ShowError("Can't save your name right now. Please try again later.");
                return;
            }

            // isSaving is set before the call, so a reply raised during UpdateProfile clears it
            // instead of leaving it stuck at true.
            isSaving = true;
            // Clears any earlier message. ShowError logs nothing for an empty string when there is
            // no errorText.
            ShowError("");
            avatarAPI.UpdateProfile(pendingFirstName, pendingSurname, pendingNickname, pendingDisplayName);
        }

        /// <summary>
        /// The four arguments from the server are not used. The pending values from
        /// OnConfirmPressed are stored and reported instead.
        /// </summary>
        private void OnProfileUpdateSuccess(string firstName, string surname, string nickname, string displayName)
        {
            isSaving = false;
            PlayerDataManager.Instance?.UpdateNameData(pendingFirstName, pendingSurname, pendingNickname, pendingDisplayName);
            OnNameUpdateConfirmed?.Invoke(pendingFirstName, pendingSurname, pendingNickname, pendingDisplayName);
            // Destroying the popup runs OnDisable, which removes the button and API listeners.
            Close();
        }

        /// <summary>
        /// A taken, rejected or failed save keeps the popup open with the reason shown.
        /// </summary>
        private void OnSaveRefused(string message)
        {
            isSaving = false;
            ShowError(string.IsNullOrEmpty(message) ? "Couldn't save your name. Please try again." : message);
        }

        /// <summary>
        /// Only a save blocks cancel. Cancelling during a roll destroys the popup, which ends the
        /// roll coroutine.
        /// </summary>
        private void OnCancelPressed()
        {
            if (isSaving)
            {
                return;
            }

            OnNameUpdateCancelled?.Invoke();
            Close();
        }

        /// <summary>
        /// An empty message clears the on-screen text. With no errorText, only non-empty messages
        /// are logged.
        /// </summary>
        private void ShowError(string message)
        {
            if (errorText != null)
            {
                errorText.text = message;
            }
            else if (!string.IsNullOrEmpty(message))
            {
                Log.W($"[EditNamePopup] {message}");
            }
        }

        /// <summary>
        /// Destroy takes effect at the end of the current frame, so code that runs after Close in
        /// the same handler still sees the popup.
        /// </summary>
        private void Close()
        {
            Destroy(gameObject);
        }
    }
}
