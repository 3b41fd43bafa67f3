// Stand-in for the game's asset bundles: UI prefabs (settings carousel, panels, crosshair, meters), written from this plugin's calls.
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace StandIn
{
    public static partial class AssetTable
    {
        // An inactive UI prefab: a RectTransform root.
        internal static GameObject UIPrefab(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            go.prefab = true;
            return go;
        }

        internal static GameObject UIChild(GameObject parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        internal static T ImageButton<T>(GameObject go) where T : Button
        {
            var image = go.AddComponent<Image>();
            var button = go.AddComponent<T>();
            button.targetGraphic = image;
            return button;
        }

        // The settings carousel row: a button with an image, a carousel with two arrow buttons (laid
        // out in the row, so each has a LayoutElement) and a localized label.
        internal static GameObject Carousel(string name) => Shared(name, n =>
        {
            GameObject row = UIPrefab(n);
            ImageButton<HGButton>(row);
            var carousel = row.AddComponent<CarouselController>();
            carousel.leftArrowButton = ImageButton<MPButton>(UIChild(row, "ArrowLeft"));
            carousel.rightArrowButton = ImageButton<MPButton>(UIChild(row, "ArrowRight"));
            carousel.leftArrowButton.gameObject.AddComponent<LayoutElement>();
            carousel.rightArrowButton.gameObject.AddComponent<LayoutElement>();
            GameObject label = UIChild(row, "ButtonText");
            label.AddComponent<HGTextMeshProUGUI>();
            label.AddComponent<LanguageTextMeshController>();
            GameObject text = UIChild(row, "CurrentOptionLabel");
            carousel.optionalText = text.AddComponent<HGTextMeshProUGUI>();
            return row;
        });

        internal static GameObject Panel(string name) => Shared(name, n =>
        {
            GameObject panel = UIPrefab(n);
            panel.AddComponent<Image>();
            return panel;
        });

        // A HUD meter: a HudElement whose fill image is driven by an ImageFillController.
        internal static GameObject Meter(GameObject root)
        {
            root.AddComponent<HudElement>();
            GameObject fill = UIChild(root, "Fill");
            fill.AddComponent<Image>();
            fill.AddComponent<ImageFillController>();
            return root;
        }

        internal static GameObject JunkUI(string name) => Shared(name, n => Meter(UIPrefab(n)));

        // A crosshair that carries the meter as its child "Junk UI".
        internal static GameObject Crosshair(string name) => Shared(name, n =>
        {
            GameObject crosshair = UIPrefab(n);
            Meter(UIChild(crosshair, "Junk UI"));
            return crosshair;
        });
    }
}
