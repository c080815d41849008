/*
 * Provides the building blocks of a tabbed rewards window: page, tier and status identifiers, an
 * abstract page carrying an id, title and admin flag, a callback-driven page, and thin wrappers
 * over Unity UI buttons, images, text, tooltips and scroll content. A TabButton swaps its image
 * tint between active and inactive colours. IconRegistry resolves sprite keys case-insensitively,
 * and both of its lookup paths go through ExternalAssetSystem.GetIcon, passing either the
 * registered sprite or the fallback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace WeltaFen
{
    internal enum EvtavelUiPageId
    {
        Daily,
        Premium,
        Epic,
        Legendary,
        KitPacks,
        Redeem,
        Admin,
        Webhook,
        AutoBonuses
    }

    internal enum EvtavelUiRewardTier
    {
        Daily,
        Premium,
        Epic,
        Legendary
    }

    internal enum EvtavelUiStatusType
    {
        Info,
        Success,
        Warning,
        Error
    }

    internal abstract class RewardsPageBase
    {
        protected RewardsPageBase(string id, string title, bool adminOnly = false)
        {
            Id = id;
            Title = title;
            AdminOnly = adminOnly;
        }

        public string Id { get; }

        public string Title { get; }

        public bool AdminOnly { get; }

        public abstract void Render();
    }

    /// <summary>
    /// Render passes the page itself to the stored callback, so one callback can serve several
    /// pages by reading Id or Title, with no subclass per page.
    /// </summary>
    internal sealed class DelegateRewardsPage : RewardsPageBase
    {
        private readonly Action<RewardsPageBase> render;

        public DelegateRewardsPage(
            string id,
            string title,
            Action<RewardsPageBase> render,
            bool adminOnly = false)
            : base(id, title, adminOnly)
        {
            this.render = render;
        }

        public override void Render()
        {
            render(this);
        }
    }

    internal sealed class TabButton
    {
        private readonly Image targetImage;
        private readonly Color inactiveColor;
        private readonly Color activeColor;

        public TabButton(
            string pageId,
            Button button,
            Image targetImage,
            Color inactiveColor,
            Color activeColor)
        {
            PageId = pageId;
            Button = button;
            this.targetImage = targetImage;
            this.inactiveColor = inactiveColor;
            this.activeColor = activeColor;
        }

        public string PageId { get; }

        public Button Button { get; }

        /// <summary>
        /// Removes every existing onClick listener first, so calling Bind again replaces the
        /// previous action instead of stacking a second one.
        /// </summary>
        public void Bind(UnityAction action)
        {
            Button.onClick.RemoveAllListeners();
            Button.onClick.AddListener(action);
        }

        /// <summary>
        /// A null sprite or a missing image leaves the current icon unchanged.
        /// </summary>
        public void SetIcon(Sprite sprite)
        {
            if (sprite != null && targetImage != null)
                targetImage.sprite = sprite;
        }

        /// <summary>
        /// Only the tint changes; the sprite and the button itself are left as they are.
        /// </summary>
        public void SetActive(bool active)
        {
            if (targetImage != null)
                targetImage.color = active ? activeColor : inactiveColor;
        }
    }

    internal sealed class PageContainer
    {
        public PageContainer(GameObject root)
        {
            Root = root;
        }

        public GameObject Root { get; }

        public void Show()
        {
            Root.SetActive(true);
        }

        public void Hide()
        {
            Root.SetActive(false);
        }
    }

    internal sealed class ScrollArea
    {
        public ScrollArea(Transform content)
        {
            Content = content;
        }

        public Transform Content { get; }

        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, so the children stay under Content
        /// until then and code running later in the same frame can still see them.
        /// </summary>
        public void Clear()
        {
            foreach (Transform child in Content)
                UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    internal sealed class IconButton
    {
        public IconButton(Button button, Image icon)
        {
            Button = button;
            Icon = icon;
        }

        public Button Button { get; }

        public Image Icon { get; }
    }

    internal sealed class Header
    {
        public Header(Text text)
        {
            Text = text;
        }

        public Text Text { get; }

        public void Set(string value)
        {
            Text.text = value;
        }
    }

    internal sealed class Tooltip
    {
        public Tooltip(UITooltip tooltip)
        {
            TooltipComponent = tooltip;
        }

        public UITooltip TooltipComponent { get; }

        public void Set(string topic, string text)
        {
            TooltipComponent.m_topic = topic;
            TooltipComponent.m_text = text;
        }
    }

    internal sealed class IconRegistry
    {
        /// <summary>
        /// Keys compare case-insensitively, so "Daily" and "daily" share one entry.
        /// </summary>
        private readonly Dictionary<string, Sprite> icons =
            new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        private readonly Sprite fallback;

        public IconRegistry(Sprite fallback)
        {
            this.fallback = fallback;
        }

        /// <summary>
        /// Empty or null keys and null sprites are ignored; registering an existing key overwrites
        /// its sprite.
        /// </summary>
        public void Register(string key, Sprite sprite)
        {
            if (!string.IsNullOrEmpty(key) && sprite != null)
                icons[key] = sprite;
        }

        /// <summary>
        /// Tries the asset names in order and registers only the first one that loads as a sprite.
        /// An exception while loading one name is swallowed so the next name is still tried. A null
        /// bundle registers nothing.
        /// </summary>
        public void RegisterOptionalAsset(AssetBundle bundle, string key, params string[] assetNames)
        {
            if (bundle == null)
                return;
            foreach (string assetName in assetNames)
            {
                try
                {
                    Sprite sprite = bundle.LoadAsset<Sprite>(assetName);
                    if (sprite != null) { Register(key, sprite); break; }
                }
                catch { }
            }
        }

        /// <summary>
        /// When the key is empty, unknown or mapped to a null sprite, the constructor's fallback
        /// sprite is passed instead.
        /// </summary>
        public Sprite Get(string key)
        {
            Sprite sprite;
            if (!string.IsNullOrEmpty(key) && icons.TryGetValue(key, out sprite) && sprite != null)
                return ExternalAssetSystem.GetIcon(key, sprite);
            return ExternalAssetSystem.GetIcon(key, fallback);
        }
    }
}
