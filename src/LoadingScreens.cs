/*
 * Swaps the world loading screen's background image for a randomly chosen picture and, depending
 * on the LoadingTips settings, hides the top letterbox bar and the tip backdrop and swaps or moves
 * the title logo. TryStartLoadingScreenWatcher arms a session from Game.Start, subscribes to the
 * initial player spawn and starts a real-time timeout; the HUD work then runs at once if
 * Hud.instance exists, or later through OnHudAwake. TryApplyLoadingChrome finds the bar and logo
 * by scanning every Image under the loading screen, using geometry and a name score, and records
 * each object it changes in static fields. On spawn, the chrome is restored at once and the art
 * fades out before its snapshot is written back. On timeout or a main-menu reset, StopAllWatchers
 * undoes everything without a fade. All state is static, so only one session exists at a time.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace CustomMainMenu
{
    /// <summary>
    /// Replaces the in-game world loading background with the player's own
    /// loading art, one loading*.png or loading*.jpg picked at random.
    ///
    /// When enabled, also hides Valheim's vanilla top letterbox bar and the
    /// tip backdrop, and swaps the golden title logo for the custom logo.
    ///
    /// The session is armed from Game.Start and applied to the HUD right away
    /// when it exists, otherwise on Hud.Awake. It ends on the player's initial
    /// spawn or after a timeout.
    /// </summary>
    internal static class LoadingScreens
    {
        /// <summary>
        /// 2400 seconds is forty minutes. WaitForSecondsRealtime counts this in real time, so a
        /// paused or scaled time scale does not stretch it.
        /// </summary>
        private const float MaxLoadWaitSeconds = 2400f;
        /// <summary>
        /// Length of the alpha fade played on initial spawn. It is measured with unscaled delta
        /// time.
        /// </summary>
        private const float LoadingFadeOutSeconds = 0.6f;

        /// <summary>
        /// Coroutine handles are kept so StopCoroutineRef can cancel them. Null means nothing is
        /// running.
        /// </summary>
        private static Coroutine _fadeCoroutine;
        private static Coroutine _timeoutCoroutine;
        /// <summary>
        /// True from arming until spawn or StopAllWatchers. It gates OnHudAwake and, together with
        /// _artImage, blocks a second session from arming.
        /// </summary>
        private static bool _sessionArmed;
        private static bool _spawnHookAttached;
        /// <summary>
        /// Stays null when no usable file was found. In that case TryApplyToHud skips the art but
        /// still applies the chrome.
        /// </summary>
        private static string _artPath;
        /// <summary>
        /// Non-null while custom art is on screen, including during the fade. It tells ClearArt
        /// there is a snapshot to write back.
        /// </summary>
        private static Image _artImage;
        private static Sprite _artSprite;
        /// <summary>
        /// The fields from here to _artOriginalAnchoredPos are a snapshot of the loading Image
        /// taken in ApplyArt before it is changed, and ClearArt writes them back.
        /// </summary>
        private static Sprite _artOriginalSprite;
        private static Color _artOriginalColor;
        private static bool _artOriginalPreserveAspect;
        private static Vector2 _artOriginalAnchorMin;
        private static Vector2 _artOriginalAnchorMax;
        private static Vector2 _artOriginalPivot;
        private static Vector2 _artOriginalSizeDelta;
        private static Vector2 _artOriginalAnchoredPos;
        /// <summary>
        /// Set once a chrome pass has run, so a second call for the same session neither rescans
        /// nor records the same objects twice.
        /// </summary>
        private static bool _chromeApplied;
        private static GameObject _hiddenTopBar;
        private static GameObject _hiddenLogoGo;
        /// <summary>
        /// The fields from here to _logoOriginalAnchoredPos are the logo snapshot that
        /// RestoreLoadingChrome reverses, filled only when the custom logo was applied.
        /// </summary>
        private static Image _logoImage;
        private static Sprite _logoOriginalSprite;
        private static Sprite _logoOriginalOverride;
        private static Color _logoOriginalColor;
        private static bool _logoOriginalEnabled;
        private static bool _logoOriginalPreserveAspect;
        private static Vector2 _logoOriginalSizeDelta;
        private static Vector2 _logoOriginalAnchoredPos;
        /// <summary>
        /// The offset baseline is captured once per session. Later offset calls reuse it, so
        /// repeated calls do not add up.
        /// </summary>
        private static Image _logoOffsetImage;
        private static bool _logoPosCaptured;
        private static readonly List<Image> _disabledBackdrops = new List<Image>(4);
        /// <summary>
        /// Logo children that were active before HideLogoVfxChildren ran. They are reactivated on
        /// restore.
        /// </summary>
        private static readonly List<GameObject> _hiddenLogoChildren = new List<GameObject>(4);
        private static Sprite _customLoadingLogoSprite;
        /// <summary>
        /// Reused buffers for GetWorldCorners, so the per-image scans do not allocate. Unity fills
        /// them bottom-left, top-left, top-right, bottom-right.
        /// </summary>
        private readonly static Vector3[] _childCorners = new Vector3[4];
        private readonly static Vector3[] _parentCorners = new Vector3[4];

        internal static void ResetForMainMenu()
        {
            // Same full teardown as a timeout, with a fixed reason for the log.
            StopAllWatchers("main menu reset");
        }

        internal static void StopAllWatchers(string reason)
        {
            // Logs only when a session or its art was actually live.
            if (_sessionArmed || _artImage != null)
            {
                if (CustomMainMenuPlugin.IsVerboseLogging)
                {
                    LogLoading("Loading art session ended (" + reason + ").");
                }
            }

            // The fade is stopped before ClearArt restores the image. Otherwise the fade coroutine
            // would keep writing alpha into the restored colour on later frames.
            StopCoroutineRef(ref _fadeCoroutine);
            StopCoroutineRef(ref _timeoutCoroutine);
            DetachSpawnHook();

            RestoreLoadingChrome();
            LoadingTips.ResetSession();
            // ClearArt puts the original sprite back on the image before the custom sprite is
            // handed to DestroyOwnedSprite. This way the image never points at a destroyed sprite.
            ClearArt();
            DestroyArtSprite();
            // Clearing these lets the next TryStartLoadingScreenWatcher arm a fresh session.
            _sessionArmed = false;
            _artPath = null;
            _chromeApplied = false;
        }

        /// <summary>
        /// Called from Game.Start after the world loading logo is visible.
        /// Arms the session so Hud.Awake can apply loading art on this scene.
        /// </summary>
        internal static void TryStartLoadingScreenWatcher(string trigger)
        {
            CustomMainMenuPlugin mod = CustomMainMenuPlugin.Instance;
            if (mod == null || !CustomMainMenuPlugin.IsActive)
            {
                return;
            }

            // No session while the main menu is showing.
            if (CustomMainMenuPlugin.MainMenuActive)
            {
                return;
            }

            // After spawn, _sessionArmed is already false but _artImage stays set until the fade
            // ends. This check therefore also blocks arming during the fade.
            if (_sessionArmed || _artImage != null)
            {
                return;
            }

            // The art is picked once per session. File.Exists guards against a path that no longer
            // resolves to a file.
            _artPath = CustomMainMenuPlugin.GetRandomLoadingArtPath();
            bool hasArt = !string.IsNullOrEmpty(_artPath) && File.Exists(_artPath);

            // Tips are reread from disk on every arm, so edits take effect on the next load. The
            // four flags read below only feed the log line; TryApplyLoadingChrome queries them
            // again itself.
            LoadingTips.ReloadFromDisk();
            bool hasCustomTips = LoadingTips.HasCustomTips();
            bool hideTopLetterbox = LoadingTips.HideTopLetterboxEnabled();
            bool hideTipBackdrop = LoadingTips.HideTipBackdropEnabled();
            bool useCustomLogo = LoadingTips.UseCustomLoadingLogoEnabled();

            // The session is armed even without art, because the chrome and tips still apply.
            _sessionArmed = true;

            // Both exits are set up before any HUD work. If the spawn subscription fails, the
            // timeout still ends the session.
            AttachSpawnHook();
            _timeoutCoroutine = mod.StartCoroutine(TimeoutGuardCoroutine());

            if (!hasArt)
            {
                // With a null path, TryApplyToHud returns before ApplyArt.
                _artPath = null;
            }

            if (CustomMainMenuPlugin.IsVerboseLogging)
            {
                LogLoading(hasArt
                    ? "Loading art armed (" + trigger + "): " + _artPath
                    : string.Format(
                        "Loading overlay armed ({0}): tips={1}, hideTopLetterbox={2}, hideTipBackdrop={3}, customLogo={4}.",
                        trigger,
                        hasCustomTips,
                        hideTopLetterbox,
                        hideTipBackdrop,
                        useCustomLogo));
            }

            // Hud.instance can be null when Game.Start runs before the HUD exists. TryApplyToHud
            // then returns, and OnHudAwake repeats the attempt later.
            TryApplyToHud(Hud.instance, trigger);
        }

        internal static void OnHudAwake(Hud hud)
        {
            // Without an armed session, Hud.Awake leaves the vanilla screen alone.
            if (!_sessionArmed)
            {
                return;
            }

            TryApplyToHud(hud, "Hud.Awake");
        }

        /// <summary>
        /// This can run twice per session, from the start call and from Hud.Awake. _chromeApplied
        /// and _artImage make the second pass skip work already done.
        /// </summary>
        private static void TryApplyToHud(Hud hud, string trigger)
        {
            if (hud == null)
            {
                return;
            }

            LoadingTips.CaptureVanillaIfNeeded(hud);

            TryApplyLoadingChrome(hud, trigger);

            // Stops here if art is already applied, no art was chosen, or the HUD has no loading
            // image.
            if (_artImage != null || string.IsNullOrEmpty(_artPath) || hud.m_loadingImage == null)
            {
                return;
            }

            ApplyArt(_artPath, hud.m_loadingImage);

            // _artImage is checked because ApplyArt returns quietly when decoding fails.
            if (CustomMainMenuPlugin.IsVerboseLogging && _artImage != null)
            {
                LogLoading("Loading art applied via Hud.m_loadingImage (" + trigger + ").");
            }
        }

        /// <summary>
        /// The snapshot is taken only after the sprite decodes, so a bad file leaves the image
        /// untouched. If any step throws, the sprite is released and both fields are cleared, so
        /// ClearArt has nothing to restore.
        /// </summary>
        private static void ApplyArt(string path, Image image)
        {
            Sprite sprite = null;

            try
            {
                sprite = SpriteFromFile(path);
                if (sprite == null)
                {
                    return;
                }

                // These values must be read before ApplyLoadingImage overwrites them.
                _artOriginalSprite = image.sprite;
                _artOriginalColor = image.color;
                _artOriginalPreserveAspect = image.preserveAspect;
                RectTransform rt = image.rectTransform;
                _artOriginalAnchorMin = rt.anchorMin;
                _artOriginalAnchorMax = rt.anchorMax;
                _artOriginalPivot = rt.pivot;
                _artOriginalSizeDelta = rt.sizeDelta;
                _artOriginalAnchoredPos = rt.anchoredPosition;

                ApplyLoadingImage(image, sprite);

                // These are assigned only after the apply succeeded.
                _artImage = image;
                _artSprite = sprite;
            }
            catch (System.Exception ex)
            {
                CustomMainMenuPlugin.LogWarn("Hud loading art failed: " + ex.Message);
                CustomMainMenuPlugin.DestroyOwnedSprite(sprite);
                _artImage = null;
                _artSprite = null;
            }
        }

        /// <summary>
        /// One pass sorts every Image under the loading root, inactive ones included. Full-width
        /// short rects are top-bar candidates, and the highest one wins. Every other image is
        /// scored as a possible title logo. The chosen bar and logo are then hidden, replaced or
        /// offset, and tip backdrops are handled in a second pass.
        /// </summary>
        private static void TryApplyLoadingChrome(Hud hud, string trigger)
        {
            if (_chromeApplied || hud.m_loadingScreen == null)
            {
                return;
            }

            bool hideTop = LoadingTips.HideTopLetterboxEnabled();
            bool hideTip = LoadingTips.HideTipBackdropEnabled();
            bool useLogo = LoadingTips.ShouldShowCustomLoadingLogo();
            // wantLoadingLogo only keeps this pass from exiting early. useLogo decides whether a
            // replacement is attempted.
            bool wantLoadingLogo = LoadingTips.UseCustomLoadingLogoEnabled();

            // Returns without setting _chromeApplied, so nothing is marked done when nothing was
            // requested.
            if (!hideTop && !hideTip && !wantLoadingLogo)
            {
                return;
            }

            Transform loadingRoot = hud.m_loadingScreen.transform;
            RectTransform rootRt = loadingRoot as RectTransform;
            // Without a RectTransform root nothing can be measured. The pass is marked done so it
            // is not retried.
            if (rootRt == null)
            {
                _chromeApplied = true;
                return;
            }

            Transform tip = hud.m_loadingTip != null ? hud.m_loadingTip.transform : null;
            Transform imageTf = hud.m_loadingImage != null ? hud.m_loadingImage.transform : null;
            Transform indicatorTf = hud.m_loadingIndicator != null ? hud.m_loadingIndicator.transform : null;

            Image[] images = loadingRoot.GetComponentsInChildren<Image>(true);
            GameObject topBarGo = null;
            // These start at minimum sentinels, so the first qualifying candidate always replaces
            // them.
            float topBarY = float.MinValue;
            Image logoImage = null;
            int logoScore = int.MinValue;

            for (int i = 0; i < images.Length; i++)
            {
                Image img = images[i];
                if (img == null || img.gameObject == null)
                {
                    continue;
                }

                Transform t = img.transform;
                // The root itself, the art image and the spinner subtree are never candidates.
                if (IsArtOrIndicator(t, loadingRoot, imageTf, indicatorTf))
                {
                    continue;
                }

                RectTransform rt = img.rectTransform;
                // 0 means centred on the root's bottom edge and 1 on its top edge.
                float normTop = GetNormalizedCenterY(rt, rootRt);

                // Bar-shaped images are never scored as logos, even when they are rejected as the
                // top bar.
                if (LooksLikeLetterboxBar(rt, rootRt))
                {
                    // For example, a bar centred at 0.9 beats one at 0.7, and a bar at 0.5 is
                    // ignored. A bar that contains the tip text is skipped, so hiding it cannot
                    // hide the tip.
                    if (normTop < 0.62f || IsTipAncestor(t, loadingRoot, tip))
                    {
                        continue;
                    }

                    if (normTop > topBarY)
                    {
                        topBarY = normTop;
                        topBarGo = img.gameObject;
                    }

                    continue;
                }

                int score = ScoreLoadingTitleLogo(img, normTop);
                if (score > logoScore)
                {
                    logoScore = score;
                    logoImage = img;
                }
            }

            if (hideTop)
            {
                if (topBarGo != null)
                {
                    topBarGo.SetActive(false);
                    _hiddenTopBar = topBarGo;
                    if (CustomMainMenuPlugin.IsVerboseLogging)
                    {
                        LogLoading("Top loading letterbox hidden (" + trigger + "): " + GetHierarchyPath(topBarGo.transform) + ".");
                    }
                }
                else
                {
                    // This is logged even without verbose logging.
                    LogLoading("Top loading letterbox not found (" + trigger + "); vanilla top bar left as-is.");
                }
            }

            // The smallest possible real score is 40 ("title" alone). For example, "Title" at 0.5
            // scores 40 and passes, and "ValheimLogo" at 0.8 scores 200; rejected images sit at
            // int.MinValue.
            if (logoImage != null && logoScore >= 40)
            {
                // Short-circuit: the replacement is attempted only when useLogo is true.
                bool customLogoShown = useLogo && TryApplyCustomLoadingLogo(logoImage, trigger);
                // If no custom logo is shown and the top bar is hidden, the vanilla logo is hidden
                // too. Otherwise it stays but is moved by the offset.
                if (!customLogoShown && hideTop)
                {
                    logoImage.gameObject.SetActive(false);
                    _hiddenLogoGo = logoImage.gameObject;
                    if (CustomMainMenuPlugin.IsVerboseLogging)
                    {
                        LogLoading("Vanilla loading logo hidden (" + trigger + "): " + GetHierarchyPath(logoImage.transform) + ".");
                    }
                }
                else if (!customLogoShown)
                {
                    // After a failed replacement, this second call is harmless because the offset
                    // is computed from the first captured position.
                    ApplyLoadingLogoOffset(logoImage);
                }
            }
            else if (hideTop || useLogo)
            {
                LogLoading("Loading title logo not found (" + trigger + ").");
            }

            if (hideTip)
            {
                // The chosen top bar and logo are passed in so the backdrop pass skips them.
                HideTipBackdrops(images, loadingRoot, rootRt, imageTf, indicatorTf, topBarGo, logoImage, trigger);
            }

            _chromeApplied = true;
        }

        /// <summary>
        /// When the file is missing or does not decode, the logo keeps its sprite but still gets
        /// the offset, and the method returns false. On success, the snapshot is stored for
        /// RestoreLoadingChrome.
        /// </summary>
        private static bool TryApplyCustomLoadingLogo(Image logo, string trigger)
        {
            string logoPath = CustomMainMenuPlugin.GetLogoPath();
            if (string.IsNullOrEmpty(logoPath) || !File.Exists(logoPath))
            {
                LogLoading("Custom loading logo skipped (" + trigger + "): logo file missing.");
                ApplyLoadingLogoOffset(logo);
                return false;
            }

            Sprite sprite = CustomMainMenuPlugin.LoadSpriteFromDisk(logoPath);
            if (sprite == null)
            {
                LogLoading("Custom loading logo skipped (" + trigger + "): decode failed.");
                ApplyLoadingLogoOffset(logo);
                return false;
            }

            // The snapshot comes before ApplyLogo changes any of these.
            _logoImage = logo;
            _logoOriginalSprite = logo.sprite;
            _logoOriginalOverride = logo.overrideSprite;
            _logoOriginalColor = logo.color;
            _logoOriginalEnabled = logo.enabled;
            _logoOriginalPreserveAspect = logo.preserveAspect;
            _logoOriginalSizeDelta = logo.rectTransform != null ? logo.rectTransform.sizeDelta : Vector2.zero;
            _customLoadingLogoSprite = sprite;

            CustomMainMenuPlugin.ApplyLogo(logo, sprite);
            // The logo object is forced active so the replacement shows even if the logo was
            // inactive.
            if (!logo.gameObject.activeSelf)
            {
                logo.gameObject.SetActive(true);
            }

            // Every child that is active now is recorded before HideLogoVfxChildren runs, so
            // restore can reactivate it.
            for (int i = 0; i < logo.transform.childCount; i++)
            {
                GameObject child = logo.transform.GetChild(i).gameObject;
                if (child.activeSelf)
                {
                    _hiddenLogoChildren.Add(child);
                }
            }

            CustomMainMenuPlugin.HideLogoVfxChildren(logo.transform);
            ApplyLoadingLogoOffset(logo);

            if (CustomMainMenuPlugin.IsVerboseLogging)
            {
                LogLoading("Custom loading logo applied (" + trigger + "): " + GetHierarchyPath(logo.transform) + ".");
            }

            return true;
        }

        private static void ApplyLoadingLogoOffset(Image logo)
        {
            if (logo == null || logo.rectTransform == null)
            {
                return;
            }

            // The first call in a session records the baseline. RestoreLoadingChrome clears
            // _logoPosCaptured.
            if (!_logoPosCaptured)
            {
                _logoOriginalAnchoredPos = logo.rectTransform.anchoredPosition;
                _logoOffsetImage = logo;
                _logoPosCaptured = true;
            }

            // The baseline is passed on every call, so calling this twice gives the same position
            // rather than twice the offset.
            LogoPlacement.ApplyLoadingOffset(logo.rectTransform, _logoOriginalAnchoredPos);
        }

        /// <summary>
        /// A second scan over the same images. It disables the Image component rather than the
        /// GameObject, so child objects of a backdrop stay active. Only bar-shaped images centred
        /// at or below 0.45 of the root height qualify.
        /// </summary>
        private static void HideTipBackdrops(
            Image[] images,
            Transform root,
            RectTransform rootRt,
            Transform art,
            Transform indicator,
            GameObject topBar,
            Image logo,
            string trigger)
        {
            int hidden = 0;
            for (int i = 0; i < images.Length; i++)
            {
                Image img = images[i];
                // Images that are already disabled are skipped, so restore does not enable
                // something that was off to begin with.
                if (img == null || img.gameObject == null || !img.enabled)
                {
                    continue;
                }

                Transform t = img.transform;
                if (IsArtOrIndicator(t, root, art, indicator))
                {
                    continue;
                }

                if (topBar != null && t == topBar.transform)
                {
                    continue;
                }

                if (logo != null && t == logo.transform)
                {
                    continue;
                }

                RectTransform rt = img.rectTransform;
                if (!LooksLikeLetterboxBar(rt, rootRt))
                {
                    continue;
                }

                float normTop = GetNormalizedCenterY(rt, rootRt);
                // For example, a bar centred at 0.1 is hidden and one at 0.5 is kept.
                if (normTop > 0.45f)
                {
                    continue;
                }

                // Raycasts are turned off too. RestoreLoadingChrome turns both back on from
                // _disabledBackdrops.
                img.enabled = false;
                img.raycastTarget = false;
                _disabledBackdrops.Add(img);
                hidden++;

                if (CustomMainMenuPlugin.IsVerboseLogging)
                {
                    LogLoading("Loading tip backdrop hidden (" + trigger + "): " + GetHierarchyPath(t) + ".");
                }
            }

            if (hidden == 0)
            {
                // This is logged even without verbose logging.
                LogLoading("Loading tip backdrop not found (" + trigger + "); vanilla bottom bar left as-is.");
            }
        }

        /// <summary>
        /// True for the root itself, for the art image and anything below it, and for the loading
        /// indicator and anything below it.
        /// </summary>
        private static bool IsArtOrIndicator(Transform t, Transform root, Transform art, Transform indicator)
        {
            if (t == root)
            {
                return true;
            }

            if (art != null)
            {
                if (t == art || t.IsChildOf(art))
                {
                    return true;
                }
            }

            return indicator != null && (t == indicator || t.IsChildOf(indicator));
        }

        /// <summary>
        /// Walks up from the tip toward the root, excluding the root. It is true when t is the tip
        /// or one of its ancestors below the root.
        /// </summary>
        private static bool IsTipAncestor(Transform t, Transform root, Transform tip)
        {
            if (tip == null)
            {
                return false;
            }

            for (Transform a = tip; a != null && a != root; a = a.parent)
            {
                if (a == t)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Higher = more likely the vanilla Valheim loading title/logo.
        /// </summary>
        private static int ScoreLoadingTitleLogo(Image img, float normalizedY)
        {
            // Anything centred in the lower 45% of the root is rejected outright.
            if (normalizedY < 0.45f)
            {
                return int.MinValue;
            }

            // Names are lowercased, so the matching below ignores case.
            string n = (img.gameObject.name ?? string.Empty).ToLowerInvariant();
            string spriteName = img.sprite != null ? img.sprite.name.ToLowerInvariant() : string.Empty;

            // Names suggesting tips, progress, spinners or bars are ruled out before any points
            // are added.
            if (n.Contains("tip") || n.Contains("progress") || n.Contains("spin") ||
                n.Contains("bar") || n.Contains("letter") || spriteName.Contains("tip"))
            {
                return int.MinValue;
            }

            int score = 0;
            if (n.Contains("logo") || spriteName.Contains("logo"))
            {
                score += 100;
            }

            if (n.Contains("valheim") || spriteName.Contains("valheim"))
            {
                score += 80;
            }

            if (n.Contains("title"))
            {
                score += 40;
            }

            // An image with no name match returns int.MinValue, so unrelated art can never be
            // picked as the logo.
            if (score == 0)
            {
                return int.MinValue;
            }

            // The height bonus is added only after a name match. For example, "logo" at 0.7 scores
            // 120.
            if (normalizedY >= 0.62f)
            {
                score += 20;
            }

            return score;
        }

        /// <summary>
        /// Rejects full-stretch rects, then requires a width of at least 78% of the root and a
        /// height between 4% and 34%. For a 1920×1080 root that means a width of at least 1497.6
        /// and a height from 43.2 to 367.2.
        /// </summary>
        private static bool LooksLikeLetterboxBar(RectTransform rt, RectTransform root)
        {
            if (IsFullscreenLike(rt))
            {
                return false;
            }

            float w = Mathf.Abs(rt.rect.width);
            float h = Mathf.Abs(rt.rect.height);
            float rw = Mathf.Abs(root.rect.width);
            float rh = Mathf.Abs(root.rect.height);

            // A root under 8 units is too small to measure reliably, so nothing counts as a bar.
            if (rw < 8f || rh < 8f)
            {
                return false;
            }

            if (w < rw * 0.78f)
            {
                return false;
            }

            float heightFrac = h / rh;
            return heightFrac >= 0.04f && heightFrac <= 0.34f;
        }

        /// <summary>
        /// Uses world corners, so nested anchors and scales are resolved. Corner 0 is bottom-left
        /// and 1 is top-left. For example, with the root spanning y 0–1080 and the child spanning
        /// 900–1000, the centre 950 gives about 0.88.
        /// </summary>
        private static float GetNormalizedCenterY(RectTransform rt, RectTransform root)
        {
            rt.GetWorldCorners(_childCorners);
            root.GetWorldCorners(_parentCorners);

            float rootY = _parentCorners[0].y;
            float rootH = _parentCorners[1].y - rootY;
            // A zero-height root returns 0, which callers treat as the bottom edge.
            if (Mathf.Abs(rootH) < 0.001f)
            {
                return 0f;
            }

            float childCenterY = (_childCorners[0].y + _childCorners[1].y) * 0.5f;
            return (childCenterY - rootY) / rootH;
        }

        private static void AttachSpawnHook()
        {
            // Prevents a double subscription, which would run OnPlayerInitialSpawn twice.
            if (_spawnHookAttached)
            {
                return;
            }

            try
            {
                Game.m_playerInitialSpawn += OnPlayerInitialSpawn;
                // The flag is set only after the subscription succeeded.
                _spawnHookAttached = true;
            }
            catch (System.Exception ex)
            {
                CustomMainMenuPlugin.LogWarn("Could not subscribe to Game.m_playerInitialSpawn: " + ex.Message);
            }
        }

        private static void DetachSpawnHook()
        {
            if (!_spawnHookAttached)
            {
                return;
            }

            try
            {
                Game.m_playerInitialSpawn -= OnPlayerInitialSpawn;
            }
            catch (System.Exception ex)
            {
                CustomMainMenuPlugin.LogWarn("Could not unsubscribe from Game.m_playerInitialSpawn: " + ex.Message);
            }

            // Cleared even if the unsubscribe threw, so later calls do not retry.
            _spawnHookAttached = false;
        }

        private static void OnPlayerInitialSpawn()
        {
            // Unsubscribing first makes the handler fire once per session.
            DetachSpawnHook();
            StopCoroutineRef(ref _timeoutCoroutine);
            MenuMusic.CommitForWorldEntry("initial spawn");

            // The chrome returns at once, but the art fades. _artImage stays set until the fade
            // finishes.
            _sessionArmed = false;
            RestoreLoadingChrome();
            LoadingTips.ResetSession();
            FadeOutAndClearArt();
        }

        private static IEnumerator TimeoutGuardCoroutine()
        {
            yield return new WaitForSecondsRealtime(MaxLoadWaitSeconds);
            // The handle is cleared before StopAllWatchers. Otherwise StopCoroutineRef would stop
            // this same coroutine from inside itself.
            _timeoutCoroutine = null;
            LogLoading("Loading art timeout reached; restoring vanilla loading screen.");
            MenuMusic.CommitForWorldEntry("load timeout");
            StopAllWatchers("timeout");
        }

        /// <summary>
        /// The handle is nulled even when no plugin instance exists to stop it.
        /// </summary>
        private static void StopCoroutineRef(ref Coroutine coroutine)
        {
            if (coroutine == null)
            {
                return;
            }

            CustomMainMenuPlugin mod = CustomMainMenuPlugin.Instance;
            if (mod != null)
            {
                mod.StopCoroutine(coroutine);
            }

            coroutine = null;
        }

        private static void DestroyArtSprite()
        {
            CustomMainMenuPlugin.DestroyOwnedSprite(_artSprite);
            _artSprite = null;
        }

        private static void LogLoading(string message)
        {
            CustomMainMenuPlugin.LogInfo(message);
        }

        /// <summary>
        /// The 2×2 texture is only a placeholder; LoadImage resizes it to the file's size. Its
        /// third argument marks the texture non-readable after upload. The texture is destroyed
        /// when decoding fails or an exception is thrown, and null is returned. The pivot is
        /// centred.
        /// </summary>
        internal static Sprite SpriteFromFile(string absolutePath)
        {
            Texture2D texture = null;
            try
            {
                byte[] bytes = System.IO.File.ReadAllBytes(absolutePath);
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, bytes, true))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }

                return Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
            }
            catch (System.Exception ex)
            {
                CustomMainMenuPlugin.LogWarn("Image " + absolutePath + " could not be loaded: " + ex.Message);
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }

                return null;
            }
        }

        private static void FadeOutAndClearArt()
        {
            CustomMainMenuPlugin mod = CustomMainMenuPlugin.Instance;
            // With no art, or no plugin to run a coroutine, the cleanup is done immediately.
            if (_artImage == null || mod == null)
            {
                ClearArt();
                DestroyArtSprite();
                return;
            }

            // Any earlier fade is cancelled before a new one starts, so two fades never write to
            // the same image.
            StopCoroutineRef(ref _fadeCoroutine);
            _fadeCoroutine = mod.StartCoroutine(LoadingFadeCoroutine(_artImage));
        }

        /// <summary>
        /// Fades the image's colour alpha from the canvas renderer's current alpha to 0. For
        /// example, 0.3 s into 0.6 s gives t = 0.5, which is half the start alpha. If the image is
        /// destroyed the loop exits early, and the cleanup still runs.
        /// </summary>
        private static IEnumerator LoadingFadeCoroutine(Image image)
        {
            var elapsed = 0f;
            var startAlpha = image.canvasRenderer.GetAlpha();
            while (elapsed < LoadingFadeOutSeconds && image != null)
            {
                elapsed += Time.unscaledDeltaTime;
                var t = Mathf.Clamp01(elapsed / LoadingFadeOutSeconds);
                image.color = new Color(1f, 1f, 1f, Mathf.Lerp(startAlpha, 0f, t));
                image.SetAllDirty();
                yield return null;
            }

            // The cleanup runs only after the final frame, so the original sprite returns when the
            // art is already invisible.
            ClearArt();
            DestroyArtSprite();
            _fadeCoroutine = null;
        }

        private static void ClearArt()
        {
            // The field is cleared before restoring, so this method runs its restore once per
            // applied image.
            Image image = _artImage;
            _artImage = null;

            if (image != null)
            {
                image.sprite = _artOriginalSprite;
                image.overrideSprite = _artOriginalSprite;
                image.color = _artOriginalColor;
                image.preserveAspect = _artOriginalPreserveAspect;
                RectTransform rt = image.rectTransform;
                rt.anchorMin = _artOriginalAnchorMin;
                rt.anchorMax = _artOriginalAnchorMax;
                rt.pivot = _artOriginalPivot;
                rt.sizeDelta = _artOriginalSizeDelta;
                rt.anchoredPosition = _artOriginalAnchoredPos;
                image.SetAllDirty();
            }

            // The reference to the vanilla sprite is dropped. The other snapshot fields are
            // overwritten by the next ApplyArt.
            _artOriginalSprite = null;
        }

        private static void ApplyLoadingImage(Image target, Sprite customSprite)
        {
            target.sprite = customSprite;
            // Both sprite and overrideSprite are set, because an Image draws overrideSprite when
            // it is set.
            target.overrideSprite = customSprite;
            target.enabled = true;
            target.preserveAspect = false;
            target.type = Image.Type.Simple;
            // The material is cleared and the colour set to white, so the picture draws without
            // the vanilla material or tint.
            target.material = null;
            target.color = Color.white;
            StretchToFullscreen(target.rectTransform);
            target.SetAllDirty();
        }

        private static bool Approximately(float a, float b)
        {
            // A fixed tolerance of 0.001 absorbs float error in anchors and offsets.
            return Mathf.Abs(a - b) <= 0.001f;
        }

        /// <summary>
        /// True only for rects whose anchors span 0 to 1 on both axes and whose offsets are all
        /// zero, which is the same layout StretchToFullscreen produces.
        /// </summary>
        internal static bool IsFullscreenLike(RectTransform rt)
        {
            if (rt == null)
            {
                return false;
            }

            var stretchAnchors =
                Approximately(rt.anchorMin.x, 0f) &&
                Approximately(rt.anchorMin.y, 0f) &&
                Approximately(rt.anchorMax.x, 1f) &&
                Approximately(rt.anchorMax.y, 1f);

            var noOffsets =
                Approximately(rt.offsetMin.x, 0f) &&
                Approximately(rt.offsetMin.y, 0f) &&
                Approximately(rt.offsetMax.x, 0f) &&
                Approximately(rt.offsetMax.y, 0f);

            return stretchAnchors && noOffsets;
        }

        /// <summary>
        /// Builds a root-first path such as "Canvas/Loading/Logo" for the log messages.
        /// </summary>
        internal static string GetHierarchyPath(Transform transform)
        {
            if (transform == null)
            {
                return "<null>";
            }

            var names = new List<string>();
            var current = transform;
            while (current != null)
            {
                names.Insert(0, current.name);
                current = current.parent;
            }

            return string.Join("/", names.ToArray());
        }

        /// <summary>
        /// Scale and rotation are also reset, so a vanilla transform on the art image cannot shrink
        /// or tilt the stretched picture.
        /// </summary>
        internal static void StretchToFullscreen(RectTransform rt)
        {
            if (rt == null)
            {
                return;
            }

            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
        }

        private static void RestoreLoadingChrome()
        {
            // Unity's implicit bool is false for destroyed objects, so objects torn down with the
            // scene are skipped.
            if (_hiddenTopBar)
            {
                _hiddenTopBar.SetActive(true);
            }

            _hiddenTopBar = null;

            if (_logoImage)
            {
                _logoImage.sprite = _logoOriginalSprite;
                _logoImage.overrideSprite = _logoOriginalOverride;
                _logoImage.color = _logoOriginalColor;
                _logoImage.enabled = _logoOriginalEnabled;
                _logoImage.preserveAspect = _logoOriginalPreserveAspect;
                if (_logoImage.rectTransform != null)
                {
                    _logoImage.rectTransform.sizeDelta = _logoOriginalSizeDelta;
                }
            }

            _logoImage = null;

            for (int i = 0; i < _hiddenLogoChildren.Count; i++)
            {
                if (_hiddenLogoChildren[i])
                {
                    _hiddenLogoChildren[i].SetActive(true);
                }
            }

            _hiddenLogoChildren.Clear();

            // The logo goes back to the baseline recorded by the first offset call, whether or not
            // the custom logo was applied.
            if (_logoOffsetImage && _logoOffsetImage.rectTransform != null)
            {
                _logoOffsetImage.rectTransform.anchoredPosition = _logoOriginalAnchoredPos;
            }

            _logoOffsetImage = null;
            _logoPosCaptured = false;

            if (_hiddenLogoGo)
            {
                _hiddenLogoGo.SetActive(true);
            }

            _hiddenLogoGo = null;

            // The custom logo sprite is released only after the image above has its original
            // sprite again.
            CustomMainMenuPlugin.DestroyOwnedSprite(_customLoadingLogoSprite);
            _customLoadingLogoSprite = null;
            _logoOriginalSprite = null;
            _logoOriginalOverride = null;

            for (int i = 0; i < _disabledBackdrops.Count; i++)
            {
                Image img = _disabledBackdrops[i];
                if (img != null)
                {
                    img.enabled = true;
                    img.raycastTarget = true;
                }
            }

            _disabledBackdrops.Clear();
            // Clearing the flag lets the next session run its own chrome pass.
            _chromeApplied = false;
        }
    }
}
