using System;
using System.Globalization;
using System.Linq;
using CharacterProgressionMod.Core;
using CharacterProgressionMod.Skills;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CharacterProgressionMod.UI
{
    /// <summary>
    /// The local player's skills menu and the shared skill details panel. No asset holds them, so
    /// both are built in code under this object's canvas. There is one instance at a time, and
    /// it also plays the combat effects that the player's skill progression requests.
    /// </summary>
    internal sealed class ProgressionUiController : MonoBehaviour
    {
        // Cards sit in rows of Columns cells; every cell is CardSize plus Spacing.
        private const int Columns = 9;
        private const float Spacing = 8f, Margin = 20f, HeaderHeight = 60f, TitleHeight = 30f;
        private static readonly Vector2 CardSize = new Vector2(190f, 112f);
        private static readonly Color PanelColor = new Color(0.07f, 0.06f, 0.05f, 0.94f);
        private static readonly Color CardColor = new Color(0.16f, 0.13f, 0.1f, 0.95f);
        private static readonly Color ButtonColor = new Color(0.35f, 0.27f, 0.16f, 1f);
        private static readonly Color Gold = new Color(0.96f, 0.84f, 0.57f, 1f);

        /// <summary>
        /// The game's own legacy font; without one a Text draws nothing. It is looked up once and
        /// left null when the game has not loaded it.
        /// </summary>
        private static Font _font;

        private Player _player;
        private PlayerSkillProgression _skills;
        private PlayerLevelProgression _levels;
        private GameObject _menu;
        private RectTransform _details;
        private Text _levelText, _experienceText, _pointsText;
        private Text _detailsName, _detailsDescription, _detailsBonus;
        private int _shownPoints = -1;
        private bool _inputBlocked;

        public static ProgressionUiController Instance { get; private set; }

        private void Awake() { Instance = this; }
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // A plain null check, so the handler is also removed when the player went first.
            if (_skills is not null) _skills.CombatEffectRequested -= SkillVisualEffects.Play;
            // Destroyed while open, the menu gives the game its input back.
            if (_inputBlocked) GUIManager.BlockInput(false);
        }

        public void Initialize(Player player)
        {
            _player = player;
            _skills = player != null ? player.GetComponent<PlayerSkillProgression>() : null;
            _levels = player != null ? player.GetComponent<PlayerLevelProgression>() : null;
            // Without the plugin's components on the player there is nothing to show.
            if (_skills == null || _levels == null)
            {
                Destroy(gameObject);
                return;
            }
            _skills.CombatEffectRequested += SkillVisualEffects.Play;
            if (_font == null)
                _font = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(font => font.name == "AveriaSerifLibre-Bold");

            // The canvas draws over the HUD and scales from a 1920x1080 layout.
            Canvas canvas = GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            CanvasScaler scaler = GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            RectTransform menu = CreateRect("Skills Menu", transform, Vector2.zero, Vector2.zero,
                typeof(CanvasRenderer), typeof(Image));
            menu.GetComponent<Image>().color = PanelColor;
            _menu = menu.gameObject;
            float width = Columns * (CardSize.x + Spacing) - Spacing;

            RectTransform header = CreateRect("Header", menu, new Vector2(Margin, Margin), new Vector2(width, HeaderHeight - Margin));
            _levelText = CreateText(header, "Level", string.Empty, 26, Vector2.zero, new Vector2(300f, 40f));
            _levelText.color = Gold;
            _experienceText = CreateText(header, "Experience", string.Empty, 20, new Vector2(310f, 0f), new Vector2(300f, 40f));
            _pointsText = CreateText(header, "Points", string.Empty, 20, new Vector2(620f, 0f), new Vector2(400f, 40f));
            CreateButton(header, "Reset Skills", Translate("$ls_reset_skills"), new Vector2(width - 400f, 2f),
                new Vector2(220f, 36f)).onClick.AddListener(() => _skills.ResetAll());
            CreateButton(header, "Close", Translate("$ls_close_menu"), new Vector2(width - 170f, 2f),
                new Vector2(170f, 36f)).onClick.AddListener(() => SetMenuVisible(false));

            // One section per category, in the enum's order, each holding its enabled skills in
            // the catalog's order. A category with no enabled skill gets no section.
            float y = Margin + HeaderHeight;
            foreach (SkillCategory category in (SkillCategory[])Enum.GetValues(typeof(SkillCategory)))
            {
                SkillDefinition[] definitions = SkillCatalog.Definitions
                    .Where(definition => definition.Category == category && definition.Enabled).ToArray();
                if (definitions.Length == 0) continue;
                int rows = (definitions.Length + Columns - 1) / Columns;
                RectTransform section = CreateRect(category.ToString(), menu, new Vector2(Margin, y),
                    new Vector2(width, TitleHeight + rows * (CardSize.y + Spacing)));
                CreateText(section, "Title", Translate("$ls_category_" + category.ToString().ToLowerInvariant()),
                    20, Vector2.zero, new Vector2(width, TitleHeight - 4f)).color = Gold;
                for (int i = 0; i < definitions.Length; i++)
                {
                    CreateCard(section, definitions[i], new Vector2(i % Columns * (CardSize.x + Spacing),
                        TitleHeight + i / Columns * (CardSize.y + Spacing)));
                }
                y += TitleHeight + rows * (CardSize.y + Spacing);
            }

            // The menu is centred on the screen and sized to what it holds.
            menu.anchorMin = menu.anchorMax = menu.pivot = new Vector2(0.5f, 0.5f);
            menu.anchoredPosition = Vector2.zero;
            menu.sizeDelta = new Vector2(width + 2f * Margin, y + Margin - Spacing);

            // The details panel comes last so that it draws over the cards. It takes no raycasts:
            // otherwise it would cover the badge under the pointer, which would then hide it.
            _details = CreateRect("Details", menu, Vector2.zero, new Vector2(320f, 190f), typeof(CanvasRenderer), typeof(Image));
            Image detailsBackground = _details.GetComponent<Image>();
            detailsBackground.color = new Color(0.04f, 0.04f, 0.04f, 0.96f);
            detailsBackground.raycastTarget = false;
            CreateText(_details, "Title", Translate("$ls_details"), 14, new Vector2(12f, 8f), new Vector2(296f, 20f)).color = Gold;
            _detailsName = CreateText(_details, "Name", string.Empty, 18, new Vector2(12f, 30f), new Vector2(296f, 24f));
            _detailsDescription = CreateText(_details, "Description", string.Empty, 14, new Vector2(12f, 58f), new Vector2(296f, 90f));
            _detailsDescription.alignment = TextAnchor.UpperLeft;
            _detailsBonus = CreateText(_details, "Bonus", string.Empty, 14, new Vector2(12f, 152f), new Vector2(296f, 30f));
            _detailsBonus.color = Gold;
            _details.gameObject.SetActive(false);
            _menu.SetActive(false);
        }

        private void Update()
        {
            // A dead or despawned player leaves this object behind. It removes itself so that the
            // next local player's Start can spawn a new one.
            if (_player == null)
            {
                Destroy(gameObject);
                return;
            }
            // The key is ignored while the chat, the console or another window has the keyboard.
            if (SkyWingsController.CanReadInput() && Input.GetKeyDown(PluginRuntime.Config?.SkillsMenuKey.Value ?? KeyCode.K))
                SetMenuVisible(!_menu.activeSelf);
            // The header is redrawn every frame while open, so it follows XP, level and rank
            // changes without subscribing to them; the cards follow the available points.
            if (_menu.activeSelf) RefreshHeader();
        }

        /// <summary>
        /// The canvas is a screen-space overlay, so a world position on it is a pixel position on
        /// the screen. The panel's pivot is its top-left corner, so it opens below and to the right
        /// of the pointer.
        /// </summary>
        public void ShowSkillDetails(SkillDefinition definition, Vector2 position)
        {
            if (definition == null || _details == null) return;
            _detailsName.text = Translate(definition.NameToken);
            _detailsDescription.text = Translate(definition.DescriptionToken);
            // Rare skills are bought once for their cost; every other skill gains its bonus per
            // rank, e.g. "+5% per rank".
            _detailsBonus.text = definition.Category == SkillCategory.Rare
                ? string.Format(Translate("$ls_rare_cost"), definition.PointCost)
                : string.Format(Translate("$ls_per_rank"),
                    definition.BonusPerRank.ToString("0.##", CultureInfo.InvariantCulture), definition.Unit);
            _details.position = new Vector3(position.x + 12f, position.y - 12f, 0f);
            _details.gameObject.SetActive(true);
        }

        public void HideSkillDetails()
        {
            if (_details != null) _details.gameObject.SetActive(false);
        }

        private void SetMenuVisible(bool visible)
        {
            // A panel opened by a click has no exit event to close it, so it is hidden on every
            // toggle.
            HideSkillDetails();
            _menu.SetActive(visible);
            // While open the cursor is free and the game takes no player or camera input.
            if (_inputBlocked != visible)
            {
                _inputBlocked = visible;
                GUIManager.BlockInput(visible);
            }
            if (visible) RefreshHeader();
        }

        private void RefreshHeader()
        {
            // At the table's max level the level reads "MAX LEVEL" and there is no XP to show.
            bool maxLevel = _levels.IsMaxLevel();
            _levelText.text = maxLevel ? Translate("$ls_max_level")
                : Translate("$ls_level") + " " + _levels.GetLevel().ToString(CultureInfo.InvariantCulture);
            _experienceText.text = maxLevel ? string.Empty : string.Format(CultureInfo.InvariantCulture,
                "{0} / {1}", _levels.GetExperience(), _levels.GetExperienceForNextLevel());
            int points = _skills.GetAvailablePoints();
            _pointsText.text = string.Format(Translate("$ls_remaining_points"), points);
            // A card decides its "+" from the available points, so XP or a command that changes
            // them redraws the cards.
            if (points == _shownPoints) return;
            _shownPoints = points;
            foreach (SkillCardView card in _menu.GetComponentsInChildren<SkillCardView>()) card.Refresh();
        }

        /// <summary>
        /// Builds a card with every child that SkillCardView.Initialize looks up by path, then
        /// binds the view. Positions are measured right and down from the card's top-left corner.
        /// </summary>
        private void CreateCard(Transform parent, SkillDefinition definition, Vector2 position)
        {
            RectTransform card = CreateRect("Skill Card " + definition.Id, parent, position, CardSize,
                typeof(CanvasRenderer), typeof(Image));
            card.GetComponent<Image>().color = CardColor;
            // Each shadow is a dark copy of its text, one unit lower and to the right.
            void Shadowed(string name, int size, Vector2 at, Vector2 area, TextAnchor anchor)
            {
                Text text = CreateText(card, name, string.Empty, size, at, area);
                Text shadow = CreateText(text.transform, name + " Shadow", string.Empty, size, Vector2.one, area);
                text.alignment = shadow.alignment = anchor;
                shadow.color = new Color(0f, 0f, 0f, 0.5f);
            }

            CreateRect("Skill Icon", card, new Vector2(8f, 8f), new Vector2(40f, 40f), typeof(CanvasRenderer), typeof(Image));
            Shadowed("Skill Name", 15, new Vector2(56f, 6f), new Vector2(100f, 22f), TextAnchor.MiddleLeft);
            Shadowed("Total Bonus", 11, new Vector2(56f, 28f), new Vector2(126f, 16f), TextAnchor.MiddleLeft);
            Shadowed("Bonus Text", 15, new Vector2(56f, 44f), new Vector2(126f, 20f), TextAnchor.MiddleLeft);
            // SkillCardView hides the description; the details panel shows it instead.
            CreateText(card, "Description", string.Empty, 12, new Vector2(8f, 8f), CardSize - new Vector2(16f, 16f));

            // The ring's fill runs around it as the rank grows; the rank sits in its middle and
            // "max" with the max rank below that.
            RectTransform ring = CreateRect("Skill Level Ring", card, new Vector2(8f, 56f), new Vector2(48f, 48f),
                typeof(CanvasRenderer), typeof(Image));
            ring.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            Image fill = CreateRect("Skill Level Fill Slider", ring, Vector2.zero, new Vector2(48f, 48f),
                typeof(CanvasRenderer), typeof(Image)).GetComponent<Image>();
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Radial360;
            fill.color = Gold;
            Text maxRank = CreateText(ring, "Skill Level Max", string.Empty, 9, new Vector2(24f, 32f), new Vector2(22f, 12f));
            CreateText(maxRank.transform, "Skill Level Max Text", string.Empty, 9, new Vector2(-22f, 0f), new Vector2(22f, 12f))
                .alignment = TextAnchor.MiddleRight;
            Shadowed("Skill Level", 18, new Vector2(8f, 60f), new Vector2(48f, 28f), TextAnchor.MiddleCenter);

            // Each button sits inside a "(Mask)" holder, the path that SkillCardView expects.
            string[] names = { "Remove Skill Point", "Add Skill Point", "Reset Skill Point" };
            string[] labels = { "-", "+", "R" };
            for (int i = 0; i < names.Length; i++)
            {
                RectTransform holder = CreateRect(names[i] + " (Mask)", card, new Vector2(96f + i * 30f, 80f), new Vector2(24f, 24f));
                CreateButton(holder, names[i], labels[i], Vector2.zero, new Vector2(24f, 24f));
            }
            card.gameObject.AddComponent<SkillCardView>().Initialize(definition, _skills);
        }

        private static Button CreateButton(Transform parent, string name, string label, Vector2 position, Vector2 size)
        {
            // The CanvasGroup lets SkillCardView dim a card button and stop its input.
            RectTransform rect = CreateRect(name, parent, position, size, typeof(CanvasRenderer), typeof(Image),
                typeof(Button), typeof(CanvasGroup));
            rect.GetComponent<Image>().color = ButtonColor;
            CreateText(rect, "Label", label, 16, Vector2.zero, size).alignment = TextAnchor.MiddleCenter;
            return rect.GetComponent<Button>();
        }

        private static Text CreateText(Transform parent, string name, string value, int size, Vector2 position, Vector2 area)
        {
            Text text = CreateRect(name, parent, position, area, typeof(CanvasRenderer), typeof(Text)).GetComponent<Text>();
            text.font = _font;
            text.fontSize = size;
            text.alignment = TextAnchor.MiddleLeft;
            text.color = Color.white;
            text.text = value;
            // Texts never take raycasts, so clicks and hovers reach the buttons and badges below.
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Every element is anchored at its parent's top-left corner; position is measured right
        /// and down from that corner.
        /// </summary>
        private static RectTransform CreateRect(string name, Transform parent, Vector2 position, Vector2 size,
            params Type[] components)
        {
            GameObject element = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            element.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)element.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(position.x, -position.y);
            rect.sizeDelta = size;
            return rect;
        }

        private static string Translate(string token) => LocalizationSetup.Translate(token);
    }
}
