/*
 * Registers the mod's English and Russian UI text with Jotunn and turns tokens into display
 * strings. Register has to run first: it stores a CustomLocalization in a static field and fills
 * it with the two key-to-text tables built by English and Russian. Translate reads that field.
 * Until Register has run, Translate falls back to Valheim's own Localization instance, and if that
 * is also absent it returns the token with its leading dollar signs removed. Both tables hold the
 * same keys, and several values are composite format strings whose placeholders the caller fills
 * in.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace CharacterProgressionMod.Core
{
    /// <summary>
    /// Явная локализация надстроек Character Progression Mod.
    /// Jotunn CustomLocalization добавляется к существующему английскому языку Valheim, не заменяя его.
    /// </summary>
    internal static class LocalizationSetup
    {
        /// <summary>
        /// Assigned only by Register and read by Translate. It stays null until Register runs, and
        /// that null is what sends Translate down its fallback paths.
        /// </summary>
        private static CustomLocalization _localization;

        /// <summary>
        /// Call this before any UI text is resolved through Translate, because the shared field is
        /// set only here. Each call builds fresh dictionaries from English and Russian and adds
        /// them to the CustomLocalization object returned by the manager. The order of the two
        /// AddTranslation calls does not matter, since each one files its table under its own
        /// language name.
        /// </summary>
        public static void Register()
        {
            // LocalizationManager.Instance is Jotunn's singleton manager. Keeping the returned
            // CustomLocalization in the static field is what lets Translate look tokens up later
            // without going back to the manager.
            _localization = LocalizationManager.Instance.GetLocalization();

            // AddTranslation takes the language name by ref, so the name must sit in a local
            // variable and cannot be passed as a literal. The string is the language name the
            // table is filed under.
            string english = "English";
            // English() is evaluated as an argument here. A duplicate key in its initializer would
            // therefore throw from inside Register, before the Russian table is added.
            _localization.AddTranslation(
                ref english,
                English());

            // Same pattern as the English registration: the ref parameter needs its own local, so
            // the English variable is not reused with a changed value.
            string russian = "Russian";
            // The Russian table uses the same keys as the English one, so each token has an entry
            // in both languages.
            _localization.AddTranslation(
                ref russian,
                Russian());
        }

        /// <summary>
        /// Resolves a token to display text by trying up to three sources in a fixed order. The
        /// first source that exists decides the result, and the later ones are not consulted even
        /// if the chosen source has no entry for the token.
        /// </summary>
        public static string Translate(string token)
        {
            // Normal path after Register: Jotunn's TryTranslate performs the lookup against the
            // tables registered above, and its result is returned as is.
            if (_localization != null)
                return _localization.TryTranslate(token);

            // Fallback for calls made before Register: Valheim's global Localization object
            // handles the token. The null check is there because that static instance may not
            // exist yet.
            if (Localization.instance != null)
                return Localization.instance.Localize(token);

            // Last resort when neither localization object is available: every leading dollar sign
            // is stripped and no lookup takes place, so the raw key is shown as is. For example,
            // "$ls_level" becomes "ls_level" and "$$ls_max" becomes "ls_max". A token without a
            // leading dollar sign comes back unchanged.
            return token.TrimStart('$');
        }

        /// <summary>
        /// Builds the English table. Keys carry no dollar prefix. Values containing {0} or {1} are
        /// composite format strings. For example, ls_per_rank with the arguments 5 and "%" gives
        /// "+5% per rank", and ls_cost_points with 3 gives "3 POINTS". Numbers written into the
        /// text, such as the ten-minute cooldown and the 20 fire damage, are plain literals here
        /// and change only when these strings are edited.
        /// </summary>
        private static Dictionary<string, string> English()
        {
            // A new dictionary is built on every call. The collection initializer calls Add for
            // each pair, so a repeated key throws ArgumentException when the method runs and does
            // not quietly overwrite the earlier entry.
            return new Dictionary<string, string>
            {
                { "ls_level", "Level" },
                { "ls_max_level", "MAX LEVEL" },
                { "ls_remaining_points", "Skill points: {0}" },
                { "ls_reset_skills", "Reset skills" },
                { "ls_close_menu", "Close menu" },
                { "ls_total_bonus", "Total bonus" },
                { "ls_max", "Max." },
                { "ls_details", "Details" },
                { "ls_unlocked", "UNLOCKED" },
                { "ls_cost_five_points", "5 POINTS" },
                { "ls_cost_points", "{0} POINTS" },
                { "ls_rare_cost", "Rare skill cost: {0} skill points. Maximum level: 1." },
                { "ls_second_life_triggered", "Second Life saved you! Cooldown: 10 minutes." },
                { "ls_sky_wings_takeoff", "Runic wings unfolded" },
                { "ls_sky_wings_landing", "Runic wings folded" },
                { "ls_sky_wings_no_stamina", "Not enough stamina to take flight" },
                { "ls_sky_wings_exhausted", "Your wings can no longer carry you" },
                { "ls_category_offensive", "Offensive" },
                { "ls_category_defensive", "Defensive" },
                { "ls_category_core", "Core" },
                { "ls_category_utility", "Utility" },
                { "ls_category_rare", "Rare" },
                { "ls_per_rank", "+{0}{1} per rank" },
                { "ls_skill_vitality", "Health" },
                { "ls_skill_vitality_description", "Increases your maximum health." },
                { "ls_skill_health_regen", "Health Regeneration" },
                { "ls_skill_health_regen_description", "Increases health regeneration from food and status effects." },
                { "ls_skill_endurance", "Stamina" },
                { "ls_skill_endurance_description", "Increases your maximum stamina." },
                { "ls_skill_stamina_regen", "Stamina Regeneration" },
                { "ls_skill_stamina_regen_description", "Increases stamina regeneration." },
                { "ls_skill_arcane_capacity", "Eitr" },
                { "ls_skill_arcane_capacity_description", "Increases your maximum Eitr." },
                { "ls_skill_eitr_regen", "Eitr Regeneration" },
                { "ls_skill_eitr_regen_description", "Increases Eitr regeneration. As in the original mod, half of the listed percentage is applied." },
                { "ls_skill_movement_speed", "Movement Speed" },
                { "ls_skill_movement_speed_description", "Increases jogging and running speed." },
                { "ls_skill_woodcutting", "Woodcutting" },
                { "ls_skill_woodcutting_description", "Increases chop damage dealt to trees and logs." },
                { "ls_skill_mining", "Mining" },
                { "ls_skill_mining_description", "Increases pickaxe damage dealt to mineable objects." },
                { "ls_skill_physical_damage", "Physical Damage" },
                { "ls_skill_physical_damage_description", "Increases blunt, slash and pierce damage dealt to enemies." },
                { "ls_skill_elemental_damage", "Elemental Damage" },
                { "ls_skill_elemental_damage_description", "Increases fire, frost, lightning, poison and spirit damage dealt to enemies." },
                { "ls_skill_critical_chance", "Critical Chance" },
                { "ls_skill_critical_chance_description", "Grants direct attacks a chance to become critical hits." },
                { "ls_skill_critical_damage", "Critical Damage" },
                { "ls_skill_critical_damage_description", "Sets the bonus damage multiplier applied when a critical hit occurs." },
                { "ls_skill_summon_damage", "Spirit Command" },
                { "ls_skill_summon_damage_description", "Increases damage dealt by creatures summoned or commanded by you, including compatible creatures from other mods." },
                { "ls_skill_physical_resistance", "Physical Resistance" },
                { "ls_skill_physical_resistance_description", "Reduces all incoming blunt, slash and pierce damage." },
                { "ls_skill_elemental_resistance", "Elemental Resistance" },
                { "ls_skill_elemental_resistance_description", "Reduces all incoming fire, frost, lightning, poison and spirit damage." },
                { "ls_skill_slash_resistance", "Slash Resistance" },
                { "ls_skill_slash_resistance_description", "Reduces incoming slash damage." },
                { "ls_skill_blunt_resistance", "Blunt Resistance" },
                { "ls_skill_blunt_resistance_description", "Reduces incoming blunt damage." },
                { "ls_skill_pierce_resistance", "Pierce Resistance" },
                { "ls_skill_pierce_resistance_description", "Reduces incoming pierce damage." },
                { "ls_skill_fire_resistance", "Fire Resistance" },
                { "ls_skill_fire_resistance_description", "Reduces incoming fire damage." },
                { "ls_skill_frost_resistance", "Frost Resistance" },
                { "ls_skill_frost_resistance_description", "Reduces incoming frost damage." },
                { "ls_skill_lightning_resistance", "Lightning Resistance" },
                { "ls_skill_lightning_resistance_description", "Reduces incoming lightning damage." },
                { "ls_skill_poison_resistance", "Poison Resistance" },
                { "ls_skill_poison_resistance_description", "Reduces incoming poison damage." },
                { "ls_skill_spirit_resistance", "Spirit Resistance" },
                { "ls_skill_spirit_resistance_description", "Reduces incoming spirit damage." },
                { "ls_skill_summon_health", "Spirit Ward" },
                { "ls_skill_summon_health_description", "Increases maximum health of creatures summoned or commanded by you." },
                { "ls_skill_weak_hit_immunity", "Unyielding Ward" },
                { "ls_skill_weak_hit_immunity_description", "Completely negates hostile monster attacks whose direct damage does not exceed the listed threshold. Players, environmental damage, damage over time and bosses are unaffected by default." },
                { "ls_skill_experience_gain", "Wisdom" },
                { "ls_skill_experience_gain_description", "Increases all experience earned by this progression system." },
                { "ls_skill_carry_weight", "Carry Weight" },
                { "ls_skill_carry_weight_description", "Increases your maximum carry weight." },
                { "ls_skill_trophy_find", "Trophy Hunter" },
                { "ls_skill_trophy_find_description", "Increases the drop chance of creature trophies. The bonus is applied to each creature's original trophy chance." },
                { "ls_skill_sky_wings", "Runic Wings" },
                { "ls_skill_sky_wings_description", "Double-tap Jump to unfold or fold a pair of runic raven wings. Move normally while airborne, hold Jump to ascend, Crouch to descend and Run to accelerate. Flying steadily consumes stamina; ascending consumes more. Fall damage is prevented while the wings are active." },
                { "ls_skill_gliding", "Raven's Glide" },
                { "ls_skill_gliding_description", "Hold Space while falling to glide, limit your falling speed and avoid fall damage after a successful glide." },
                { "ls_skill_second_life", "Second Life" },
                { "ls_skill_second_life_description", "Prevents a fatal death, immediately restores full health at the same position and does not count as a death. Cooldown: 10 minutes. A fatal hit during cooldown causes a normal death." },
                { "ls_skill_remote_workbench", "Master Builder" },
                { "ls_skill_remote_workbench_description", "Allows placement of structures that normally require a nearby workbench, while still consuming the required materials." },
                { "ls_skill_remote_stonecutter", "Runic Mason" },
                { "ls_skill_remote_stonecutter_description", "Allows placement of structures that normally require a nearby stonecutter, while still consuming the required materials." },
                { "ls_skill_fire_fist", "Fire Fist" },
                { "ls_skill_fire_fist_description", "Engulfs your fists or equipped weapon in visible flame. Direct attacks deal 20 additional fire damage and ignite enemies." }
            };
        }

        /// <summary>
        /// Builds the Russian table with the same keys as the English one. Keep each placeholder
        /// index the same as in the matching English entry, so that one set of format arguments
        /// fills either language. For example, ls_remaining_points with 7 yields "Очки навыков: 7".
        /// ls_cost_five_points has the 5 written into its text, while ls_cost_points takes the
        /// count as an argument.
        /// </summary>
        private static Dictionary<string, string> Russian()
        {
            // Like English, this builds a fresh dictionary on each call and throws on a repeated
            // key. Adding a key to only one of the two tables leaves the languages covering
            // different sets of tokens.
            return new Dictionary<string, string>
            {
                { "ls_level", "Уровень" },
                { "ls_max_level", "МАКС. УРОВЕНЬ" },
                { "ls_remaining_points", "Очки навыков: {0}" },
                { "ls_reset_skills", "Сбросить навыки" },
                { "ls_close_menu", "Закрыть меню" },
                { "ls_total_bonus", "Общий бонус" },
                { "ls_max", "Макс." },
                { "ls_details", "Подробнее" },
                { "ls_unlocked", "ОТКРЫТО" },
                { "ls_cost_five_points", "5 ОЧКОВ" },
                { "ls_cost_points", "{0} ОЧКОВ" },
                { "ls_rare_cost", "Стоимость редкого навыка: {0} очков навыков. Максимальный уровень: 1." },
                { "ls_second_life_triggered", "Вторая жизнь спасла вас! Перезарядка: 10 минут." },
                { "ls_sky_wings_takeoff", "Рунические крылья раскрыты" },
                { "ls_sky_wings_landing", "Рунические крылья сложены" },
                { "ls_sky_wings_no_stamina", "Недостаточно выносливости для взлёта" },
                { "ls_sky_wings_exhausted", "Крылья больше не могут удерживать вас" },
                { "ls_category_offensive", "Атака" },
                { "ls_category_defensive", "Защита" },
                { "ls_category_core", "Основные" },
                { "ls_category_utility", "Полезные" },
                { "ls_category_rare", "Редкие" },
                { "ls_per_rank", "+{0}{1} за ранг" },
                { "ls_skill_vitality", "Здоровье" },
                { "ls_skill_vitality_description", "Увеличивает максимальный запас здоровья." },
                { "ls_skill_health_regen", "Регенерация здоровья" },
                { "ls_skill_health_regen_description", "Увеличивает восстановление здоровья от еды и эффектов." },
                { "ls_skill_endurance", "Выносливость" },
                { "ls_skill_endurance_description", "Увеличивает максимальный запас выносливости." },
                { "ls_skill_stamina_regen", "Регенерация выносливости" },
                { "ls_skill_stamina_regen_description", "Увеличивает скорость восстановления выносливости." },
                { "ls_skill_arcane_capacity", "Эйтр" },
                { "ls_skill_arcane_capacity_description", "Увеличивает максимальный запас эйтра." },
                { "ls_skill_eitr_regen", "Регенерация эйтра" },
                { "ls_skill_eitr_regen_description", "Увеличивает восстановление эйтра. Как и в оригинальном моде, применяется половина указанного процента." },
                { "ls_skill_movement_speed", "Скорость передвижения" },
                { "ls_skill_movement_speed_description", "Увеличивает скорость бега и передвижения трусцой." },
                { "ls_skill_woodcutting", "Лесоруб" },
                { "ls_skill_woodcutting_description", "Увеличивает рубящий урон по деревьям и брёвнам." },
                { "ls_skill_mining", "Горное дело" },
                { "ls_skill_mining_description", "Увеличивает урон киркой по добываемым объектам." },
                { "ls_skill_physical_damage", "Физический урон" },
                { "ls_skill_physical_damage_description", "Увеличивает дробящий, рубящий и колющий урон по врагам." },
                { "ls_skill_elemental_damage", "Стихийный урон" },
                { "ls_skill_elemental_damage_description", "Увеличивает урон огнём, морозом, молнией, ядом и духом по врагам." },
                { "ls_skill_critical_chance", "Шанс критического удара" },
                { "ls_skill_critical_chance_description", "Даёт прямым атакам шанс стать критическими." },
                { "ls_skill_critical_damage", "Критический урон" },
                { "ls_skill_critical_damage_description", "Определяет дополнительный множитель урона при критическом ударе." },
                { "ls_skill_summon_damage", "Воля духов" },
                { "ls_skill_summon_damage_description", "Увеличивает урон призванных или подчинённых вам существ, включая совместимых существ из других модов." },
                { "ls_skill_physical_resistance", "Физическое сопротивление" },
                { "ls_skill_physical_resistance_description", "Снижает весь входящий дробящий, рубящий и колющий урон." },
                { "ls_skill_elemental_resistance", "Стихийное сопротивление" },
                { "ls_skill_elemental_resistance_description", "Снижает весь входящий урон огнём, морозом, молнией, ядом и духом." },
                { "ls_skill_slash_resistance", "Сопротивление рубящему урону" },
                { "ls_skill_slash_resistance_description", "Снижает входящий рубящий урон." },
                { "ls_skill_blunt_resistance", "Сопротивление дробящему урону" },
                { "ls_skill_blunt_resistance_description", "Снижает входящий дробящий урон." },
                { "ls_skill_pierce_resistance", "Сопротивление колющему урону" },
                { "ls_skill_pierce_resistance_description", "Снижает входящий колющий урон." },
                { "ls_skill_fire_resistance", "Сопротивление огню" },
                { "ls_skill_fire_resistance_description", "Снижает входящий урон огнём." },
                { "ls_skill_frost_resistance", "Сопротивление морозу" },
                { "ls_skill_frost_resistance_description", "Снижает входящий урон морозом." },
                { "ls_skill_lightning_resistance", "Сопротивление молнии" },
                { "ls_skill_lightning_resistance_description", "Снижает входящий урон молнией." },
                { "ls_skill_poison_resistance", "Сопротивление яду" },
                { "ls_skill_poison_resistance_description", "Снижает входящий урон ядом." },
                { "ls_skill_spirit_resistance", "Сопротивление духу" },
                { "ls_skill_spirit_resistance_description", "Снижает входящий урон духом." },
                { "ls_skill_summon_health", "Оберег духов" },
                { "ls_skill_summon_health_description", "Увеличивает максимальное здоровье призванных или подчинённых вам существ." },
                { "ls_skill_weak_hit_immunity", "Несокрушимый оберег" },
                { "ls_skill_weak_hit_immunity_description", "Полностью отменяет прямые атаки враждебных монстров, если их урон не превышает указанный порог. По умолчанию не действует на игроков, окружение, периодический урон и боссов." },
                { "ls_skill_experience_gain", "Мудрость" },
                { "ls_skill_experience_gain_description", "Увеличивает весь опыт, получаемый в этой системе развития." },
                { "ls_skill_carry_weight", "Переносимый вес" },
                { "ls_skill_carry_weight_description", "Увеличивает максимальный переносимый вес." },
                { "ls_skill_trophy_find", "Охотник за трофеями" },
                { "ls_skill_trophy_find_description", "Увеличивает вероятность выпадения трофеев существ. Бонус применяется к исходному шансу выпадения каждого трофея." },
                { "ls_skill_sky_wings", "Рунические крылья" },
                { "ls_skill_sky_wings_description", "Дважды нажмите кнопку прыжка, чтобы раскрыть или сложить рунические крылья ворона. В полёте используйте обычные кнопки движения, удерживайте прыжок для подъёма, приседание для снижения и бег для ускорения. Полёт постоянно расходует выносливость, а подъём требует дополнительной выносливости. Пока крылья раскрыты, урон от падения не наносится." },
                { "ls_skill_gliding", "Парение ворона" },
                { "ls_skill_gliding_description", "Зажмите пробел во время падения, чтобы парить, ограничить скорость снижения и избежать урона от падения после успешного парения." },
                { "ls_skill_second_life", "Вторая жизнь" },
                { "ls_skill_second_life_description", "Предотвращает смертельную гибель, сразу восстанавливает полное здоровье на том же месте и не засчитывается как смерть. Перезарядка: 10 минут. Повторный смертельный удар во время перезарядки приводит к обычной смерти." },
                { "ls_skill_remote_workbench", "Мастер-строитель" },
                { "ls_skill_remote_workbench_description", "Позволяет размещать постройки, которым обычно нужен верстак поблизости. Необходимые материалы по-прежнему расходуются." },
                { "ls_skill_remote_stonecutter", "Рунный каменщик" },
                { "ls_skill_remote_stonecutter_description", "Позволяет размещать постройки, которым обычно нужен камнерез поблизости. Необходимые материалы по-прежнему расходуются." },
                { "ls_skill_fire_fist", "Огненный кулак" },
                { "ls_skill_fire_fist_description", "Окутывает кулаки или взятое оружие видимым пламенем. Прямые атаки наносят 20 дополнительного урона огнём и поджигают врагов." }
            };
        }
    }
}
