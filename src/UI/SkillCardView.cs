/*
 * Binds one prefab skill card to a skill definition and the player's progression, and keeps its
 * labels, level ring and buttons in step with that progression. Initialize finds the card's child
 * widgets by path and wires the add, remove and reset buttons to the progression. It also adds a
 * details badge and subscribes to rank-change and reset events. Each event, and each re-enable of
 * a bound card, calls Refresh, which recomputes every shown value from the progression. Initialize
 * must run before the card shows anything, and it can run again to rebind a reused card to another
 * skill.
 */
using System.Globalization;
using CharacterProgressionMod.Core;
using CharacterProgressionMod.Skills;
using UnityEngine;
using UnityEngine.UI;

namespace CharacterProgressionMod.UI
{
    internal sealed class SkillCardView : MonoBehaviour
    {
        /// <summary>
        /// Drawn on first use by GetDetailsButtonSprite and then shared by every card.
        /// </summary>
        private static Sprite _detailsButtonSprite;

        private SkillDefinition _definition;
        private PlayerSkillProgression _progression;
        private Text _nameText, _nameShadow, _bonusText, _bonusShadow, _description;
        private Text _levelText, _levelShadow, _maxLevelText, _maxLabelText;
        private Text _totalBonusText, _totalBonusShadow;
        private Image _icon, _levelFill;
        private Button _addButton, _removeButton, _resetButton;
        private CanvasGroup _addGroup, _removeGroup, _resetGroup;
        private GameObject _resetText;

        /// <summary>
        /// True only after Initialize has stored both a definition and a progression; OnEnable and
        /// Matches depend on it.
        /// </summary>
        public bool IsInitialized => _definition != null && _progression != null;
        /// <summary>
        /// Compares skills by Id, so another definition instance for the same skill still matches;
        /// an unbound card or a null argument gives false.
        /// </summary>
        public bool Matches(SkillDefinition definition) =>
            IsInitialized && definition != null && _definition.Id == definition.Id;

        public void Initialize(SkillDefinition definition, PlayerSkillProgression progression)
        {
            // A reused card first leaves the previous progression's events, as it does on destroy.
            OnDestroy();
            _definition = definition;
            _progression = progression;
            // Paths are relative to the card's own transform and follow the prefab hierarchy; each
            // shadow text sits under its main text, and SetText keeps the two equal.
            _nameText = Find<Text>("Skill Name"); _nameShadow = Find<Text>("Skill Name/Skill Name Shadow");
            _bonusText = Find<Text>("Bonus Text"); _bonusShadow = Find<Text>("Bonus Text/Bonus Text Shadow");
            _description = Find<Text>("Description");
            _levelText = Find<Text>("Skill Level"); _levelShadow = Find<Text>("Skill Level/Skill Level Shadow");
            _maxLevelText = Find<Text>("Skill Level Ring/Skill Level Max");
            _maxLabelText = Find<Text>("Skill Level Ring/Skill Level Max/Skill Level Max Text");
            _totalBonusText = Find<Text>("Total Bonus"); _totalBonusShadow = Find<Text>("Total Bonus/Total Bonus Shadow");
            _icon = Find<Image>("Skill Icon"); _levelFill = Find<Image>("Skill Level Ring/Skill Level Fill Slider");
            _addButton = Find<Button>("Add Skill Point (Mask)/Add Skill Point");
            _removeButton = Find<Button>("Remove Skill Point (Mask)/Remove Skill Point");
            _resetButton = Find<Button>("Reset Skill Point (Mask)/Reset Skill Point");
            _addGroup = _addButton.GetComponent<CanvasGroup>();
            _removeGroup = _removeButton.GetComponent<CanvasGroup>();
            _resetGroup = _resetButton.GetComponent<CanvasGroup>();
            // The reset label is optional: if the child is missing, the field stays null and
            // Refresh skips it.
            _resetText = transform.Find("Reset Skill Point (Mask)/Reset Text")?.gameObject;

            // Clearing first keeps a rebound card from firing clicks for both the old and the new
            // skill.
            _addButton.onClick.RemoveAllListeners();
            _removeButton.onClick.RemoveAllListeners();
            _resetButton.onClick.RemoveAllListeners();
            // Holding either Shift key asks for ten ranks per click instead of one; the lambdas
            // read the fields at click time, so they follow a later rebind.
            _addButton.onClick.AddListener(() => _progression.TryAddRanks(_definition.Id, IsShiftPressed() ? 10 : 1));
            _removeButton.onClick.AddListener(() => _progression.TryRemoveRanks(_definition.Id, IsShiftPressed() ? 10 : 1));
            _resetButton.onClick.AddListener(() => _progression.ResetRank(_definition.Id));
            _icon.sprite = SkillIconProvider.Load(_definition.IconName);
            _description.gameObject.SetActive(false);
            // The total-bonus heading and the max caption don't depend on rank, so they are set
            // once here and not in Refresh.
            SetText(_totalBonusText, _totalBonusShadow, Localize("$ls_total_bonus"));
            _maxLabelText.text = Localize("$ls_max");
            CreateDetailsButton();

            // These handlers are removed in OnDestroy and before a reused card binds again. Without
            // that, a destroyed card would remain in the progression's event lists.
            _progression.RankChanged += OnRankChanged;
            _progression.SkillsReset += Refresh;
            // Fills the card at once so it is correct before any event arrives.
            Refresh();
        }

