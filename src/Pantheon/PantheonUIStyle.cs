/*
 * Styles Pantheon UI by copying visuals from two game prefabs loaded by Addressables address: a
 * settings carousel button and a settings sub-panel. Each template loads synchronously on first
 * use and is cached in a static field. If a load yields nothing, surfaces fall back to the passed
 * color and buttons keep their own transition settings. The color constants supply panel, surface,
 * border and selection tints.
 */
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace HurricaneDifficulty.Pantheon {
    internal static class PantheonUIStyle {
        internal static readonly Color PanelColor = new Color(0.16f, 0.22f, 0.26f, 0.98f);
        internal static readonly Color SurfaceColor = new Color(0.24f, 0.31f, 0.35f, 0.96f);
        internal static readonly Color BorderColor = new Color(0.56f, 0.65f, 0.69f, 0.9f);
        internal static readonly Color SelectedBorderColor = new Color(0.66f, 0.86f, 0.94f, 0.96f);
        internal static readonly Color SelectedTextColor = new Color(0.76f, 0.92f, 1f, 1f);
        const string ButtonAddress = "RoR2/Base/UI/Generic UI/Prefab/SettingsEntryButton, Carousel.prefab";
        const string PanelAddress = "RoR2/Base/UI/Generic UI/Prefab/SettingsSubPanel.prefab";
        static MPButton buttonTemplate;
        static Image panelTemplate;

        /// <summary>
        /// When the panel template exists, CopyImage overwrites the image color with the
        /// template's, so the color argument is used only as a fallback.
        /// </summary>
        internal static void StyleSurface(GameObject target, Color color, bool strongBorder = false) {
            var image = target.GetComponent<Image>() ?? target.AddComponent<Image>();
            var panel = GetPanelTemplate();
            if (panel) CopyImage(panel, image);
            else image.color = color;
            // Turning off raycastTarget lets pointer events pass through the surface rather than
            // being caught by it.
            image.raycastTarget = false;

            var outline = target.GetComponent<Outline>() ?? target.AddComponent<Outline>();
            outline.effectColor = strongBorder ? SelectedBorderColor : BorderColor;
            // A strong border is 2 px with the selected tint and a normal one is 1 px, both offset
            // right and down.
            outline.effectDistance = strongBorder ? new Vector2(2f, -2f) : new Vector2(1f, -1f);
            // With useGraphicAlpha, the outline's alpha is multiplied by the image's alpha, so a
            // translucent surface gets a matching translucent border.
            outline.useGraphicAlpha = true;
        }

        internal static void StyleButton(MPButton button, bool selected = false, bool primary = false) {
            var button_template = GetButtonTemplate();
            if (button_template) {
                button.transition = button_template.transition;
                button.colors = button_template.colors;
                button.spriteState = button_template.spriteState;
                button.animationTriggers = button_template.animationTriggers;
                // The sprite look is copied only when the template's target graphic is an Image.
                // An existing Image on the button is reused before a new one is added.
                if (button_template.targetGraphic is Image templateImage) {
                    var image = button.targetGraphic as Image ?? button.GetComponent<Image>() ?? button.gameObject.AddComponent<Image>();
                    CopyImage(templateImage, image);
                    button.targetGraphic = image;
                }
            }
            // For a selected button, both normalColor and selectedColor are set to the highlight
            // color, so the button looks highlighted at rest.
            if (!selected) return;
            var colors = button.colors;
            colors.normalColor = colors.highlightedColor;
            colors.selectedColor = colors.highlightedColor;
            button.colors = colors;
        }

        internal static void StyleCarouselRow(GameObject row, bool selected = false) {
        }

        static MPButton GetButtonTemplate() {
            if (buttonTemplate) return buttonTemplate;
            // WaitForCompletion blocks until the prefab loads. The result is cached, so the
            // address is loaded again only while the cached template is null or destroyed.
            var prefab = Addressables.LoadAssetAsync<GameObject>(ButtonAddress).WaitForCompletion();
            // Passing true lets the search find an MPButton on an inactive child.
            buttonTemplate = prefab ? prefab.GetComponentInChildren<MPButton>(true) : null;
            return buttonTemplate;
        }
        static Image GetPanelTemplate() {
            if (panelTemplate) return panelTemplate;
            var prefab = Addressables.LoadAssetAsync<GameObject>(PanelAddress).WaitForCompletion();
            panelTemplate = prefab ? prefab.GetComponent<Image>() : null;
            return panelTemplate;
        }
        /// <summary>
        /// Copies sprite, material, layout and color properties. Because color is included, any
        /// color set on the target beforehand is replaced.
        /// </summary>
        static void CopyImage(Image source, Image target) {
            target.sprite = source.sprite;
            target.overrideSprite = source.overrideSprite;
            target.material = source.material;
            target.type = source.type;
            target.preserveAspect = source.preserveAspect;
            target.fillCenter = source.fillCenter;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            target.color = source.color;
        }
    }
}
