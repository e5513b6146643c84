/*
 * Drives the skills menu as a player would, through console commands run on the host, key presses
 * and direct button invocations, and reads the results back from the menu's Text labels,
 * CanvasGroups and the cursor state. The first test walks one menu session from opening through
 * spending, refunding, hovering details, closing, input blocking and the player's destruction, so
 * each step starts from the state the step before left behind. The second test checks where combat
 * and level-up effect objects appear. Press, Text and Click find menu parts by transform path.
 */
using System.Linq;
using CharacterProgressionMod.Core;
using CharacterProgressionMod.Example;
using CharacterProgressionMod.Skills;
using CharacterProgressionMod.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace CharacterProgressionMod.Tests
{
    public class MenuTests
    {
        [Fact]
        public void SkillsMenuSpendsRefundsAndShowsDetails()
        {
            // The first host exists only to save Mining as disabled; keepConfig: true stops the
            // second start from deleting that config, so this menu is built without Mining.
            using (Plugin.Start()) PluginRuntime.Config.SkillTunings[SkillId.Mining].Enabled.Value = false;
            using var host = Plugin.Start(keepConfig: true);
            // Level 13 is what yields the 13 skill points read from the header below.
            host.Run("set_level me 13");
            Transform menu = ProgressionUiController.Instance.transform.Find("Skills Menu");
            Assert.False(menu.gameObject.activeSelf);
            Press(host, PluginRuntime.Config.SkillsMenuKey.Value);
            Assert.True(menu.gameObject.activeSelf);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            Assert.Equal("Level 13", Text(menu, "Header/Level"));
            int next = host.LocalPlayer.GetComponent<PlayerLevelProgression>().GetExperienceForNextLevel();
            Assert.Equal("0 / " + next, Text(menu, "Header/Experience"));
            Assert.Equal("Skill points: 13", Text(menu, "Header/Points"));

            // One card per enabled skill, under its category.
            Assert.Equal(SkillCatalog.Definitions.Count - 1, menu.GetComponentsInChildren<SkillCardView>(true).Length);
            Assert.NotNull(menu.Find("Offensive/Skill Card Woodcutting"));
            Assert.Null(menu.Find("Offensive/Skill Card Mining"));
            Transform vitality = menu.Find("Core/Skill Card Vitality");
            Transform regen = menu.Find("Core/Skill Card HealthRegen");
            Assert.All(menu.GetComponentsInChildren<SkillCardView>(true), card => Assert.NotNull(card.transform.Find("Skill Icon").GetComponent<Image>().sprite));

            // Shift moves ten ranks, as far as the points go.
            Input.SetKey(KeyCode.LeftShift, true);
            // With 13 points, Vitality takes the full ten and leaves 3, so HealthRegen gets only 3
            // and the header falls to 0.
            Click(vitality, "Add Skill Point");
            Click(regen, "Add Skill Point");
            Input.SetKey(KeyCode.LeftShift, false);
            host.Tick();
            Assert.Equal("10", Text(vitality, "Skill Level"));
            Assert.Equal("3", Text(regen, "Skill Level"));
            Assert.Equal("Skill points: 0", Text(menu, "Header/Points"));

            // Points gained while the menu is open make an unranked skill's "+" usable at once.
            Transform endurance = menu.Find("Core/Skill Card Endurance");
            // The "+" button sits under a "(Mask)" parent; its CanvasGroup's interactable flag
            // shows whether a rank can be bought.
            CanvasGroup add = endurance.Find("Add Skill Point (Mask)/Add Skill Point").GetComponent<CanvasGroup>();
            Assert.False(add.interactable);
            // No tick runs between the level-up and the check, so the button has to update as soon
            // as the point arrives.
            host.Run("level_up me 1");
            Assert.True(add.interactable);
            Click(endurance, "Add Skill Point");
            Assert.Equal("1", Text(endurance, "Skill Level"));
            Assert.False(add.interactable);
            // Points now: 0 + 1 from the level-up − 1 for Endurance + 1 from this removal = 1; the
            // reset below refunds Vitality's remaining 9, giving 10.
            Click(vitality, "Remove Skill Point");
            Assert.Equal("9", Text(vitality, "Skill Level"));
            Click(vitality, "Reset Skill Point");
            host.Tick();
            Assert.Equal("0", Text(vitality, "Skill Level"));
            Assert.Equal("Skill points: 10", Text(menu, "Header/Points"));

            // Reset skills refunds only while refunds are allowed.
            PluginRuntime.Config.AllowSkillRefunds.Value = false;
            // With refunds off the button leaves ranks alone; once they are on, HealthRegen's 3
            // and Endurance's 1 come back: 10 + 3 + 1 = 14.
            Click(menu, "Header/Reset Skills");
            Assert.Equal("3", Text(regen, "Skill Level"));
            PluginRuntime.Config.AllowSkillRefunds.Value = true;
            Click(menu, "Header/Reset Skills");
            host.Tick();
            Assert.Equal("0", Text(regen, "Skill Level"));
            Assert.Equal("Skill points: 14", Text(menu, "Header/Points"));

            // The info badge shows the skill's details while hovered.
            var hover = vitality.Find("Skill Details Button").GetComponent<SkillDetailsHover>();
            // A null EventSystem is enough because the hover handlers are called directly.
            var pointer = new PointerEventData(null) { position = new Vector2(200f, 300f) };
            hover.OnPointerEnter(pointer);
            Assert.True(menu.Find("Details").gameObject.activeSelf);
            Assert.Equal("Health", Text(menu, "Details/Name"));
            Assert.Equal("Increases your maximum health.", Text(menu, "Details/Description"));
            Assert.Equal("+5 per rank", Text(menu, "Details/Bonus"));
            hover.OnPointerExit(pointer);
            Assert.False(menu.Find("Details").gameObject.activeSelf);

            // The close button and the key close it and capture the cursor again; at the max level the
            // header says so.
            Click(menu, "Header/Close");
            Assert.False(menu.gameObject.activeSelf);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);
            // At level 100 the header shows MAX LEVEL and no experience; the second press shows
            // that the key toggles the menu closed.
            host.Run("set_level me 100");
            Press(host, PluginRuntime.Config.SkillsMenuKey.Value);
            Assert.Equal("MAX LEVEL", Text(menu, "Header/Level"));
            Assert.Equal(string.Empty, Text(menu, "Header/Experience"));
            Press(host, PluginRuntime.Config.SkillsMenuKey.Value);
            Assert.False(menu.gameObject.activeSelf);

            // The key does nothing while the chat has the keyboard or the console is open.
            Chat chat = new GameObject("Chat").AddComponent<Chat>();
            chat.m_hasFocus = true;
            Press(host, PluginRuntime.Config.SkillsMenuKey.Value);
            Assert.False(menu.gameObject.activeSelf);
            chat.m_hasFocus = false;
            // This press opens the menu, so the press with the console visible would close it if
            // it were acted on.
            Press(host, PluginRuntime.Config.SkillsMenuKey.Value);
            Console.instance.m_visible = true;
            Press(host, PluginRuntime.Config.SkillsMenuKey.Value);
            Assert.True(menu.gameObject.activeSelf);

            // Gone with its player while open, the menu captures the cursor again.
            Object.Destroy(host.LocalPlayer.gameObject);
            host.Tick(2);
            Assert.Null(ProgressionUiController.Instance);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void CombatEffectsPlayForTheOwningLocalPlayer()
        {
            using var host = Plugin.Start();
            var skills = host.LocalPlayer.GetComponent<PlayerSkillProgression>();
            skills.RequestCombatEffect(Vector3.one, CombatEffectType.CriticalHit);
            Assert.NotNull(GameObject.Find("CriticalHit(Clone)"));
            host.Tick(250);
            Assert.Null(GameObject.Find("CriticalHit(Clone)"));

            // Requested by a peer that does not own the player, it is played on the owner's side.
            ZDOMan.s_sessionID = 2L;
            try { skills.RequestCombatEffect(Vector3.one, CombatEffectType.CriticalHit); }
            finally { ZDOMan.s_sessionID = 1L; }
            Assert.NotNull(GameObject.Find("CriticalHit(Clone)"));

            // The level-up effect is found under the player, not at the scene root like the
            // critical hit.
            host.LocalPlayer.GetComponent<PlayerLevelProgression>().AddExperience(100);
            Assert.True(host.LocalPlayer.transform.Find("LevelUp(Clone)").gameObject.activeSelf);
        }

        /// <summary>
        /// Holding the key for exactly one tick gives the plugin one frame of key-down, and
        /// releasing it makes the next Press a fresh press.
        /// </summary>
        private static void Press(Host host, KeyCode key)
        {
            Input.SetKey(key, true);
            host.Tick();
            Input.SetKey(key, false);
        }

        /// <summary>
        /// Find returns null on a wrong path, so a misspelt path fails with a
        /// NullReferenceException.
        /// </summary>
        private static string Text(Transform parent, string path) => parent.Find(path).GetComponent<Text>().text;

        /// <summary>
        /// Buttons are either direct children or wrapped in a "&lt;name&gt; (Mask)" parent;
        /// invoking onClick calls the listeners without any pointer handling or interactable check.
        /// </summary>
        private static void Click(Transform parent, string button) =>
            (parent.Find(button) ?? parent.Find(button + " (Mask)/" + button)).GetComponent<Button>().onClick.Invoke();
    }
}