        /// <summary>
        /// A bound card that becomes visible again redraws from the current state.
        /// </summary>
        private void OnEnable() { if (IsInitialized) Refresh(); }
        private void OnDestroy()
        {
            // A card that was never initialized has nothing subscribed.
            if (_progression == null) return;
            _progression.RankChanged -= OnRankChanged;
            _progression.SkillsReset -= Refresh;
        }
        private void OnRankChanged(SkillId id, int oldRank, int newRank) => Refresh();

        public void Refresh()
        {
            if (_progression == null || _definition == null) return;
            int rank = _progression.GetRank(_definition.Id);
            string name = Localize(_definition.NameToken);
            // The invariant culture with "0.##" drops trailing zeros and keeps at most two
            // decimals: 2.5 shows as 2.5, 3.0 as 3 and 1.234 as 1.23.
            string bonus = _progression.GetBonus(_definition.Id).ToString("0.##",
                CultureInfo.InvariantCulture);
            // Rare skills show the unlocked text once they have any rank and their point cost
            // before that; other skills show the bonus with a plus sign and the unit, so a bonus
            // of 2.5 with unit % reads +2.5%.
            string bonusText = _definition.Category == SkillCategory.Rare
                ? rank > 0 ? Localize("$ls_unlocked")
                    : string.Format(Localize("$ls_cost_points"), _definition.PointCost)
                : "+" + bonus + _definition.Unit;

            SetText(_nameText, _nameShadow, name);
            SetText(_bonusText, _bonusShadow, bonusText);
            SetText(_levelText, _levelShadow,
                rank.ToString(CultureInfo.InvariantCulture));
            _maxLevelText.text = _definition.MaxRank.ToString(CultureInfo.InvariantCulture);
            // The fill starts at 0.1245 and spans 0.75 more across the ranks: rank 0 gives 0.1245,
            // rank 5 of 10 gives 0.4995 and the max rank gives 0.8745. MaxRank must be above zero
            // for a finite fill.
            _levelFill.fillAmount = 0.1245f + rank / (float)_definition.MaxRank * 0.75f;

            // Adding needs free points at least equal to the skill's cost and a rank below
            // MaxRank; remove and reset only need a rank above zero.
            bool canAfford = _progression.GetAvailablePoints() >= _definition.PointCost;
            Toggle(_addGroup, rank < _definition.MaxRank && canAfford);
            Toggle(_removeGroup, rank > 0);
            Toggle(_resetGroup, rank > 0);
            if (_resetText != null) _resetText.SetActive(rank > 0);
        }

        private void CreateDetailsButton()
        {
            // A reused card keeps its badge and only binds it to the new definition.
            Transform existing = transform.Find("Skill Details Button");
            if (existing != null) { existing.GetComponent<SkillDetailsHover>().Initialize(_definition); return; }
            // A new badge is placed on the card's layer so that it renders with the rest of the
            // card.
            GameObject buttonObject = new GameObject("Skill Details Button", typeof(RectTransform),
                typeof(CanvasRenderer), typeof(Image))
            {
                layer = gameObject.layer,
            };
            // Passing false keeps the local layout values set below instead of preserving a world
            // position.
            buttonObject.transform.SetParent(transform, false);
            RectTransform rect = buttonObject.GetComponent<RectTransform>();
            // Pins a 24 by 24 badge to the card's top-right corner, inset 5 units on each axis.
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-5f, -5f);
            rect.sizeDelta = new Vector2(24f, 24f);

