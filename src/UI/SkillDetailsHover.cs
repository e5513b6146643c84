/*
 * Shows a skill's details panel through the shared UI controller while the pointer is over the
 * badge or after a click, and hides it on exit. The handler records hover state so that disabling
 * the badge mid-hover also hides the panel. When no controller instance exists, every call does
 * nothing.
 */
using CharacterProgressionMod.Skills;
using UnityEngine.EventSystems;

namespace CharacterProgressionMod.UI
{
    internal sealed class SkillDetailsHover : UnityEngine.MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        private SkillDefinition _definition;
        private bool _hovered;

        public void Initialize(SkillDefinition definition) { _definition = definition; }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
            ProgressionUiController.Instance?.ShowSkillDetails(_definition, eventData.position);
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            _hovered = false;
            ProgressionUiController.Instance?.HideSkillDetails();
        }
        public void OnPointerClick(PointerEventData eventData)
        {
            ProgressionUiController.Instance?.ShowSkillDetails(_definition, eventData.position);
        }
        private void OnDisable()
        {
            if (_hovered)
                ProgressionUiController.Instance?.HideSkillDetails();
            _hovered = false;
        }
    }
}
