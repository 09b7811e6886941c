/*
 * Fills up to four text labels with rich-text descriptions of pack contents and odds, built from
 * the static tables below each time the popup is enabled. Each pack's text lists its slots. A
 * holdall's first slot uses the Uncommon-or-better table and a briefcase's first slot the
 * Rare-or-better table, and the remaining slots use the standard roll. The tables only feed this
 * text; no rolling happens here. Close and backdrop taps destroy the popup.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Managers;

namespace LorlaVo.UI
{
    public class PackProbabilitiesPopupController : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private GameObject background;
        [SerializeField] private GameObject panel;
        [SerializeField] private Button closeButton;
        [SerializeField] private ScrollRect scrollRect;

        [Header("Content Container")]
        [SerializeField] private Transform contentContainer;

        [Header("Prefabs (Optional - for dynamic generation)")]
        [SerializeField] private GameObject sectionHeaderPrefab;
        [SerializeField] private GameObject probabilityRowPrefab;

        [Header("Static Text References (Alternative to prefabs)")]
        [SerializeField] private TMP_Text envelopeText;
        [SerializeField] private TMP_Text holdallText;
        [SerializeField] private TMP_Text briefcaseText;
        [SerializeField] private TMP_Text currencyBundleText;

        /// <summary>
        /// Odds for a slot with no guarantee, as fractions. The five entries sum to 1.0, and the
        /// 0.2 Currency Bundle share is split further by CurrencyBundles.
        /// </summary>
        private static readonly (string, float)[] StandardRoll = new[]
        {
            ("Common Item", 0.6f),
            ("Uncommon Item", 0.17f),
            ("Rare Item", 0.029f),
            ("Ultra Rare Item", 0.001f),
            ("Currency Bundle", 0.2f)
        };

        /// <summary>
        /// Odds for a holdall's first slot; 0.82 + 0.16 + 0.02 = 1.0, and Common is absent.
        /// </summary>
        private static readonly (string, float)[] GuaranteedUncommonPlus = new[]
        {
            ("Uncommon Item", 0.82f),
            ("Rare Item", 0.16f),
            ("Ultra Rare Item", 0.02f)
        };

        /// <summary>
        /// Odds for a briefcase's first slot; 0.9 + 0.1 = 1.0.
        /// </summary>
        private static readonly (string, float)[] GuaranteedRarePlus = new[]
        {
            ("Rare Item", 0.9f),
            ("Ultra Rare Item", 0.1f)
        };

        /// <summary>
        /// Each entry is name, chance within a rolled Currency Bundle, chip amount and Flash
        /// amount. The chances sum to 1.0, so on a standard slot Jackpot comes to 0.2 × 0.01 =
        /// 0.2%.
        /// </summary>
        private static readonly (string, float, int, int)[] CurrencyBundles = new[]
        {
            ("Small", 0.6f, 500, 50),
            ("Medium", 0.3f, 2000, 200),
            ("Large", 0.09f, 10000, 500),
            ("Jackpot", 0.01f, 50000, 2000)
        };

        void OnEnable()
        {
            if (closeButton != null)
            {
                closeButton.onClick.AddListener(OnCloseButtonPressed);
            }

            if (background != null)
            {
                // The backdrop is handled as in the pack panel: a Button is added when missing,
                // and OnDisable removes only the close listener.
                Button bgButton = background.GetComponent<Button>();
                if (bgButton == null)
                {
                    bgButton = background.AddComponent<Button>();
                }
                bgButton.onClick.AddListener(OnCloseButtonPressed);
            }

            // The text is rebuilt on every enable, and labels left unassigned are skipped.
            PopulateStaticContent();
        }

        void OnDisable()
        {
            if (closeButton != null)
            {
                closeButton.onClick.RemoveListener(OnCloseButtonPressed);
            }

            if (background != null)
            {
                Button bgButton = background.GetComponent<Button>();
                if (bgButton != null)
                {
                    bgButton.onClick.RemoveListener(OnCloseButtonPressed);
                }
            }
        }

        public void Show()
        {
            // Activating runs OnEnable, which wires the buttons and fills the text.
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        private void OnCloseButtonPressed()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk.ogg");
            }
            // Closing destroys the instance, so the pack panel creates a fresh one from its prefab
            // each time.
            Destroy(gameObject);
        }

        private void PopulateStaticContent()
        {
            if (envelopeText != null)
            {
                envelopeText.text = FormatEnvelopeProbabilities();
            }

            if (holdallText != null)
            {
                holdallText.text = FormatHoldallProbabilities();
            }

            if (briefcaseText != null)
            {
                briefcaseText.text = FormatBriefcaseProbabilities();
            }

            if (currencyBundleText != null)
            {
                currencyBundleText.text = FormatCurrencyBundleProbabilities();
            }
        }

        private string FormatEnvelopeProbabilities()
        {
            StringBuilder sb = new StringBuilder();
            // The header and price lines are literal strings, so they do not follow pack costs
            // read elsewhere.
            sb.AppendLine("<b>ENVELOPE</b> (1 Slot)");
            sb.AppendLine("<size=90%>400 Flash</size>");
            sb.AppendLine();
            sb.AppendLine("<u>Standard Roll:</u>");

            // Each row is indented two spaces and formatted by FormatPercent; for example, 0.17
            // becomes "17.0%".
            foreach (var (name, prob) in StandardRoll)
            {
                sb.AppendLine($"  {name}: {FormatPercent(prob)}");
            }

            return sb.ToString();
        }

        private string FormatHoldallProbabilities()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<b>HOLDALL</b> (2 Slots)");
            sb.AppendLine("<size=90%>1,200 Flash</size>");
            sb.AppendLine();

            sb.AppendLine("<u>Slot 1 - Guaranteed Uncommon+:</u>");
            foreach (var (name, prob) in GuaranteedUncommonPlus)
            {
                sb.AppendLine($"  {name}: {FormatPercent(prob)}");
            }

            sb.AppendLine();
            sb.AppendLine("<u>Slot 2 - Standard Roll:</u>");
            foreach (var (name, prob) in StandardRoll)
            {
                sb.AppendLine($"  {name}: {FormatPercent(prob)}");
            }

            return sb.ToString();
        }

        private string FormatBriefcaseProbabilities()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<b>BRIEFCASE</b> (3 Slots)");
            sb.AppendLine("<size=90%>3,000 Flash</size>");
            sb.AppendLine();

            sb.AppendLine("<u>Slot 1 - Guaranteed Rare+:</u>");
            foreach (var (name, prob) in GuaranteedRarePlus)
            {
                sb.AppendLine($"  {name}: {FormatPercent(prob)}");
            }

            sb.AppendLine();
            // A single list covers both slot 2 and slot 3.
            sb.AppendLine("<u>Slots 2-3 - Standard Roll:</u>");
            foreach (var (name, prob) in StandardRoll)
            {
                sb.AppendLine($"  {name}: {FormatPercent(prob)}");
            }

            return sb.ToString();
        }

        private string FormatCurrencyBundleProbabilities()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<b>CURRENCY BUNDLES</b>");
            sb.AppendLine("<size=90%>When Currency Bundle is rolled:</size>");
            sb.AppendLine();

            foreach (var (name, prob, chips, gems) in CurrencyBundles)
            {
                sb.AppendLine($"<u>{name}:</u> {FormatPercent(prob)}");
                // N0 formats with no decimals and the current culture's group separator; for
                // example, 50000 becomes "50,000" under an English culture.
                sb.AppendLine($"  {chips:N0} Chips + {gems:N0} Flash");
            }

            return sb.ToString();
        }

        private string FormatPercent(float prob)
        {
            // Values from 1% up get one decimal and smaller ones get two, so small odds stay
            // visible: 0.029 shows as "2.9%", 0.01 as "1.0%" and 0.001 as "0.10%".
            if (prob >= 0.01f)
            {
                return $"{(prob * 100f):F1}%";
            }
            else
            {
                return $"{(prob * 100f):F2}%";
            }
        }
    }
}
