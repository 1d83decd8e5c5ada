/*
 * Shows a camera-facing floating name above a portal, built from the portal's text as four dark
 * outline copies behind one coloured copy. Start builds the label once, and only when the portal
 * and a valid network view are present. After that, LateUpdate rereads the text every half second
 * and shows or hides all renderers together, based on the config switch, the shared hotkey flag,
 * distance, and an optional line-of-sight raycast. The font, raycast buffer and layer mask are
 * static, so every label shares them. CheckToggleKey flips HotkeyVisible for all labels at once.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace FenneFen;

internal sealed class PortalNameLabel : MonoBehaviour
{
    private const float RefreshInterval = 0.5f;
    private const float ClearanceAboveModel = 0.6f;
    private const float FallbackHeight = 3f;
    private const float CharacterSize = 0.1f;
    private const int FontSize = 64;

    private static readonly Color TextColor = new Color(1f, 0.55f, 0.15f, 1f);
    private static readonly Color OutlineColor = new Color(0f, 0f, 0f, 0.85f);

    // Four dark copies of the text, offset around it, give the label an outline.
    private static readonly Vector3[] OutlineOffsets =
    {
        new Vector3(-0.02f, 0f, 0f),
        new Vector3( 0.02f, 0f, 0f),
        new Vector3( 0f, -0.02f, 0f),
        new Vector3( 0f,  0.02f, 0f),
    };

    private const string TokenShown = "$msg_prirario_portal_names_shown";
    private const string TokenHidden = "$msg_prirario_portal_names_hidden";
    private const float SightTargetHeight = 1.5f;

    /// <summary>
    /// Shared fixed buffer: RaycastNonAlloc stores at most 16 hits, so any further hits along the
    /// ray are never considered.
    /// </summary>
    private static readonly RaycastHit[] SightHits = new RaycastHit[16];
    /// <summary>
    /// Zero means the mask has not been built yet; HasLineOfSight fills it on first use.
    /// </summary>
    private static int _sightMask;
    private static readonly string[] PreferredFonts = { "Norsebold", "Norse" };
    private static readonly string[] PreferredSystemFonts = { "Norse Bold", "Norse" };
    private static Font _font;
    /// <summary>
    /// Set by whichever loader picked the font; when true, every mesh gets FontStyle.Bold to
    /// thicken a regular face.
    /// </summary>
    private static bool _useBoldStyle;

    internal static bool HotkeyVisible = true;

    private TeleportWorld _portal;
    private ZNetView _nview;
    private Transform _label;
    private TextMesh[] _meshes;
    private MeshRenderer[] _renderers;
    private string _text = string.Empty;
    /// <summary>
    /// Starts true because new renderers are enabled, so the first SetVisible(false) really turns
    /// them off.
    /// </summary>
    private bool _visible = true;
    private float _nextRefreshTime;

    private void Start()
    {
        _portal = GetComponent<TeleportWorld>();
        _nview = GetComponent<ZNetView>();
        // Disabling the component stops LateUpdate, and _label stays null.
        if (_portal == null || _nview == null || !_nview.IsValid()) { enabled = false; return; }
        CreateLabel();
    }

    private void LateUpdate()
    {
        if (_label == null) { return; }

        Player player = Player.m_localPlayer;
        if (!MainConfig.portalShowNames.Value || !HotkeyVisible || player == null)
        {
            SetVisible(false);
            return;
        }

        if (Time.time >= _nextRefreshTime)
        {
            _nextRefreshTime = Time.time + RefreshInterval;
            RefreshText();
        }

        float distance = MainConfig.portalNameDistance.Value;
        // Zero or negative means no range limit; squared lengths avoid a square root, e.g. a
        // distance of 20 compares sqrMagnitude against 400.
        bool inRange = distance <= 0f ||
                       (player.transform.position - transform.position).sqrMagnitude <= distance * distance;
        SetVisible(inRange && _text.Length > 0 &&
                   (!MainConfig.portalNamesNeedSight.Value || HasLineOfSight()));
        if (_visible) { FaceCamera(); }
    }

    // Skipped while a text box owns the keyboard, so typing can't flip the labels.
    internal static void CheckToggleKey()
    {
        KeyboardShortcut key = MainConfig.portalNamesToggleKey.Value;
        // A MainKey of None means the toggle is unbound.
        if (key.MainKey == KeyCode.None || !key.IsDown() || IsTyping()) { return; }

        HotkeyVisible = !HotkeyVisible;
        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
            HotkeyVisible ? TokenShown : TokenHidden);
    }

    private static bool IsTyping()
        => Console.IsVisible() ||
           (Chat.instance != null && Chat.instance.HasFocus()) ||
           TextInput.IsVisible();

    // The label hides when the nearest hit between the camera and the portal is neither the
    // local player nor part of this portal.
    private bool HasLineOfSight()
    {
        Camera cam = Utils.GetMainCamera();
        if (cam == null) { return false; }

        if (_sightMask == 0)
        {
            _sightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                "terrain", "vehicle", "viewblock");
        }

        Vector3 origin = cam.transform.position;
        Vector3 target = transform.position + Vector3.up * SightTargetHeight;
        Vector3 toTarget = target - origin;
        float distance = toTarget.magnitude;
        // A direction this short cannot be normalised, so the portal counts as visible.
        if (distance < 0.05f) { return true; }

        int count = Physics.RaycastNonAlloc(origin, toTarget / distance, SightHits, distance,
            _sightMask, QueryTriggerInteraction.Ignore);
        Collider first = null;
        float firstDistance = float.MaxValue;
        Transform localPlayer = Player.m_localPlayer != null ? Player.m_localPlayer.transform : null;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = SightHits[i];
            if (hit.collider == null) { continue; }
            // Skipping the local player's colliders keeps the player's own body from hiding the
            // label.
            if (localPlayer != null && hit.collider.transform.IsChildOf(localPlayer)) { continue; }
            if (hit.distance < firstDistance)
            {
                firstDistance = hit.distance;
                first = hit.collider;
            }
        }

        // No remaining hit means nothing blocks the view.
        return first == null || first.transform.IsChildOf(transform);
    }

    private void CreateLabel()
    {
        _label = new GameObject("PortalNameLabel").transform;
        _label.SetParent(transform, false);
        // The height is computed once, before the text meshes exist, so only the portal's own
        // renderers count.
        _label.localPosition = Vector3.up * GetLabelHeight();

        int meshCount = OutlineOffsets.Length + 1;
        _meshes = new TextMesh[meshCount];
        _renderers = new MeshRenderer[meshCount];
        for (int i = 0; i < meshCount; i++)
        {
            // The last index holds the coloured text and the earlier ones are outlines at
            // OutlineOffsets[i]. The text's local z of -0.01 puts it on the camera side, because
            // FaceCamera points the label's forward axis away from the camera.
            bool isText = i == OutlineOffsets.Length;
            GameObject go = new GameObject(isText ? "Text" : "Outline");
            go.transform.SetParent(_label, false);
            go.transform.localPosition = isText ? new Vector3(0f, 0f, -0.01f) : OutlineOffsets[i];
            _meshes[i] = CreateTextMesh(go, isText ? TextColor : OutlineColor);
            _renderers[i] = go.GetComponent<MeshRenderer>();
        }

        RefreshText();
    }

    private static TextMesh CreateTextMesh(GameObject go, Color color)
    {
        TextMesh tm = go.AddComponent<TextMesh>();
        tm.anchor = TextAnchor.MiddleCenter;
        tm.alignment = TextAlignment.Center;
        tm.characterSize = CharacterSize;
        tm.fontSize = FontSize;
        tm.color = color;

        MeshRenderer mr = go.GetComponent<MeshRenderer>();
        Font font = GetFont();
        if (font != null)
        {
            tm.font = font;
            tm.fontStyle = _useBoldStyle ? FontStyle.Bold : FontStyle.Normal;
            // A custom font needs its own material, or the TextMesh would render with the wrong
            // glyph texture.
            mr.sharedMaterial = font.material;
        }
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return tm;
    }

    private static Font GetFont()
    {
        if (_font != null) { return _font; }

        // Lookup order is the bundle, then OS fonts, then a loaded AveriaSerifLibre-Bold, then the
        // built-in LegacyRuntime font. The result is cached for all later labels.
        _font = LoadBundleFont() ?? LoadSystemFont();
        if (_font != null) { return _font; }

        foreach (Font existing in Resources.FindObjectsOfTypeAll<Font>())
        {
            if (existing != null && existing.name.StartsWith("AveriaSerifLibre-Bold"))
            {
                _font = existing;
                return _font;
            }
        }

        _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        return _font;
    }

    // Looks for the Norse faces in the mod's asset bundle.
    private static Font LoadBundleFont()
    {
        AssetBundle bundle = FenneFenMod.cwadditions;
        if (bundle == null) { return null; }

        Font[] fonts = bundle.LoadAllAssets<Font>();
        foreach (string face in PreferredFonts)
        {
            foreach (Font candidate in fonts)
            {
                if (candidate != null && string.Equals(candidate.name, face, StringComparison.OrdinalIgnoreCase))
                {
                    // "Norsebold" is tried first and leaves bold off; falling back to the regular
                    // "Norse" face turns on synthetic bold.
                    _useBoldStyle = string.Equals(face, "Norse", StringComparison.OrdinalIgnoreCase);
                    return candidate;
                }
            }
        }
        return null;
    }

    private static Font LoadSystemFont()
    {
        string[] installed = Font.GetOSInstalledFontNames();
        foreach (string preferred in PreferredSystemFonts)
        {
            foreach (string name in installed)
            {
                if (!string.Equals(name, preferred, StringComparison.OrdinalIgnoreCase)) { continue; }
                // "Norse Bold" leaves bold off, while the plain "Norse" face sets it.
                _useBoldStyle = !name.EndsWith("Bold", StringComparison.OrdinalIgnoreCase);
                return Font.CreateDynamicFontFromOSFont(name, FontSize);
            }
        }
        return null;
    }

    private float GetLabelHeight()
    {
        float top = float.MinValue;
        foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>(includeInactive: false))
        {
            Bounds b = mr.bounds;
            // Each renderer's top-centre point is converted into the portal's local space, so only
            // local y is compared.
            top = Mathf.Max(top, transform.InverseTransformPoint(new Vector3(b.center.x, b.max.y, b.center.z)).y);
        }
        // For example, a top of 2.4 gives 3.0. With no renderers top stays at float.MinValue, and
        // any top of 0.5 or less falls back to 3.
        return top > 0.5f ? top + ClearanceAboveModel : FallbackHeight;
    }

    private void RefreshText()
    {
        string text = (_portal.GetText() ?? string.Empty).RemoveRichTextTags().Trim();
        // Unchanged text skips rewriting all five meshes.
        if (text == _text) { return; }
        _text = text;
        foreach (TextMesh tm in _meshes) { tm.text = text; }
    }

    private void FaceCamera()
    {
        Camera cam = Utils.GetMainCamera();
        if (cam == null) { return; }

        Vector3 dir = _label.position - cam.transform.position;
        // LookRotation needs a non-zero direction, so the rotation is left as it is when the
        // camera sits on the label.
        if (dir.sqrMagnitude > 0.0001f) { _label.rotation = Quaternion.LookRotation(dir, Vector3.up); }
    }

    private void SetVisible(bool visible)
    {
        // Returning early avoids touching every renderer each frame when nothing changed.
        if (_visible == visible) { return; }
        _visible = visible;
        foreach (MeshRenderer mr in _renderers) { mr.enabled = visible; }
    }
}