            Image image = buttonObject.GetComponent<Image>();
            image.sprite = GetDetailsButtonSprite();
            image.color = Color.white;
            image.preserveAspect = true;
            // The info mark is made of two small rectangles over the round sprite: a dot 5.2 units
            // above the centre and a taller stem 2.1 units below it.
            Color markColor = new Color(0.96f, 0.84f, 0.57f, 1f);
            CreateInfoMarkPart(buttonObject.transform, "Info Dot", new Vector2(3.2f, 3.2f),
                new Vector2(0f, 5.2f), markColor);
            CreateInfoMarkPart(buttonObject.transform, "Info Stem", new Vector2(3.2f, 8.5f),
                new Vector2(0f, -2.1f), markColor);
            // The hover handler goes on the badge itself, whose Image receives the pointer events.
            buttonObject.AddComponent<SkillDetailsHover>().Initialize(_definition);
        }

        private static void CreateInfoMarkPart(Transform parent, string name, Vector2 size,
            Vector2 position, Color color)
        {
            GameObject markPart = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer),
                typeof(Image))
            {
                layer = parent.gameObject.layer,
            };
            markPart.transform.SetParent(parent, false);
            RectTransform rect = markPart.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            Image image = markPart.GetComponent<Image>();
            image.color = color;
            // Mark parts ignore raycasts, so pointer events fall through to the badge image and
            // its hover handler.
            image.raycastTarget = false;
        }

        private static Sprite GetDetailsButtonSprite()
        {
            if (_detailsButtonSprite != null) return _detailsButtonSprite;
            const int size = 48;
            // HideAndDontSave keeps the texture out of scene saves and asset unloads, so the
            // cached sprite stays valid across scenes.
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "SharingXP Details Button",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            Color[] pixels = new Color[size * size];
            Vector2 center = new Vector2(size * 0.5f, size * 0.5f);
            // Radius 23 for a 48-pixel texture. Alpha fades across the last pixel: a pixel centre
            // 23.5 from the middle gets 0.25, and beyond 23.75 the pixel keeps the array's default
            // clear color. Pixels 20 or more from the middle take the border color, giving a ring
            // about three pixels wide.
            float radius = size * 0.5f - 1f;
            Color background = new Color(0.045f, 0.055f, 0.06f, 0.96f);
            Color border = new Color(0.79f, 0.63f, 0.34f, 1f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center);
                    float alpha = Mathf.Clamp01(radius + 0.75f - distance);
                    if (alpha <= 0f) continue;
                    Color color = distance >= radius - 3f ? border : background;
                    color.a *= alpha;
                    pixels[y * size + x] = color;
                }
            }

            texture.SetPixels(pixels);
            // No mipmaps, and the CPU-side copy is released, so the pixels can't be read back
            // afterwards.
            texture.Apply(false, true);
            // Pixels per unit equals the size, so the sprite is one unit across.
            _detailsButtonSprite = Sprite.Create(texture, new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f), size);
            _detailsButtonSprite.name = "SharingXP Details Button Sprite";
            _detailsButtonSprite.hideFlags = HideFlags.HideAndDontSave;
            return _detailsButtonSprite;
        }

        private T Find<T>(string path) where T : Component => transform.Find(path).GetComponent<T>();
        private static void SetText(Text text, Text shadow, string value)
        { text.text = value; shadow.text = value; }
        private static void Toggle(CanvasGroup group, bool visible)
        {
            if (group == null) return;
            // A disabled control stays visible at 20% opacity but takes no input and blocks no
            // raycasts; a null group is ignored.
            group.alpha = visible ? 1f : .2f;
            group.interactable = visible;
            group.blocksRaycasts = visible;
        }
        private static string Localize(string token) => LocalizationSetup.Translate(token);
        private static bool IsShiftPressed() =>
            Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    }
}
